// Stand-in for Epic Loot's enchanting table UI (panels, item lists, inventory management) (the mod is not available here); written from CraftFrom's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EpicLoot;
using EpicLoot.CraftingV2;
using UnityEngine;

namespace EpicLoot_UnityLib;

/// <summary>The table's access to the local player's inventory.</summary>
public static class InventoryManagement
{
    /// <summary>The stash the table draws from while one is open (none here).</summary>
    public static Stash ActiveStash;

    private static Inventory Inventory => Player.m_localPlayer.GetInventory();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CountItem(string item) => Inventory.CountItems(item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CountProviderItem(ItemDrop.ItemData item) => Inventory.CountItems(item.m_shared.m_name);

    /// <summary>Takes up to amount of the named item; returns how many were taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int RemoveItem(string item, int amount)
    {
        int taken = Math.Min(amount, Inventory.CountItems(item));
        Inventory.RemoveItem(item, taken);
        return taken;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int RemoveExactItem(ItemDrop.ItemData item, int amount)
    {
        int taken = Math.Min(amount, item.m_stack);
        return Inventory.RemoveItem(item, taken) ? taken : 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GiveItem(ItemDrop.ItemData item, bool announce)
    {
        string name = item.m_shared.m_name;
        int amount = item.m_stack;
        if (!Inventory.AddItem(item)) return false;
        if (announce) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "$msg_added " + name, amount);
        return true;
    }
}

public sealed class Stash(Inventory inventory)
{
    public IEnumerable<ItemDrop.ItemData> GetSnapshotItems() => inventory.GetAllItems();
}

public interface IListElement
{
    ItemDrop.ItemData GetItem();
}

/// <summary>A row for an item in the player's inventory.</summary>
public sealed class InventoryItemListElement(ItemDrop.ItemData item) : IListElement
{
    public ItemDrop.ItemData GetItem() => item;
}

/// <summary>A cost row: the material, its stack the amount it takes.</summary>
public sealed class CostListElement(ItemDrop.ItemData item) : IListElement
{
    public ItemDrop.ItemData GetItem() => item;
}

/// <summary>A shown row; Text is what it reads.</summary>
public class MultiSelectItemListElement : MonoBehaviour
{
    private IListElement _item;
    public int SelectedAmount;
    public string Text = "";

    public IListElement GetListElement() => _item;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItem(IListElement item)
    {
        _item = item;
        Refresh();
    }

    /// <summary>A cost row reads what the player has / what it takes; an item row its stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh()
    {
        ItemDrop.ItemData item = _item.GetItem();
        Text = _item is CostListElement
            ? $"{item.m_shared.m_name} {InventoryManagement.CountProviderItem(item)}/{item.m_stack}"
            : $"{item.m_shared.m_name} x{item.m_stack}";
    }
}

/// <summary>Rows under ListContainer, one per element; rows left over are hidden.</summary>
public sealed class MultiSelectItemList
{
    public Transform ListContainer;

    public MultiSelectItemList(Transform panel, string name)
    {
        ListContainer = new GameObject(name).transform;
        ListContainer.SetParent(panel);
    }

    public void SetItems(IEnumerable<IListElement> elements)
    {
        List<IListElement> items = elements.ToList();
        for (int i = 0; i < Math.Max(items.Count, ListContainer.childCount); i++)
        {
            if (i == ListContainer.childCount)
            {
                var row = new GameObject("Row");
                row.transform.SetParent(ListContainer);
                row.AddComponent<MultiSelectItemListElement>();
            }
            MultiSelectItemListElement element = GetElement(i);
            element.gameObject.SetActive(i < items.Count);
            element.SelectedAmount = 0;
            if (i < items.Count) element.SetItem(items[i]);
        }
    }

    public MultiSelectItemListElement GetElement(int index) => ListContainer.GetChild(index).GetComponent<MultiSelectItemListElement>();

    public IEnumerable<MultiSelectItemListElement> Rows() =>
        Enumerable.Range(0, ListContainer.childCount).Select(GetElement).Where(e => e.gameObject.activeSelf);

    public IEnumerable<Tuple<T, int>> GetSelectedItems<T>() =>
        Rows().Where(e => e.SelectedAmount > 0).Select(e => Tuple.Create((T)e.GetListElement(), e.SelectedAmount)).ToList();
}

/// <summary>The table's window: Root holds one panel per tab; SourceTable is the table it was opened at.</summary>
public class EnchantingTableUI : MonoBehaviour
{
    public static EnchantingTableUI instance { get; private set; }
    public GameObject Root;
    public Component SourceTable { get; private set; }

    private void Awake()
    {
        instance = this;
        Root = new GameObject("Root");
        Root.transform.SetParent(transform);
        foreach (Type type in new[] { typeof(EnchantUI), typeof(AugmentUI), typeof(DisenchantUI), typeof(ConvertUI), typeof(SacrificeUI), typeof(RuneUI) })
        {
            var panel = new GameObject(type.Name);
            panel.transform.SetParent(Root.transform);
            panel.AddComponent(type);
        }
        Root.SetActive(false);
    }

    /// <summary>Opens the window at a table on the named panel (the others hidden) and returns it.</summary>
    public static EnchantingTableUIPanelBase Show(Component table, string panel)
    {
        if (!instance) new GameObject("EnchantingTableUI").AddComponent<EnchantingTableUI>();
        instance.SourceTable = table;
        instance.Root.SetActive(true);
        EnchantingTableUIPanelBase shown = null;
        foreach (EnchantingTableUIPanelBase candidate in instance.Root.GetComponentsInChildren<EnchantingTableUIPanelBase>(true))
        {
            candidate.gameObject.SetActive(candidate.GetType().Name == panel);
            if (candidate.GetType().Name == panel) shown = candidate;
        }
        return shown ?? throw new ArgumentException("no panel " + panel);
    }
}

/// <summary>A tab of the table: the player's items to choose from, the cost of the action, the action.</summary>
public abstract class EnchantingTableUIPanelBase : MonoBehaviour
{
    public MultiSelectItemList AvailableItems;
    public MultiSelectItemList CostList;
    /// <summary>Whether the shown cost is covered, as the main button shows it.</summary>
    public bool CanAfford;
    /// <summary>What the last action did.</summary>
    public string Result = "";

    private void Awake()
    {
        AvailableItems = new MultiSelectItemList(transform, "AvailableItems");
        CostList = new MultiSelectItemList(transform, "CostList");
    }

    /// <summary>Lists the player's items, selects one (as a click on its row) and sets the tab's option (rarity, augment index, mode).</summary>
    public void Select(ItemDrop.ItemData item, int option)
    {
        AvailableItems.SetItems(Player.m_localPlayer.GetInventory().GetAllItems().Select(i => new InventoryItemListElement(i)));
        foreach (MultiSelectItemListElement row in AvailableItems.Rows()) row.SelectedAmount = row.GetListElement().GetItem() == item ? 1 : 0;
        Result = "";
        OnOption(option);
    }

    protected abstract void OnOption(int option);

    public abstract void DoMainAction();

    public void Cancel() => Result = "cancelled";

    protected ItemDrop.ItemData Selected => AvailableItems.GetSelectedItems<IListElement>().Select(t => t.Item1.GetItem()).FirstOrDefault();

    protected MagicItemData Magic => Selected is { } item ? MagicItemData.GetOrCreate(item) : null;

    protected static string Essence(string rarity) => rarity == "rare" ? "RareEssence" : "MagicEssence";

    protected void ShowCosts(params (string Prefab, int Amount)[] costs)
    {
        CostList.SetItems(costs.Select(c =>
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(c.Prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = c.Amount;
            return new CostListElement(item);
        }));
        CanAfford = LocalPlayerCanAfford();
    }

    private List<ItemDrop.ItemData> Costs() => CostList.Rows().Select(r => r.GetListElement().GetItem()).ToList();

    protected bool LocalPlayerCanAfford() => Costs().All(c => InventoryManagement.CountItem(c.m_shared.m_name) >= c.m_stack);

    /// <summary>Takes every cost row, or nothing when the player cannot afford them.</summary>
    protected bool Pay()
    {
        if (!LocalPlayerCanAfford())
        {
            Result = "cannot afford";
            return false;
        }
        foreach (ItemDrop.ItemData cost in Costs()) InventoryManagement.RemoveItem(cost.m_shared.m_name, cost.m_stack);
        return true;
    }

    protected void Give(string prefab, int amount)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_worldLevel = Game.m_worldLevel;
        InventoryManagement.GiveItem(item, true);
        Result += $"{(Result.Length > 0 ? ", " : "")}gave {prefab} x{amount}";
    }
}

/// <summary>Turns a plain item magic (option 0) or rare (1) for essence of that rarity.</summary>
public class EnchantUI : EnchantingTableUIPanelBase
{
    private static readonly string[] Rarities = ["magic", "rare"];
    private int _rarity;

