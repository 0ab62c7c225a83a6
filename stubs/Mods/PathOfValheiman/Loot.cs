// Stand-in for Path of Valheiman's unique-item repair and item ascension (the mod is not available here);
// written from CraftFrom's callers (src/PathOfValheiman.cs, src/PovRepair.cs).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Loot;

/// <summary>An ordinary upgrade pairs the recipe with its own item; an ascension pairs it with another.</summary>
public static class ItemAscension
{
    public static bool Pairs(Recipe recipe, ItemDrop.ItemData item) => item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name;
}

/// <summary>Unique items ("PT_Unique…") are repaired for dust, at the rune carver table or at an anvil.</summary>
public static class UniqueRepair
{
    public const string Dust = "PT_AzuriteDust";
    /// <summary>Whether PoV repairs unique items by itself as they wear.</summary>
    public static bool Auto;

    public static int Cost => (int)Tunables.Of("repair.dust");

    public static bool IsUnique(ItemDrop.ItemData item) => item?.m_dropPrefab && item.m_dropPrefab.name.StartsWith("PT_Unique");
    public static bool Worn(ItemDrop.ItemData item) => IsUnique(item) && item.m_durability < item.GetMaxDurability();
    public static string Short(int price) => "$pt_msg_needdust " + price;

    /// <summary>The item the open anvil window shows.</summary>
    public static ItemDrop.ItemData AtAnvil(Container anvil) => UI.RunicAnvilWindow.Current == anvil ? RunicCraft.Anvil.Target(anvil) : null;

    /// <summary>Dust in the inventory, and in the anvil's ledger at an anvil.</summary>
    public static int Stock(Player player, Container anvil) =>
        player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(Dust).GetComponent<ItemDrop>().m_itemData.m_shared.m_name) +
        (anvil ? (int)(anvil.GetComponent<RunicCraft.Anvil.Store>().Copy().TryGetValue(Dust, out long n) ? n : 0L) : 0);

    /// <summary>Takes the price from the inventory first, then from the anvil's ledger.</summary>
    public static bool Pay(Player player, Container anvil, ref string message)
    {
        int price = Cost;
        if (Stock(player, anvil) < price) { message = Short(price); return false; }
        string name = ObjectDB.instance.GetItemPrefab(Dust).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        int carried = System.Math.Min(price, player.GetInventory().CountItems(name));
        if (carried > 0) player.GetInventory().RemoveItem(name, carried);
        if (price > carried && RunicCraft.Anvil.Take(anvil, Dust, price - carried) != price - carried) { message = Short(price); return false; }
        return true;
    }

    /// <summary>
    /// Repairs a worn unique item for its price. A shattered one (durability 0) is mended only at an anvil.
    /// </summary>
    public static bool RepairAtAnvil(Container anvil, ItemDrop.ItemData item, ref string message)
    {
        if (!Worn(item) || !anvil && item.m_durability <= 0f) { message = "$msg_cantrepair"; return false; }
        Player player = Player.m_localPlayer;
        if (Stock(player, anvil) < Cost) { message = Short(Cost); return false; }
        if (!Pay(player, anvil, ref message)) return false;
        item.m_durability = item.GetMaxDurability();
        return true;
    }

    /// <summary>At the rune carver table a worn unique item is PoV's to repair, not the game's.</summary>
    public static class One
    {
        public static bool Prefix(InventoryGui __instance, bool __runOriginal, out ItemDrop.ItemData __state)
        {
            __state = null;
            Player player = Player.m_localPlayer;
            if (!__runOriginal || !player || !RunicCraft.Anvil.AtTable(player)) return true;
            var worn = new List<ItemDrop.ItemData>();
            player.GetInventory().GetWornItems(worn);
            __state = worn.FirstOrDefault(__instance.CanRepair);
            return !Worn(__state);
        }

        public static void Postfix(ItemDrop.ItemData __state)
        {
            if (!Worn(__state)) return;
            string message = null;
            bool repaired = RepairAtAnvil(null, __state, ref message);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, repaired ? "$msg_repaired " + __state.m_shared.m_name : message);
        }
    }
}
