// Stand-in for Valheim's ItemDrop, Inventory, ObjectDB and Recipe (game code is not available here); written from CraftFrom's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// An item prefab or a dropped item in the world; m_itemData describes the item.
public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public partial class ItemData
    {
        /// <summary>
        /// This stub keeps only some of the game's item types, so every value after OneHandedWeapon
        /// has a different number here than in Valheim, where for example Tool and Ammo come much
        /// later in the enum; code that stores or compares the numeric type will not match the
        /// game's.
        /// </summary>
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Tool, Ammo, AmmoNonEquipable, Trophy, Misc }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public bool m_questItem;
            public string m_ammoType = "";
            /// The pieces a build tool (hammer) places.
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public float m_lastAttackTime;
        public GameObject m_lastProjectile;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new();
        public Dictionary<string, string> m_customData = new();

        /// A copy with its own custom data; the shared data stays shared, as for every item of a kind.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData == null ? new() : new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>
        /// Here the maximum is always the shared base value and ignores quality. In Valheim each
        /// quality level above 1 adds the shared durability-per-level amount, so higher-quality
        /// items have a higher maximum there.
        /// </summary>
        public float GetMaxDurability() => m_shared.m_maxDurability;

        /// Writes the item in a fixed order: prefab name, stack, durability, grid position, flags,
        /// quality, variant, crafter, custom data (sorted by key), world level.
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab ? m_dropPrefab.name : "");
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos.x);
            pkg.Write(m_gridPos.y);
            pkg.Write(m_equipped);
            pkg.Write(m_pickedUp);
            pkg.Write(m_cheated);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            var custom = m_customData ?? new Dictionary<string, string>();
            pkg.Write(custom.Count);
            foreach (var pair in custom.OrderBy(p => p.Key, StringComparer.Ordinal)) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(m_worldLevel);
        }

        /// Reads what Save wrote; null when the prefab is unknown to ObjectDB.
        public static ItemData Load(ZPackage pkg)
        {
            string prefabName = pkg.ReadString();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_pickedUp = pkg.ReadBool();
            item.m_cheated = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_customData = new Dictionary<string, string>();
            for (int count = pkg.ReadInt(); count > 0; count--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            return prefab ? item : null;
        }
    }

    private void Awake()
    {
        // Instances get their own item data (a prefab clone would share the prefab's object).
        m_itemData = m_itemData.Clone();
        if (!m_itemData.m_dropPrefab && ObjectDB.instance)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    /// Called for an item created by a station; marks its provenance.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void OnCreateNew(GameObject go, bool cheated)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (drop) drop.m_itemData.m_cheated = cheated;
    }
}

/// A grid of item stacks. GetAllItems is the live list; every change raises m_onChanged.
public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() =>
        m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    internal void Changed(bool sorted, bool loaded) => m_onChanged?.Invoke();

    private bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) &&
        (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, quality, matchWorldLevel)) count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    /// Whether any stack that the requirements name is cheated.
    public bool ItemCheated(Piece.Requirement[] requirements, int qualityLevel, bool matchWorldLevel)
    {
        foreach (Piece.Requirement req in requirements)
            if (req?.m_resItem && m_inventory.Any(i => i.m_cheated && Matches(i, req.m_resItem.m_itemData.m_shared.m_name, -1, matchWorldLevel)))
                return true;
        return false;
    }

    /// <summary>
    /// This stub adds every item whose durability is below its maximum. Valheim also requires the
    /// item's shared data to use durability at all. This stub's shared data has no such flag, so
    /// items that never wear can still be listed here.
    /// </summary>
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_durability < item.GetMaxDurability()) worn.Add(item);
    }

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return null;
    }


    private bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name &&
        a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_stack < a.m_shared.m_maxStackSize;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = m_inventory.Where(i => Stacks(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        int empty = m_width * m_height - m_inventory.Count;
        return room + Math.Max(0, empty) * item.m_shared.m_maxStackSize >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);

    /// Adds the whole stack (filling existing stacks first) or nothing.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => Stacks(i, item)).ToList())
        {
            int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) break;
        }
        while (item.m_stack > item.m_shared.m_maxStackSize)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = item.m_shared.m_maxStackSize;
            item.m_stack -= part.m_stack;
            part.m_gridPos = FindEmptySlot().Value;
            m_inventory.Add(part);
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot().Value;
            m_inventory.Add(item);
        }
        Changed(false, false);
        return true;
    }

    /// Makes a new item from the ObjectDB prefab and adds it; returns it, or null if it did not fit.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, int worldLevel = 0)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_worldLevel = worldLevel == 0 ? Game.m_worldLevel : worldLevel;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    /// Takes amount from this stack (at most its size); the stack leaves the inventory at 0.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// Removes amount of the named item (of that quality when itemQuality >= 0), lowest quality first.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => Matches(i, name, itemQuality, worldLevelBased))
                     .OrderBy(i => i.m_quality).ToList())
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    /// Replaces the contents with what Save wrote (items of unknown prefabs are dropped).
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
            if (ItemDrop.ItemData.Load(pkg) is { } item) m_inventory.Add(item);
        Changed(false, true);
    }
}

/// The item and recipe database; the host registers item prefabs (with an ItemDrop) and recipes.
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);

    /// The recipe that makes this kind of item.
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public partial class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();

    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + quality - 1;

    /// The output amount. A single-ingredient recipe also reports its chosen ingredient (of the
    /// local player's inventory) and how many of it are needed.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        Player player = Player.m_localPlayer;
        if (!m_requireOnlyOneIngredient || !player) return m_amount * craftMultiplier;
        singleReqItem = player.GetFirstRequiredItem(player.GetInventory(), this, quality, out need, out int extra, craftMultiplier);
        if (singleReqItem == null) return m_amount * craftMultiplier;
        int bonus = Mathf.CeilToInt((singleReqItem.m_quality - 1) * m_amount * m_qualityResultAmountMultiplier);
        return (m_amount + bonus + extra) * craftMultiplier;
    }
}
