// Stand-in for the Path of Valheiman mod (the mod is not available here); written from CraftFrom's callers
// (src/PathOfValheiman.cs, src/PovRunes.cs, src/PovStations.cs, src/PovRepair.cs).
// Skill nodes are bits in the player's ZDO. PoV's own hooks on the game methods count nearby chests
// when a node allows it, double a cauldron craft, lower building costs and keep the player's
// crafting and building progress; runic anvils and rune vaults keep ledgers in ZDO strings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PassiveTree;

[BepInPlugin("treextr.pathofvalheiman", "PathOfValheiman", "1.0.0")]
public class PathOfValheimanPlugin : BaseUnityPlugin
{
    private readonly Harmony harmony = new("treextr.pathofvalheiman");

    private void Awake()
    {
        MethodInfo consume = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.ConsumeResources));
        foreach (Type hooks in new[] { typeof(Crafting.Player_ConsumeResources), typeof(CraftWorkCrafting.Player_ConsumeResources_Craft),
                     typeof(CraftAttributes.Player_ConsumeResources_Place), typeof(Effects.Player_ConsumeResources) })
            Hook(consume, hooks);
        Hook(AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.RemoveItem), [typeof(string), typeof(int), typeof(int), typeof(bool)]),
            typeof(Crafting.Inventory_RemoveItem_Crafting));
        MethodInfo build = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.HaveRequirements), [typeof(Piece), typeof(Player.RequirementMode)]);
        Hook(build, typeof(Conveniences.Player_HaveRequirements_Piece));
        Hook(build, typeof(BuildingEconomy.Have));
        MethodInfo items = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.HaveRequirementItems));
        Hook(items, typeof(Conveniences.Player_HaveRequirementItems));
        Hook(items, typeof(Conveniences.Player_HaveRequirementItems_Anvil));
        MethodInfo craft = AccessTools.DeclaredMethod(typeof(InventoryGui), nameof(InventoryGui.DoCrafting));
        Hook(craft, typeof(Conveniences.InventoryGui_DoCrafting_OneIngredient));
        Hook(craft, typeof(CraftCook.InventoryGui_DoCrafting_DoublePot));
        Hook(AccessTools.DeclaredMethod(typeof(Recipe), nameof(Recipe.GetAmount)), typeof(Conveniences.Recipe_GetAmount_OneIngredient));
        Hook(AccessTools.DeclaredMethod(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement)), typeof(Conveniences.InventoryGui_SetupRequirement_Chests));
        Hook(AccessTools.DeclaredMethod(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem)), typeof(Loot.UniqueRepair.One));
        Hook(AccessTools.DeclaredMethod(typeof(Smelter), nameof(Smelter.UpdateSmelter)), typeof(CraftSmith.Smelter_Feed));
        Hook(AccessTools.DeclaredMethod(typeof(Fermenter), nameof(Fermenter.AddItem)), typeof(CraftBrewer.Fermenter_AddItem));
        Hook(AccessTools.DeclaredMethod(typeof(Fermenter), nameof(Fermenter.DelayedTap)), typeof(CraftBrewer.Fermenter_Promote));
        Hook(AccessTools.DeclaredMethod(typeof(Fermenter), nameof(Fermenter.DropAllItems)), typeof(CraftBrewer.Fermenter_DropQueue));
        Hook(AccessTools.DeclaredMethod(typeof(CookingStation), nameof(CookingStation.CookItem)), typeof(CraftCook.Station_CookItem));
    }

    private void OnDestroy() => harmony.UnpatchAll(harmony.Id);

    /// <summary>Patches the game method with whichever of Prefix, Postfix and Finalizer the hook class declares.</summary>
    private void Hook(MethodBase target, Type hooks) =>
        harmony.Patch(target, Part(hooks, "Prefix"), Part(hooks, "Postfix"), null, Part(hooks, "Finalizer"));

    private static HarmonyMethod Part(Type hooks, string name) =>
        AccessTools.DeclaredMethod(hooks, name) is { } method ? new HarmonyMethod(method) : null;
}

