// Stand-in for the Epic Loot mod's plug-in, magic item data and conversion recipes (the mod is not available here); written from CraftFrom's callers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "1.0.0")]
    public class EpicLootPlugin : BaseUnityPlugin;

    public static class API
    {
        /// <summary>Whether other mods offer inventories to the table (none do here).</summary>
        public static bool AnyInventoryProviders;
    }

    /// <summary>An item's magic (rarity and augment count), kept in its m_customData; one object per item.</summary>
    public sealed class MagicItemData
    {
        private const string RarityKey = "EpicLoot.Rarity", AugmentsKey = "EpicLoot.Augments";
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, MagicItemData> All = new();
        private readonly ItemDrop.ItemData item;
        /// <summary>"magic" or "rare"; null for a plain item.</summary>
        public string Rarity;
        public int Augments;

        private MagicItemData(ItemDrop.ItemData item) => this.item = item;

        public static MagicItemData GetOrCreate(ItemDrop.ItemData item) => All.GetValue(item, i =>
        {
            var data = new MagicItemData(i);
            data.Load();
            return data;
        });

        /// <summary>Reads the magic back from the item's custom data.</summary>
        public void Load()
        {
            Rarity = item.m_customData.TryGetValue(RarityKey, out string rarity) ? rarity : null;
            Augments = item.m_customData.TryGetValue(AugmentsKey, out string count) ? int.Parse(count) : 0;
        }

        public void Save()
        {
            item.m_customData.Remove(RarityKey);
            item.m_customData.Remove(AugmentsKey);
            if (Rarity == null) return;
            item.m_customData[RarityKey] = Rarity;
            if (Augments > 0) item.m_customData[AugmentsKey] = Augments.ToString();
        }
    }
}

namespace EpicLoot.MagicItemEffects
{
    public static class Indestructible
    {
        /// <summary>The shared data an indestructible item had before its effect replaced it.</summary>
        public static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemDrop.ItemData.SharedData> originalShared = new();
    }
}

namespace EpicLoot.CraftingV2
{
    /// <summary>A material that converts into Amount of Product for the Costs (the material among them).</summary>
    public sealed record ConversionRecipe(string From, string Product, int Amount, (string Prefab, int Amount)[] Costs);

    public static class EnchantingUIController
    {
        private static readonly ConversionRecipe[] Recipes =
            [new("MagicEssence", "RareEssence", 1, [("MagicEssence", 3), ("Runestone", 1)])];

        /// <summary>The conversions of the selected material.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ConversionRecipe> GetConversionRecipes(ItemDrop.ItemData material) =>
            Recipes.Where(r => material != null && material.m_dropPrefab && r.From == material.m_dropPrefab.name).ToList();
    }
}
