/*
 * Binds by reflection the fields of Infinity Hammer's object selection and the World Edit Commands
 * undo helper. Bind resolves and type-checks every selection field for one plugin assembly.
 * IsOrdinary then reads those fields and accepts only a plain one-object selection whose chosen
 * prefab matches the live prefab and its resource costs. BindCleanup finds the undo helper and
 * caches its depth field and end-action delegate. UndoDepth and EndUndo call BindCleanup first, so
 * each throws NotSupportedException when World Edit Commands is missing or changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CraftFrom
{
    // Infinity Hammer object-selection binding and the World Edit undo
    // cleanup API.
    internal static class BuildingInfinityHammerObject
    {
        /// <summary>
        /// Assembly the selection fields came from; it is set last in Bind, so a failed bind is
        /// retried on the next call.
        /// </summary>
        private static Assembly bound;
        private static Assembly undoSource;
        private static Type selectionType;
        private static FieldInfo objects, selectedPrefab, singleUse, usesRoot, height, paint;
        private static FieldInfo zoops, zoopsX, zoopsY, zoopsZ, objectPrefab, objectData;
        private static FieldInfo undoDepth;
        private static Action endUndo;

        /// <summary>
        /// Reads the static SubStack counter of the undo helper, binding it first.
        /// </summary>
        internal static int UndoDepth
        {
            get
            {
                BindCleanup();
                return (int)undoDepth.GetValue(null);
            }
        }

        internal static void EndUndo()
        {
            BindCleanup();
            endUndo();
        }

        internal static void Bind(Assembly source)
        {
            // Bindings are reused only when the same plugin assembly is passed again.
            if (bound == source)
                return;
            bound = null;
            selectionType = source.GetType("InfinityHammer.ObjectSelection", true);
            var baseType = source.GetType("InfinityHammer.BaseSelection", true);
            var objectType = source.GetType("InfinityHammer.SelectedObject", true);
            // ObjectSelection must derive from BaseSelection because base-declared fields such as
            // SelectedPrefab and SingleUse are read from its instances.
            if (!baseType.IsAssignableFrom(selectionType))
                throw Changed("selection type is unavailable");
            // The expected field types make a changed layout throw here instead of misreading
            // values later; Objects must be exactly a List of SelectedObject.
            objects = Field(selectionType, "Objects", typeof(List<>).MakeGenericType(objectType));
            selectedPrefab = Field(baseType, "SelectedPrefab", typeof(GameObject));
            singleUse = Field(baseType, "SingleUse", typeof(bool));
            usesRoot = Field(selectionType, "<UsesSelectionRoot>k__BackingField", typeof(bool));
            // Terrain info and object data are only compared with null in IsOrdinary, so their
            // types are left open here.
            height = Field(selectionType, "TerrainHeightInfo");
            paint = Field(selectionType, "TerrainPaintInfo");
            zoops = Field(selectionType, "Zoops", typeof(Dictionary<Vector3Int, GameObject>));
            zoopsX = Field(selectionType, "ZoopsX", typeof(int));
            zoopsY = Field(selectionType, "ZoopsY", typeof(int));
            zoopsZ = Field(selectionType, "ZoopsZ", typeof(int));
            // Prefab is an int hash that IsOrdinary passes to ZNetScene.GetPrefab.
            objectPrefab = Field(objectType, "Prefab", typeof(int));
            objectData = Field(objectType, "Data");
            // A value-type field could never be null, so the null checks in IsOrdinary would
            // always pass; such fields are rejected.
            if (height.FieldType.IsValueType || paint.FieldType.IsValueType || objectData.FieldType.IsValueType)
                throw Changed("optional selection data is unavailable");
            bound = source;
        }

        internal static void BindCleanup()
        {
            Assembly worldEdit = null;
            // The registered plugin instance is preferred; otherwise any loaded assembly named
            // WorldEditCommands is used.
            if (Chainloader.PluginInfos.TryGetValue("world_edit_commands", out var plugin) && plugin.Instance)
                worldEdit = plugin.Instance.GetType().Assembly;
            worldEdit ??= AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "WorldEditCommands");
            if (worldEdit == null)
                throw Changed("undo provider is unavailable");
            // The lookup runs on every call, so a different assembly forces a rebind while the
            // same one reuses the cached members.
            if (undoSource == worldEdit && undoDepth != null && endUndo != null)
                return;
            var helper = worldEdit.GetType("WorldEditCommands.UndoHelper", true);
            var subStack = AccessTools.DeclaredField(helper, "SubStack");
            var endSubAction = AccessTools.DeclaredMethod(helper, "EndSubAction", Type.EmptyTypes);
            // SubStack must be a static int, and EndSubAction must be a static, non-generic,
            // parameterless void method.
            if (subStack == null || !subStack.IsStatic || subStack.FieldType != typeof(int) ||
                endSubAction == null || !endSubAction.IsStatic || endSubAction.IsGenericMethod || endSubAction.ReturnType != typeof(void) ||
                endSubAction.GetParameters().Length != 0)
                throw Changed("undo cleanup API is unavailable");
            // The cached fields change only after the delegate is built, so a failure leaves the
            // previous binding in place.
            var function = AccessTools.MethodDelegate<Action>(endSubAction);
            undoDepth = subStack;
            endUndo = function;
            undoSource = worldEdit;
        }

        // Null-data selection of one live prefab with the same count,
        // placement flags, and prefab costs.
        internal static bool IsOrdinary(object current)
        {
            // An exact type match excludes subclasses of ObjectSelection, and without a ZNetScene
            // there is no live prefab to compare against.
            if (current == null || current.GetType() != selectionType || !ZNetScene.instance)
                return false;
            // A single-use flag, a selection root, terrain height or paint data, a nonzero zoop
            // count, any zoop entry, or an object count other than one rejects the selection.
            if ((bool)singleUse.GetValue(current) || (bool)usesRoot.GetValue(current) ||
                height.GetValue(current) != null || paint.GetValue(current) != null ||
                (int)zoopsX.GetValue(current) != 0 || (int)zoopsY.GetValue(current) != 0 ||
                (int)zoopsZ.GetValue(current) != 0 ||
                zoops.GetValue(current) is not IDictionary zoopObjects || zoopObjects.Count != 0 ||
                objects.GetValue(current) is not IList selectedObjects || selectedObjects.Count != 1)
                return false;
            var selected = selectedObjects[0];
            if (selected == null || objectData.GetValue(selected) != null)
                return false;
            // The stored hash is resolved against the scene's registered prefabs; an unknown hash
            // yields null and fails the check below.
            var id = (int)objectPrefab.GetValue(selected);
            var origin = ZNetScene.instance.GetPrefab(id);
            var chosen = selectedPrefab.GetValue(current) as GameObject;
            // The origin must carry a ZNetView, neither prefab may carry a DungeonGenerator, and
            // both names must match after Utils.GetPrefabName.
            if (!origin || !chosen || !origin.GetComponent<ZNetView>() ||
                origin.GetComponent<DungeonGenerator>() || chosen.GetComponent<DungeonGenerator>() ||
                Utils.GetPrefabName(chosen) != Utils.GetPrefabName(origin))
                return false;
            var originPiece = origin.GetComponent<Piece>();
            var chosenPiece = chosen.GetComponent<Piece>();
            // Both prefabs need a Piece, and their requirement arrays must agree row by row.
            return originPiece && chosenPiece && SameCosts(originPiece.m_resources, chosenPiece.m_resources);
        }

        private static bool SameCosts(Piece.Requirement[] first, Piece.Requirement[] second)
        {
            // Two null arrays also compare unequal, so a piece without a resource array never
            // counts as ordinary.
            if (first == null || second == null || first.Length != second.Length)
                return false;
            // Order matters: Wood 2 then Stone 1 against Stone 1 then Wood 2 fails at the first
            // row, even though the totals match.
            for (var i = 0; i < first.Length; i++)
            {
                var a = first[i];
                var b = second[i];
                if (a == null || b == null)
                {
                    // A null row matches only another null row at the same index.
                    if (a != b)
                        return false;
                }
                else if (a.m_resItem != b.m_resItem || a.m_amount != b.m_amount ||
                         a.m_upgraderResource != b.m_upgraderResource)
                    return false;
            }
            return true;
        }

        private static FieldInfo Field(Type type, string name, Type expected = null)
        {
            var field = AccessTools.Field(type, name);
            // AccessTools.Field also searches base types; static fields and fields of an
            // unexpected type are rejected.
            if (field == null || field.IsStatic || (expected != null && field.FieldType != expected))
                throw Changed("selection field is unavailable: " + name);
            return field;
        }

        private static NotSupportedException Changed(string reason)
        {
            return new NotSupportedException("Infinity Hammer " + reason + ".");
        }

        /// <summary>
        /// Clears both bindings, so the next Bind or BindCleanup looks everything up again.
        /// </summary>
        internal static void Reset()
        {
            undoSource = null;
            bound = null;
            selectionType = null;
            undoDepth = null;
            objectData = null;
            objectPrefab = null;
            zoopsZ = null;
            zoopsY = null;
            zoopsX = null;
            zoops = null;
            paint = null;
            height = null;
            usesRoot = null;
            singleUse = null;
            selectedPrefab = null;
            objects = null;
            endUndo = null;
        }
    }
}
