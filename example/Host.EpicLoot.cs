// The example host's enchanting table (Epic Loot, with --with EpicLoot): a panel opened on a
// carried item, its cost rows as the panel shows them, and its main action.
using System;
using System.Linq;
using EpicLoot_UnityLib;
using UnityEngine;

namespace CraftFrom.Example;

public sealed partial class Host
{
    /// <summary>enchant PANEL ITEM [OPTION]: at an enchanting table (placed at the player the first
    /// time), opens PANEL (enchant, augment, disenchant, convert, sacrifice, rune) on the first
    /// carried ITEM with OPTION (rarity, augment index, sacrifice mode; 0 by default), prints the
    /// cost rows and runs the main action.</summary>
    [Command("enchant")]
    private void Enchant(string[] args)
    {
        if (!mods.Contains("EpicLoot")) throw new InvalidOperationException("start the host with --with EpicLoot");
        if (!Named.TryGetValue("enchantingtable", out GameObject table) || !table)
        {
            Vector3 at = Player.transform.position;
            Named["enchantingtable"] = table = World.Place("piece_enchantingtable", at.x, at.z, Player.GetPlayerID());
        }
        ItemDrop.ItemData item = Player.GetInventory().GetAllItemsInGridOrder()
            .FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == args[1]) ?? throw new ArgumentException($"no {args[1]} carried");
        string name = char.ToUpperInvariant(args[0][0]) + args[0][1..].ToLowerInvariant() + "UI";
        EnchantingTableUIPanelBase panel = EnchantingTableUI.Show(table.GetComponent<Piece>(), name);
        panel.Select(item, args.Length > 2 ? Int(args[2]) : 0);
        Print($"{name} on {args[1]}: {(panel.CanAfford ? "can afford" : "cannot afford")}");
        foreach (MultiSelectItemListElement row in panel.CostList.Rows()) Print("  " + row.Text);
        panel.DoMainAction();
        Frames(3);
        Print("result: " + panel.Result);
        Inv(args);
        foreach ((string chestName, GameObject placed) in Named)
            if (placed && placed.GetComponent<Container>() is { } chest) Print($"chest {chestName}: {Contents(chest.GetInventory())}");
    }
}
