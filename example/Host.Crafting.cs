// The example host's player actions for items, chests and the crafting panel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace CraftFrom.Example;

/// <summary>Marks a host method that describes a placed object for `look`, or returns null.</summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class DescriberAttribute : Attribute;

public sealed partial class Host
{
    /// <summary>Adds PREFAB N into an inventory, a stack at a time.</summary>
    internal static void Fill(Inventory inventory, string prefab, int amount)
    {
        // Amounts are added in stacks of the prefab's maximum stack size. For example, 120 with a
        // stack size of 50 adds 50, 50 and 20. An amount of zero or less adds nothing. Stacks
        // added before a failed AddItem stay in the inventory.
        int max = World.ItemPrefab(prefab).m_itemData.m_shared.m_maxStackSize;
        for (int left = amount; left > 0; left -= max)
            if (inventory.AddItem(prefab, Math.Min(left, max), 1, 0, 0L, "") == null)
                throw new InvalidOperationException("no room for " + prefab);
    }

    [Command("give")]
    private void Give(string[] args)
    {
        Fill(Player.GetInventory(), args[0], Int(args[1]));
        // Give prints the player's inventory afterwards through Inv.
        Inv(args);
    }

    /// <summary>chest NAME X Z [private|public] [--by ID] [PREFAB N]…</summary>
    [Command("chest")]
    private void Chest(string[] args)
    {
        long creator = Player.GetPlayerID();
        string prefab = "piece_chest_wood";
        var contents = new List<string>();
        // Options start after NAME X Z. `--by` takes the next word as the creator id, and the last
        // private or public wins. Every other word is collected as PREFAB N pairs.
        for (int i = 3; i < args.Length; i++)
        {
            if (args[i] == "--by") creator = long.Parse(args[++i]);
            else if (args[i] is "private" or "public") prefab = args[i] == "private" ? "piece_chest_private" : "piece_chest_wood";
            else contents.Add(args[i]);
        }
        GameObject chest = World.Place(prefab, Float(args[1]), Float(args[2]), creator);
        Container container = chest.GetComponent<Container>();
        // The i + 1 < Count bound ignores a trailing name that has no amount.
        for (int i = 0; i + 1 < contents.Count; i += 2) Fill(container.GetInventory(), contents[i], Int(contents[i + 1]));
        Named[args[0]] = chest;
        Frames(1);
        Print($"chest {args[0]}: {Contents(container.GetInventory())}");
    }

    /// <summary>place PREFAB NAME X Z: a station or other piece, free of cost.</summary>
    [Command("place")]
    private void Place(string[] args)
    {
        Named[args[1]] = World.Place(args[0], Float(args[2]), Float(args[3]), Player.GetPlayerID());
        Frames(1);
        Print($"placed {args[0]} as {args[1]}");
    }

    [Command("at")]
    private void At(string[] args)
    {
        // The player is placed at height 0, whatever the ground there.
        Player.transform.position = new Vector3(Float(args[0]), 0f, Float(args[1]));
        Frames(1);
    }

    [Command("inv")]
    private void Inv(string[] args) => Print("inventory: " + Contents(Player.GetInventory()) + CarriedContents());

    [Command("look")]
    private void Look(string[] args)
    {
        GameObject target = Find(args[0]);
        var lines = new List<string>();
        if (target.GetComponent<Container>() is { } chest) lines.Add("contents: " + Contents(chest.GetInventory()));
        // Every non-public instance method marked [Describer] is called with the target. Results
        // that are not strings, null included, are skipped, and the line order follows whatever
        // order GetMethods returns.
        foreach (MethodInfo describer in typeof(Host).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                     .Where(m => m.IsDefined(typeof(DescriberAttribute))))
            if (describer.Invoke(this, [target]) is string text) lines.Add(text);
        Print($"{args[0]}: " + string.Join("; ", lines));
    }

    /// <summary>open NAME: the crafting panel at that station, each recipe with its rows.</summary>
    [Command("open")]
    private void Open(string[] args)
    {
        Find(args[0]).GetComponent<CraftingStation>().Interact(Player, false, false);
        // Multi-crafting is turned off after Interact, so each recipe's rows show the amounts for
        // one craft.
        InventoryGui.instance.m_multiCrafting = false;
        Frames(5); // past the chest catalogue's rescan interval
        InventoryGui gui = InventoryGui.instance;
        // If the panel did not open, nothing is printed.
        if (!InventoryGui.IsVisible()) return;
        for (int i = 0; i < gui.m_availableRecipes.Count; i++)
        {
            InventoryGui.RecipeEntry entry = gui.m_availableRecipes[i];
            // Each recipe is selected and one frame is allowed for its requirement rows to refresh
            // before they are read.
            gui.SetRecipe(i, false);
            Frames(1);
            string upgrade = entry.ItemData != null ? $" (upgrade to q{entry.ItemData.m_quality + 1})" : "";
            Print($"recipe {entry.Recipe.m_item.name}{upgrade}: {(gui.m_availableRecipes[i].CanCraft ? "can craft" : "cannot craft")}");
            foreach (GameObject row in gui.m_recipeRequirementList.Where(r => r.activeSelf))
            {
                TMP_Text amount = row.transform.Find("res_amount").GetComponent<TMP_Text>();
                // A white amount gets no tag and a red one gets " red". Any other colour is
                // printed as " grey".
                string colour = amount.color == Color.white ? "" : amount.color == Color.red ? " red" : " grey";
                Print($"  {row.transform.Find("res_name").GetComponent<TMP_Text>().text} {amount.text}{colour}");
            }
        }
        // An index of -1 leaves no recipe selected once the listing is done.
        gui.SetRecipe(-1, false);
    }

    /// <summary>craft RECIPE [N] at the open panel; upgrade PREFAB upgrades a carried item.</summary>
    [Command("craft")]
    private void Craft(string[] args) => Craft(args[0], false, args.Length > 1 ? Int(args[1]) : 1);

    [Command("upgrade")]
    private void Upgrade(string[] args) => Craft(args[0], true, 1);

    private void Craft(string item, bool upgrade, int amount)
    {
        InventoryGui gui = InventoryGui.instance;
        if (!InventoryGui.IsVisible()) throw new InvalidOperationException("open a station first");
        // Upgrade entries carry an ItemData, so the same item name can match either a new craft or
        // an upgrade, depending on the flag.
        int index = gui.m_availableRecipes.FindIndex(e => e.Recipe.m_item.name == item && (e.ItemData != null) == upgrade);
        if (index < 0) throw new ArgumentException("no recipe " + item);
        gui.SetRecipe(index, false);
        // Multi-crafting is turned on only for amounts above 1.
        gui.m_multiCrafting = amount > 1;
        gui.m_multiCraftAmount = amount;
        gui.OnCraftPressed();
        // Three frames are allowed for the craft to finish before the inventory is printed.
        Frames(3);
        Inv([]);
    }

    [Command("close")]
    private void Close(string[] args) => InventoryGui.instance.Hide();
}
