// Stand-in for the Backpacks mod (the mod is not available here); written from CraftFrom's callers.
using System;
using System.Collections.Generic;
using BepInEx;

namespace Backpacks;

/// <summary>The plug-in; Bags names the item prefabs that are backpacks.</summary>
[BepInPlugin("org.bepinex.plugins.backpacks", "Backpacks", "1.0.0")]
public class BackpacksPlugin : BaseUnityPlugin
{
    public static readonly HashSet<string> Bags = new();
}

/// <summary>A backpack's contents, saved into its item's custom data under CustomDataKey and read back from there.</summary>
public class ItemContainer
{
    private readonly ItemDrop.ItemData item;
    public Inventory Inventory = new("$item_backpack", null, 4, 2);

    public ItemContainer(ItemDrop.ItemData item)
    {
        this.item = item;
        if (item.m_customData.TryGetValue(CustomDataKey, out string saved))
            Inventory.Load(new ZPackage(Convert.FromBase64String(saved)));
    }

    public string CustomDataKey => "Backpacks.ItemContainer";

    public void Save()
    {
        var pkg = new ZPackage();
        Inventory.Save(pkg);
        item.m_customData[CustomDataKey] = Convert.ToBase64String(pkg.GetArray());
    }

    /// <summary>Only what lies in this backpack can be taken out of it.</summary>
    public bool CanRemoveItem(ItemDrop.ItemData removed) => Inventory.ContainsItem(removed);

    /// <summary>Called before a stack leaves the backpack; the caller then takes it and calls Save.</summary>
    public bool RemoveItem(ItemDrop.ItemData removed) => CanRemoveItem(removed);
}
