/*
 * Decides, by reflection into the loaded Infinity Hammer plugin assembly, whether building costs
 * should be left to that plugin, and holds a delegate to its Placing.GetPrefab callback. Delegated
 * first binds the selection and no-cost queries through BindRouting. For a selection that is not
 * the base type, it then asks BuildingInfinityHammerObject whether the selection is an ordinary
 * single-prefab one. ObservePrefabAdapter records what a code scan found about the prefab
 * callback, and those flags feed later Delegated calls. Bindings are cached per plugin assembly in
 * static fields and dropped by Reset.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CraftFrom
{
    // Binds the Infinity Hammer selection and cost queries and its prefab
    // callback by reflection.
    internal static class BuildingInfinityHammer
    {
        /// <summary>
        /// Plugin key looked up in Chainloader.PluginInfos by Source.
        /// </summary>
        private const string Id = "infinity_hammer";
        private static Assembly routed;
        private static Type baseSelection;
        private static Func<object> selection;
        private static Func<bool> noCost;
        private static FieldInfo singleUse;
        private static MethodInfo prefabCallback;
        private static Func<GameObject, Vector3, Quaternion, GameObject> transformPrefab;
        /// <summary>
        /// Set by ObservePrefabAdapter; while the unavailable flag is set, Delegated returns true.
        /// </summary>
        private static bool prefabAdapterPresent;
        private static bool prefabAdapterUnavailable;

        private static Assembly Source()
        {
            // A registered plugin whose Instance is missing or destroyed counts as absent, through
            // Unity's object truthiness.
            return Chainloader.PluginInfos.TryGetValue(Id, out var plugin) && plugin.Instance
                ? plugin.Instance.GetType().Assembly
                : null;
        }

        private static bool Signature(MethodInfo method, Type result, params Type[] arguments)
        {
            // Parameter types must match exactly and in order, so a method with an extra or
            // reordered argument is rejected.
            return method != null && method.IsStatic && !method.IsGenericMethod && method.ReturnType == result
                && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(arguments);
        }

        private static void BindRouting(Assembly source)
        {
            if (routed == source)
                return;
            // Cleared first so that if any lookup below throws, the next call does not take the
            // early return with half-bound fields.
            routed = null;
            // GetType with throwOnError true raises TypeLoadException for a missing type instead
            // of returning null.
            baseSelection = source.GetType("InfinityHammer.BaseSelection", true);
            var getSelection = AccessTools.DeclaredMethod(source.GetType("InfinityHammer.Selection", true), "Get");
            var getNoCost = AccessTools.DeclaredMethod(source.GetType("InfinityHammer.Configuration", true), "get_NoResourceCost");
            // Get must be a static, parameterless method returning exactly BaseSelection, and the
            // NoResourceCost getter must be a static, parameterless bool.
            if (!Signature(getSelection, baseSelection) || !Signature(getNoCost, typeof(bool)))
                throw Changed("selection/cost query is unavailable");
            singleUse = AccessTools.DeclaredField(baseSelection, "SingleUse");
            if (singleUse == null || singleUse.IsStatic || singleUse.FieldType != typeof(bool))
                throw Changed("selection state is unavailable");
            selection = AccessTools.MethodDelegate<Func<object>>(getSelection);
            noCost = AccessTools.MethodDelegate<Func<bool>>(getNoCost);
            routed = source;
        }

        /// <summary>
        /// Returns false only when the plugin is loaded, costs are on, the selection is a
        /// non-single-use BaseSelection or an ordinary object selection, and the prefab adapter is
        /// not marked unavailable.
        /// </summary>
        internal static bool Delegated(bool recheck = false)
        {
            var source = Source();
            if (source == null)
                return false;
            try
            {
                // Bind the whole routing component before consulting the values,
                // even when No Construction Cost answers the first query.
                BindRouting(source);
                if (noCost())
                    return true;
                var current = selection();
                // A null selection or a single-use one returns true.
                if (current == null || (bool)singleUse.GetValue(current))
                    return true;
                // Only a subclass of BaseSelection needs the object-selection check; the base type
                // itself falls through.
                if (current.GetType() != baseSelection)
                {
                    BuildingInfinityHammerObject.Bind(source);
                    if (!BuildingInfinityHammerObject.IsOrdinary(current))
                        return true;
                }
                if (prefabAdapterUnavailable)
                    return true;
                // When a prefab adapter was seen, the World Edit undo API must bind; if it cannot,
                // the throw is caught and the result becomes true.
                if (prefabAdapterPresent)
                    BuildingInfinityHammerObject.BindCleanup();
                return false;
            }
            catch { return true; }
        }

        internal static bool IsPrefabCallback(MethodInfo method)
        {
            // Null-conditional access makes a null method return false before Signature runs.
            return method?.DeclaringType?.FullName == "InfinityHammer.Placing" && method.Name == "GetPrefab"
                && Signature(method, typeof(GameObject), typeof(GameObject), typeof(Vector3), typeof(Quaternion));
        }

        internal static bool TryBindPrefabCallback(MethodInfo method)
        {
            if (!IsPrefabCallback(method))
                return false;
            if (prefabCallback == method && transformPrefab != null)
                return true;
            try
            {
                // The fields are assigned only after the delegate is created, so a failed bind
                // keeps any earlier callback.
                var function = AccessTools.MethodDelegate<Func<GameObject, Vector3, Quaternion, GameObject>>(method);
                prefabCallback = method;
                transformPrefab = function;
                return true;
            }
            catch { return false; }
        }

        internal static void ObservePrefabAdapter(bool rawSeen, bool wrappedSeen, bool failed)
        {
            // A raw call sets availability from the failed flag alone. A wrapped call only adds
            // unavailability when no callback delegate is bound, so a wrapped-only scan never
            // clears an earlier unavailable mark. Seeing neither clears both flags.
            if (rawSeen)
            {
                prefabAdapterPresent = true;
                prefabAdapterUnavailable = failed;
            }
            else if (wrappedSeen)
            {
                prefabAdapterPresent = true;
                prefabAdapterUnavailable |= transformPrefab == null;
            }
            else
            {
                prefabAdapterPresent = false;
                prefabAdapterUnavailable = false;
            }
        }

        internal static bool HasUnwrappedPrefabCallback(System.Collections.Generic.IEnumerable<CodeInstruction> code)
        {
            var source = Source();
            // Matches a call instruction to Placing.GetPrefab declared in the Infinity Hammer
            // assembly; when the plugin is absent the answer is false.
            return source != null && code.Any(instruction =>
                instruction.operand is MethodInfo method
                && method.DeclaringType?.Assembly == source
                && method.DeclaringType.FullName == "InfinityHammer.Placing"
                && method.Name == "GetPrefab"
                && instruction.Calls(method));
        }

        internal static GameObject TransformPrefab(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            // Binds lazily on first use by looking the method up in the plugin assembly; a missing
            // plugin or method gives a null method, which fails IsPrefabCallback and throws.
            if (transformPrefab == null)
            {
                var source = Source();
                if (!TryBindPrefabCallback(AccessTools.DeclaredMethod(source?.GetType("InfinityHammer.Placing"), "GetPrefab")))
                    throw Changed("original prefab callback is unavailable");
            }
            return transformPrefab(prefab, position, rotation);
        }

        private static NotSupportedException Changed(string reason)
        {
            return new NotSupportedException("Infinity Hammer " + reason + ".");
        }

        /// <summary>
        /// Clears the routing and object-selection bindings; the prefab callback delegate and the
        /// adapter flags are kept.
        /// </summary>
        internal static void Reset()
        {
            routed = null;
            baseSelection = null;
            selection = null;
            noCost = null;
            singleUse = null;
            BuildingInfinityHammerObject.Reset();
        }
    }
}
