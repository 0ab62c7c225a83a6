// Stand-in for the Jewelcrafting mod (the mod is not available here); written from CraftFrom's callers.
using System;
using System.Collections.Generic;
using BepInEx;

namespace Jewelcrafting;

/// <summary>The plug-in; Bags names the item prefabs that are gem bags.</summary>
[BepInPlugin("org.bepinex.plugins.jewelcrafting", "Jewelcrafting", "1.0.0")]
public class JewelcraftingPlugin : BaseUnityPlugin
{
    public static readonly HashSet<string> Bags = new();
}

/// <summary>
/// Items held in an item: SaveSocketsInventory keeps them in Value, ItemInfo.Save writes Value into the
/// item's custom data, and ReadInventory reads them back.
/// </summary>
public class ItemContainer
{
    public bool boxSealed;
    public string Value = "";

    public string CustomDataKey => GetType().FullName;

    public Inventory ReadInventory()
    {
        var inventory = new Inventory("$item_gembag", null, 2, 2);
        if (Value != "") inventory.Load(new ZPackage(Convert.FromBase64String(Value)));
        return inventory;
    }

    public void SaveSocketsInventory(Inventory inventory)
    {
        var pkg = new ZPackage();
        inventory.Save(pkg);
        Value = Convert.ToBase64String(pkg.GetArray());
    }
}

/// <summary>A gem bag; sealed (boxSealed) it stays closed.</summary>
public class ItemBag : ItemContainer;

/// <summary>A loot box of gems, never a bag to take from.</summary>
public class DropChest : ItemContainer;

public static class GemStones
{
    /// <summary>The bag whose socket window is open (its item data) and the inventory shown there; none opens here.</summary>
    public static class AddFakeSocketsContainer
    {
        public static object openEquipment;
        public static Inventory openInventory;
    }
}