/// <summary>The skill nodes; bit n of the player's ZDO int "pt.nodes" holds node n.</summary>
public enum Stat { CraftFromChests, ChestsBuilding, EquipmentChests, SupplyChests, ChestsRepair, DoublePot, BatchCook, BuildingEconomy, SavingHands }

public static class Nodes
{
    private static ZDO State(Player player) =>
        player && player.GetComponent<ZNetView>() is { } view && view.IsValid() ? view.GetZDO() : null;

    public static bool Has(Player player, Stat node) => ((State(player)?.GetInt("pt.nodes", 0) ?? 0) & 1 << (int)node) != 0;

    public static void Set(Player player, Stat node, bool on)
    {
        ZDO zdo = State(player);
        int bits = zdo.GetInt("pt.nodes", 0);
        zdo.Set("pt.nodes", on ? bits | 1 << (int)node : bits & ~(1 << (int)node));
    }

    /// <summary>Adds to a count kept on the player (crafting and building progress); returns the new count.</summary>
    public static int Add(Player player, string key, int amount)
    {
        ZDO zdo = State(player);
        if (zdo == null) return 0;
        zdo.Set(key, zdo.GetInt(key, 0) + amount);
        return zdo.GetInt(key, 0);
    }
}

public static class CraftAttributes
{
    public static bool Has(Stat node) => Nodes.Has(Player.m_localPlayer, node);
    public static bool EquipmentChests => Has(Stat.EquipmentChests);
    public static bool SupplyChests => Has(Stat.SupplyChests);
    public static bool ChestsForRepair => Has(Stat.ChestsRepair);

    /// <summary>The general node opens chests to every recipe; the equipment and supply nodes to their kinds.</summary>
    public static bool ChestsFor(Recipe recipe)
    {
        if (Has(Stat.CraftFromChests)) return true;
        ItemDrop.ItemData.ItemType type = recipe.m_item.m_itemData.m_shared.m_itemType;
        return type is ItemDrop.ItemData.ItemType.Consumable or ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.Material
            ? SupplyChests : EquipmentChests;
    }

    public static bool ChestsFor(Piece piece) => Has(Stat.ChestsBuilding);

    /// <summary>A placement's paid materials count towards the player's building progress.</summary>
    public static class Player_ConsumeResources_Place
    {
        public static void Prefix(Player __instance, out bool __state) => __state = __instance.InPlaceMode();

        public static void Finalizer(Player __instance, Piece.Requirement[] __0, int __1, int __3, bool __state)
        {
            if (__state) Nodes.Add(__instance, "pt.progress.build", Conveniences.Total(__0, __1, __3));
        }
    }
}

public static class Crafting
{
    /// <summary>A craft's paid materials count towards the player's crafting progress.</summary>
    public static class Player_ConsumeResources
    {
        public static void Prefix(Player __instance, out bool __state) =>
            __state = !__instance.InPlaceMode() && __instance.GetCurrentCraftingStation();

        public static void Finalizer(Player __instance, Piece.Requirement[] __0, int __1, int __3, bool __state)
        {
            if (__state) Nodes.Add(__instance, "pt.progress.craft", Conveniences.Total(__0, __1, __3));
        }
    }

    /// <summary>With the saving-hands node every fourth spend at an open station is saved (not removed).</summary>
    public static class Inventory_RemoveItem_Crafting
    {
        public static bool Prefix(Inventory __instance)
        {
            Player player = Player.m_localPlayer;
            if (!player || __instance != player.GetInventory() || !InventoryGui.IsVisible() || !Nodes.Has(player, Stat.SavingHands)) return true;
            return Nodes.Add(player, "pt.spends", 1) % 4 != 0;
        }
    }
}

public static class CraftWorkCrafting
{
    /// <summary>Counts the crafts the player paid at a station.</summary>
    public static class Player_ConsumeResources_Craft
    {
        public static void Postfix(Player __instance)
        {
            if (!__instance.InPlaceMode() && __instance.GetCurrentCraftingStation()) Nodes.Add(__instance, "pt.crafts", 1);
        }
    }
}

