/*
 * Spends crafting materials from nearby sources one unit at a time, and moves missing materials
 * from sources into a destination chest. A request goes through Start, which admits only one
 * active operation at a time. It then sizes the work by planning against current inventories and
 * asks ChestAuthority for the chests involved. Once authority is granted it re-plans, pays,
 * verifies the removals and either commits through the caller's callbacks or restores the
 * snapshotted inventories. Every outcome ends in Finish, which queues the completion callback for
 * Update to run later; Reset cancels whatever is still active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static ItemDrop.ItemData;

namespace CraftFrom;

// Transactional crafting subtraction and placement deposits.  One unit is
// committed only after all of its required sources have been paid; a failed
// unit restores its sources.  Deposits hold the destination together with
// every source chest before committing.

internal static class MaterialOperations
{
    // Completions are queued and delivered from Update.

    private static readonly Queue<Action> Notifications = new();

    /// <summary>
    /// State of one request, shared between the caller's IDisposable handle and the authority
    /// callback that performs the work.
    /// </summary>
    private sealed class Operation : IDisposable
    {
        /// <summary>
        /// Captured at Start and cleared by Finish, so a finished request holds no references to
        /// the player or the caller's callbacks.
        /// </summary>
        internal Player Player;
        /// <summary>
        /// Character identity at Start; Valid compares against it, so a request does not carry over
        /// to a different character object.
        /// </summary>
        internal ZDOID Character;
        internal Func<bool> Validate;
        internal Action<int, string> Completed;
        internal bool Done;
        internal bool Cancelled;
        /// <summary>
        /// True while a unit is being paid and applied; Dispose then only marks the request
        /// cancelled and leaves finishing to the running loop.
        /// </summary>
        internal bool Applying;
        /// <summary>
        /// True between Acquire and its callback, so Dispose knows there is a pending chest request
        /// to cancel.
        /// </summary>
        internal bool Waiting;
        /// <summary>
        /// Units committed so far for Use, or the total amount deposited for Deposit; this is the
        /// count passed to the completion callback.
        /// </summary>
        internal int Committed;

        /// <summary>
        /// Re-checked before and after each payment, so a request stops as soon as it is finished
        /// or cancelled, the player changes, dies or teleports, or the caller's own Validate
        /// returns false.
        /// </summary>
        internal bool Valid()
        {
            return !Done && !Cancelled && Player && Player == global::Player.m_localPlayer &&
                   !Player.IsDead() && !Player.IsTeleporting() && Player.GetZDOID() == Character && Validate();
        }
        /// <summary>
        /// Disposing an already finished request does nothing. During Applying the loop sees
        /// Cancelled through Valid and finishes with "cancelled" itself.
        /// </summary>
        public void Dispose()
        {
            if (Done) return;
            Cancelled = true;
            if (Applying) return;
            if (active == this && Waiting) ChestAuthority.Cancel();
            Finish(this, "cancelled");
        }
    }

    /// <summary>
    /// The single in-flight request; Start reports "busy" while it is set, and Finish clears it.
    /// </summary>
    private static Operation active;
    private sealed class Plan
    {
        /// <summary>
        /// Debits lists the planned removals per stack; Amounts lists, per prefab, how much those
        /// debits cover, which can be less than the cost for a partial plan.
        /// </summary>
        internal readonly List<Debit> Debits = new(); internal readonly List<KeyValuePair<string, int>> Amounts = new();
    }
    /// <summary>
    /// Set only while apply runs so the callee can tell whether the unit was paid with cheated
    /// stacks; it is restored afterwards even if apply throws.
    /// </summary>
    [ThreadStatic]
    internal static bool CurrentCheated;

    // Reject new actions while Reset is cancelling the active request and

    // draining its completions.

    private static bool resetting;

    /// <summary>
    /// Every entry point checks this, so nothing runs during Reset, before patches are ready,
    /// without a network instance, or for a player other than the live local one.
    /// </summary>
    internal static bool Usable(Player player)
    {
        return !resetting && Plugin.PatchesReady && ZNet.instance && player && player == Player.m_localPlayer &&
               !player.IsDead() && !player.IsTeleporting();
    }

    /// <summary>
    /// Merges duplicate prefabs, drops zero amounts and sorts by ordinal name. For example, Wood 2,
    /// Stone 1, Wood 3 becomes Stone 1, Wood 5. Blank names, negative amounts, unknown prefabs and
    /// more than 128 kinds throw ArgumentException, and a sum past int.MaxValue throws
    /// OverflowException from checked.
    /// </summary>
    private static KeyValuePair<string, int>[] Normalize(IEnumerable<KeyValuePair<string, int>> costs)
    {
        if (costs == null) throw new ArgumentNullException(nameof(costs));
        Dictionary<string, int> totals = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, int> cost in costs)
        {
            if (string.IsNullOrWhiteSpace(cost.Key) || cost.Value < 0) throw new ArgumentException("Invalid material requirement.");
            if (cost.Value == 0) continue;
            if (!ObjectDB.instance || !ObjectDB.instance.GetItemPrefab(cost.Key))
                throw new ArgumentException("Unknown material prefab: " + cost.Key);
            totals.TryGetValue(cost.Key, out int current);
            totals[cost.Key] = checked(current + cost.Value);
            if (totals.Count > 128) throw new ArgumentException("Too many material kinds.");
        }
        return totals.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Pairs the two arrays by index before normalizing, so mismatched lengths are rejected instead
    /// of silently truncated.
    /// </summary>
    private static KeyValuePair<string, int>[] Requirements(string[] prefabs, int[] amounts)
    {
        if (prefabs == null || amounts == null || prefabs.Length != amounts.Length)
            throw new ArgumentException("Material arrays must have equal lengths.");
        return Normalize(prefabs.Select((prefab, i) => new KeyValuePair<string, int>(prefab, amounts[i])));
    }

    // Craft and placement material must be ordinary undamaged unit stacks.  A

    // damaged, upgraded, quality-modified, or directly modified stack has a

    // value that cannot safely be melted down or reconstructed as arbitrary units.

    internal static bool Plain(ItemDrop.ItemData item)
    {
        // Besides the flags checked here, the stack's variant, durability and crafter must equal
        // those of the prefab's own ItemDrop item data.
        return item is { m_dropPrefab: { }, m_shared: { } } &&
               item.m_stack > 0 && item.m_worldLevel == Game.m_worldLevel && item.m_quality == 1 &&
               !item.m_cheated && !item.m_shared.m_questItem &&
               (item.m_customData == null || item.m_customData.Count == 0) &&
               item.m_shared.m_maxStackSize > 1 &&
               item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData is { } original &&
               item.m_variant == original.m_variant && item.m_durability == original.m_durability &&
               item.m_crafterID == original.m_crafterID && item.m_crafterName == original.m_crafterName;
    }

    /// <summary>
    /// Matches by drop prefab name and accepts stacks from the current world level or higher. Plain
    /// stacks are required only when plain is true, which PlanFor passes for partial (deposit)
    /// plans.
    /// </summary>
    private static bool Eligible(ItemDrop.ItemData item, string prefab, bool plain)
    {
        return item is not null && item.m_dropPrefab &&
               item.m_dropPrefab.name == prefab && item.m_stack > 0 &&
               item.m_worldLevel >= Game.m_worldLevel && (!plain || Plain(item));
    }

    /// <summary>
    /// Materializes the chest list and reads source inventories around the player's current
    /// position.
    /// </summary>
    private static IEnumerable<(Inventory Inventory, Container Chest)> Inventories(Player player,
        IEnumerable<Container> chests)
    {
        return MaterialSources.Read(player, chests.ToArray(), player.transform.position, false, true);
    }

    /// <summary>
    /// For inventories MaterialSources treats as world, the player must know the material. For the
    /// others, a null filter, or one that returns anything but false, lets the item through.
    /// </summary>
    private static bool Allowed(Player player, Inventory inventory, Container chest, ItemDrop.ItemData item,
        Func<ItemDrop.ItemData, bool> filter)
    {
        return MaterialSources.Allows(inventory, item) &&
               (!MaterialSources.IsWorld(inventory, chest) ? filter?.Invoke(item) != false : player.IsKnownMaterial(item.m_shared.m_name));
    }

    /// <summary>
    /// Sums matching stacks in a long and caps the result at int.MaxValue, so many large stacks
    /// cannot overflow. It returns 0 when the player is unusable or the prefab is empty.
    /// </summary>
    internal static int CountItems(Player player, string prefab, Func<ItemDrop.ItemData, bool> filter)
    {
        if (!Usable(player) || string.IsNullOrEmpty(prefab)) return 0;
        using var query = ChestAuthority.ReadOnlyQuery();
        long total = 0;
        foreach ((Inventory inventory, Container chest) in Inventories(player, Sources(player)))
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (Eligible(item, prefab, false) && Allowed(player, inventory, chest, item, filter))
                    total += item.m_stack;
        return (int)Math.Min(int.MaxValue, total);
    }

    /// <summary>
    /// Greedy plan: for each cost it walks the sources in order and, inside each one, the eligible
    /// stacks in ascending quality, taking min(remaining, stack). For example, Wood 5 against
    /// stacks of 3 and 4 yields debits of 3 and 2. If the cost is not covered, a full plan returns
    /// null, while a partial plan records only what was found (10 needed, 7 found gives Amounts
    /// Wood 7).
    /// </summary>
    private static Plan PlanFor(Player player, KeyValuePair<string, int>[] costs, IEnumerable<Container> chests,
        Func<ItemDrop.ItemData, bool> filter, bool partial)
    {
        Plan plan = new();
        (Inventory Inventory, Container Chest)[] sources = Inventories(player, chests).ToArray();
        foreach (KeyValuePair<string, int> cost in costs)
        {
            int remaining = cost.Value;
            foreach ((Inventory inventory, Container chest) in sources)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => Eligible(i, cost.Key, partial))
                                                            .OrderBy(i => i.m_quality).ToArray())
                    if (Allowed(player, inventory, chest, item, filter))
                    {
                        int amount = Math.Min(remaining, item.m_stack);
                        // A remaining count of zero means this cost is covered, so the rest of
                        // this inventory's stacks are skipped.
                        if (amount <= 0) break;
                        plan.Debits.Add(new Debit(inventory, chest, item, amount));
                        remaining -= amount;
                    }
                if (remaining == 0) break;
            }
            if (remaining != 0 && !partial) return null;
            if (remaining < cost.Value) plan.Amounts.Add(new KeyValuePair<string, int>(cost.Key, cost.Value - remaining));
        }
        return plan;
    }

    /// <summary>
    /// Nearby chests that still exist and that MaterialPolicies accepts as sources.
    /// </summary>
    private static Container[] Sources(Player player)
    {
        return ChestCatalog.Nearby(player).Where(c => c && MaterialPolicies.SourceAllowed(c)).ToArray();
    }

    /// <summary>
    /// Binary search for the largest unit count, up to min(256, max), whose scaled costs still plan
    /// fully. With max 10 and 3 affordable, the probes are 5 (fails), 2 (ok), 3 (ok), 4 (fails),
    /// and the result is 3. The upper midpoint keeps low &lt; high progressing. Empty costs or a
    /// negative max give 0.
    /// </summary>
    private static int Affordable(Player player, KeyValuePair<string, int>[] costs, Container[] chests, int max,
        Func<ItemDrop.ItemData, bool> filter)
    {
        if (costs.Length == 0) return 0;
        int low = 0;
        int high = Math.Max(0, Math.Min(256, max));
        while (low < high)
        {
            int count = low + (high - low + 1) / 2;
            // A scaled amount above int.MaxValue counts as unaffordable, so the multiplication in
            // the next line cannot overflow.
            bool possible = costs.All(c => (long)c.Value * count <= int.MaxValue) &&
                            PlanFor(player, costs.Select(c => new KeyValuePair<string, int>(c.Key, c.Value * count)).ToArray(),
                                chests, filter, false) != null;
            if (possible) low = count;
            else high = count - 1;
        }
        return low;
    }

    /// <summary>
    /// Availability query for the caller. Invalid requirements and any other exception are logged
    /// and reported as zero available.
    /// </summary>
    internal static int Count(Player player, string[] prefabs, int[] amounts, int max, Func<ItemDrop.ItemData, bool> filter)
    {
        if (!Usable(player)) return 0;
        using var query = ChestAuthority.ReadOnlyQuery();
        try { return Affordable(player, Requirements(prefabs, amounts), Sources(player), max, filter); }
        catch (Exception e)
        {
            // A failed availability query reports nothing available instead of

            // interrupting the caller.

            Plugin.Log.LogWarning("Material availability query failed. " + e.GetBaseException().Message);
            return 0;
        }
    }

    /// <summary>
    /// Creates the request before any checks so that rejected calls still return a finished handle,
    /// and their completion ("busy" or "unavailable") is delivered through the queue like any
    /// other.
    /// </summary>
    private static Operation Start(Player player, Func<bool> validate, Action<int, string> completed)
    {
        Operation request = new()
        {
            Player = player, Character = player ? player.GetZDOID() : ZDOID.None,
            Validate = validate, Completed = completed
        };
        if (active is not null || ChestAuthority.IsBusy)
        {
            Finish(request, "busy");
            return request;
        }
        if (!Usable(player) || validate == null || completed == null)
        {
            Finish(request, "unavailable");
            return request;
        }
        active = request;
        return request;
    }

    /// <summary>
    /// apply(i, commit) must call commit while it runs to keep unit i. A unit whose payment
    /// succeeded but which was not committed gets rollback(i) and a source restore. Each unit is
    /// paid and committed on its own, so a later failure keeps earlier committed units.
    /// </summary>
    internal static IDisposable Use(Player player, string[] prefabs, int[] amounts, int max,
        Func<ItemDrop.ItemData, bool> filter, Func<bool> validate, Action<int, Action> apply, Action<int> rollback,
        Action<int, string> completed)
    {
        Operation request = Start(player, validate, completed);
        if (request.Done) return request;
        try
        {
            if (apply == null || rollback == null || !request.Valid())
            {
                Finish(request, "stale");
                return request;
            }
            KeyValuePair<string, int>[] costs = Requirements(prefabs, amounts);
            Container[] sources = Sources(player);
            // Sized against every source first; the approved plan for that many units decides
            // which chests must be locked.
            int count = Affordable(player, costs, sources, max, filter);
            if (count == 0)
            {
                Finish(request, "empty");
                return request;
            }
            Plan approved = PlanFor(player, costs.Select(c => new KeyValuePair<string, int>(c.Key,
                checked(c.Value * count))).ToArray(), sources, filter, false);
            // Only debits that come from a chest need authority.
            Container[] chests = approved.Debits.Where(d => d.Chest).Select(d => d.Chest).Distinct().ToArray();
            request.Waiting = true;
            // Passes the debited inventories as well, and the callback can run later; everything
            // inside it re-checks state instead of trusting the plan made here.
            ChestAuthority.Acquire(player, chests, granted =>
            {
                request.Waiting = false;
                // The request may have been finished meanwhile, for example by Dispose while
                // Waiting.
                if (request.Done) return;
                try
                {
                    if (!granted || !request.Valid() || chests.Any(c => !ChestAuthority.Ready(c)))
                    {
                        Finish(request, request.Cancelled ? "cancelled" : "stale");
                        return;
                    }
                    // Sizing is repeated using only the granted chests, capped at the first
                    // estimate, because contents may have changed while waiting.
                    int units = Affordable(player, costs, chests, count, filter);
                    // Revalidate availability against the chests now granted.
                    for (int i = 0; i < units; i++)
                    {
                        if (!request.Valid() || chests.Any(c => !ChestAuthority.Ready(c)))
                        {
                            Finish(request, request.Cancelled ? "cancelled" : "stale");
                            return;
                        }
                        // Each unit is planned against the current inventories, after the earlier
                        // units' payments.
                        Plan plan = PlanFor(player, costs, chests, filter, false);
                        if (plan == null) { Finish(request, "stale"); return; }
                        // Taken before Pay so a partial payment can be undone, including debits
                        // applied before a throw.
                        InventorySnapshot[] snapshots = Snapshots(plan);
                        bool committed = false;
                        bool receiptOpen = false;
                        bool rollbackNeeded = false;
                        bool previousCheat = CurrentCheated;
                        Exception failure = null;
                        request.Applying = true;
                        try
                        {
                            try
                            {
                                Pay(plan);
                                // Pay persists chests and can take time, so validity and chest
                                // readiness are checked again before the receipt opens.
                                if (!request.Valid() || chests.Any(c => !ChestAuthority.Ready(c)))
                                    throw new InvalidOperationException("Material operation changed during payment.");
                                receiptOpen = true;
                                rollbackNeeded = true;
                                // The unit counts as cheated when any stack that
                                // paid for it was cheated.
                                CurrentCheated = plan.Debits.Any(d => d.Item.m_cheated);
                                // The commit callback is accepted only once and only while apply
                                // is running; a late or repeated call throws.
                                apply(i, () =>
                                {
                                    if (!receiptOpen || committed) throw new InvalidOperationException("The material receipt is no longer open.");
                                    committed = true; request.Committed++;
                                });
                            }
                            catch (Exception error)
                            {
                                failure = error;
                            }
                        }
                        finally
                        {
                            receiptOpen = false;
                            CurrentCheated = previousCheat;
                            // Rollback runs only if payment completed; the snapshot restore runs
                            // in every uncommitted case.
                            if (!committed)
                            {
                                try
                                {
                                    if (rollbackNeeded) rollback(i);
                                    RestoreSources(plan, snapshots);
                                }
                                catch (Exception rollbackError)
                                {
                                    failure = rollbackError;
                                    // A failed restore finishes the request at once, and the check
                                    // below then returns without further status.
                                    Finish(request, "rollback-failed");
                                }
                            }
                            request.Applying = false;
                        }
                        if (request.Done) return;
                        if (failure != null)
                        {
                            Plugin.Log.LogWarning($"Material unit interrupted (committed={committed}). {failure.GetBaseException().Message}");
                            // A committed unit whose apply still threw is reported as
                            // "interrupted" rather than "failed".
                            Finish(request, committed ? "interrupted" : request.Cancelled ? "cancelled" : "failed");
                            return;
                        }
                        if (!committed) { Finish(request, request.Cancelled ? "cancelled" : "failed"); return; }
                    }
                    // Zero units after revalidation ends as "empty".
                    Finish(request, request.Committed > 0 ? "committed" : "empty");
                }
                catch (Exception error) { Fail(request, error); }
            }, null, false, approved.Debits.Select(d => d.Inventory), null);
        }
        catch (Exception error) { Fail(request, error); }
        return request;
    }

    /// <summary>
    /// Moves whatever missing() reports, as far as sources allow, into destination. missing is
    /// called again after authority is granted, so the deposit reflects the current need. The
    /// destination is never used as a source, and deposit returns whether it changed anything.
    /// </summary>
    internal static IDisposable Deposit(Player player, Container destination,
        Func<KeyValuePair<string, int>[]> missing, Func<ItemDrop.ItemData, bool> filter, Func<bool> validate,
        Func<KeyValuePair<string, int>[], bool> deposit, Action rollback, Action<int, string> completed)
    {
        Operation request = Start(player, validate, completed);
        if (request.Done) return request;
        try
        {
            if (!destination || missing == null || deposit == null || rollback == null ||
                !MaterialPolicies.DestinationAllowed(destination, player.GetPlayerID()) || !request.Valid())
            {
                Finish(request, "unavailable");
                return request;
            }
            KeyValuePair<string, int>[] initial = Normalize(missing());
            // A partial plan: a deposit may move less than is missing.
            Plan approved = PlanFor(player, initial, Sources(player).Where(c => c != destination), filter, true);
            Container[] chests = approved.Debits.Where(d => d.Chest).Select(d => d.Chest).Distinct().ToArray();
            // The destination is held together with the source chests.
            Container[] targets = chests.Append(destination).Distinct().ToArray();
            // The destination's ZDO id is recorded so the callback can detect that the chest
            // object now refers to different network data.
            ZDOID destinationId = destination.GetComponent<ZNetView>().GetZDO().m_uid;
            request.Waiting = true;
            ChestAuthority.Acquire(player, targets, granted =>
            {
                request.Waiting = false;
                if (request.Done) return;
                try
                {
                    if (!granted || !request.Valid() || !destination ||
                        destination.GetComponent<ZNetView>().GetZDO() is not ZDO destinationZdo ||
                        destinationZdo.m_uid != destinationId || targets.Any(c => !ChestAuthority.Ready(c)))
                    {
                        Finish(request, request.Cancelled ? "cancelled" : "stale");
                        return;
                    }
                    // Re-planned using only the chests that were granted.
                    Plan plan = PlanFor(player, Normalize(missing()), chests, filter, true);
                    // Total units moved across all prefabs; it becomes Committed when the deposit
                    // is saved.
                    int count = plan.Amounts.Sum(a => a.Value);
                    InventorySnapshot[] snapshots = Snapshots(plan);
                    // The destination inventory and its station data are both snapshotted, because
                    // a failed deposit must restore both.
                    InventorySnapshot destinationInventory = new(destination.GetInventory());
                    StationSnapshot destinationStation = new(destination.GetComponent<ZNetView>().GetZDO());
                    bool saved = false;
                    request.Applying = true;
                    try
                    {
                        Pay(plan);
                        if (!request.Valid() || targets.Any(c => !ChestAuthority.Ready(c)))
                            throw new InvalidOperationException("Material deposit changed during payment.");
                        // The callback receives the amounts actually paid, which can be less than
                        // missing() reported.
                        bool changed = deposit(plan.Amounts.ToArray());
                        if (!request.Valid() || targets.Any(c => !ChestAuthority.HasTransactionAuthority(c)))
                            throw new InvalidOperationException("Material deposit changed during destination update.");
                        // Only a changed destination is persisted. An unchanged one leaves saved
                        // false, so sources are restored and the status is "failed" unless
                        // cancelled.
                        if (changed) ChestAuthority.Persist(destination);
                        saved = changed;
                        if (saved) request.Committed = count;
                    }
                    catch (Exception error) { Plugin.Log.LogWarning("Material deposit failed. " + error.GetBaseException().Message); }
                    finally
                    {
                        if (!saved)
                        {
                            try
                            {
                                // Without authority over the destination nothing is restored,
                                // including the sources, and the request ends as
                                // "rollback-failed".
                                if (!ChestAuthority.HasTransactionAuthority(destination))
                                    throw new InvalidOperationException("Cannot restore a destination whose ownership changed.");
                                InventorySnapshot.RestoreAll(new[] { destinationInventory });
                                destinationStation.Restore();
                                ChestAuthority.Persist(destination);
                                try { rollback(); }
                                finally { RestoreSources(plan, snapshots); }
                            }
                            catch (Exception rollbackError)
                            {
                                Plugin.Log.LogError($"Material deposit rollback failed. {rollbackError}");
                                Finish(request, "rollback-failed");
                            }
                        }
                        request.Applying = false;
                    }
                    if (!request.Done) Finish(request, saved ? (count > 0 ? "committed" : "empty") : request.Cancelled ? "cancelled" : "failed");
                }
                catch (Exception error) { Fail(request, error); }
            }, null, false, approved.Debits.Select(d => d.Inventory), null);
        }
        catch (Exception error) { Fail(request, error); }
        return request;
    }

    /// <summary>
    /// Snapshots each debited inventory before payment.
    /// </summary>
    private static InventorySnapshot[] Snapshots(Plan plan)
    {
        return MaterialSources.Snapshots(plan.Debits.Select(d => d.Inventory), Player.m_localPlayer);
    }

    /// <summary>
    /// Restores all snapshots only if every involved chest still has transaction authority, then
    /// persists each chest so the restored contents are saved.
    /// </summary>
    private static void RestoreSources(Plan plan, InventorySnapshot[] snapshots)
    {
        Container[] chests = plan.Debits.Where(d => d.Chest).Select(d => d.Chest).Distinct().ToArray();
        if (chests.Any(c => !ChestAuthority.HasTransactionAuthority(c)))
            throw new InvalidOperationException("Cannot restore a material source whose ownership changed.");
        InventorySnapshot.RestoreAll(snapshots);
        foreach (Container chest in chests) ChestAuthority.Persist(chest);
    }

    /// <summary>
    /// Applies debits in plan order and persists each chest right after its removal. A throw leaves
    /// earlier debits applied, which the caller's snapshots undo.
    /// </summary>
    private static void Pay(Plan plan)
    {
        foreach (Debit debit in plan.Debits)
        {
            if (!MaterialSources.Ready(debit.Inventory, debit.Chest))
                throw new InvalidOperationException("Material source lost authority.");
            // Example: a stack of 10 debited by 4 must remain in the inventory with exactly 6; a
            // debit of the whole stack must remove it entirely.
            int expectedRemaining = debit.Item.m_stack - debit.Amount;
            if (debit.Amount <= 0 || !debit.Inventory.ContainsItem(debit.Item) || debit.Item.m_stack < debit.Amount ||
                !MaterialSources.Remove(debit.Inventory, debit.Item, debit.Amount))
                throw new InvalidOperationException("Material stack changed.");
            // The removal must leave exactly the expected remainder: a fully
            // consumed stack is gone, a partial one keeps the rest.
            if (expectedRemaining == 0
                    ? debit.Inventory.ContainsItem(debit.Item)
                    : !(debit.Inventory.ContainsItem(debit.Item) && debit.Item.m_stack == expectedRemaining))
                throw new InvalidOperationException("Material removal did not preserve the expected stack delta.");
            if (debit.Chest) ChestAuthority.Persist(debit.Chest);
        }
    }

    /// <summary>
    /// Logs the base exception message; the status is "interrupted" when some units were already
    /// committed, otherwise "failed".
    /// </summary>
    private static void Fail(Operation request, Exception error)
    {
        Plugin.Log.LogWarning("Material request failed. " + error.GetBaseException().Message);
        Finish(request, request.Committed > 0 ? "interrupted" : "failed");
    }

    /// <summary>
    /// Idempotent, so later Finish calls after "rollback-failed" or cancellation do nothing. The
    /// committed count is captured now, and the callback runs only from Update, never inline, so
    /// callers always get their handle before completion.
    /// </summary>
    private static void Finish(Operation request, string status)
    {
        if (request.Done) return;
        request.Done = true;
        if (active == request) active = null;
        Action<int, string> callback = request.Completed;
        int count = request.Committed;
        request.Completed = null;
        request.Validate = null;
        request.Player = null;
        if (callback != null) Notifications.Enqueue(() => callback(count, status));
        // Cached chest data is invalidated after every finished request, since inventories may
        // have changed.
        ChestCatalog.Invalidate();
    }

    internal static void Update()
    {
        // At most 64 completions per call, fixed at the start, so callbacks that finish new
        // requests are delivered on a later call. A throwing callback is logged and does not stop
        // the rest.
        for (int count = Math.Min(Notifications.Count, 64), i = 0; i < count; i++)
        {
            try { Notifications.Dequeue()(); }
            catch (Exception error) { Plugin.Log.LogError($"Material completion callback failed. {error}"); }
        }
    }

    /// <summary>
    /// Usable returns false while resetting, so callbacks drained here cannot start new operations.
    /// </summary>
    internal static void Reset()
    {
        resetting = true;
        try
        {
            // Cancel the active request so the next world cannot inherit it,
            // then drain any completions this cleanup produced.
            active?.Dispose();
            Update();
        }
        finally { resetting = false; }
    }
}
