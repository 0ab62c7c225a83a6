// The example host's world data for carried containers and drawers: bag, quiver and gem items with
// recipes that need arrows and gems, and the drawer piece.
using UnityEngine;

namespace CraftFrom.Example;

internal static partial class World
{
    /// <summary>Added once, when a bag or drawer command first needs them; the mods learn which items are bags.</summary>
    internal static void Carried()
    {
        if (ObjectDB.instance.GetItemPrefab("Backpack")) return;
        Item("Backpack", "$item_backpack", 1, ItemDrop.ItemData.ItemType.Misc);
        Item("GemBag", "$item_gembag", 1, ItemDrop.ItemData.ItemType.Misc);
        Item("Quiver", "$item_quiver", 1, ItemDrop.ItemData.ItemType.Misc);
        Item("ArrowWood", "$item_arrowwood", 100, ItemDrop.ItemData.ItemType.Ammo);
        Item("ArrowFire", "$item_arrowfire", 100, ItemDrop.ItemData.ItemType.Ammo);
        Item("Ruby", "$item_ruby", 50);
        Item("RubyRing", "$item_rubyring", 1, ItemDrop.ItemData.ItemType.Misc);
        Item("Whetstone", "$item_whetstone", 10);
        Piece("piece_drawer", "$piece_drawer", typeof(kg_ItemDrawers.DrawerComponent));
        Backpacks.BackpacksPlugin.Bags.Add("Backpack");
        Jewelcrafting.JewelcraftingPlugin.Bags.Add("GemBag");
        BowsBeforeHoes.BowsBeforeHoesPlugin.Quivers.Add("Quiver");
        var workbench = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
        Recipe("ArrowFire", 10, workbench, ("ArrowWood", 10));
        Recipe("RubyRing", 1, workbench, ("Ruby", 10));
        Recipe("Whetstone", 1, workbench, ("Stone", 5));
    }
}
