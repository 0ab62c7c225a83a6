// The example host's player actions with Path of Valheiman (--with PathOfValheiman): skill nodes, runic
// anvils and rune vaults with their ledgers, stations built with a node, and repairs at the table.
using System;
using System.Collections;
using System.Linq;
using PassiveTree;
using UnityEngine;

namespace CraftFrom.Example;

public sealed partial class Host
{
    /// <summary>node NAME on|off: sets one of the player's skill nodes.</summary>
    [Command("node")]
    private void Node(string[] args)
    {
        Nodes.Set(Player, Enum.Parse<Stat>(args[0], true), args[1] == "on");
        Frames(6);
        Print($"node {args[0]} {args[1]}");
    }

    /// <summary>runes NAME X Z anvil|vault [PREFAB N]…: a runic anvil or rune vault whose ledger holds those items.</summary>
    [Command("runes")]
    private void Runes(string[] args)
    {
        bool anvil = args[3] == "anvil";
        GameObject placed = World.Place(anvil ? "PT_RunicAnvil" : "PT_RuneVault", Float(args[1]), Float(args[2]), Player.GetPlayerID());
        ZDO zdo = placed.GetComponent<ZNetView>().GetZDO();
        if (anvil)
        {
            var store = placed.GetComponent<PassiveTree.RunicCraft.Anvil.Store>();
            var rows = store.Copy();
            for (int i = 4; i + 1 < args.Length; i += 2) rows[args[i]] = Int(args[i + 1]);
            store.Commit(rows, zdo.GetString(PassiveTree.RunicCraft.Anvil.Store.Key, ""));
        }
        else
        {
            var store = placed.GetComponent<RuneChest.Store>();
            var rows = store.Copy();
            for (int i = 4; i + 1 < args.Length; i += 2) rows[args[i]] = new RuneChest.Balance { Count = Int(args[i + 1]) };
            store.Commit(rows, zdo.GetString(RuneChest.Store.Key, ""), true);
        }
        Named[args[0]] = placed;
        Frames(1);
        Print($"runes {args[0]}: {Ledger(placed)}");
    }

    /// <summary>pov-build NAME KEY: marks a placed station as built with a node (chestfeed, double).</summary>
    [Command("pov-build")]
    private void PovBuild(string[] args)
    {
        Built.Mark(Find(args[0]).GetComponent<ZNetView>(), args[1]);
        Print($"{args[0]} built with {args[1]}");
    }

    /// <summary>repair ITEM [DURABILITY]: wears the carried item to DURABILITY, then presses repair at the open station.</summary>
    [Command("repair")]
    private void Repair(string[] args)
    {
        ItemDrop.ItemData item = Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == args[0])
            ?? throw new ArgumentException("no " + args[0] + " in the inventory");
        if (args.Length > 1) item.m_durability = Float(args[1]);
        InventoryGui.instance.RepairOneItem();
        Frames(2);
        Print($"{args[0]} durability {item.m_durability:0.#}/{item.GetMaxDurability():0.#}");
        Inv([]);
    }

    /// <summary>The rows of a ledger store, "(empty)" when none.</summary>
    private static string Ledger(GameObject target)
    {
        IDictionary rows = target.GetComponent<PassiveTree.RunicCraft.Anvil.Store>()?.Read() ?? target.GetComponent<RuneChest.Store>()?.Read();
        return rows == null ? null : string.Join(", ", rows.Keys.Cast<string>().Select(key =>
            $"{key} x{(rows[key] is RuneChest.Balance b ? b.Count : rows[key])}").DefaultIfEmpty("(empty)"));
    }

    /// <summary>For look: a ledger's rows, and a fermenter's queued second batch.</summary>
    [Describer]
    private string DescribePov(GameObject target)
    {
        if (!mods.Contains("PathOfValheiman")) return null;
        if (Ledger(target) is { } rows) return "ledger " + rows;
        int queued = target.GetComponent<Fermenter>() ? target.GetComponent<ZNetView>().GetZDO().GetInt("pt.q", 0) : 0;
        return queued != 0 ? "queued " + ZNetScene.instance.GetPrefab(queued).name : null;
    }
}
