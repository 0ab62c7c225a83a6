/*
 * Collects every done item from a cooking station in one primary action, one slot at a time, by
 * replaying the station's own interact while gating the remove RPC it sends and the output it
 * spawns. Route starts a batch and asks ChestAuthority for access; Complete then walks the
 * snapshotted slots, and each replay must advance through Enter, Interact, Dispatch and Receiver,
 * moved by Route, Dispatch and AllowRemove in that order. CookingDropReceipt records the drops
 * spawned for the replayed slot, so a removal that spawned output but left the slot filled can
 * destroy them again. CookingSlotIdentity numbers each fresh fill of a slot, so a batch can tell
 * the same contents from a refill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CraftFrom;

// Exact-done cooker output is removed through CookingStation.SpawnItem. A
// sender can mutate the slot before the tagged click returns, so every
// removal first proves the current order-validated subset, single click,
// exact dispatch RPC, tracked receiver, and unchanged slot state.
[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnInteract))]
static class CookingCollection
{
    /// <summary>
    /// Waiting lasts until authority is granted and is the default, so every new Batch starts
    /// there; Between marks the time outside a replay; the last four steps trace one replayed
    /// click.
    /// </summary>
    enum Step { Waiting, Between, Enter, Interact, Dispatch, Receiver }
    static readonly MethodInfo Interact =
        AccessTools.DeclaredMethod(typeof(CookingStation), "OnInteract");
    /// <summary>
    /// The two-argument InvokeRPC overload whose calls ProtectDispatch redirects to Dispatch.
    /// </summary>
    static readonly MethodInfo Send = AccessTools.DeclaredMethod(
        typeof(ZNetView), nameof(ZNetView.InvokeRPC),
        [typeof(string), typeof(object[])]);
    static readonly MethodInfo Guard = AccessTools.DeclaredMethod(
        typeof(CookingCollection), nameof(Dispatch));
    static readonly MethodInfo Rewriter = AccessTools.DeclaredMethod(
        typeof(CookingCollection), nameof(ProtectDispatch));
    /// <summary>
    /// Open delegate to the station's private done check, with the station passed as the first
    /// argument.
    /// </summary>
    static readonly Func<CookingStation, string, bool> Done =
        AccessTools.MethodDelegate<Func<CookingStation, string, bool>>(
            AccessTools.DeclaredMethod(typeof(CookingStation), "IsItemDone", [typeof(string)]));
    /// <summary>
    /// Only one batch exists at a time; Complete or Cancel clears it, and IsBusy and
    /// BlocksInsertion read it.
    /// </summary>
    static Batch current;
    /// <summary>
    /// contract caches the last CanBatch verdict, verifiedGraph is the patch layout that verdict
    /// was computed for, and nextContractCheck limits unforced rechecks to one per second of
    /// unscaled time.
    /// </summary>
    static bool contract;
    static string verifiedGraph;
    static float nextContractCheck;
    internal static bool IsBusy => current is not null;
    /// <summary>
    /// One collection: the click's ZDO and data revision, a payload digest taken only when some
    /// selected slot lacks a positive identity, the done slots snapshotted at click time, the slot
    /// being replayed and the count removed.
    /// </summary>
    sealed class Batch
    {
        internal CookingStation Station;
        internal Player Player;
        internal ZDO State;
        internal uint ClickRevision;
        internal PayloadDigest ClickPayload;
        internal List<Slot> Selection;
        internal Slot Target;
        internal Step Step;
        internal int Collected;
        internal bool Cancelled;
    }
    sealed class Slot
    {
        internal int Index;
        internal int Phase;
        internal string Name;
        internal long Identity;
        internal long Crafter;
        internal bool Cheated;
        internal float Elapsed;
        /// <summary>
        /// A positive Identity replaces the elapsed-time check; without one, the stored float must
        /// still equal the snapshot exactly.
        /// </summary>
        internal bool Matches(ZDO state)
        {
            string slotKey = "slot" + Index.ToString();
            return CookingSlotIdentity.Read(state, Index) == Identity &&
                   state.GetString(slotKey) == Name &&
                   state.GetInt("slotstatus" + Index.ToString()) == Phase &&
                   state.GetBool(ZDOVars.s_cheatedQueued + Index) == Cheated &&
                   state.GetLong(ZDOVars.s_playerID + Index) == Crafter &&
                   (Identity > 0 || state.GetFloat(slotKey) == Elapsed);
        }
    }
    static ZDO State(CookingStation station)
    {
        ZNetView view = ProductionFacilities.View(station);
        // Null when the view is missing or invalid; every caller treats that as no station data.
        return !view || !view.IsValid() ? null : view.GetZDO();
    }
    /// <summary>
    /// Returns 0 when there is no data, no slot array or no overcooked item, the same preconditions
    /// Route checks before batching.
    /// </summary>
    internal static int ReadyCount(CookingStation station)
    {
        ZDO state = State(station);
        if (state is null || station.m_slots is null ||
            !station.m_overCookedItem) return 0;
        int count = 0;
        for (int i = 0; i < station.m_slots.Length; i++)
        {
            string name = state.GetString("slot" + i);
            if (!string.IsNullOrEmpty(name) && Done(station, name)) ++count;
        }
        return count;
    }
    /// <summary>
    /// Verifies that the patches this collection depends on are installed by this plugin and still
    /// shaped as expected; recheck skips the one-second cache.
    /// </summary>
    internal static bool CanBatch(CookingStation station, bool recheck = false)
    {
        if (!station ||
            !Plugin.CollectionPatchesReady) return false;
        if (!recheck && Time.unscaledTime < nextContractCheck) return contract;
        nextContractCheck = Time.unscaledTime + 1;
        try
        {
            Patches mine = Harmony.GetPatchInfo(Interact);
            // Requires this plugin's ProtectDispatch transpiler on OnInteract, the SpawnItem
            // recorder and both slot-identity hooks; missing any one forgets the verified layout.
            if (mine?.Transpilers.Any(p => p.owner == Plugin.CollectionPatchOwner &&
                p.PatchMethod == Rewriter) != true ||
                !CookingDropReceipt.Available ||
                !CookingSlotIdentity.Installed())
            {
                verifiedGraph = null;
                return contract = false;
            }
            // While the joined patch layouts of OnInteract and SpawnItem are unchanged, the
            // instruction scans below are not repeated.
            string graph = ProductionExecution.PatchGraph(mine) + "|" +
                ProductionExecution.PatchGraph(
                    Harmony.GetPatchInfo(CookingDropReceipt.Spawn));
            if (graph == verifiedGraph) return contract;
            // The rewritten OnInteract must call Guard exactly once, and SpawnItem must call
            // ObserveDrop exactly once.
            contract = PatchProcessor.GetCurrentInstructions(Interact)
                           .Count(i => i.Calls(Guard)) == 1 &&
                       CookingDropReceipt.RecordsOutputs();
            verifiedGraph = graph;
            return contract;
        }
        catch { verifiedGraph = null; return contract = false; }
    }
    /// <summary>
    /// Returns true when this code owns the interaction, with result as the interact result;
    /// original tells the caller to run the unpatched OnInteract.
    /// </summary>
    internal static bool Route(CookingStation station, Humanoid user,
                               ref bool result, out bool original)
    {
        original = false;
        if (user is not Player player || player != Player.m_localPlayer) return false;
        Batch batch = current;
        // A batch on this station already exists, as during Complete's own replay through
        // Interact.Invoke.
        if (batch is not null && batch.Station == station)
        {
            result = false;
            // Only the replay Complete prepared, for the same player and the lowest done slot, may
            // run the original; every other click on the tracked station is swallowed.
            if (batch.Step == Step.Enter && player == batch.Player &&
                ValidTarget(batch))
            {
                batch.Step = Step.Interact;
                original = true;
            }
            return true;
        }
        // Any failed precondition returns false, leaving the click to the game.
        if (!ProductionExecution.FillAllRequested() ||
            !station ||
            !station.m_overCookedItem ||
            !ProductionPlanner.HaveDone(station) ||
            !CanBatch(station, true) ||
            !ProductionExecution.Available(station, true) ||
            !ChestAuthority.CanQuery(station)) return false;
        // Once nearby-container fill owns the primary action, cooking never
        // falls back to default output.
        result = false;
        // The action is consumed but nothing starts while another operation is running or the
        // player cannot act.
        if (ProductionExecution.IsBusy || ChestAuthority.IsBusy ||
            player.IsDead() || player.IsTeleporting()) return true;
        try
        {
            ZDO state = State(station);
            if (state is null) return true;
            List<Slot> selected = [];
            // Snapshot every done slot so Complete can later prove it is unchanged before removing
            // it.
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                string slotKey = "slot" + i;
                string name = state.GetString(slotKey);
                if (string.IsNullOrEmpty(name) || !Done(station, name)) continue;
                selected.Add(new()
                {
                    Index = i,
                    Name = name,
                    Identity = CookingSlotIdentity.Read(state, i),
                    Phase = state.GetInt("slotstatus" + i),
                    Cheated = state.GetBool(ZDOVars.s_cheatedQueued + i),
                    Crafter = state.GetLong(ZDOVars.s_playerID + i),
                    Elapsed = state.GetFloat(slotKey)
                });
            }
            if (selected.Count == 0) return true;
            // ClickPayload is only taken when some slot has no positive identity, because only
            // those slots need the whole-data comparison.
            batch = new()
            {
                Player = player, Station = station, State = state,
                Selection = selected, ClickRevision = state.DataRevision,
                ClickPayload = selected.Any(s => s.Identity <= 0)
                    ? PayloadDigest.Of(state) : default
            };
            CookingCollection.current = batch;
            // The captured ticket lets the callback tell its own batch from a later one.
            Batch ticket = batch;
            // If Acquire grants immediately, Complete runs inside this call and clears current, so
            // result is true while the batch is pending or once at least one item was removed.
            ChestAuthority.Acquire(player, [], granted =>
                Complete(ticket, granted), station, cookingCollection: true);
            result = CookingCollection.current == ticket ||
                     ticket.Collected > 0;
        }
        catch (Exception error)
        {
            // Drops the batch only if it is still the current one, so a newer batch is left
            // untouched.
            if (batch is not null && batch == current) Cancel();
            Plugin.Log?.LogWarning(
                "Could not start cooking collection: " +
                error.GetBaseException().Message);
        }
        return true;
    }
    /// <summary>
    /// Authority callback: replays OnInteract once per snapshotted slot, stopping at the first
    /// failure, and always clears current when done.
    /// </summary>
    static void Complete(Batch batch, bool granted)
    {
        // A callback for a cancelled or replaced batch does nothing.
        if (batch != current) return;
        batch.Step = Step.Between;
        try
        {
            if (!granted || !Valid(batch) ||
                !CanBatch(batch.Station, true) ||
                !ProductionExecution.Available(batch.Station, true)) return;
            // Data counts as stable only if the revision and the payload digest both equal the
            // click-time values.
            bool stable = !batch.ClickPayload.IsEmpty &&
                batch.State.DataRevision == batch.ClickRevision &&
                batch.ClickPayload.Equals(PayloadDigest.Of(batch.State));
            foreach (Slot slot in batch.Selection)
            {
                if (!Valid(batch)) break;
                // A slot without identity is only trusted when the whole station data is stable.
                if (!stable && slot.Identity <= 0) continue;
                if (!slot.Matches(batch.State)) continue;
                batch.Target = slot;
                // ValidTarget requires the target to be the lowest done slot; if it is not, later
                // slots cannot be reached either, so the loop stops.
                if (!ValidTarget(batch) || !CanSpawn(batch.Station, slot)) break;
                batch.Step = Step.Enter;
                CookingDropReceipt.Begin(batch.Station, slot.Index);
                bool collected = false;
                try
                {
                    // The replay calls Route, which sets Interact; the original's send reaches
                    // Dispatch, which sets Dispatch; AllowRemove then sets Receiver.
                    Interact.Invoke(batch.Station, [batch.Player]);
                    // Counted only if the removal reached the receiver on the same ZDO and the
                    // slot is now empty.
                    collected = batch.Step == Step.Receiver &&
                        State(batch.Station) == batch.State &&
                        string.IsNullOrEmpty(batch.State.GetString(
                            "slot" + slot.Index));
                    if (collected) ++batch.Collected;
                }
                finally
                {
                    // If the receiver ran but the slot still holds the same contents while
                    // authority remains, the recorded drops are destroyed again.
                    CookingDropReceipt.Finish(
                        !collected && batch.Step == Step.Receiver &&
                        HasAuthority(batch) && slot.Matches(batch.State),
                        batch.Station, slot.Index);
                    batch.Step = Step.Between;
                }
                // Any slot that was not removed ends the batch.
                if (!collected) break;
            }
        }
        catch (Exception e) { Plugin.Log?.LogWarning(
            "Cooking collection stopped: " + e.GetBaseException().Message); }
        finally { if (batch == current) current = null; }
    }
    /// <summary>
    /// Checks that the slot's item has a prefab with ItemDrop and Rigidbody and the station has a
    /// spawn point or the slot transform.
    /// </summary>
    static bool CanSpawn(CookingStation station, Slot slot)
    {
        GameObject prefab = ObjectDB.instance
            ? ObjectDB.instance.GetItemPrefab(slot.Name) : null;
        return prefab &&
               prefab.GetComponent<ItemDrop>() &&
               prefab.GetComponent<Rigidbody>() &&
               (station.m_spawnPoint ||
                station.m_slots[slot.Index]);
    }
    /// <summary>
    /// Authority holds only while this batch is current, the station keeps the same ZDO, this
    /// client owns it and ChestAuthority is ready.
    /// </summary>
    static bool HasAuthority(Batch batch) =>
        current == batch && batch.Station &&
        State(batch.Station) == batch.State && batch.State.IsOwner() &&
        ChestAuthority.Ready(batch.Station);
    static bool Valid(Batch batch) =>
        !batch.Cancelled && batch.Player &&
        batch.Player == Player.m_localPlayer && !batch.Player.IsDead() &&
        !batch.Player.IsTeleporting() && HasAuthority(batch);
    /// <summary>
    /// Example: slot 0 empty, slots 1 and 2 done; only a target of 1 passes, since the loop returns
    /// at the first done slot.
    /// </summary>
    static bool ValidTarget(Batch batch)
    {
        if (!Valid(batch) || batch.Target is null ||
            !batch.Target.Matches(batch.State)) return false;
        for (int i = 0; i < batch.Station.m_slots.Length; i++)
        {
            string name = batch.State.GetString("slot" + i);
            if (!string.IsNullOrEmpty(name) && Done(batch.Station, name))
                return i == batch.Target.Index;
        }
        return false;
    }
    /// <summary>
    /// Insertion into the tracked station is blocked for the whole batch, pending or replaying.
    /// </summary>
    internal static bool BlocksInsertion(CookingStation station) =>
        current is not null && current.Station == station;
    /// <summary>
    /// Decides whether a remove request may run on this owner; removals with no batch on the
    /// station, or while it waits for authority, pass unchanged.
    /// </summary>
    internal static bool AllowRemove(CookingStation station, long sender)
    {
        ZDO state = State(station);
        if (state is null || !state.IsOwner()) return false;
        Batch batch = current;
        if (batch is null || batch.Station != station ||
            batch.Step == Step.Waiting) return true;
        // During a replay only the local client's own dispatched removal of the current target is
        // accepted, which advances to Receiver and arms the receipt.
        if (batch.Step != Step.Dispatch || sender != ZNet.GetUID() ||
            !ValidTarget(batch)) return false;
        batch.Step = Step.Receiver;
        CookingDropReceipt.Receiving(station, batch.Target.Index);
        return true;
    }
    /// <summary>
    /// Before each matching send, pushes the station as a fourth argument and swaps the call to
    /// Dispatch; labels and blocks move onto the push so jumps and exception blocks still begin
    /// there.
    /// </summary>
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> ProtectDispatch(
        IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction code in instructions)
        {
            if (code.Calls(Send))
            {
                CodeInstruction push = new(OpCodes.Ldarg_0)
                    { labels = code.labels, blocks = code.blocks };
                code.labels = [];
                code.blocks = [];
                yield return push;
                code.opcode = OpCodes.Call;
                code.operand = Guard;
            }
            yield return code;
        }
    }
    /// <summary>
    /// Replacement for the station's RPC send; caller is the station pushed by ProtectDispatch.
    /// </summary>
    static void Dispatch(ZNetView view, string name, object[] args,
                         CookingStation caller)
    {
        Batch batch = current;
        if (batch is not null && batch.Step != Step.Waiting &&
            name == "RPC_RemoveDoneItem" && caller == batch.Station)
        {
            // A removal send for the tracked station only goes out when it
            // comes from the collection's own click on the tracked slot.
            if (batch.Step != Step.Interact || !view ||
                view.GetZDO() != batch.State || !ValidTarget(batch)) return;
            batch.Step = Step.Dispatch;
        }
        // Every other RPC, and removals outside a tracked replay, are sent unchanged.
        view.InvokeRPC(name, args);
    }
    /// <summary>
    /// Also forces the next CanBatch call to recheck.
    /// </summary>
    internal static void Cancel()
    {
        nextContractCheck = 0;
        if (current is null) return;
        current.Cancelled = true;
        // Only a batch still awaiting authority is dropped here; a replaying one is flagged, so
        // Valid fails and Complete stops and clears it.
        if (current.Step == Step.Waiting)
        {
            current = null;
            ChestAuthority.Cancel();
        }
    }
}
[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.SpawnItem))]
static class CookingDropReceipt
{
    internal static readonly MethodInfo Spawn = AccessTools.DeclaredMethod(
        typeof(CookingStation), nameof(CookingStation.SpawnItem));
    static readonly MethodInfo Recorder = AccessTools.DeclaredMethod(
        typeof(CookingDropReceipt), nameof(RecordCreation));
    static readonly MethodInfo Observe = AccessTools.DeclaredMethod(
        typeof(CookingDropReceipt), nameof(ObserveDrop));
    /// <summary>
    /// Each recorded drop keeps its ZDO, item data and stack at creation time, for comparison in
    /// Finish.
    /// </summary>
    static readonly List<(GameObject Drop, ZDO State, ItemDrop.ItemData Item,
                          int Stack)> drops = [];
    static CookingStation source;
    static int sourceSlot;
    static bool receiving;
    static bool foundCreation;

    /// <summary>
    /// True only if the recorder found exactly one item instantiation and this plugin's transpiler
    /// is on SpawnItem.
    /// </summary>
    internal static bool Available =>
        foundCreation && Harmony.GetPatchInfo(Spawn) is { } mine &&
        mine.Transpilers.Any(p => p.owner == Plugin.CollectionPatchOwner &&
            p.PatchMethod == Recorder);
    internal static bool RecordsOutputs() =>
        PatchProcessor.GetCurrentInstructions(Spawn).Count(i => i.Calls(Observe)) == 1;

    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> RecordCreation(
        IEnumerable<CodeInstruction> instructions)
    {
        // Inserts right after the single GameObject Instantiate call, so ObserveDrop receives the
        // new object plus the instance and SpawnItem's second argument, and returns the object
        // back onto the stack.
        List<CodeInstruction> codes = instructions.ToList();
        int[] created = Enumerable.Range(0, codes.Count)
            .Where(i => IsItemInstantiation(codes[i])).ToArray();
        // With zero or several matches nothing is inserted, and Available stays false.
        foundCreation = created.Length == 1;
        if (foundCreation) codes.InsertRange(created[0] + 1, [
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldarg_2),
            new(OpCodes.Call, Observe)
        ]);
        return codes;
    }
    static bool IsItemInstantiation(CodeInstruction code)
    {
        if (code.opcode != OpCodes.Call ||
            code.operand is not MethodInfo method ||
            method.DeclaringType != typeof(UnityEngine.Object) ||
            method.Name != "Instantiate" ||
            method.ReturnType != typeof(GameObject)) return false;
        ParameterInfo[] p = method.GetParameters();
        return p.Length == 3 && p[0].ParameterType == typeof(GameObject) &&
               p[1].ParameterType == typeof(Vector3) &&
               p[2].ParameterType == typeof(Quaternion);
    }
    /// <summary>
    /// Arms recording for one replayed slot and discards drops from earlier slots.
    /// </summary>
    internal static void Begin(CookingStation station, int slot)
    {
        drops.Clear();
        source = station;
        sourceSlot = slot;
        receiving = false;
    }
    /// <summary>
    /// Recording starts only when the receiver's station and slot match what Begin armed.
    /// </summary>
    internal static void Receiving(CookingStation station, int slot) =>
        receiving = source == station && sourceSlot == slot;
    static GameObject ObserveDrop(GameObject created, CookingStation station,
                                  int slot)
    {
        if (receiving && station == source && slot == sourceSlot &&
            created)
        {
            ZNetView view = created.GetComponent<ZNetView>();
            ItemDrop.ItemData item = created.GetComponent<ItemDrop>()?.m_itemData;
            drops.Add((created, view ? view.GetZDO() : null,
                       item, item?.m_stack ?? 0));
        }
        return created;
    }
    /// <summary>
    /// Destroys the recorded drops only when restoreDrops holds and the station and slot match;
    /// always disarms and clears in the end.
    /// </summary>
    internal static void Finish(bool restoreDrops, CookingStation station,
                                int slot)
    {
        try
        {
            if (!restoreDrops || station != source || slot != sourceSlot ||
                drops.Count == 0) return;
            ZNetScene scene = ZNetScene.instance;
            foreach ((GameObject drop, ZDO state, ItemDrop.ItemData item,
                      int stack) in drops)
            {
                ZNetView view = !drop ? null :
                    drop.GetComponent<ZNetView>();
                // A drop is left alone only if it is still this client's, registered in the scene,
                // holding the same item and stack; any change aborts recovery without destroying
                // anything.
                if (scene && view &&
                    state is not null && view.GetZDO() == state && state.IsOwner() &&
                    scene.FindInstance(state.m_uid) == drop && item is not null &&
                    drop.GetComponent<ItemDrop>()?.m_itemData == item &&
                    item.m_stack == stack) continue;
                Plugin.Log?.LogWarning(
                    "Interrupted cooking collection: an output already changed; stopping recovery.");
                return;
            }
            foreach ((GameObject drop, _, _, _) in drops)
                scene.Destroy(drop);
        }
        finally
        {
            // Reset runs even on an early return or exception, so no stale drops reach the next
            // slot.
            receiving = false;
            source = null;
            drops.Clear();
        }
    }
}
// Each fresh fill of an empty slot bumps a per-slot counter stored on the
// station, giving a batch a stable identity for the slot's contents.
[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.SetSlot))]
static class CookingSlotIdentity
{
    /// <summary>
    /// Key plus the slot index gives each slot its own counter field in the station data.
    /// </summary>
    static readonly int Key = "zenritor.CraftFrom.cookingBatch".GetStableHashCode();
    internal static long Read(ZDO state, int slot) => state.GetLong(Key + slot);
    /// <summary>
    /// Both the prefix and the postfix on SetSlot must come from this class and be owned by this
    /// plugin.
    /// </summary>
    internal static bool Installed()
    {
        Patches mine = Harmony.GetPatchInfo(
            AccessTools.DeclaredMethod(typeof(CookingStation), nameof(CookingStation.SetSlot)));
        return mine is not null && mine.Prefixes.Any(
            p => p.owner == Plugin.CollectionPatchOwner &&
                 p.PatchMethod.DeclaringType == typeof(CookingSlotIdentity)) &&
               mine.Postfixes.Any(
            p => p.owner == Plugin.CollectionPatchOwner &&
                 p.PatchMethod.DeclaringType == typeof(CookingSlotIdentity));
    }
    /// <summary>
    /// Only a fresh fill qualifies: zero cooked time, a non-empty item, an empty slot and a locally
    /// owned ZDO; otherwise no state is passed on.
    /// </summary>
    [HarmonyPrefix]
    static void Before(CookingStation __instance, int slot, string itemName,
        float cookedTime, out ZDO __state)
    {
        __state = null;
        if (cookedTime != 0 || string.IsNullOrEmpty(itemName) ||
            !Plugin.CollectionPatchesReady) return;
        ZNetView view = ProductionFacilities.View(__instance);
        ZDO state = view && view.IsValid()
            ? view.GetZDO() : null;
        if (state?.IsOwner() == true && string.IsNullOrEmpty(
            state.GetString("slot" + slot))) __state = state;
    }
    /// <summary>
    /// Bumps the counter only if SetSlot ran and the slot now holds the requested item.
    /// </summary>
    [HarmonyPostfix]
    static void After(int slot, string itemName, ZDO __state, bool __runOriginal)
    {
        if (__state is null || !__runOriginal || !__state.IsOwner() ||
            __state.GetString("slot" + slot) != itemName) return;
        long value = Read(__state, slot);
        // At long.MaxValue the counter wraps to 1, so it stays positive and Matches keeps using it
        // as an identity.
        __state.Set(Key + slot, value == long.MaxValue ? 1 : value + 1);
    }
}
