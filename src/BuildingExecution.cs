/*
 * Lets the local player build pieces paid from nearby chests. It rewrites Player.UpdatePlacement
 * so that the requirement check, the placement call and the payment call come here instead.
 * TryBuild plans the debits, records the ghost's pose and asks ChestAuthority for the chosen
 * chests. A grant that arrives during that call runs Run at once; a later grant marks the request
 * Ready, and the UpdatePlacement prefix presses placement again on a later frame. Run snapshots
 * the inventories, removes each planned stack and calls native TryPlacePiece, whose PlacePiece
 * patches check the target, record creation and carry cheated provenance. Without a recorded
 * creation, the prepared network object is removed and the snapshots are restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CraftFrom;

// Places building pieces with materials drawn from nearby chests: the chests
// are acquired together, the planned stacks are debited once, and native
// construction then places the retained ghost at its original target. Any
// failure before creation removes the prepared object and restores the
// inventories. Reset is the controlled unload boundary.
[HarmonyPatch]
internal static class BuildingExecution
{
    /// <summary>
    /// The one request that is waiting for chest access or for a re-press. Cancel clears it, and
    /// the Acquire callback ignores any request that is no longer stored here.
    /// </summary>
    private static Request pending;
    /// <summary>
    /// Non-null only while Run is between publishing its execution and its innermost finally. The
    /// patched native methods read it to tell whether they are inside a chest-paid placement.
    /// </summary>
    private static Execution executing;
    /// <summary>
    /// The local Player whose UpdatePlacement is on this thread's stack, or null for any other
    /// player. TryBuild and Consume fall back to native behaviour when their player is not this
    /// one.
    /// </summary>
    [ThreadStatic] private static Player context;
    /// <summary>
    /// Set together with paidCosts after a creating Run. They let the matching native
    /// ConsumeResources call skip the stack debit. They are cleared on first use or when the
    /// outermost UpdatePlacement is entered or left.
    /// </summary>
    [ThreadStatic] private static Piece paidPiece;
    [ThreadStatic] private static Piece.Requirement[] paidCosts;
    internal static bool IsBusy => pending is not null || executing is not null;
    /// <summary>
    /// True only after Run has finished every debit and before it clears executing, and only for
    /// the same player and piece instance.
    /// </summary>
    internal static bool HasPaidRequirements(Player player, Piece piece) => executing?.Paid == true
        && ReferenceEquals(executing.Request.Player, player) && ReferenceEquals(executing.Request.Piece, piece);
    /// <summary>
    /// Reflected accessors to private game members, bound when the class is first used. GetType
    /// with throwOnError true throws if CheatUtils cannot be found.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<Player, float> Pressed =
        AccessTools.FieldRefAccess<Player, float>("m_placePressedTime");
    private static readonly Action<Player, bool> UpdateGhost =
        AccessTools.MethodDelegate<Action<Player, bool>>(
            AccessTools.DeclaredMethod(typeof(Player), "UpdatePlacementGhost"));
    private static readonly Action<Player> SetupGhost =
        AccessTools.MethodDelegate<Action<Player>>(
            AccessTools.DeclaredMethod(typeof(Player), "SetupPlacementGhost"));
    private static readonly Func<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
            AccessTools.DeclaredMethod(typeof(Humanoid), "GetRightItem"));
    private static readonly Action<ZDO, bool> SetCheated =
        AccessTools.MethodDelegate<Action<ZDO, bool>>(AccessTools.DeclaredMethod(typeof(Player).Assembly.GetType("CheatUtils", true),
            "SetCheated", new[] { typeof(ZDO), typeof(bool) }));
    /// <summary>
    /// Read and written with a null target, so this is a static field. Run treats the value left in
    /// it after the prefab transform as the network object prepared for the new piece.
    /// </summary>
    private static readonly FieldInfo InitZdo = AccessTools.DeclaredField(typeof(ZNetView), "m_initZDO");
    /// <summary>
    /// Called after ZDOMan.DestroyZDO so that the local record for the id is dropped too.
    /// RemovePreparedObject then checks that GetZDO no longer finds it.
    /// </summary>
    private static readonly Action<ZDOMan, ZDOID> DestroyLocalZdo =
        AccessTools.MethodDelegate<Action<ZDOMan, ZDOID>>(
            AccessTools.DeclaredMethod(typeof(ZDOMan), "HandleDestroyedZDO", new[] { typeof(ZDOID) }));

    /// <summary>
    /// Everything captured when a placement is first requested: the ghost pose, the tool and piece
    /// identities, a cost fingerprint, the chosen chests and sources, and a timeout. Valid compares
    /// the live game against it.
    /// </summary>
    private sealed class Request
    {
        internal Player Player;
        internal ZDOID Character;
        internal Piece Piece;
        internal ItemDrop.ItemData Tool;
        internal GameObject Ghost;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal string[] Costs;
        internal Container[] Sources;
        internal SourceChoice[] Choices;
        internal Inventory[] Inventories;
        /// <summary>
        /// Set to realtimeSinceStartup plus 8 seconds when the request is created. Valid fails once
        /// this time has passed, whatever the chests are doing.
        /// </summary>
        internal float Deadline;
        /// <summary>
        /// Waiting is true from the Acquire call until its callback runs. Ready means the grant
        /// came after TryBuild had returned, so the prefix must re-press placement.
        /// </summary>
        internal bool Waiting, Ready;
    }

    /// <summary>
    /// Per-Run state. The PlacePiece patches, the inventory hook and the rollback in Run's finally
    /// all read it.
    /// </summary>
    private sealed class Execution
    {
        internal Request Request;
        /// <summary>
        /// Created is set by RecordCreation. Cheated means some debited item was cheated.
        /// PlacementEntered limits PlacePiece to one entry. Paid follows the debit loop.
        /// MutatingSources defers ghost refreshes during the debits and the restore. RefreshGhost
        /// records that a refresh was deferred.
        /// </summary>
        internal bool Created, Cheated, PlacementEntered, Paid, MutatingSources, RefreshGhost;
        internal ZDO PreparedZdo;
        internal ZDOID PreparedId;
        /// <summary>
        /// The Infinity Hammer undo depth recorded just before the prefab transform.
        /// CloseInfinityUndo expects the depth to be unchanged or exactly one deeper.
        /// </summary>
        internal int? UndoDepth;
    }

    /// <summary>
    /// Fingerprints the recipe as one string per requirement: "null" for a missing entry, "none"
    /// for a missing item, otherwise instance id and name, then amount and upgrader flag. For
    /// example, id 1234, name $item_wood, amount 2 and not an upgrader give
    /// "1234:$item_wood:2:False". Any change in order or content breaks SequenceEqual.
    /// </summary>
    private static string[] Costs(Piece piece) => piece.m_resources.Select(r => r is null ? "null"
        : (r.m_resItem ? r.m_resItem.GetInstanceID() + ":" + r.m_resItem.m_itemData.m_shared.m_name : "none")
            + ":" + r.m_amount + ":" + r.m_upgraderResource).ToArray();

    /// <summary>
    /// Checks that the captured request still matches the live game. The ghost must sit within 0.01
    /// units of the captured position, since the squared distance must stay below 0.0001, and
    /// within 0.1 degrees of the captured rotation. With requireVisible false, a hidden ghost is
    /// accepted.
    /// </summary>
    private static bool Valid(Request request, bool requireVisible = true) => request.Player
        && ReferenceEquals(request.Player, Player.m_localPlayer) && request.Character == request.Player.GetZDOID()
        && !request.Player.IsDead() && !request.Player.IsTeleporting() && request.Player.InPlaceMode()
        && Handles(request.Player, request.Piece) && ReferenceEquals(request.Player.GetSelectedPiece(), request.Piece)
        && ReferenceEquals(RightItem(request.Player), request.Tool) && request.Tool is not null
        && request.Player.GetInventory().ContainsItem(request.Tool)
        && ReferenceEquals(Ghost(request.Player), request.Ghost) && request.Ghost && (!requireVisible || request.Ghost.activeSelf)
        && (request.Ghost.transform.position - request.Position).sqrMagnitude < 0.0001f
        && Quaternion.Angle(request.Ghost.transform.rotation, request.Rotation) < 0.1f
        // Never wait indefinitely for an abandoned chest lock.
        && Time.realtimeSinceStartup <= request.Deadline
        && Costs(request.Piece).SequenceEqual(request.Costs);

    /// <summary>
    /// Decides whether this class takes over a placement. A piece that has no requirement with an
    /// item and a positive amount is left to native code, as are repair and remove pieces, no-cost
    /// cheat and free-build key. recheck is passed through to the delegation and contract checks.
    /// </summary>
    internal static bool Handles(Player player, Piece piece, bool recheck = false) =>
        PathOfValheiman.CanManage && Plugin.BuildingReady && Plugin.PatchesReady && ZNet.instance
        && player && ReferenceEquals(player, Player.m_localPlayer) && piece
        && !piece.m_repairPiece && !piece.m_removePiece && !player.NoCostCheat()
        && ZoneSystem.instance && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())
        && !PathOfValheiman.Packed(player, piece) && BuildingContracts.AllowsPiece(piece)
        && !BuildingRouting.Delegated(player, piece, recheck)
        && !BuildingInfinityHammer.Delegated(recheck) && BuildingContracts.Verify(recheck)
        && piece.m_resources is not null && piece.m_resources.Any(r => r?.m_resItem && r.m_amount > 0);

    /// <summary>
    /// pending is cleared before ChestAuthority.Cancel is called. A callback that fires during the
    /// cancellation then fails its ReferenceEquals check and does nothing.
    /// </summary>
    internal static void Cancel()
    {
        Request cancelling = pending;
        pending = null;
        if (cancelling?.Waiting == true) ChestAuthority.Cancel();
    }

    /// <summary>
    /// Leaves executing untouched. Because the three fields are ThreadStatic, only the calling
    /// thread's copies are cleared.
    /// </summary>
    internal static void Reset()
    {
        Cancel();
        context = null;
        paidPiece = null;
        paidCosts = null;
    }

    // Capture context entry/exit keyed by the native Player instance. A nested
    // UpdatePlacement call for the same player during that frame is skipped.
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    [HarmonyPrefix]
    internal static bool EnterPlacement(Player __instance, bool takeInput, out Player __state)
    {
        // __state keeps the outer context so that LeavePlacement can put it back, even when the
        // method throws.
        __state = context;
        if (ReferenceEquals(context, __instance)) return false;
        // Only the local player gets a context, so TryBuild and Consume pass straight to native
        // code for anyone else.
        context = ReferenceEquals(__instance, Player.m_localPlayer) ? __instance : null;
        // At the outermost entry, a stale payment marker is dropped so that it cannot suppress a
        // later, unrelated ConsumeResources call.
        if (__state is null) paidPiece = null;
        Request active = pending;
        if (active is null || !ReferenceEquals(active.Player, __instance)) return true;
        // Cancels when input is not being taken or the piece menu is open. It also cancels when
        // the request has gone invalid, checked before the ghost refresh and therefore without
        // requiring a visible ghost.
        if (!takeInput || Hud.IsPieceSelectionVisible() || !Valid(active, false)) { Cancel(); return true; }
        // The request is still waiting for its grant, so native placement runs untouched this
        // frame.
        if (!active.Ready) return true;

        // Refresh the ghost, revalidate the request, then synthesize the
        // placement press so native code continues the placement.
        UpdateGhost(__instance, false);
        if (!Valid(active)) { Cancel(); return true; }
        // Writing the current time into the press field lets native code see a press this frame.
        // The replaced placement call then reaches TryBuild with the pending request, which
        // reacquires the chests.
        Pressed(__instance) = Time.time;
        return true;
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    [HarmonyFinalizer]
    private static void LeavePlacement(Player __state) { context = __state; if (__state is null) paidPiece = null; }

    // Replace the placement requirement query, the placement call and the
    // payment call inside Player.UpdatePlacement.
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> PlacementCalls(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo tryPlace = AccessTools.DeclaredMethod(typeof(Player), "TryPlacePiece");
        MethodInfo consume = AccessTools.DeclaredMethod(typeof(Player), "ConsumeResources");
        MethodInfo requirements = AccessTools.DeclaredMethod(typeof(Player), "HaveRequirements",
            new[] { typeof(Piece), typeof(Player.RequirementMode) });
        // exitLabels holds the labels on ret instructions. A leave that jumps to one of them exits
        // the method.
        var code = instructions.ToList();
        var exitLabels = new HashSet<Label>(code.Where(e => e.opcode == OpCodes.Ret).SelectMany(f => f.labels));
        // Each of the four counters must reach exactly one, or the patch throws after the last
        // instruction has been yielded.
        int queries = 0, placements = 0, payments = 0, exits = 0;
        for (int i = 0; i < code.Count; i++)
        {
            CodeInstruction instruction = code[i];
            // Only the HaveRequirements call whose surroundings match IsPlacementQuery is
            // replaced; other requirement checks stay native.
            if (instruction.Calls(requirements) && IsPlacementQuery(code, i, tryPlace))
            {
                queries++;
                // The opcode becomes Call because the replacement is static. The Player already on
                // the stack becomes its first argument.
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.DeclaredMethod(typeof(BuildingDisplay), "CheckForPlacement");
            }
            else if (instruction.Calls(tryPlace))
            {
                placements++;
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.DeclaredMethod(typeof(BuildingExecution), "TryBuild");
            }
            else if (instruction.Calls(consume))
            {
                payments++;
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.DeclaredMethod(typeof(BuildingExecution), "Consume");
            }
            yield return instruction;
            // The prefix and finalizer already restore native placement context.
            // Mark the edge where native code leaves the placement try into its
            // finally block with an explicit Nop.
            if ((instruction.opcode == OpCodes.Leave || instruction.opcode == OpCodes.Leave_S)
                && instruction.operand is Label exit && exitLabels.Contains(exit)
                && i + 1 < code.Count && code[i + 1].blocks.Any(b => b.blockType == ExceptionBlockType.BeginFinallyBlock))
            {
                exits++;
                yield return new CodeInstruction(OpCodes.Nop);
            }
        }
        // Unmatched call shapes fail closed instead of silently leaving
        // payment/provenance gaps.
        if (queries != 1 || placements != 1 || payments != 1 || exits != 1)
            throw new NotSupportedException("Native building query/payment/exit calls changed.");
    }

    /// <summary>
    /// Matches ldarg.0, X, ldc.i4.0, call HaveRequirements, brfalse, ldarg.0, X, call
    /// TryPlacePiece. X must have the same opcode and operand both times, so the query and the
    /// placement use the same piece. The index bounds keep every offset from -3 to +4 inside the
    /// list.
    /// </summary>
    internal static bool IsPlacementQuery(IReadOnlyList<CodeInstruction> code, int index, MethodInfo placement)
    {
        return index >= 3 && index + 4 < code.Count
            && code[index - 3].opcode == OpCodes.Ldarg_0 && code[index - 1].opcode == OpCodes.Ldc_I4_0
            && (code[index + 1].opcode == OpCodes.Brfalse || code[index + 1].opcode == OpCodes.Brfalse_S)
            && code[index + 2].opcode == OpCodes.Ldarg_0 && code[index + 4].Calls(placement)
            && code[index - 2].opcode == code[index + 3].opcode && Equals(code[index - 2].operand, code[index + 3].operand);
    }

    internal static bool TryBuild(Player player, Piece piece)
    {
        // Outside this thread's captured context, for example when called from another player's
        // update, the call stays native.
        if (!ReferenceEquals(context, player)) return player.TryPlacePiece(piece);
        // While a Run is in progress, any further replaced placement call fails instead of
        // starting a second payment.
        if (executing is not null) return false;
        if (!Handles(player, piece, true))
        {
            // When this class no longer handles the piece, a pending request is cancelled and this
            // press fails. Without one, the native requirement check and placement run, unless
            // no-cost cheat skips the check.
            bool cancelled = pending is not null;
            Cancel();
            if (cancelled) return false;
            return (player.NoCostCheat() || BuildingDisplay.CheckNative(player, piece, Player.RequirementMode.CanBuild))
                && player.TryPlacePiece(piece);
        }

        Request request = pending;
        // A pending request for another player or piece, or one that no longer validates, is
        // dropped, and the press fails.
        if (request is not null && (!ReferenceEquals(request.Player, player) || !ReferenceEquals(request.Piece, piece) || !Valid(request)))
        { Cancel(); return false; }
        // Only one chest acquisition may be in flight.
        if (request?.Waiting == true || ChestAuthority.IsBusy) return false;
        if (request is null)
        {
            // Refresh the ghost before capturing its target.
            UpdateGhost(player, false);
            GameObject activeGhost = Ghost(player);
            if (!activeGhost) return false;
            // The planner gets every nearby source and a null recipe. Only the chests it actually
            // debits are kept below.
            var sources = BuildingPlanner.Sources(player);
            CraftPlan plan = BuildingPlanner.Plan(player, piece, sources, null);
            if (plan is null) { Missing(player); return false; }
            request = new Request
            {
                Player = player, Character = player.GetZDOID(), Piece = piece,
                Tool = RightItem(player), Ghost = activeGhost, Position = activeGhost.transform.position,
                Rotation = activeGhost.transform.rotation, Costs = Costs(piece),
                Choices = plan.CaptureChoices(), Inventories = plan.Debits.Select(d => d.Inventory).Distinct().ToArray(),
                Sources = sources.Where(c => plan.Debits.Any(d => d.Chest == c)).ToArray(), Deadline = Time.realtimeSinceStartup + 8f
            };
            pending = request;
        }

        // inCall tells the callback whether it runs inside Acquire. Only then can its result be
        // returned here. A later grant only marks the request Ready for the prefix.
        bool inCall = true, result = false;
        request.Waiting = true;
        request.Ready = false;
        try
        {
            ChestAuthority.Acquire(player, request.Sources, granted =>
            {
                request.Waiting = false;
                if (!ReferenceEquals(pending, request)) return;
                // Visibility of the ghost is required only for a grant that arrives inside the
                // call. A deferred grant is checked again by the prefix after the ghost is
                // refreshed.
                if (!granted || !Valid(request, inCall)) { pending = null; return; }
                if (!inCall) { request.Ready = true; return; }
                pending = null;
                result = Run(request);
            }, inventories: request.Inventories);
        }
        catch (Exception exception) { if (ReferenceEquals(pending, request)) Cancel(); Plugin.Log.LogWarning("Building request failed: " + exception.GetBaseException().Message); }
        finally { inCall = false; }
        return result;
    }

    private static bool Run(Request request)
    {
        // The chest readiness and the whole request are checked again now that the grant has been
        // handled.
        if (!BuildingContracts.Verify(true) || !Valid(request) || request.Sources.Any(c => !ChestAuthority.Ready(c))) return false;
        Piece.Requirement[] recipe = PathOfValheiman.BuildCosts(request.Player, request.Piece);
        // The plan is rebuilt against the acquired sources with the actual recipe. It must pick
        // the same stacks that were captured when the request was made.
        CraftPlan plan = BuildingPlanner.Plan(request.Player, request.Piece, request.Sources, recipe);
        if (plan is null || !plan.MatchesChoices(request.Choices)) { Missing(request.Player); return false; }

        // Preserve the chest/inventory snapshot before any mutation.
        var snapshots = MaterialSources.Snapshots(plan.Debits.Select(d => d.Inventory), request.Player);
        var execution = new Execution { Request = request, Cheated = plan.Debits.Any(d => d.Item.m_cheated) };
        // executing is published before any stack is touched, so the inventory-refresh hook and
        // the PlacePiece patches can see this execution.
        executing = execution;
        try
        {
            execution.MutatingSources = true;
            foreach (Debit debit in plan.Debits)
            {
                // The stack size expected after removal. A stack of 10 with an amount of 3 must be
                // left at 7 and still present. A stack of 3 with an amount of 3 gives 0, and the
                // item must be gone from the inventory.
                int expected = debit.Item.m_stack - debit.Amount;
                if (request.Sources.Any(c => !ChestAuthority.Ready(c)) || debit.Amount <= 0
                    || debit.Item.m_stack < debit.Amount || !debit.Inventory.ContainsItem(debit.Item)
                    || !MaterialSources.Ready(debit.Inventory, debit.Chest)
                    || !MaterialSources.Remove(debit.Inventory, debit.Item, debit.Amount))
                    throw new InvalidOperationException("Building ingredients changed before payment.");
                if ((expected == 0 ? debit.Inventory.ContainsItem(debit.Item) : !debit.Inventory.ContainsItem(debit.Item) || debit.Item.m_stack != expected))
                    throw new InvalidOperationException("Building payment did not preserve the expected stack delta.");
                // Each chest is persisted right after its debit rather than once at the end.
                if (debit.Chest) ChestAuthority.Persist(debit.Chest);
            }
            execution.MutatingSources = false;
            execution.Paid = true;
            // Revalidate the whole context after payment, before native construction.
            if (!BuildingContracts.Verify(true) || !Valid(request) || request.Sources.Any(c => !ChestAuthority.Ready(c))
                || !BuildingDisplay.CheckForPlacement(request.Player, request.Piece, Player.RequirementMode.CanBuild))
                throw new InvalidOperationException("Building context changed during payment.");
            // A false return without a creation simply falls through to the rollback. A true
            // return without a creation is treated as a fault.
            if (request.Player.TryPlacePiece(request.Piece) && !execution.Created)
                throw new InvalidOperationException("Building returned success without a native creation receipt.");
        }
        catch (Exception exception)
        {
            // The exception is only logged; the finally block decides between rollback and commit
            // using Created.
            Plugin.Log.LogWarning("Building interrupted (output created: " + execution.Created + "). "
                + exception.GetBaseException().Message);
        }
        finally
        {
            try
            {
                if (!execution.Created)
                {
                    // The prepared object is removed before the refund. The undo scope is closed
                    // even if that removal throws.
                    try { RemovePreparedObject(execution); }
                    finally { CloseInfinityUndo(execution); }
                    // If any chest has lost authority, this throws out of the finally block; the
                    // inner finally still clears executing, and TryBuild's catch logs the error.
                    if (request.Sources.Any(c => !ChestAuthority.HasTransactionAuthority(c)))
                        throw new InvalidOperationException("Building rollback lost material authority; refusing an unsafe refund.");
                    execution.MutatingSources = true;
                    // MutatingSources is raised again so that ghost refreshes triggered by the
                    // restore are deferred too.
                    InventorySnapshot.RestoreAll(snapshots);
                    foreach (Container chest in request.Sources) ChestAuthority.Persist(chest);
                }
                else
                {
                    // Marks the payment as done for the ConsumeResources call that native code
                    // makes after placement. Consume matches it by the piece's m_resources array.
                    paidPiece = request.Piece;
                    paidCosts = recipe;
                    CloseInfinityUndo(execution);
                }
            }
            finally
            {
                // Runs whether or not a piece was created.
                TerrainModifier.SetTriggerOnPlaced(false);
                executing = null;
                // The deferred ghost rebuild runs only after executing is cleared, so it sees the
                // final inventories.
                if (execution.RefreshGhost && request.Player) FlushGhost(request.Player);
            }
        }
        return execution.Created;
    }

    private static void Consume(Player player, Piece.Requirement[] requirements, int quality, int itemQuality, int multiplier)
    {
        // Skips the debit only for the local context, the same paid piece, and the exact
        // m_resources array instance. Any other call, including a second one, goes to native
        // ConsumeResources.
        if (ReferenceEquals(context, player) && paidPiece && ReferenceEquals(requirements, paidPiece.m_resources))
        {
            paidPiece = null;
            Piece.Requirement[] paid = paidCosts;
            paidCosts = null;
            // Preserve the ordinary durability/implicit-resource after-effects
            // without the already-completed stack-resource subtraction.
            PathOfValheiman.AfterBuild(player, paid, quality, multiplier);
        }
        else player.ConsumeResources(requirements, quality, itemQuality, multiplier);
    }

    // Guard Infinity Hammer's prefab lookup and postprocess calls inside
    // PlacePiece, and route its prefab lookup through InfinityPrefab.
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    [HarmonyTranspiler]
    [HarmonyAfter("infinity_hammer")]
    private static IEnumerable<CodeInstruction> InfinitySelectionGuard(IEnumerable<CodeInstruction> instructions)
    {
        // rawSeen, wrappedSeen and failed report to BuildingInfinityHammer what the method body
        // contained. wrappedSeen is set when the body already calls InfinityPrefab.
        bool rawSeen = false, wrappedSeen = false, failed = false;
        MethodInfo wrapper = AccessTools.DeclaredMethod(typeof(BuildingExecution), "InfinityPrefab");
        foreach (CodeInstruction instruction in instructions)
        {
            bool guarded = false, prefab = false;
            if (instruction.operand is MethodInfo method && instruction.Calls(method))
            {
                wrappedSeen |= method == wrapper;
                if (method.DeclaringType?.FullName == "InfinityHammer.Placing" && method.Name == "GetPrefab")
                {
                    rawSeen = true;
                    prefab = true;
                    // A GetPrefab call that cannot be recognized and bound is left unguarded and
                    // unredirected; only failed records it.
                    guarded = BuildingInfinityHammer.IsPrefabCallback(method)
                        && BuildingInfinityHammer.TryBindPrefabCallback(method);
                    failed |= !guarded;
                }
                else if (method.DeclaringType?.FullName == "InfinityHammer.Placing"
                    && method.Name == "Postprocess" && method.IsStatic
                    && method.ReturnType == typeof(void) && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(GameObject) }))
                    guarded = true;
            }
            if (guarded)
            {
                // The guard takes over the instruction's labels and blocks.
                var guard = new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(BuildingExecution), "RequireOrdinarySelection"));
                // Moving labels and exception blocks makes every jump and block boundary that
                // targeted the call reach the guard first.
                guard.MoveLabelsFrom(instruction);
                guard.MoveBlocksFrom(instruction);
                yield return guard;
                if (prefab) instruction.operand = wrapper;
            }
            yield return instruction;
        }
        BuildingInfinityHammer.ObservePrefabAdapter(rawSeen, wrappedSeen, failed);
    }
    /// <summary>
    /// Throws only during a Run in which Infinity Hammer has started delegating. The exception
    /// leaves PlacePiece and ends in Run's catch, which rolls back.
    /// </summary>
    private static void RequireOrdinarySelection()
    {
        if (executing is not null && BuildingInfinityHammer.Delegated(true))
            throw new InvalidOperationException("Infinity Hammer selection changed during placement.");
    }

    private static GameObject InfinityPrefab(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        Execution execution = executing;
        // Outside a Run, the transform passes straight through.
        if (execution is null) return BuildingInfinityHammer.TransformPrefab(prefab, position, rotation);
        RequireOrdinarySelection();
        // A second transform in the same Run, or an init ZDO already present, is refused. Either
        // would make the prepared object ambiguous.
        if (execution.UndoDepth.HasValue || InitZdo.GetValue(null) is not null)
            throw new InvalidOperationException("Another placement already owns initialization state.");
        execution.UndoDepth = BuildingInfinityHammerObject.UndoDepth;
        try { return BuildingInfinityHammer.TransformPrefab(prefab, position, rotation); }
        finally
        {
            // The finally captures whatever ZDO the transform left in initialization, even if the
            // transform threw, so a rollback can remove it.
            execution.PreparedZdo = (ZDO)InitZdo.GetValue(null);
            if (execution.PreparedZdo is not null) execution.PreparedId = execution.PreparedZdo.m_uid;
        }
    }

    private static void RemovePreparedObject(Execution execution)
    {
        // No prepared object means nothing to remove.
        ZDO prepared = execution.PreparedZdo;
        if (prepared is null) return;
        ZDOID uid = execution.PreparedId;
        ZDO current = ZDOMan.instance.GetZDO(uid);
        // A ZDO that no longer exists counts as already removed.
        if (current is null) { execution.PreparedZdo = null; return; }
        // Removal goes ahead only when the id still maps to the same object and this client still
        // owns it.
        if (!ReferenceEquals(current, prepared) || prepared.m_uid != uid || !prepared.IsOwner())
            throw new InvalidOperationException("Uncommitted placement lost its network-object identity or ownership; refusing an unsafe refund.");
        // The initialization slot is cleared only if it still points at this object.
        if (ReferenceEquals(InitZdo.GetValue(null), prepared)) InitZdo.SetValue(null, null);
        ZDOMan.instance.DestroyZDO(prepared);
        DestroyLocalZdo(ZDOMan.instance, uid);
        if (ZDOMan.instance.GetZDO(uid) is not null)
            throw new InvalidOperationException("Uncommitted placement cleanup did not complete; refusing an unsafe refund.");
        execution.PreparedZdo = null;
    }

    private static void CloseInfinityUndo(Execution execution)
    {
        // An execution that never entered the prefab transform has no undo scope to close.
        if (execution.UndoDepth is not int depth) return;
        int current = BuildingInfinityHammerObject.UndoDepth;
        // With a recorded depth of 2, a current depth of 3 is closed once and a current depth of 2
        // needs nothing. Any other value throws.
        if (current == depth + 1) BuildingInfinityHammerObject.EndUndo();
        else if (current != depth) throw new InvalidOperationException("Infinity Hammer undo scope changed during placement.");
        execution.UndoDepth = null;
    }

    // Redirect the placement-ghost refresh that follows inventory changes so
    // it can be deferred while an execution mutates supported chests.
    [HarmonyPatch(typeof(Player), "UpdateAvailablePiecesList")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> InventoryPreview(IEnumerable<CodeInstruction> instructions)
    {
        // UpdateAvailablePiecesList must contain exactly one SetupPlacementGhost call, or the
        // patch throws.
        MethodInfo setup = AccessTools.DeclaredMethod(typeof(Player), "SetupPlacementGhost");
        int found = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(setup))
            {
                found++;
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.DeclaredMethod(typeof(BuildingExecution), "RefreshAfterInventoryChange");
            }
            yield return instruction;
        }
        if (found != 1) throw new NotSupportedException("Native inventory placement-preview refresh changed.");
    }

    private static void RefreshAfterInventoryChange(Player player)
    {
        Execution current = executing;
        // Deferral applies only while the current Run is changing stacks, and only for the same
        // player, piece, tool and a live ghost. Every other case rebuilds the ghost immediately,
        // as native code would.
        if (current is null || !current.MutatingSources || !ReferenceEquals(current.Request.Player, player)
            || !ReferenceEquals(player.GetSelectedPiece(), current.Request.Piece)
            || !ReferenceEquals(RightItem(player), current.Request.Tool)
            || !ReferenceEquals(Ghost(player), current.Request.Ghost)
            || !current.Request.Ghost)
        { SetupGhost(player); return; }
        // Rebuilding the ghost now would see a partially paid state; defer it
        // until the transaction has finished.
        current.RefreshGhost = true;
    }

    // Rebuild the ghost while keeping the global init/terrain flags and the
    // selected piece's terrain modifier state unchanged.
    private static void FlushGhost(Player player)
    {
        // The two global init and terrain flags, and the selected piece's TerrainModifier enabled
        // state, are saved here. The finally block puts them back even when the setup throws.
        bool forceInit = ZNetView.m_forceDisableInit, forceTerrain = TerrainOp.m_forceDisableTerrainOps;
        Piece selected = player.GetSelectedPiece();
        TerrainModifier modifier = selected ? selected.GetComponentInChildren<TerrainModifier>() : null;
        bool modifierEnabled = modifier && modifier.enabled;
        try { SetupGhost(player); }
        catch (Exception exception)
        { if (Ghost(player)) UnityEngine.Object.Destroy(Ghost(player)); Ghost(player) = null; Plugin.Log.LogWarning("Building preview refresh failed: " + exception.GetBaseException().Message); }
        finally { ZNetView.m_forceDisableInit = forceInit; TerrainOp.m_forceDisableTerrainOps = forceTerrain; if (modifier) modifier.enabled = modifierEnabled; }
    }

    // Native placement during an execution must target the validated request,
    // and only once.
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    [HarmonyPrefix]
    private static void GuardPlacement(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
    {
        Request request = executing?.Request;
        // Placements by anyone other than the executing player are not checked.
        if (request is null || !ReferenceEquals(request.Player, __instance)) return;
        // A second entry, another piece, a stale request or a pose outside the same 0.01-unit and
        // 0.1-degree limits throws. This happens before the native body runs, so Run rolls back.
        if (executing.PlacementEntered || !ReferenceEquals(request.Piece, piece) || !Valid(request)
            || (pos - request.Position).sqrMagnitude >= 0.0001f
            || Quaternion.Angle(rot, request.Rotation) >= 0.1f)
            throw new InvalidOperationException("The pending construction target changed before creation.");
        executing.PlacementEntered = true;
    }

    internal static bool IsPieceInstantiation(CodeInstruction instruction)
    {
        // Matches only the generic Object.Instantiate<GameObject>(GameObject, Vector3, Quaternion)
        // overload.
        return instruction.operand is MethodInfo method && method.DeclaringType == typeof(UnityEngine.Object)
            && method.Name == "Instantiate" && method.IsGenericMethod
            && method.GetGenericArguments().SequenceEqual(new[] { typeof(GameObject) })
            && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) });
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    [HarmonyTranspiler]
    [HarmonyBefore("zenritor.Groundwork")]
    private static IEnumerable<CodeInstruction> Receipt(IEnumerable<CodeInstruction> instructions)
    {
        int found = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            // The call is yielded first, so the created object is on the stack when the hook is
            // emitted.
            yield return instruction;
            if (IsPieceInstantiation(instruction))
            {
                found++;
                // Loads the player and PlacePiece's first parameter, the piece. RecordCreation
                // returns the object, so the stack is left as native code expects.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldarg_1);
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.DeclaredMethod(typeof(BuildingExecution), "RecordCreation"));
            }
        }
        // Exactly one matching instantiation is required.
        if (found != 1) throw new NotSupportedException("Native building creation contract changed.");
    }

    private static GameObject RecordCreation(GameObject created, Player player, Piece piece)
    {
        if (created)
        {
            Execution execution = executing;
            // Only a creation for the executing player and piece counts as a receipt.
            if (execution is not null && ReferenceEquals(execution.Request.Player, player) && ReferenceEquals(execution.Request.Piece, piece))
            {
                execution.Created = true;
                ZDO zdo = created.GetComponent<ZNetView>()?.GetZDO();
                // Objects built from cheated stacks are flagged cheated unless the profile bypass
                // is on.
                if (zdo is not null && execution.Cheated && !PlayerProfile.s_bypassCheatChecks)
                    SetCheated(zdo, true);
            }
        }
        return created;
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Provenance(IEnumerable<CodeInstruction> instructions)
    {
        // Matched by the exact parameter list: Piece.Requirement[], int, bool.
        MethodInfo lookup = AccessTools.DeclaredMethod(typeof(Inventory), "ItemCheated",
            new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) });
        int found = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            yield return instruction;
            if (instruction.Calls(lookup))
            {
                found++;
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.DeclaredMethod(typeof(BuildingExecution), "IncludeCheated"));
            }
        }
        if (found != 1) throw new NotSupportedException("Native building provenance contract changed.");
    }

    /// <summary>
    /// During a Run whose debits included a cheated item, the native check reports cheated even
    /// when it found none.
    /// </summary>
    private static bool IncludeCheated(bool original) => original || executing?.Cheated == true;

    /// <summary>
    /// Shown when planning, or replanning against the acquired chests, finds no acceptable set of
    /// stacks.
    /// </summary>
    private static void Missing(Player player) =>
        player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
}
