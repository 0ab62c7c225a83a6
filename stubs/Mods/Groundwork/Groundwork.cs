// Stand-in for the Groundwork mod (the mod is not available here); written from CraftFrom's callers (src/BuildingRouting.cs).
// Groundwork owns plantings (pieces that grow): each needs room from other plants, placing one too
// close is refused, and, when its config says so, Groundwork funds plantings itself from its shared
// materials (here paid as the game pays them, from the player's inventory), so CraftFrom steps aside;
// otherwise CraftFrom pays them from nearby chests. Its three patches on the game's building methods
// carry those rules.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Groundwork;

[BepInPlugin("zenritor.Groundwork", "Groundwork", "1.0.0")]
public class GroundworkPlugin : BaseUnityPlugin
{
    internal static ConfigEntry<bool> FundsPlantings;
    private readonly Harmony harmony = new("zenritor.Groundwork");

    private void Awake()
    {
        FundsPlantings = Config.Bind("Planting", "Funds plantings itself", false, new ConfigDescription("Groundwork pays plantings from its shared materials itself; off, CraftFrom pays them from nearby chests."));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Player), "HaveRequirements", [typeof(Piece), typeof(Player.RequirementMode)]),
            transpiler: new HarmonyMethod(typeof(CraftFromCompatSystem), "RequirementsTranspiler"));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Player), "PlacePiece"),
            transpiler: new HarmonyMethod(typeof(CraftFromCompatSystem), "PlacePieceTranspiler"));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Player), "TryPlacePiece"),
            prefix: new HarmonyMethod(typeof(PlayerTryPlacePieceGroundworkPatch), "Prefix"));
        CraftFromCompatSystem.Installed = true;
    }

    private void OnDestroy()
    {
        CraftFromCompatSystem.Installed = false;
        harmony.UnpatchAll(harmony.Id);
    }
}

public static class CultivationSystem
{
    /// A planting is a piece that grows; it needs this much room from other plants.
    public static bool TryGetPlanting(Piece piece, out float spacing)
    {
        spacing = piece && piece.GetComponent<Plant>() ? 2f : 0f;
        return spacing > 0f;
    }

    /// A planting whose ghost stands within its spacing of another plant.
    public static bool BlocksPlacement(Piece piece)
    {
        Player player = Player.m_localPlayer;
        if (!TryGetPlanting(piece, out float spacing) || !player || !player.m_placementGhost) return false;
        Vector3 at = player.m_placementGhost.transform.position;
        return StubRuntime.All.Any(g => g && g != player.m_placementGhost && g.activeInHierarchy && g.GetComponent<Plant>() &&
            (g.transform.position - at).sqrMagnitude < spacing * spacing);
    }
}

public static class MassPlantingSystem
{
    /// A batch of plantings Groundwork funds for one player, and whether it is placing one now.
    internal static PlantingBatch _sharedPlantingBatch;
    internal static bool _placingBatch;

    /// Whether Groundwork funds the planting itself, from its shared materials.
    public static bool UsesSharedMaterials(Player player, Piece piece) =>
        GroundworkPlugin.FundsPlantings.Value && CultivationSystem.TryGetPlanting(piece, out _);
}

public sealed class PlantingBatch
{
    public Player Player;
}

public static class PathOfValheimanCompatSystem
{
    /// With Path of Valheiman loaded, it pays plantings itself.
    public static bool OwnsPlanting(Player player, Piece piece) =>
        Chainloader.PluginInfos.ContainsKey("treextr.pathofvalheiman") && CultivationSystem.TryGetPlanting(piece, out _);
}

public static class CraftFromCompatSystem
{
    internal static bool Installed;

    /// Whether Groundwork's side of the planting hand-off is in place.
    public static bool ValidateContract() => Installed;

    /// A planting without room counts no materials (after the count in HaveRequirements).
    private static IEnumerable<CodeInstruction> RequirementsTranspiler(IEnumerable<CodeInstruction> instructions) =>
        After(instructions, i => i.operand is MethodInfo { Name: "CountItems" }, new CodeInstruction(OpCodes.Ldarg_1), CodeInstruction.Call(typeof(CraftFromCompatSystem), nameof(Room)));

    /// A made planting keeps its spacing in its ZDO (after the Instantiate in PlacePiece).
    private static IEnumerable<CodeInstruction> PlacePieceTranspiler(IEnumerable<CodeInstruction> instructions) =>
        After(instructions, i => i.operand is MethodInfo { Name: "Instantiate" }, new CodeInstruction(OpCodes.Dup), CodeInstruction.Call(typeof(CraftFromCompatSystem), nameof(Planted)));

    private static IEnumerable<CodeInstruction> After(IEnumerable<CodeInstruction> instructions, System.Func<CodeInstruction, bool> anchor, params CodeInstruction[] added)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            yield return instruction;
            if (anchor(instruction)) foreach (CodeInstruction extra in added) yield return extra;
        }
    }

    private static int Room(int count, Piece piece) => CultivationSystem.BlocksPlacement(piece) ? 0 : count;

    private static void Planted(GameObject created)
    {
        if (created.GetComponent<Piece>() is { } piece && CultivationSystem.TryGetPlanting(piece, out float spacing) &&
            created.GetComponent<ZNetView>() is { } view && view.IsValid())
            view.GetZDO().Set("groundwork_spacing", spacing);
    }
}

public static class PlayerTryPlacePieceGroundworkPatch
{
    /// A planting without room is refused with a message.
    public static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        if (!CultivationSystem.BlocksPlacement(piece)) return true;
        __instance.Message(MessageHud.MessageType.Center, "$msg_groundwork_toocloseplant");
        __result = false;
        return false;
    }
}