public static class Effects
{
    /// <summary>Counts the pieces the player paid for.</summary>
    public static class Player_ConsumeResources
    {
        public static void Prefix(Player __instance, out bool __state) => __state = __instance.InPlaceMode();

        public static void Finalizer(Player __instance, Piece.Requirement[] __0, int __1, int __3, bool __state)
        {
            if (__state) Nodes.Add(__instance, "pt.pieces", 1);
        }
    }
}

public static class CraftSalvage
{
    /// <summary>Whether the crafting panel is in salvage mode.</summary>
    public static bool Salvaging { get; set; }
}

public static class ShipCrate
{
    /// <summary>A packed ship crate is built by PoV itself.</summary>
    public static bool Packed(Player player, Piece piece) => Utils.GetPrefabName(piece.gameObject) == "PT_ShipCrate";
}

public static class ThrownSlots
{
    /// <summary>Items put in the thrown-weapon slots.</summary>
    public static readonly HashSet<ItemDrop.ItemData> Slotted = new();

    public static bool Locked(ItemDrop.ItemData item) => Slotted.Contains(item);
}

public static class BuildingEconomy
{
    /// <summary>The building-economy node takes half off each piece cost.</summary>
    public static float Reduction(Player player) => Nodes.Has(player, Stat.BuildingEconomy) ? 0.5f : 0f;

    /// <summary>Each row at its reduced amount, rounded up and at least 1.</summary>
    public static Piece.Requirement[] Requirements(Piece.Requirement[] costs, float reduction) =>
        reduction <= 0f ? costs : costs.Select(r => r == null ? null : new Piece.Requirement
        {
            m_resItem = r.m_resItem, m_amount = Math.Max(1, Mathf.CeilToInt(r.m_amount * (1f - reduction))),
            m_amountPerLevel = r.m_amountPerLevel, m_extraAmountOnlyOneIngredient = r.m_extraAmountOnlyOneIngredient,
            m_upgraderResource = r.m_upgraderResource
        }).ToArray();

    /// <summary>A piece the inventory pays at its reduced cost can be built.</summary>
    public static class Have
    {
        public static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            float reduction = Reduction(__instance);
            if (!__result && mode == Player.RequirementMode.CanBuild && reduction > 0f)
                __result = Conveniences.Covers(__instance, Requirements(piece.m_resources, reduction), 0, 1, false);
        }
    }
}

/// <summary>PoV's own chest reach: with a node, items in chests within 10 m count as the player's.</summary>
public static class Conveniences
{
    private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");

    /// <summary>Every container in the world.</summary>
    internal static IEnumerable<Container> Containers() =>
        StubRuntime.All.Where(g => g && g.activeInHierarchy).Select(g => g.GetComponent<Container>()).Where(c => c);

    internal static IEnumerable<Container> Chests(Player player) => Containers()
        .Where(c => !RunicCraft.Anvil.Is(c) && !RuneChest.Is(c) && (c.transform.position - player.transform.position).sqrMagnitude <= 100f);

    internal static int Count(Player player, string name, bool chests) =>
        player.GetInventory().CountItems(name) + (chests ? Chests(player).Sum(c => c.GetInventory().CountItems(name)) : 0);

    internal static bool Covers(Player player, Piece.Requirement[] costs, int quality, int multiplier, bool chests) =>
        costs.All(r => r == null || !r.m_resItem || Count(player, r.m_resItem.m_itemData.m_shared.m_name, chests) >= r.GetAmount(quality) * multiplier);

    internal static int Total(Piece.Requirement[] costs, int quality, int multiplier) =>
        costs.Where(r => r != null && r.m_resItem).Sum(r => r.GetAmount(quality)) * multiplier;

