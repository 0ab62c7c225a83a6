/*
 * Checks at runtime that the Harmony patches on five native Player building methods still have the
 * layout the shared-material building path relies on, and caches a yes/no answer. Verify takes a
 * snapshot of every patch on those targets through Collect and requires each RequiredPatches hook
 * exactly once under this mod's owner id. Only when that snapshot differs from the last accepted
 * one does it inspect the current patched IL through CheckInstructions and confirm the depth-guard
 * prefix sorts first. The answer is cached for one second of unscaled time, each distinct failure
 * message is logged once, and Reset clears all of this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CraftFrom
{
    internal static class BuildingContracts
    {
        /// <summary>
        /// Native Player methods whose patch lists are checked. A method that cannot be resolved
        /// stays null, and Collect and Verify turn that into a failure rather than an exception
        /// here.
        /// </summary>
        private static readonly MethodInfo Update = AccessTools.DeclaredMethod(typeof(Player), "UpdatePlacement");
        private static readonly MethodInfo TryPlace = AccessTools.DeclaredMethod(typeof(Player), "TryPlacePiece");
        private static readonly MethodInfo Place = AccessTools.DeclaredMethod(typeof(Player), "PlacePiece");
        private static readonly MethodInfo AvailablePieces = AccessTools.DeclaredMethod(typeof(Player), "UpdateAvailablePiecesList");
        /// <summary>
        /// The overload taking a Piece and a RequirementMode is named explicitly so that no other
        /// HaveRequirements overload can be picked.
        /// </summary>
        private static readonly MethodInfo Requirements = AccessTools.DeclaredMethod(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) });
        /// <summary>
        /// This order fixes the order of entries Collect produces, and the position-by-position
        /// snapshot comparison in Verify depends on it.
        /// </summary>
        private static readonly MethodInfo[] Targets = new[] { Update, TryPlace, Place, Requirements, AvailablePieces };

        /// <summary>
        /// One hook expected on a target: the patched native method, the patch method resolved by
        /// name on its declaring type, and the patch kind.
        /// </summary>
        private readonly struct Required
        {
            internal readonly MethodInfo Target;
            internal readonly MethodInfo Method;
            internal readonly Kind Kind;

            internal Required(MethodInfo target, Type type, string name, Kind kind)
            {
                Target = target;
                // A null type, for example when the nested Requirements class lookup fails, leaves
                // Method null, which Verify reports as a missing hook.
                Method = type == null ? null : AccessTools.DeclaredMethod(type, name);
                Kind = kind;
            }
        }

        /// <summary>
        /// Each row must match exactly one collected entry owned by Owner. The last three rows
        /// point at the private nested Requirements class in BuildingDisplay.
        /// </summary>
        private static readonly Required[] RequiredPatches =
        {
            new Required(Update, typeof(BuildingExecution), "EnterPlacement", Kind.Prefix),
            new Required(Update, typeof(BuildingExecution), "LeavePlacement", Kind.Finalizer),
            new Required(Update, typeof(BuildingExecution), "PlacementCalls", Kind.Transpiler),
            new Required(TryPlace, typeof(BuildingExecution), "Provenance", Kind.Transpiler),
            new Required(Place, typeof(BuildingExecution), "GuardPlacement", Kind.Prefix),
            new Required(Place, typeof(BuildingExecution), "Receipt", Kind.Transpiler),
            new Required(Place, typeof(BuildingExecution), "InfinitySelectionGuard", Kind.Transpiler),
            new Required(AvailablePieces, typeof(BuildingExecution), "InventoryPreview", Kind.Transpiler),
            new Required(Requirements, typeof(BuildingDisplay).GetNestedType("Requirements", BindingFlags.NonPublic), "Prefix", Kind.Prefix),
            new Required(Requirements, typeof(BuildingDisplay).GetNestedType("Requirements", BindingFlags.NonPublic), "Finalizer", Kind.Finalizer),
            new Required(Requirements, typeof(BuildingDisplay).GetNestedType("Requirements", BindingFlags.NonPublic), "Transpiler", Kind.Transpiler)
        };

        /// <summary>
        /// Flattened copy of one Harmony Patch tied to its target and kind, so that two snapshots
        /// can be compared field by field.
        /// </summary>
        private readonly struct Entry
        {
            internal readonly MethodInfo Target;
            internal readonly MethodInfo Method;
            internal readonly string Owner;
            internal readonly string Before;
            internal readonly string After;
            internal readonly int Priority;
            internal readonly int Index;
            internal readonly Kind Kind;

            internal Entry(MethodInfo target, Patch patch, Kind kind)
            {
                Target = target;
                Method = patch.PatchMethod;
                Owner = patch.owner;
                Kind = kind;
                Priority = patch.priority;
                Index = patch.index;
                // Ordering hints are joined with '|' so they compare as plain strings, and a null
                // array compares equal to an empty one.
                Before = string.Join("|", patch.before ?? Array.Empty<string>());
                After = string.Join("|", patch.after ?? Array.Empty<string>());
            }

            /// <summary>
            /// Any difference in target, method, owner, kind, priority, index or ordering hints
            /// counts as a change and forces the full checks to run again.
            /// </summary>
            internal bool Same(Entry other)
            {
                return Target == other.Target
                    && Method == other.Method
                    && Owner == other.Owner
                    && Kind == other.Kind
                    && Priority == other.Priority
                    && Index == other.Index
                    && Before == other.Before
                    && After == other.After;
            }
        }

        private enum Kind
        {
            Prefix,
            Postfix,
            Transpiler,
            Finalizer,
            ILManipulator
        }

        private const string Owner = "zenritor.CraftFrom.Building";
        private const string FineDining = "zenritor.FineDining";
        /// <summary>
        /// The last snapshot that passed every instruction check. It is null before the first
        /// success and after Reset.
        /// </summary>
        private static List<Entry> verifiedGraph;
        private static bool result;
        /// <summary>
        /// Unscaled time until which Verify returns the cached result. Negative infinity makes the
        /// first call run the checks.
        /// </summary>
        private static float expires = float.NegativeInfinity;
        /// <summary>
        /// The last failure message already logged, so a failure that keeps repeating warns only
        /// once.
        /// </summary>
        private static string warned;

        internal static string Failure { get; private set; }

        /// <summary>
        /// Pass recheck to bypass the cache. Example: a call at unscaledTime 10.3 sets expires to
        /// 11.3, and any call before then returns the stored result, even when that result is
        /// false.
        /// </summary>
        internal static bool Verify(bool recheck = false)
        {
            if (!recheck && Time.unscaledTime < expires) return result;
            // The window is renewed before the checks run, so a failed check is also cached for
            // one second.
            expires = Time.unscaledTime + 1f;
            try
            {
                var graph = Collect();
                foreach (var required in RequiredPatches)
                {
                    // Only entries owned by Owner are counted. A count of zero means the hook is
                    // absent and a count of two means it was applied twice; either one fails.
                    if (required.Target == null || required.Method == null ||
                        graph.Count(p => p.Target == required.Target && p.Method == required.Method && p.Kind == required.Kind && p.Owner == Owner) != 1)
                        throw new NotSupportedException("Required building hook is missing: " + (required.Method?.Name ?? "unknown") + ".");
                }
                // The IL checks run only when the snapshot differs in length or in any entry at
                // the same position from the last verified one. An unchanged graph goes straight
                // to success.
                if (verifiedGraph == null || graph.Count != verifiedGraph.Count || graph.Where((entry, index) => !entry.Same(verifiedGraph[index])).Any())
                {
                    CheckInstructions();
                    var guard = RequiredPatches.Single(p => p.Target == Requirements && p.Kind == Kind.Prefix).Method;
                    // Harmony's own ordering rules sort the current HaveRequirements prefixes. The
                    // first one must be the depth-counting Prefix, which has priority
                    // int.MaxValue, so requirementsDepth is raised before any other prefix runs.
                    if (PatchProcessor.GetSortedPatchMethods(Requirements, Harmony.GetPatchInfo(Requirements).Prefixes.ToArray()).FirstOrDefault() != guard)
                        throw new NotSupportedException("The material-query depth guard must run before other requirements prefixes.");
                    // The snapshot is stored only after every check passes, so a failed check runs
                    // again next time even if the graph has not changed.
                    verifiedGraph = graph;
                }
                Failure = null; warned = null;
                return result = true;
            }
            catch (Exception e)
            {
                // The innermost exception's message becomes Failure and is also what the
                // once-per-message warning compares.
                Failure = e.GetBaseException().Message;
                if (warned != Failure) { warned = Failure; Plugin.Log?.LogWarning("Nearby-chest building suspended: " + Failure + " Existing crafting and native building remain available."); }
                return result = false;
            }
        }

        /// <summary>
        /// Builds the snapshot in a fixed order: Targets order first, then the prefix, postfix,
        /// transpiler, finalizer and ILManipulator lists, each in the order Harmony stores it. A
        /// null target aborts the whole check.
        /// </summary>
        private static List<Entry> Collect()
        {
            var result = new List<Entry>();
            foreach (var target in Targets)
            {
                if (target == null) throw new MissingMethodException("A native building method is unavailable.");
                var info = Harmony.GetPatchInfo(target);
                // A target with no patch info adds nothing, which leaves the required-hook loop in
                // Verify to report what is missing.
                if (info == null) continue;
                result.AddRange(info.Prefixes.Select(p => new Entry(target, p, Kind.Prefix)));
                result.AddRange(info.Postfixes.Select(p => new Entry(target, p, Kind.Postfix)));
                result.AddRange(info.Transpilers.Select(p => new Entry(target, p, Kind.Transpiler)));
                result.AddRange(info.Finalizers.Select(p => new Entry(target, p, Kind.Finalizer)));
                result.AddRange(info.ILManipulators.Select(p => new Entry(target, p, Kind.ILManipulator)));
            }
            return result;
        }

        /// <summary>
        /// Reads the current patched IL of each target and asserts the call counts and relative
        /// positions of the helper calls the transpilers insert. It throws NotSupportedException at
        /// the first mismatch.
        /// </summary>
        private static void CheckInstructions()
        {
            MethodInfo Find(Type type, string name) { return AccessTools.DeclaredMethod(type, name); }
            void Exactly(List<CodeInstruction> code, MethodInfo method, int count)
            {
                // A helper that could not be resolved fails here too, instead of silently matching
                // a required count of zero.
                if (method == null || code.Count(i => i.Calls(method)) != count)
                    throw new NotSupportedException("Active building call shape changed: " + method?.Name + ".");
            }

            var placement = PatchProcessor.GetCurrentInstructions(Update);
            var query = Find(typeof(BuildingDisplay), "CheckForPlacement");
            var build = Find(typeof(BuildingExecution), "TryBuild");
            var consume = Find(typeof(BuildingExecution), "Consume");
            Exactly(placement, query, 1); Exactly(placement, build, 1); Exactly(placement, consume, 1);
            // UpdatePlacement's IL must no longer call TryPlacePiece or ConsumeResources directly,
            // so placing and paying go only through the helpers counted above.
            Exactly(placement, TryPlace, 0); Exactly(placement, Find(typeof(Player), "ConsumeResources"), 0);
            var q = placement.FindIndex(i => i.Calls(query)); var b = placement.FindIndex(i => i.Calls(build)); var c = placement.FindIndex(i => i.Calls(consume));
            // Because each call appears exactly once, the indexes are never -1 here. Consume must
            // come strictly after TryBuild. Example: TryBuild at 55 and Consume at 70 passes,
            // while Consume at 50 fails.
            if (!BuildingExecution.IsPlacementQuery(placement, q, build) || c <= b)
                throw new NotSupportedException("The scoped material query no longer directly guards its paid placement.");
            var available = PatchProcessor.GetCurrentInstructions(AvailablePieces);
            Exactly(available, Find(typeof(BuildingExecution), "RefreshAfterInventoryChange"), 1);
            Exactly(available, Find(typeof(Player), "SetupPlacementGhost"), 0);
            var instructions = PatchProcessor.GetCurrentInstructions(Place);
            // Fails when BuildingInfinityHammer finds a prefab callback in PlacePiece that it does
            // not wrap.
            if (BuildingInfinityHammer.HasUnwrappedPrefabCallback(instructions))
                throw new NotSupportedException("The active Infinity Hammer prefab callback is unavailable to CraftFrom's initialization cleanup adapter.");
            var receipt = Find(typeof(BuildingExecution), "RecordCreation");
            Exactly(instructions, receipt, 1);
            var creation = instructions.FindIndex(BuildingExecution.IsPieceInstantiation);
            var recorded = instructions.FindIndex(i => i.Calls(receipt));
            var finalized = instructions.FindIndex(i => i.operand is MethodInfo m && m.DeclaringType == typeof(Piece) && m.Name == "SetCreator");
            // Requires exactly one piece instantiation, then RecordCreation, then the first
            // Piece.SetCreator call, in that order. Example: instantiation at 12, record at 20 and
            // SetCreator at 31 pass. A second instantiation after 12, or SetCreator missing (-1),
            // fails.
            if (creation < 0 || instructions.FindIndex(creation + 1, BuildingExecution.IsPieceInstantiation) >= 0 || recorded <= creation || finalized <= recorded)
                throw new NotSupportedException("The creation receipt no longer precedes native creator/effect callbacks.");
            var attempt = PatchProcessor.GetCurrentInstructions(TryPlace);
            // TryPlacePiece must go through IncludeCheated once and still call PlacePiece exactly
            // once.
            Exactly(attempt, Find(typeof(BuildingExecution), "IncludeCheated"), 1);
            Exactly(attempt, Place, 1);
            var requirements = PatchProcessor.GetCurrentInstructions(Requirements);
            var count = Find(typeof(BuildingDisplay), "CountForBuilding");
            // Confirms that the Requirements transpiler left exactly one CountForBuilding call
            // inside HaveRequirements.
            Exactly(requirements, count, 1);
        }

        // Fine Dining's target is optional and already requires a Piece.
        internal static bool AllowsPiece(Piece piece)
        {
            // Returns true for a null piece or for one without an ItemDrop. A piece that carries
            // an ItemDrop is allowed only while no plugin with the FineDining id is loaded.
            return !piece || !piece.GetComponent<ItemDrop>() || !Chainloader.PluginInfos.ContainsKey(FineDining);
        }

        /// <summary>
        /// Clears every cache so that the next Verify runs all checks, and also resets
        /// BuildingInfinityHammer.
        /// </summary>
        internal static void Reset() { verifiedGraph = null; result = false; expires = float.NegativeInfinity; Failure = null; warned = null; BuildingInfinityHammer.Reset(); }
    }
}
