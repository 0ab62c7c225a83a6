// Stand-in for the item data library inside the Backpacks mod (the mod is not available here); written from CraftFrom's callers.
using System.Runtime.CompilerServices;
using Backpacks;

namespace ItemDataManager;

public static class ItemExtensions
{
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> Infos = new();

    /// <summary>The same ItemInfo for an item on every call.</summary>
    public static ItemInfo Data(this ItemDrop.ItemData item) => Infos.GetValue(item, i => new ItemInfo(i));
}

/// <summary>The mod's data attached to one item: a backpack item carries its container under key "".</summary>
public class ItemInfo
{
    private readonly object container;

    internal ItemInfo(ItemDrop.ItemData item)
    {
        if (item.m_dropPrefab && BackpacksPlugin.Bags.Contains(item.m_dropPrefab.name)) container = new ItemContainer(item);
    }

    public T Get<T>(string key) where T : class => key == "" ? container as T : null;
}