    public static class Player_HaveRequirements_Piece
    {
        public static bool Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (mode != Player.RequirementMode.CanBuild || !CraftAttributes.ChestsFor(piece) ||
                !Covers(__instance, BuildingEconomy.Requirements(piece.m_resources, BuildingEconomy.Reduction(__instance)), 0, 1, true)) return true;
            __result = true;
            return false;
        }
    }

    public static class Player_HaveRequirementItems
    {
        public static bool Prefix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            if (discover || piece.m_requireOnlyOneIngredient || !CraftAttributes.ChestsFor(piece)) return true;
            __result = Covers(__instance, piece.m_resources, qualityLevel, amount, true);
            return false;
        }
    }

    /// <summary>At the rune carver table the dust in nearby runic anvils counts too.</summary>
    public static class Player_HaveRequirementItems_Anvil
    {
        public static void Postfix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            if (__result || discover || !RunicCraft.Anvil.AtTable(__instance)) return;
            __result = piece.m_resources.All(r => r == null || !r.m_resItem ||
                __instance.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) + RunicCraft.Anvil.Dust(__instance, r.m_resItem.name) >=
                r.GetAmount(qualityLevel) * amount);
        }
    }

    /// <summary>A single-ingredient craft fetches its ingredient from a chest when the inventory has none.</summary>
    public static class InventoryGui_DoCrafting_OneIngredient
    {
        public static void Prefix(InventoryGui __instance, Player player)
        {
            Recipe recipe = CraftRecipe(__instance);
            if (!recipe || !recipe.m_requireOnlyOneIngredient || !CraftAttributes.ChestsFor(recipe) ||
                recipe.m_resources.Any(r => r.m_resItem && player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount)) return;
            foreach (Piece.Requirement row in recipe.m_resources)
                if (row.m_resItem && Chests(player).FirstOrDefault(c => c.GetInventory().CountItems(row.m_resItem.m_itemData.m_shared.m_name) >= row.m_amount) is { } chest)
                {
                    chest.GetInventory().RemoveItem(row.m_resItem.m_itemData.m_shared.m_name, row.m_amount);
                    player.GetInventory().AddItem(row.m_resItem.name, row.m_amount, 1, 0, 0L, "");
                    return;
                }
        }
    }

    /// <summary>While a single ingredient lies only in a chest, the recipe shows its plain output.</summary>
    public static class Recipe_GetAmount_OneIngredient
    {
        public static bool Prefix(Recipe __instance, int craftMultiplier, ref int __result)
        {
            Player player = Player.m_localPlayer;
            if (!__instance.m_requireOnlyOneIngredient || !player || !CraftAttributes.ChestsFor(__instance) ||
                __instance.m_resources.Any(r => r.m_resItem && player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) > 0)) return true;
            __result = __instance.m_amount * craftMultiplier;
            return false;
        }
    }

    /// <summary>A requirement row turns white when nearby chests cover it.</summary>
    public static class InventoryGui_SetupRequirement_Chests
    {
        public static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier, bool __result)
        {
            if (!__result || !CraftAttributes.Has(craft ? Stat.CraftFromChests : Stat.ChestsBuilding)) return;
            if (Count(player, req.m_resItem.m_itemData.m_shared.m_name, true) >= req.GetAmount(quality) * craftMultiplier)
                elementRoot.Find("res_amount").GetComponent<TMP_Text>().color = Color.white;
        }
    }
}

public static partial class CraftCook
{
    public static bool Has(Stat node) => Nodes.Has(Player.m_localPlayer, node);

    /// <summary>With the double-pot node a fresh cauldron craft is made twice over when both can be paid.</summary>
    public static class InventoryGui_DoCrafting_DoublePot
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> Recipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Upgrade =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        public static void Prefix(InventoryGui __instance, Player player, out (bool Multi, int Amount)? __state)
        {
            __state = null;
            int amount = __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1;
            if (!Recipe(__instance) || Upgrade(__instance) != null || !Nodes.Has(player, Stat.DoublePot) ||
                player.GetCurrentCraftingStation()?.m_name != "$piece_cauldron" ||
                !player.HaveRequirements(Recipe(__instance), false, 1, amount * 2)) return;
            __state = (__instance.m_multiCrafting, __instance.m_multiCraftAmount);
            (__instance.m_multiCrafting, __instance.m_multiCraftAmount) = (true, amount * 2);
        }

        public static void Postfix(InventoryGui __instance, (bool Multi, int Amount)? __state)
        {
            if (__state is { } before) (__instance.m_multiCrafting, __instance.m_multiCraftAmount) = before;
        }
    }
}
