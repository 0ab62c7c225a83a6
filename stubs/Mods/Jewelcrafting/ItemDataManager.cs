// Stand-in for the item data library inside the Jewelcrafting mod (the mod is not available here); written from CraftFrom's callers.
using System.Runtime.CompilerServices;
using Jewelcrafting;

namespace ItemDataManager;

public static class ItemExtensions
{
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> Infos = new();

    /// <summary>The same ItemInfo for an item on every call.</summary>
    public static ItemInfo Data(this ItemDrop.ItemData item) => Infos.GetValue(item, i => new ItemInfo(i));
}

/// <summary>The mod's data attached to one item: a gem bag item carries its ItemBag under key "".</summary>
public class ItemInfo
{
    private readonly ItemDrop.ItemData item;
    private readonly ItemContainer container;

    internal ItemInfo(ItemDrop.ItemData item)
    {
        this.item = item;
        if (!item.m_dropPrefab || !JewelcraftingPlugin.Bags.Contains(item.m_dropPrefab.name)) return;
        container = new ItemBag();
        if (item.m_customData.TryGetValue(container.CustomDataKey, out string saved)) container.Value = saved;
    }

    public T Get<T>(string key) where T : class => key == "" ? container as T : null;

    /// <summary>Other data the mod keeps on the item by name (such as "SocketsLock"); null when absent.</summary>
    public string this[string key] => item.m_customData.TryGetValue(key, out string value) ? value : null;

    public void Save()
    {
        if (container != null) item.m_customData[container.CustomDataKey] = container.Value;
    }
}
