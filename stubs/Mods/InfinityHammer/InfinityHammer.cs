// Stand-in for the Infinity Hammer mod (the mod is not available here); written from CraftFrom's callers
// (src/BuildingInfinityHammer.cs, src/BuildingInfinityHammerObject.cs, src/BuildingExecution.cs).
// The hammer's selection holds the prefab it places. Its patch on Player.PlacePiece asks
// Placing.GetPrefab for the prefab to make (the selected one; its ZDO is prepared and a World Edit
// Commands undo step opened) and hands the made object to Placing.Postprocess (the undo step is
// closed and a single-use selection ends).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace InfinityHammer;

[BepInPlugin("infinity_hammer", "InfinityHammer", "1.0.0")]
public class InfinityHammerPlugin : BaseUnityPlugin
{
    private readonly Harmony harmony = new("infinity_hammer");

    private void Awake() => harmony.CreateClassProcessor(typeof(PlacePiecePatch)).Patch();

    private void OnDestroy()
    {
        harmony.UnpatchAll(harmony.Id);
        Selection.Set(null);
    }
}

public static class Configuration
{
    /// Whether the hammer places without paying.
    public static bool NoResourceCost { get; set; }
}

/// The plain selection: the hammer's own piece.
public class BaseSelection
{
    public GameObject SelectedPrefab;
    public bool SingleUse;
}

/// Picked objects: their prefabs and data, zoop copies along the axes and terrain settings.
public class ObjectSelection : BaseSelection
{
    public List<SelectedObject> Objects = new();
    public bool UsesSelectionRoot { get; set; }
    public object TerrainHeightInfo;
    public object TerrainPaintInfo;
    public Dictionary<Vector3Int, GameObject> Zoops = new();
    public int ZoopsX, ZoopsY, ZoopsZ;
}

public class SelectedObject
{
    /// The prefab's hash, as ZNetScene knows it.
    public int Prefab;
    /// The object's own data (none for a plain prefab).
    public ZPackage Data;
}

public static class Selection
{
    private static readonly BaseSelection Plain = new();
    private static BaseSelection current;

    public static BaseSelection Get() => current ?? Plain;

    public static void Set(BaseSelection selection) => current = selection;
}

public static class Placing
{
    private static bool undoOpen;

    /// The prefab PlacePiece makes: the selected one for picked objects (its ZDO prepared here),
    /// else the piece's own. Each placement is one undo sub-action.
    public static GameObject GetPrefab(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        if (Selection.Get() is ObjectSelection { SelectedPrefab: { } selected })
        {
            prefab = selected;
            ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO(position, Utils.GetPrefabName(prefab).GetStableHashCode());
        }
        if (Undo() is { } undo)
        {
            undo.GetMethod("BeginSubAction")!.Invoke(null, null);
            undoOpen = true;
        }
        return prefab;
    }

    /// After the object is made: the undo step closes and a single-use selection ends.
    public static void Postprocess(GameObject created)
    {
        if (undoOpen && Undo() is { } undo) undo.GetMethod("EndSubAction")!.Invoke(null, null);
        undoOpen = false;
        if (Selection.Get().SingleUse) Selection.Set(null);
    }

    private static System.Type Undo() =>
        Chainloader.PluginInfos.TryGetValue("world_edit_commands", out PluginInfo info) && info.Instance
            ? info.Instance.GetType().Assembly.GetType("WorldEditCommands.UndoHelper")
            : null;
}

[HarmonyPatch(typeof(Player), "PlacePiece")]
public static class PlacePiecePatch
{
    /// Instantiate(prefab, pos, rot) becomes Instantiate(GetPrefab(prefab, pos, rot), pos, rot),
    /// followed by Postprocess on the made object.
    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        int at = code.FindIndex(i => i.operand is MethodInfo { Name: "Instantiate" } method && method.DeclaringType == typeof(Object));
        code.Insert(at + 1, new CodeInstruction(OpCodes.Dup));
        code.Insert(at + 2, CodeInstruction.Call(typeof(Placing), nameof(Placing.Postprocess)));
        // pos and rot are the last two loads before the call.
        code.InsertRange(at - 2, [new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Ldarg_3),
            CodeInstruction.Call(typeof(Placing), nameof(Placing.GetPrefab))]);
        return code;
    }
}
