// Stand-in for the STUWard mod (the mod is not available here); written from CraftFrom's callers (src/WardAccess.cs, src/ChestCatalog.cs).
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace STUWard;

[BepInPlugin("zenritor.STUWard", "STUWard", "1.0.0")]
public class STUWardPlugin : BaseUnityPlugin
{
    private readonly Harmony harmony = new("zenritor.STUWard");

    // Inside a restriction scope, a managed ward that leaves that kind open grants the game's ward check.
    private void Awake() => harmony.Patch(AccessTools.Method(typeof(PrivateArea), nameof(PrivateArea.CheckAccess)),
        postfix: new HarmonyMethod(typeof(WardAccess), nameof(WardAccess.OpenInScope)));

    private void OnDestroy() => harmony.UnpatchAll(harmony.Id);
}

/// What a managed ward can restrict.
public enum RestrictionOption { Containers }

/// A game ward (PrivateArea) that STUWard manages: the ward holds position, radius, creator and
/// permitted players; this adds which kinds it leaves open to everyone (ZDO "stu_open_"+kind).
public class ManagedWard : MonoBehaviour
{
    internal static readonly List<ManagedWard> All = new();
    internal PrivateArea Area;

    private void Awake()
    {
        Area = GetComponent<PrivateArea>();
        All.Add(this);
    }

    private void OnDestroy() => All.Remove(this);

    public void SetOpen(RestrictionOption option, bool open) => GetComponent<ZNetView>().GetZDO().Set("stu_open_" + option, open);

    internal bool Covers(Vector3 point, float radius) => Area && Area.IsEnabled() && Area.IsInside(point, radius);

    internal bool Open(RestrictionOption option) => GetComponent<ZNetView>().GetZDO().GetBool("stu_open_" + option, false);

    internal bool Grants(RestrictionOption option, long playerID) =>
        Open(option) || GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_creator, 0L) == playerID || Area.IsPermitted(playerID);
}

public static class WardAccessApi
{
    /// False when no managed ward covers the chest; otherwise allowed is STUWard's verdict.
    public static bool TryCheckContainerAccess(Container chest, long playerID, out bool allowed)
    {
        Vector3 point = chest.transform.position;
        bool inside = IsInsideActiveWard(point);
        allowed = inside && WardAccess.CheckRestrictionAccess(RestrictionOption.Containers, point, 0f, playerID, false, false);
        return inside;
    }

    public static bool IsManagedWard(PrivateArea area) => area && area.GetComponent<ManagedWard>();

    public static bool IsInsideActiveWard(Vector3 point) => ManagedWard.All.Exists(w => w && w.Covers(point, 0f));
}

public static class WardAccess
{
    private static RestrictionOption? scope;

    public readonly struct RestrictionScope(RestrictionOption? previous) : IDisposable
    {
        public void Dispose() => scope = previous;
    }

    public static RestrictionScope EnterRestrictionScope(RestrictionOption option)
    {
        var entered = new RestrictionScope(scope);
        scope = option;
        return entered;
    }

    /// Allowed when no enabled managed ward covers the point, or one that covers it grants.
    public static bool CheckRestrictionAccess(RestrictionOption option, Vector3 point, float radius, long playerID, bool flash, bool wardCheck)
    {
        bool covered = false;
        foreach (ManagedWard ward in ManagedWard.All)
        {
            if (!ward || !ward.Covers(point, radius)) continue;
            if (ward.Grants(option, playerID)) return true;
            covered = true;
        }
        return !covered;
    }

    internal static void OpenInScope(Vector3 point, float radius, ref bool __result)
    {
        if (!__result && scope is { } option)
            __result = ManagedWard.All.Exists(w => w && w.Covers(point, radius) && w.Open(option));
    }
}
