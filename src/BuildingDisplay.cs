/*
 * Decides when building requirement checks and the build menu use BuildingPlanner's material
 * counts instead of the native inventory count, and draws those counts. Thread-static counters
 * record whether the current thread is inside a HUD status refresh, inside one specific CanBuild
 * placement query, or in a forced native check. The transpiled HaveRequirements passes its
 * inventory count to CountForBuilding, which keeps the native count unless one of those scopes
 * applies. Patches on BuildUi and Hud redraw the button grid and piece list at most every quarter
 * second and only after ChestCatalog.Revision changes. A SetupRequirement postfix rewrites each
 * amount label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CraftFrom
{
    internal static class BuildingDisplay
    {
        /// <summary>
        /// Greater than zero while one of the HUD status methods patched by HudScope is running.
        /// </summary>
        [ThreadStatic] private static int hudDepth;
        /// <summary>
        /// The piece whose info panel Hud.SetupPieceInfo is filling. It is null outside that call.
        /// </summary>
        [ThreadStatic] private static Piece selected;
        /// <summary>
        /// Nesting depth of HaveRequirements(Piece, RequirementMode) on this thread, raised by the
        /// highest-priority prefix.
        /// </summary>
        [ThreadStatic] private static int requirementsDepth;
        /// <summary>
        /// Nonzero while CheckNative runs. It forces both CountForBuilding and UsesShared to keep
        /// native behaviour.
        /// </summary>
        [ThreadStatic] private static int nativeOnlyDepth;
        /// <summary>
        /// The active placement query. It applies only at the exact requirementsDepth stored in it,
        /// so a nested HaveRequirements call at another depth does not inherit it.
        /// </summary>
        [ThreadStatic] private static Query query;
        private static float nextRefresh;
        /// <summary>
        /// Starts at -1 so the first list refresh always sees a revision mismatch.
        /// </summary>
        private static long listedRevision = -1;
        private static bool loggedFailure;
        private static BuildUi buttonUi;
        private static Player buttonPlayer;
        private static bool buttonsEnabled;
        private static long buttonRevision = -1;
        private static float nextButtonRefresh;
        /// <summary>
        /// Accessor for BuildUi's private m_pieceButtons list.
        /// </summary>
        private static readonly AccessTools.FieldRef<BuildUi, List<BuildUiPieceButton>> PieceButtons = AccessTools.FieldRefAccess<BuildUi, List<BuildUiPieceButton>>("m_pieceButtons");
        /// <summary>
        /// The label under each element root is found once and cached in a weak table, so rows that
        /// are destroyed do not keep their entries alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Transform, TMP_Text>.CreateValueCallback FindLabel = root => root.Find("res_amount").GetComponent<TMP_Text>();
        private static readonly ConditionalWeakTable<Transform, TMP_Text> Labels = new ConditionalWeakTable<Transform, TMP_Text>();

        /// <summary>
        /// Thread-static fields are cleared only on the calling thread. BuildingPlanner is reset as
        /// well.
        /// </summary>
        internal static void Reset()
        {
            hudDepth = 0; selected = null; requirementsDepth = nativeOnlyDepth = 0; query = default(Query);
            listedRevision = -1; nextRefresh = 0f;
            loggedFailure = false; buttonUi = null; buttonPlayer = null; buttonsEnabled = false; buttonRevision = -1; nextButtonRefresh = 0f;
            BuildingPlanner.Reset();
        }
        private static void Failed(Exception error)
        {
            // Only the first failure is logged until Reset.
            if (loggedFailure) return; loggedFailure = true;
            Plugin.Log?.LogWarning("Building material display could not be updated: " + error.GetBaseException().Message);
        }
        /// <summary>
        /// True only when the row belongs to the piece currently shown in the info panel and
        /// BuildingExecution handles that piece.
        /// </summary>
        internal static bool OwnsRow(Player p, Piece.Requirement row) { return selected && BuildingExecution.Handles(p, selected) && Array.IndexOf(selected.m_resources, row) >= 0; }
        internal static bool TryQuote(Player player, Piece piece, int index, out int available, out int needed, out bool affordable)
        {
            // The index is checked against the piece's own resource array before any cost lookup.
            available = needed = 0; affordable = false; if (!BuildingExecution.Handles(player, piece) || index < 0 || index >= piece.m_resources.Length) return false;
            // The selected piece uses its own m_resources. Any other piece takes its costs from
            // PathOfValheiman.BuildCosts, which can be null or shorter, hence the second range
            // check.
            var requirements = selected == piece ? piece.m_resources : PathOfValheiman.BuildCosts(player, piece);
            if (requirements == null || index >= requirements.Length || !requirements[index]?.m_resItem) return false;
            needed = requirements[index].GetAmount(0); available = BuildingPlanner.Count(player, requirements[index], piece);
            // needed is the single amount at quality 0, while affordable compares against
            // BuildingPlanner.Required across the whole cost list. The method returns true only
            // for a positive amount.
            affordable = available >= BuildingPlanner.Required(piece, requirements[index], requirements); return needed > 0;
        }
        internal static bool UsesShared(Player player, Piece piece, Player.RequirementMode mode)
        {
            // Shared counting applies only in CanBuild mode and outside CheckNative. It also needs
            // either a HUD refresh or the placement query matching this player, this piece and the
            // current depth.
            return mode == Player.RequirementMode.CanBuild && nativeOnlyDepth == 0 &&
                   (hudDepth > 0 || (query.Player == player && query.Piece == piece && query.Depth == requirementsDepth && query.Depth > 0)) && BuildingExecution.Handles(player, piece);
        }
        internal static int CountForBuilding(int original, Player player, Piece piece, Player.RequirementMode mode)
        {
            // Matches only the HaveRequirements call that CheckForPlacement started. That call
            // stored requirementsDepth + 1, and the prefix raises requirementsDepth to the same
            // value on entry.
            var placementQuery = query.Player == player && query.Piece == piece && query.Depth == requirementsDepth && query.Depth > 0;
            if (nativeOnlyDepth != 0 || mode != Player.RequirementMode.CanBuild || (hudDepth == 0 && !placementQuery) || !BuildingExecution.Handles(player, piece)) return original;
            // Because && binds tighter than ||, this reads as (placementQuery &&
            // HasPaidRequirements) || CanBuild. The real inventory count is replaced by
            // int.MaxValue when the piece can be paid for and by 0 when it cannot. An exception is
            // logged once and treated as 0.
            try { return placementQuery && BuildingExecution.HasPaidRequirements(player, piece) || BuildingPlanner.CanBuild(player, piece) ? int.MaxValue : 0; }
            catch (Exception e) { Failed(e); return 0; }
        }
        // CanBuild replaces the counter. Other modes stay wholly native.
        internal static bool CheckForPlacement(Player player, Piece piece, Player.RequirementMode mode)
        {
            // Non-CanBuild modes, and pieces BuildingExecution does not handle when asked with
            // true, go through CheckNative.
            if (mode != Player.RequirementMode.CanBuild || !BuildingExecution.Handles(player, piece, true)) return CheckNative(player, piece, mode);
            // The previous query is saved and restored around the call, so nested
            // CheckForPlacement calls each keep their own scope.
            var previous = query; query = new Query(player, piece, requirementsDepth + 1);
            try { return player.HaveRequirements(piece, mode); } finally { query = previous; }
        }
        internal static bool CheckNative(Player player, Piece piece, Player.RequirementMode mode)
        {
            // A counter rather than a flag, so that nested native checks unwind correctly.
            nativeOnlyDepth++;
            try { return player.HaveRequirements(piece, mode); } finally { nativeOnlyDepth--; }
        }
        private readonly struct Query
        {
            internal readonly Player Player;
            internal readonly Piece Piece;
            internal readonly int Depth;
            internal Query(Player player, Piece piece, int depth) { Player = player; Piece = piece; Depth = depth; }
        }
        /// <summary>
        /// Entered tells a state built by the prefix apart from a default value, so the finalizer
        /// restores nothing when it receives a default state.
        /// </summary>
        private readonly struct RequirementScope
        {
            internal readonly int Previous;
            internal readonly bool Entered;
            internal RequirementScope(int previous) { Previous = previous; Entered = true; }
        }

        [HarmonyPatch]
        private static class HudScope
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(Hud), "UpdatePieceBuildStatus");
                yield return AccessTools.DeclaredMethod(typeof(Hud), "UpdatePieceBuildStatusAll");
                // Helps/build-core refresh this per-button method independently.
                yield return AccessTools.DeclaredMethod(typeof(BuildUiPieceButton), "UpdateRequirements");
            }
            /// <summary>
            /// The old depth is restored in the finalizer, which also runs when the method throws,
            /// so the counter cannot drift.
            /// </summary>
            private static void Prefix(out int __state) { __state = hudDepth; hudDepth++; }
            private static void Finalizer(int __state) { hudDepth = __state; }
        }

        // BuildUi lists can outlive their owning player and still redraw. RefreshButtons therefore
        // invalidates its one cached grid independently of the HUD's local, status-only refresh.
        [HarmonyPatch(typeof(BuildUi), "Update")]
        private static class RefreshButtons
        {
            private static void Postfix(BuildUi __instance)
            {
                var player = Player.m_localPlayer;
                // Only the local player's open build grid is refreshed, and only in place mode.
                if (!player || !__instance.isActiveAndEnabled || !player.InPlaceMode()) return;
                try
                {
                    bool enabled = Plugin.BuildingReady;
                    // changed covers a different BuildUi, a different player, or BuildingReady
                    // toggling. When it toggles off, the next line still lets one pass through, so
                    // the buttons redraw once with native counts.
                    bool changed = !ReferenceEquals(buttonUi, __instance) || !ReferenceEquals(buttonPlayer, player) || buttonsEnabled != enabled;
                    if (!enabled && !buttonsEnabled) return;
                    // ChestCatalog.Nearby is called inside a ChestAuthority read-only scope before
                    // Revision is read below.
                    if (enabled) using (ChestAuthority.ReadOnlyQuery()) ChestCatalog.Nearby(player, player);
                    // With no change, buttons redraw only after Revision has moved and at least
                    // 0.25 s of unscaled time has passed. Example: a redraw at 5.0 blocks any
                    // other until 5.25, even if Revision changes at 5.1.
                    if (!changed && (buttonRevision == ChestCatalog.Revision || Time.unscaledTime < nextButtonRefresh)) return;
                    buttonUi = __instance; buttonPlayer = player; buttonsEnabled = enabled;
                    buttonRevision = ChestCatalog.Revision; nextButtonRefresh = Time.unscaledTime + 0.25f;
                    // Only real grid buttons register. PlaceStats uses UpdateRequirements directly, unrelated
                    // mods can retain wrappers on the UiElement, and ordinary inventory actions must not
                    // redraw the native selection line.
                    foreach (var button in PieceButtons(__instance))
                        if (button && button.gameObject.activeInHierarchy) button.UpdateRequirements();
                }
                catch (Exception e) { Failed(e); }
            }
        }

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        private static class SelectionScope
        {
            /// <summary>
            /// Nested SetupPieceInfo calls get their previous selection back through the finalizer.
            /// </summary>
            private static void Prefix(Piece piece, out Piece __state) { __state = selected; selected = piece; }
            private static void Finalizer(Piece __state) { selected = __state; }
        }

        [HarmonyPatch(typeof(Hud), "UpdatePieceList")]
        private static class RefreshList
        {
            private static void Prefix(Player player, ref bool updateAllBuildStatuses)
            {
                if (!Plugin.BuildingReady || player != Player.m_localPlayer || !player) return;
                try
                {
                    // The Hud list refresh is private and runs once per BuildUi.Update while the menu is
                    // open. It accounts for drag/drop, movement, containers, and nearby-count changes.
                    using (ChestAuthority.ReadOnlyQuery()) ChestCatalog.Nearby(player, player);
                    // The local list and OnChestChanged() run in the same Update frame.
                    // Consuming the new revision here prevents a second full player refresh.
                    if (listedRevision == ChestCatalog.Revision || Time.unscaledTime < nextRefresh) return;
                    // Uses the same quarter-second throttle as RefreshButtons, but with its own
                    // revision and timer.
                    listedRevision = ChestCatalog.Revision; nextRefresh = Time.unscaledTime + 0.25f;
                    // Setting the native updateAllBuildStatuses argument makes this call refresh
                    // every piece's status.
                    updateAllBuildStatuses = true;
                }
                catch (Exception e) { Failed(e); }
            }
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class Requirements
        {
            // Maximum priority puts this prefix first, and BuildingContracts.Verify rejects any
            // patch order in which it is not first.
            [HarmonyPrefix, HarmonyPriority(int.MaxValue)]
            private static void Prefix(out RequirementScope __state)
            {
                __state = new RequirementScope(requirementsDepth); requirementsDepth++;
            }
            // Minimum priority runs this finalizer last. Finalizers also run on exceptions, so the
            // depth is always restored.
            [HarmonyFinalizer, HarmonyPriority(int.MinValue)]
            private static void Finalizer(RequirementScope __state)
            {
                if (!__state.Entered) return;
                // Clears the query when leaving the call it was made for. Example:
                // CheckForPlacement at depth 0 stores Depth 1, the prefix saves Previous 0, and
                // here 1 == 0 + 1 clears it.
                if (query.Depth == __state.Previous + 1) query = default(Query);
                requirementsDepth = __state.Previous;
            }

            [HarmonyBefore("zenritor.Groundwork")]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var code = instructions.ToList();
                var countMethod = AccessTools.DeclaredMethod(typeof(Inventory), "CountItems", new[] { typeof(string), typeof(int), typeof(bool) });
                // Exactly one Inventory.CountItems(string, int, bool) call is required. Otherwise
                // patching throws rather than replacing the wrong count.
                if (code.Count(i => i.Calls(countMethod)) != 1) throw new NotSupportedException("Vanilla building material-count call changed.");
                foreach (var instruction in code)
                {
                    yield return instruction;
                    // The incoming requirement's piece is exactly the selected HUD piece here; ghost
                    // checks call these same Player methods. No additional state protocol is needed.
                    if (instruction.Calls(countMethod))
                    {
                        // CountItems leaves its int on the stack, and then this, the piece and the
                        // mode are loaded. CountForBuilding(original, player, piece, mode) thus
                        // receives the native count first, and its return value replaces it.
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Ldarg_1);
                        yield return new CodeInstruction(OpCodes.Ldarg_2);
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(BuildingDisplay), "CountForBuilding"));
                    }
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        private static class RequirementRow
        {
            private static void Postfix(bool __result, Transform elementRoot, Piece.Requirement req, Player player, int quality, int craftMultiplier)
            {
                // Only quality-0 rows of the selected, handled piece are rewritten, and only when
                // the row's requirement object is one of that piece's own resource entries.
                if (!__result || !selected || quality != 0 || req == null || !req.m_resItem ||
                    !BuildingExecution.Handles(player, selected) || Array.IndexOf(selected.m_resources, req) < 0) return;
                try
                {
                    // A zero or negative amount leaves the native label untouched.
                    int needed = req.GetAmount(quality) * craftMultiplier;
                    if (needed <= 0) return;
                    int available = BuildingPlanner.Count(player, req, selected);
                    var label = Labels.GetValue(elementRoot, FindLabel);
                    // Shows available/needed, with available taken from BuildingPlanner.Count
                    // rather than the inventory.
                    label.SetText("{0}/{1}", available, needed);
                    // Compare against the effective batch CanBuild uses.
                    var batch = BuildingPlanner.Required(selected, req, PathOfValheiman.BuildCosts(player, selected)) * craftMultiplier;
                    // Below the batch amount the label flashes red whenever sin(10t) is positive,
                    // which is half of each period of about 0.63 s. Example: available 3 against a
                    // batch of 5 flashes, while 5 against 5 stays white.
                    label.color = available < batch && Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.white;
                }
                catch (Exception e) { Failed(e); }
            }
        }
    }
}
