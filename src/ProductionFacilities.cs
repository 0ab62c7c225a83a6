/*
 * Reads and checks the state of fermenters, shield generators and turrets through Harmony
 * accessors to their private members, recognizes held fill-all interactions on supported station
 * switches and turrets, and gates station use on state, distance and ward access.
 * ProductionFacilities finds each station's ZNetView and reads contents and fuel from its ZDO.
 * ProductionInput's prefixes consult the planner, the execution layer and chest authority before
 * blocking a held interaction. ProductionAccess combines support, view validity, range and ward
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace CraftFrom;

internal static class ProductionFacilities
{
    /// <summary>
    /// Each station type keeps its network view in a private m_nview field, so one typed accessor
    /// per type is bound once here and reused for every lookup.
    /// </summary>
    private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FermenterView =
        AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<ShieldGenerator, ZNetView> ShieldView =
        AccessTools.FieldRefAccess<ShieldGenerator, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Turret, ZNetView> TurretView =
        AccessTools.FieldRefAccess<Turret, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Fermenter, bool> HasRoof =
        AccessTools.FieldRefAccess<Fermenter, bool>("m_hasRoof");
    private static readonly AccessTools.FieldRef<Fermenter, bool> Exposed =
        AccessTools.FieldRefAccess<Fermenter, bool>("m_exposed");
    /// <summary>
    /// Bound to the private GetFermentationTime and kept internal so other code can compare elapsed
    /// time against m_fermentationDuration the same way FermenterReady does.
    /// </summary>
    internal static readonly Func<Fermenter, double> FermentationTime =
        AccessTools.MethodDelegate<Func<Fermenter, double>>(
            AccessTools.DeclaredMethod(typeof(Fermenter), "GetFermentationTime"));
    private static readonly Action<Fermenter, float, bool> UpdateCover =
        AccessTools.MethodDelegate<Action<Fermenter, float, bool>>(
            AccessTools.DeclaredMethod(typeof(Fermenter), "UpdateCover", new[] { typeof(float), typeof(bool) }));
    private static readonly Func<Turret, string, bool> IsAmmoAllowed =
        AccessTools.MethodDelegate<Func<Turret, string, bool>>(
            AccessTools.DeclaredMethod(typeof(Turret), "IsItemAllowed", new[] { typeof(string) }));
    private static readonly AccessTools.FieldRef<Turret, ItemDrop.ItemData> LastAmmo =
        AccessTools.FieldRefAccess<Turret, ItemDrop.ItemData>("m_lastAmmo");
    /// <summary>
    /// One shared no-op for stations with nothing to restore, so callers of CaptureRuntime can
    /// always invoke the result without a null check.
    /// </summary>
    private static readonly Action NoRuntimeChanges = () => { };

    /// <summary>
    /// Tries the type-specific private field first, then a ZNetView on the same object, and only
    /// for shield generators a ZNetView on a parent; any other type with no direct component yields
    /// null.
    /// </summary>
    internal static ZNetView View(Component station)
    {
        if (!station) return null;
        ZNetView view = station is Fermenter fermenter ? FermenterView(fermenter)
            : station is ShieldGenerator shield ? ShieldView(shield)
            : station is Turret turret ? TurretView(turret) : null;
        if (view) return view;
        ZNetView direct = station.GetComponent<ZNetView>();
        return !direct && station is ShieldGenerator ? station.GetComponentInParent<ZNetView>() : direct;
    }

    internal static bool FermenterEmpty(Fermenter station)
    {
        ZNetView view = View(station);
        // A fermenter with no valid view counts as neither empty nor ready, so both checks fail
        // for it.
        return view && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_content, 0) == 0;
    }

    internal static bool FermenterReady(Fermenter station)
    {
        ZNetView view = View(station);
        // Ready needs both stored content and elapsed time strictly greater than the duration; at
        // exactly the duration it is still not ready.
        return view && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_content, 0) != 0
            && FermentationTime(station) > station.m_fermentationDuration;
    }

    internal static bool FermenterHasRoof(Fermenter station) => station && HasRoof(station);
    /// <summary>
    /// A missing station reads as exposed here and as roofless above, so it fails either cover
    /// test.
    /// </summary>
    internal static bool FermenterExposed(Fermenter station) => !station || Exposed(station);

    internal static void RefreshFermenterCover(Fermenter station)
    {
        // Calls the station's private cover update with these fixed arguments; a destroyed or null
        // station is skipped.
        if (station) UpdateCover(station, 0f, true);
    }

    internal static float ShieldFuel(ShieldGenerator station) => Fuel(station);

    internal static float Fuel(Component station)
    {
        ZNetView view = View(station);
        // When the ZDO has no fuel value, a shield generator reports its m_defaultFuel while other
        // stations report 0; an invalid view always gives 0.
        return view && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_fuel, station is ShieldGenerator shield ? shield.m_defaultFuel : 0f) : 0f;
    }

    internal static bool TurretTrophy(Turret station, ItemDrop.ItemData item)
    {
        // Trophies are matched by shared item name, not by reference, so any copy of a configured
        // trophy item counts.
        if (!station || item?.m_shared == null || station.m_configTargets is null) return false;
        foreach (Turret.TrophyTarget target in station.m_configTargets)
        {
            if (target.m_item && target.m_item.m_itemData?.m_shared is not null
                && item.m_shared.m_name == target.m_item.m_itemData.m_shared.m_name)
                return true;
        }
        return false;
    }

    internal static bool TurretAmmoAllowed(Turret station, ItemDrop.ItemData item)
    {
        // Ammo is judged by the item's drop prefab name; items without a drop prefab are rejected
        // before the turret is asked.
        return station && item?.m_dropPrefab != null && IsAmmoAllowed(station, item.m_dropPrefab.name);
    }

    /// <summary>
    /// Snapshots a turret's last ammo and each ammo visual's active flag, returning a closure that
    /// puts them back. The closure tries every visual even if some throw, then rethrows only the
    /// first exception.
    /// </summary>
    internal static Action CaptureRuntime(Component station)
    {
        if (station is not Turret turret) return NoRuntimeChanges;
        ItemDrop.ItemData ammo = LastAmmo(turret);
        List<KeyValuePair<GameObject, bool>> visuals = new();
        if (turret.m_allowedAmmo is not null)
            foreach (Turret.AmmoType type in turret.m_allowedAmmo)
                if (type.m_visual) visuals.Add(new KeyValuePair<GameObject, bool>(type.m_visual, type.m_visual.activeSelf));
        return () =>
        {
            if (turret) LastAmmo(turret) = ammo;
            Exception first = null;
            foreach (KeyValuePair<GameObject, bool> item in visuals)
                if (item.Key)
                {
                    try { item.Key.SetActive(item.Value); }
                    catch (Exception exception) { first ??= exception; }
                }
            if (first != null) throw first;
        };
    }
}

[HarmonyPatch]
internal static class ProductionInput
{
    internal static bool FillAllRequested() => IsFillShortcutHeld(Plugin.FillAllKey.Value, Input.GetKey);

    /// <summary>
    /// The main key and every modifier must be held at once; with a shortcut of F plus Ctrl,
    /// holding F alone fails. A main key of None never matches.
    /// </summary>
    internal static bool IsFillShortcutHeld(KeyboardShortcut shortcut, Func<KeyCode, bool> held)
    {
        return shortcut.MainKey != KeyCode.None && held(shortcut.MainKey)
            && shortcut.Modifiers.All(held);
    }

    /// <summary>
    /// The station is taken from the switch's use target when it is a supported type, otherwise
    /// from the nearest parent, checked as cooking station, then smelter, then shield. The switch
    /// must then be that station's own fuel or input switch; fuel is true for fuel and wood
    /// switches.
    /// </summary>
    internal static bool TryResolve(Switch selected, out Component station, out bool fuel)
    {
        station = null; fuel = false;
        if (!selected) return false;
        Component route = selected.m_onUse?.Target as Component;
        if (route is not CookingStation && route is not Smelter && route is not ShieldGenerator)
        {
            route = selected.GetComponentInParent<CookingStation>();
            if (!route) route = selected.GetComponentInParent<Smelter>();
            if (!route) route = selected.GetComponentInParent<ShieldGenerator>();
        }
        if (route is CookingStation cooking)
        {
            if (ReferenceEquals(selected, cooking.m_addFuelSwitch)) fuel = true;
            else if (!ReferenceEquals(selected, cooking.m_addFoodSwitch)) return false;
        }
        else if (route is Smelter smelter)
        {
            if (ReferenceEquals(selected, smelter.m_addWoodSwitch)) fuel = true;
            else if (!ReferenceEquals(selected, smelter.m_addOreSwitch)) return false;
        }
        else if (route is ShieldGenerator shield)
        {
            if (!ReferenceEquals(selected, shield.m_addFuelSwitch)) return false;
            fuel = true;
        }
        else return false;
        station = route;
        return true;
    }

    [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
    [HarmonyPrefix]
    private static bool SwitchRepeat(Switch __instance, bool hold, ref bool __result)
    {
        // Any failed check returns true so the original Interact runs unchanged; only when all
        // pass is the held repeat swallowed with a false result.
        if (!hold || !ProductionExecution.FillAllRequested()
            || !TryResolve(__instance, out Component station, out bool fuel)
            || !ProductionPlanner.Supports(station, fuel)
            || !ProductionExecution.Available(station, false)
            || !ChestAuthority.CanQuery(station)) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Turret), "Interact")]
    [HarmonyPrefix]
    private static bool TurretRepeat(Turret __instance, bool hold, ref bool __result)
    {
        if (!hold || !ProductionExecution.FillAllRequested()
            || !ProductionPlanner.Supports(__instance, false)
            || !ProductionExecution.Available(__instance, false)
            || !ChestAuthority.CanQuery(__instance)) return true;
        __result = false;
        return false;
    }
}

internal static class ProductionAccess
{
    internal static bool CanUse(Component station, Vector3 position, long playerId)
    {
        // Unsupported, destroyed or inactive stations, and a player id of 0, are refused before
        // the view is looked up.
        if (!ProductionPlanner.Supported(station) || !station
            || station is not Behaviour { isActiveAndEnabled: true } || playerId == 0L) return false;
        ZNetView view = ProductionFacilities.View(station);
        // 25 is a squared distance, so the position must be within 5 units of the station.
        return view && view.IsValid()
            && (station.transform.position - position).sqrMagnitude <= 25f
            && ChestCatalog.HasWardAccess(station.transform.position, playerId, station, true);
    }
}

/// <summary>
/// Plain record of one removal: the amount taken, which item from which inventory, and the chest
/// and input drop involved.
/// </summary>
internal sealed class ProductionDebit
{
    internal Inventory Inventory;
    internal Container Chest;
    internal ItemDrop.ItemData Item;
    internal ItemDrop Input;
    internal int Amount;
}
