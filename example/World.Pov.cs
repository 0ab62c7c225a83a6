// The example host's world data for Path of Valheiman (with --with PathOfValheiman): a cauldron and its
// stew, the rune carver table with a rune-dust recipe and a carved rune made from vault-kept blanks, runic
// anvils and rune vaults, and a unique blade that the carver table repairs for dust.
using PassiveTree;

namespace CraftFrom.Example;

internal static partial class World
{
    internal static void Pov()
    {
        Item("PT_AzuriteDust", "$item_pt_azuritedust", 100);
        Item("PT_RuneBlank", "$item_pt_runeblank", 20);
        Item("PT_CarvedRune", "$item_pt_carvedrune", 20);
        Item("PT_UniqueBlade", "$item_pt_uniqueblade", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        Item("MeatStew", "$item_meatstew", 10, ItemDrop.ItemData.ItemType.Consumable);
        var cauldron = Piece("piece_cauldron", "$piece_cauldron", typeof(CraftingStation));
        cauldron.GetComponent<CraftingStation>().m_name = "$piece_cauldron";
        var table = Piece("PT_RuneCarverTable", "$piece_pt_runecarver", typeof(CraftingStation));
        table.GetComponent<CraftingStation>().m_name = "$piece_pt_runecarver";
        var anvil = Piece("PT_RunicAnvil", "$piece_pt_runicanvil", typeof(Container), typeof(PassiveTree.RunicCraft.Anvil.Store));
        anvil.GetComponent<Container>().m_name = "$piece_pt_runicanvil";
        var vault = Piece("PT_RuneVault", "$piece_pt_runevault", typeof(Container), typeof(RuneChest.Store));
        vault.GetComponent<Container>().m_name = "$piece_pt_runevault";
        Recipe("MeatStew", 1, cauldron.GetComponent<CraftingStation>(), ("RawMeat", 2));
        Recipe("PT_RuneBlank", 1, table.GetComponent<CraftingStation>(), ("PT_AzuriteDust", 5));
        Recipe("PT_CarvedRune", 1, table.GetComponent<CraftingStation>(), ("PT_RuneBlank", 2), ("Stone", 1));
        // Not craftable here; the recipe names the table that repairs it.
        Recipe("PT_UniqueBlade", 1, table.GetComponent<CraftingStation>(), ("PT_AzuriteDust", 50)).m_enabled = false;
    }
}
