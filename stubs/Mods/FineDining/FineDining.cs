// Stand-in for the FineDining mod (the mod is not available here); written from CraftFrom's callers (src/ProductionExecution.cs).
// FineDining gives cooking experience itself: a slot remembers the player who put the food on
// (its cook), and the cook gains experience when the done food is taken off.
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FineDining;

[BepInPlugin("zenritor.FineDining", "FineDining", "1.0.0")]
public class FineDiningPlugin : BaseUnityPlugin
{
    private readonly Harmony harmony = new("zenritor.FineDining");

    private void Awake()
    {
        harmony.CreateClassProcessor(typeof(CookingStationPlannedAddPatch)).Patch();
        harmony.CreateClassProcessor(typeof(CookingStationSlotPlanPatch)).Patch();
        harmony.CreateClassProcessor(typeof(CookingStationPlannedExperiencePatch)).Patch();
        ProductionIntegration.Installed = true;
    }

    private void OnDestroy()
    {
        ProductionIntegration.Installed = false;
        harmony.UnpatchAll(harmony.Id);
    }

    /// The station's key for the cook (player ID) of a slot.
    internal static string Cook(int slot) => "FineDining.cook" + slot;

    /// Puts a call to method(station, user) in front of a station method that takes the user first.
    internal static IEnumerable<CodeInstruction> CallFirst(IEnumerable<CodeInstruction> instructions, string method)
    {
        yield return new CodeInstruction(OpCodes.Ldarg_0);
        yield return new CodeInstruction(OpCodes.Ldarg_1);
        yield return CodeInstruction.Call(typeof(FineDiningPlugin), method);
        foreach (CodeInstruction instruction in instructions) yield return instruction;
    }

    private static CookingStation adding;
    private static long addingCook;

    /// A local add: remembers which player puts food on this station.
    private static void Adding(CookingStation station, Humanoid user) =>
        (adding, addingCook) = (station, user is Player player ? player.GetPlayerID() : 0L);

    /// Taking done food off: its cook, when that is the user, gains cooking experience.
    private static void Taking(CookingStation station, Humanoid user)
    {
        ZNetView view = station.GetComponent<ZNetView>();
        if (user is not Player player || !view || !view.IsValid() || station.m_skill == Skills.SkillType.None) return;
        ZDO zdo = view.GetZDO();
        for (int i = 0; i < station.m_slots.Length; i++)
        {
            string name = zdo.GetString("slot" + i, "");
            if (name == "" || !station.IsItemDone(name)) continue;
            bool burnt = station.m_overCookedItem && name == station.m_overCookedItem.gameObject.name;
            if (!burnt && zdo.GetLong(Cook(i), 0L) == player.GetPlayerID()) player.RaiseSkill(station.m_skill, 1f);
            return;
        }
    }

    /// On the station's owner: the free slot about to take the food gets its cook.
    internal static void Plan(CookingStation station, long sender)
    {
        ZNetView view = station.GetComponent<ZNetView>();
        int slot = view && view.IsOwner() ? station.GetFreeSlot() : -1;
        if (slot < 0) return;
        long cook = adding == station && sender == ZNet.GetUID() ? addingCook : sender;
        view.GetZDO().Set(Cook(slot), cook);
    }
}

public static class ProductionIntegration
{
    internal static bool Installed;

    /// While FineDining's cooking patches are in place it gives the cooking experience.
    public static bool HandlesCookingExperience => Installed;
}

[HarmonyPatch(typeof(CookingStation), "CookItem")]
public static class CookingStationPlannedAddPatch
{
    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        FineDiningPlugin.CallFirst(instructions, "Adding");
}

[HarmonyPatch(typeof(CookingStation), "RPC_AddItem")]
public static class CookingStationSlotPlanPatch
{
    public static void Prefix(CookingStation __instance, long sender, string itemName) => FineDiningPlugin.Plan(__instance, sender);
}

[HarmonyPatch(typeof(CookingStation), "OnInteract")]
public static class CookingStationPlannedExperiencePatch
{
    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        FineDiningPlugin.CallFirst(instructions, "Taking");
}
