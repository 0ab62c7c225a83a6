// Stand-in for the BowsBeforeHoes mod (the mod is not available here); written from CraftFrom's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;

namespace BowsBeforeHoes;

/// <summary>The plug-in; Quivers names the item prefabs that are quivers.</summary>
[BepInPlugin("Renberex.BowsBeforeHoes", "BowsBeforeHoes", "1.0.0")]
public class BowsBeforeHoesPlugin : BaseUnityPlugin
{
    public static readonly HashSet<string> Quivers = new();
}

public static class API
{
    private const string Key = "BowsBeforeHoes.Quiver";
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, Inventory> Open = new();

    /// <summary>The quiver's inventory (the same one on every call, first read from the item's custom data); null for other items.</summary>
    public static Inventory GetQuiverInventory(ItemDrop.ItemData item)
    {
        if (item == null || !item.m_dropPrefab || !BowsBeforeHoesPlugin.Quivers.Contains(item.m_dropPrefab.name)) return null;
        return Open.GetValue(item, quiver =>
        {
            var inventory = new Inventory("$item_quiver", null, 2, 1);
            if (quiver.m_customData.TryGetValue(Key, out string saved)) inventory.Load(new ZPackage(Convert.FromBase64String(saved)));
            return inventory;
        });
    }

    public static void SaveQuiver(ItemDrop.ItemData item)
    {
        if (!Open.TryGetValue(item, out Inventory inventory)) return;
        var pkg = new ZPackage();
        inventory.Save(pkg);
        item.m_customData[Key] = Convert.ToBase64String(pkg.GetArray());
    }
}