    protected override void OnOption(int option) => OnRarityChanged(option);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRarityChanged(int rarity)
    {
        _rarity = rarity;
        ShowCosts((Essence(Rarities[rarity]), 5));
    }

    public override void DoMainAction()
    {
        MagicItemData magic = Magic;
        if (magic == null || magic.Rarity != null) { Result = "choose a plain item"; return; }
        if (!Pay()) return;
        magic.Rarity = Rarities[_rarity];
        magic.Save();
        Result = $"{Selected.m_shared.m_name} is now {magic.Rarity}";
    }
}

/// <summary>Adds an augment to a magic item.</summary>
public class AugmentUI : EnchantingTableUIPanelBase
{
    private int _augmentIndex;

    protected override void OnOption(int option) => OnAugmentIndexChanged(option);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAugmentIndexChanged(int index)
    {
        _augmentIndex = index;
        ShowCosts((Essence(Magic?.Rarity), 2), ("Runestone", 1));
    }

    public override void DoMainAction()
    {
        MagicItemData magic = Magic;
        if (magic?.Rarity == null) { Result = "choose a magic item"; return; }
        if (!Pay()) return;
        magic.Augments++;
        magic.Save();
        Result = $"{Selected.m_shared.m_name} augmented (effect {_augmentIndex})";
    }
}

/// <summary>Breaks a magic item into three essence of its rarity.</summary>
public class DisenchantUI : EnchantingTableUIPanelBase
{
    protected override void OnOption(int option) => OnSelectedItemsChanged();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItemsChanged() => ShowCosts(("Runestone", 1));

