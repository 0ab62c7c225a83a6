/*
 * Static facade that integrations call for material, crafting, building and production figures,
 * and to register or request material operations. Most members pass their arguments straight to an
 * internal class and return its result unchanged. TryGetRecipeRequirement, GetStationInputs and
 * CountStationFuel run their own guard checks first. They then do their reads inside a
 * ChestAuthority.ReadOnlyQuery scope that stays open until the method returns. The version
 * properties let callers check which contract they are talking to before they use the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Component = UnityEngine.Component;
namespace CraftFrom;
/// <summary>Stable read-only material and build-requirement queries for integrations.</summary>
public static class API
{
    /// <summary>
    /// The result and all three out values come unchanged from BuildingDisplay.TryQuote for the
    /// requirement at requirementIndex of the piece.
    /// </summary>
    public static bool TryGetBuildingRequirement(
        Player player,
        Piece piece,
        int requirementIndex,
        out int available,
        out int needed,
        out bool affordable)
    {
        return BuildingDisplay.TryQuote(
            player,
            piece,
            requirementIndex,
            out available,
            out needed,
            out affordable);
    }

    /// <summary>
    /// The four callbacks pick an item, read its inventory, check whether that inventory is still
    /// current, and save it back. The returned handle comes from CarriedMaterialProviders.Register.
    /// </summary>
    public static IDisposable RegisterCarriedMaterialSource(
        string providerId,
        Func<Player, ItemDrop.ItemData> select,
        Func<Player, ItemDrop.ItemData, Inventory> read,
        Func<Player, ItemDrop.ItemData, Inventory, bool> isCurrent,
        Action<Player, ItemDrop.ItemData, Inventory> save)
    {
        return CarriedMaterialProviders.Register(providerId, select, read, isCurrent, save);
    }
    /// <summary>Read-only auto-craft queue figures for integrations.</summary>
    public static bool TryGetQueuedCraftOutput(
        Player player,
        Recipe recipe,
        out int outputAmount,
        out bool awaitingPayment)
    {
        return CraftingDisplay.QueueOutput(player, recipe, out outputAmount, out awaitingPayment);
    }

    /// <summary>Read-only figures for a recipe requirement row.</summary>
    public static bool TryGetRecipeRequirement(
        Player player,
        Recipe recipe,
        ItemDrop.ItemData upgrade,
        int quality,
        int multiplier,
        int requirementIndex,
        out int available,
        out int needed,
        out bool unselectedAlternative)
    {
        // All outputs are zeroed first, so every false return leaves available and needed at 0 and
        // unselectedAlternative false.
        available = needed = 0;
        unselectedAlternative = false;
        // Returns false when the player can't use the material service or ZoneSystem is absent. It
        // also returns false when the recipe, resources or requirement item are missing, or when
        // quality or multiplier is below 1. A no-cost cheat, the NoCraftCost global key, or a
        // recipe and upgrade that PathOfValheiman doesn't treat as normal crafting also give
        // false. The index bounds check keeps the two later lookups within m_resources.
        if (!MaterialOperations.Usable(player)
            || !ZoneSystem.instance
            || !recipe
            || recipe.m_resources is null
            || quality < 1
            || multiplier < 1
            || requirementIndex < 0 || requirementIndex >= recipe.m_resources.Length
            || !recipe.m_resources[requirementIndex]?.m_resItem
            || player.NoCostCheat()
            || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)
            || !PathOfValheiman.CanManage
            || !PathOfValheiman.NormalCraft(recipe, upgrade))
        {
            return false;
        }

        // The read-only query scope covers the DisplayRows call below and is released when the
        // method returns.
        using var read = ChestAuthority.ReadOnlyQuery();
        // multiplier is passed by ref, so any value DisplayRows writes back is the one used to
        // compute needed. The row is taken at the same index as the resource.
        var row = CraftingDisplay.DisplayRows(player, recipe, upgrade, quality, ref multiplier)[requirementIndex];
        var amount = recipe.m_resources[requirementIndex].GetAmount(quality);
        // The product is computed in long and clamped. For example, 5 per unit times 3 gives 15.
        // 100000 times 100000 gives 10000000000, which becomes int.MaxValue (2147483647).
        needed = (int)Math.Min(int.MaxValue, (long)amount * multiplier);
        available = row.Available;
        unselectedAlternative = row.UnselectedAlternative;
        return true;
    }
    /// <summary>
    /// Version number of the material contract that the members below make up.
    /// </summary>
    public static int MaterialContractVersion => 1;
    public static bool IsMaterialServiceAvailable(Player player) => MaterialOperations.Usable(player);
    public static int GetAvailableMaterialCount(Player player, string prefabName, Func<ItemDrop.ItemData, bool> inventoryFilter) =>
        MaterialOperations.CountItems(player, prefabName, inventoryFilter);
    /// <summary>
    /// A container counts as blocked exactly when ChestAuthority.RequiresProof returns true for it.
    /// </summary>
    public static bool IsMaterialTargetBlocked(Container target) => ChestAuthority.RequiresProof(target);
    public static bool GetCurrentMaterialCheated() => MaterialOperations.CurrentCheated;
    /// <summary>Plain deposit item predicate.</summary>
    public static bool IsPlainDepositItem(ItemDrop.ItemData item) => MaterialOperations.Plain(item);

    public static bool AcceptMaterialDestinationHandoff(string providerId, ZDO state,
        ZNetPeer previousOwner, ushort previousGeneration, byte[] authoritativePayload)
        => ChestAuthority.AcceptDestinationHandoff(providerId, state, previousOwner, previousGeneration, authoritativePayload);

    public static IDisposable RegisterContainerPolicy(string providerId,
        string[] excludedPrefabs, Func<Container, long, bool> destinationAccess)
        => MaterialPolicies.Register(providerId, excludedPrefabs, destinationAccess);
    public static int GetAvailableMaterialUnits(Player player, string[] prefabNames, int[] unitAmounts,
        int maxUnits, Func<ItemDrop.ItemData, bool> inventoryFilter) =>
        MaterialOperations.Count(player, prefabNames, unitAmounts, maxUnits, inventoryFilter);

    public static IDisposable RequestMaterialUse(Player player, string[] prefabNames, int[] unitAmounts,
        int maxUnits, Func<ItemDrop.ItemData, bool> inventoryFilter,
        Func<bool> validate, Action<int, Action> applyUnit, Action<int> rollbackUnit, Action<int, string> completed) =>
        MaterialOperations.Use(player, prefabNames, unitAmounts, maxUnits, inventoryFilter, validate, applyUnit, rollbackUnit, completed);

    /// <summary>Deposit missing integration material into a destination container.</summary>
    public static IDisposable RequestMaterialDeposit(Player player, Container destination,
        Func<KeyValuePair<string, int>[]> getMissing, Func<ItemDrop.ItemData, bool> inventoryFilter,
        Func<bool> validate, Func<KeyValuePair<string, int>[], bool> deposit,
        Action rollback, Action<int, string> completed) =>
        MaterialOperations.Deposit(player, destination, getMissing, inventoryFilter, validate, deposit, rollback, completed);
    public static bool RequirePoVChestNodes => Plugin.PoVChestNodesRequired;
    /// <summary>Request a PoV unique repair.</summary>
    public static bool TryRequestPovUniqueRepair(Player player, ItemDrop.ItemData item,
        Func<bool> validate, Action<bool> completed) => PovRepair.Selected(player, item, validate, completed);
    // Stable, read-only component-level production contract.
    public static int ContractVersion => 1;
    /// <summary>Producer input prefabs; null when unavailable.</summary>
    public static ItemDrop[] GetStationInputs(Component station)
    {
        // Gives null unless the station supports input planning, a local player exists, production
        // is available and the chest authority can query the station. Otherwise the station is
        // planned against nearby chests with an int.MaxValue limit, and the distinct input prefabs
        // are returned.
        using var read = ChestAuthority.ReadOnlyQuery();
        return ProductionPlanner.Supports(station, false) && Player.m_localPlayer
            && ProductionExecution.Available(station, false) && ChestAuthority.CanQuery(station)
            ? ProductionPlanner.PlanStation(Player.m_localPlayer, station, false,
                ChestCatalog.Nearby(Player.m_localPlayer, station), int.MaxValue, null, false)
                .Select(d => d.Input).Distinct().ToArray()
            : null;
    }
    /// <summary>Fuel amount available for the station; -1 when unavailable.</summary>
    public static int CountStationFuel(Component station)
    {
        using var read = ChestAuthority.ReadOnlyQuery();
        // Planning runs with the fuel flag set, while the availability check still passes false.
        // The plan amounts are summed. The -1 result lets callers tell an unavailable station
        // apart from one with zero fuel.
        return ProductionPlanner.Supports(station, true) && Player.m_localPlayer
            && ProductionExecution.Available(station, false) && ChestAuthority.CanQuery(station)
            ? ProductionPlanner.PlanStation(Player.m_localPlayer, station, true,
                ChestCatalog.Nearby(Player.m_localPlayer, station), int.MaxValue, null, false).Sum(d => d.Amount)
            : -1;
    }
    // Stable station hover preview contract.
    public static int HoverContractVersion => 1;
    public static bool IsStationFillAllRequested() => ProductionExecution.FillAllRequested();
    /// <summary>
    /// The preview is produced by StationHoverQueries.Get from the station and the two flags.
    /// </summary>
    public static StationHoverPreview GetStationHoverPreview(Component station, bool fuel, bool fillAll) => StationHoverQueries.Get(station, fuel, fillAll);}
