// The example host's player actions for carried containers (backpacks, gem bags, quivers) and item drawers.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using kg_ItemDrawers;
using UnityEngine;

namespace CraftFrom.Example;

public sealed partial class Host
{
    /// <summary>give-bag backpack|gembag|sealedbag|quiver PREFAB N: a carried container holding N of PREFAB.</summary>
    [Command("give-bag")]
    private void GiveBag(string[] args)
    {
        (string guid, string bag) = args[0] switch
        {
            "backpack" => ("org.bepinex.plugins.backpacks", "Backpack"),
            "gembag" or "sealedbag" => ("org.bepinex.plugins.jewelcrafting", "GemBag"),
            "quiver" => ("Renberex.BowsBeforeHoes", "Quiver"),
            _ => throw new ArgumentException("no bag kind " + args[0])
        };
        // Stops with a hint to start with --with unless the bag kind's plug-in is loaded, so the
        // bag item below is only created when that mod is present.
        NeedMod(guid);
        // AddItem gives null when the inventory has no room, and that becomes an exception here
        // rather than a null passed to BagPart.
        ItemDrop.ItemData item = Player.GetInventory().AddItem(bag, 1, 1, 0, 0L, "") ?? throw new InvalidOperationException("no room for " + bag);
        // The bag kind is found from which mod's data part the new item carries: a Backpacks
        // container first, then a Jewelcrafting bag, and otherwise the quiver.
        if (BagPart<Backpacks.ItemContainer>(item) is { } pack)
        {
            Fill(pack.Inventory, args[1], Int(args[2]));
            // Save comes after Fill, so the stored contents include the added stack.
            pack.Save();
        }
        else if (BagPart<Jewelcrafting.ItemBag>(item) is { } gems)
        {
            // The gem bag's contents are read out as an inventory, filled, then handed back with
            // SaveSocketsInventory, and the item's data is saved after that.
            Inventory inventory = gems.ReadInventory();
            Fill(inventory, args[1], Int(args[2]));
            gems.SaveSocketsInventory(inventory);
            BagData(typeof(Jewelcrafting.ItemBag), item).Save();
            // gembag and sealedbag share this path, and only this sealed flag tells them apart.
            gems.boxSealed = args[0] == "sealedbag";
        }
        else
        {
            // The quiver's inventory comes from the BowsBeforeHoes API and is saved back through
            // the same API once it is filled.
            Fill(BowsBeforeHoes.API.GetQuiverInventory(item), args[1], Int(args[2]));
            BowsBeforeHoes.API.SaveQuiver(item);
        }
        Inv(args);
    }

    /// <summary>What each carried container holds, one line each (for inv).</summary>
    private string CarriedContents() => string.Concat(Player.GetInventory().GetAllItemsInGridOrder()
        .Select(item => (item, held: BagPart<Backpacks.ItemContainer>(item)?.Inventory ?? BagPart<Jewelcrafting.ItemContainer>(item)?.ReadInventory()
            ?? BowsBeforeHoes.API.GetQuiverInventory(item)))
        .Where(bag => bag.held != null).Select(bag => $"\n  {bag.item.m_dropPrefab.name} holds: {Contents(bag.held)}"));

    /// <summary>The mod's own data for an item (ItemDataManager.ItemExtensions.Data of that mod's type, which both bag mods name alike).</summary>
    private static dynamic BagData(Type mod, ItemDrop.ItemData item) =>
        mod.Assembly.GetType("ItemDataManager.ItemExtensions")!.GetMethod("Data")!.Invoke(null, [item]);

    /// <summary>
    /// Items without a drop prefab give null without touching any mod data. Otherwise the part of
    /// type T is read under the empty key from the data class in T's own assembly.
    /// </summary>
    private static T BagPart<T>(ItemDrop.ItemData item) where T : class =>
        !item.m_dropPrefab ? null : (T)BagData(typeof(T), item).Get<T>("");

    private static void NeedMod(string guid)
    {
        if (!Chainloader.PluginInfos.ContainsKey(guid)) throw new InvalidOperationException("load the mod first (--with): " + guid);
        World.Carried();
    }

    /// <summary>drawer NAME X Z PREFAB N: a placed drawer filled through its own add request.</summary>
    [Command("drawer")]
    private void DrawerCommand(string[] args)
    {
        NeedMod("kg.ItemDrawers");
        GameObject drawer = World.Place("piece_drawer", Float(args[1]), Float(args[2]), Player.GetPlayerID());
        Named[args[0]] = drawer;
        // The drawer is filled through its own AddItem_Request RPC with prefab, amount and 1. The
        // frame that follows lets the request run before DrawerText reads the ZDO.
        drawer.GetComponent<ZNetView>().InvokeRPC("AddItem_Request", args[3], Int(args[4]), 1);
        Frames(1);
        Print($"{args[0]}: {DrawerText(drawer)}");
    }

    /// <summary>deposit NAME PREFAB N: uses N of PREFAB from the player's inventory on the drawer.</summary>
    [Command("deposit")]
    private void DrawerDeposit(string[] args)
    {
        GameObject drawer = Find(args[0]);
        ItemDrop.ItemData held = Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == args[1])
            ?? throw new ArgumentException("no " + args[1] + " in the inventory");
        // The requested amount is set on a clone, so the held stack is not edited before the
        // drawer handles it.
        ItemDrop.ItemData used = held.Clone();
        used.m_stack = Int(args[2]);
        ZDO zdo = drawer.GetComponent<ZNetView>().GetZDO();
        int before = zdo.GetInt("Amount", 0);
        bool sent = drawer.GetComponent<DrawerComponent>().UseItem(Player, used);
        Frames(1);
        // Amount 5 before and 8 after one frame gives "taken", while an unchanged 5 gives
        // "refused".
        string result = !sent ? "not used" : zdo.GetInt("Amount", 0) == before ? "refused" : "taken";
        Print($"deposit {result}; {args[0]}: {DrawerText(drawer)}");
        Inv(args);
    }

    [Describer]
    private string DrawerText(GameObject target)
    {
        // Returns null for objects without a drawer component or a ZDO, so look skips them.
        if (!target.GetComponent<DrawerComponent>() || target.GetComponent<ZNetView>().GetZDO() is not { } zdo) return null;
        return $"drawer {zdo.GetString("Prefab", "")} x{zdo.GetInt("Amount", 0)}, icon {target.GetComponent<DrawerComponent>().m_icon}";
    }
}