    public override void DoMainAction()
    {
        ItemDrop.ItemData item = Selected;
        string rarity = Magic?.Rarity;
        if (rarity == null) { Result = "choose a magic item"; return; }
        if (!Pay()) return;
        InventoryManagement.RemoveExactItem(item, 1);
        Give(Essence(rarity), 3);
    }
}

/// <summary>Converts the selected material by its conversion recipe.</summary>
public class ConvertUI : EnchantingTableUIPanelBase
{
    protected override void OnOption(int option) => OnSelectedItemsChanged();

    private ConversionRecipe Recipe => EnchantingUIController.GetConversionRecipes(Selected).FirstOrDefault();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItemsChanged() => ShowCosts(Recipe?.Costs ?? []);

    public override void DoMainAction()
    {
        ConversionRecipe recipe = Recipe;
        if (recipe == null) { Result = "nothing to convert"; return; }
        if (!Pay()) return;
        Give(recipe.Product, recipe.Amount);
    }
}

/// <summary>Mode 0 sacrifices the selected item for two magic essence; mode 1 identifies a plain item as magic for two runestones.</summary>
public class SacrificeUI : EnchantingTableUIPanelBase
{
    private int _sacrificeMode;

    protected override void OnOption(int option)
    {
        _sacrificeMode = option;
        if (option == 0) ShowCosts();
        else ShowCosts(("Runestone", 2));
        CanAfford = LocalPlayerCanAffordIdentifyCost();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LocalPlayerCanAffordIdentifyCost() => LocalPlayerCanAfford();

    public override void DoMainAction()
    {
        ItemDrop.ItemData item = Selected;
        if (item == null) { Result = "choose an item"; return; }
        if (_sacrificeMode == 0)
        {
            InventoryManagement.RemoveExactItem(item, 1);
            Give("MagicEssence", 2);
            return;
        }
        if (Magic.Rarity != null) { Result = "choose a plain item"; return; }
        if (!LocalPlayerCanAffordIdentifyCost() || !Pay()) { Result = "cannot afford"; return; }
        Magic.Rarity = "magic";
        Magic.Save();
        Result = $"{item.m_shared.m_name} identified as magic";
    }
}

/// <summary>Etches a magic item's enchantment into a rune, leaving the item plain.</summary>
public class RuneUI : EnchantingTableUIPanelBase
{
    protected override void OnOption(int option)
    {
        ShowCosts(("RareEssence", 1), ("Runestone", 1));
        CanAfford = LocalPlayerCanAffordRuneCost();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LocalPlayerCanAffordRuneCost() => LocalPlayerCanAfford();

    public override void DoMainAction()
    {
        MagicItemData magic = Magic;
        if (magic?.Rarity == null) { Result = "choose a magic item"; return; }
        if (!LocalPlayerCanAffordRuneCost() || !Pay()) { Result = "cannot afford"; return; }
        magic.Rarity = null;
        magic.Augments = 0;
        magic.Save();
        Give("Rune", 1);
    }
}
