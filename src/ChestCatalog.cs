/*
 * Keeps a grid index of placed chests and answers which of them a player may draw from. Containers
 * join the index when they wake and leave it when their network view is reset or destroyed.
 * FindNearby scans the grid cells around the player, filters chests through the privacy and ward
 * checks, and caches the result briefly. It also subscribes to the chosen chests' inventories so
 * that any change bumps Revision. A second query orders that result by distance and bumps
 * OrderingRevision only when the order changes. While the access checks run, a thread-static depth
 * counter and two patches redirect creator reads to the value stored on the network object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CraftFrom
{
    internal static partial class ChestCatalog
    {
        /// <summary>
        /// Width of a grid cell in world units. CellOf divides x and z by it and floors, so x = -10
        /// gives cell -1 and x = 40 gives cell 1.
        /// </summary>
        private const int CellSize = 32;
        /// <summary>
        /// A cached FindNearby result stays valid for at most this many unscaled seconds.
        /// </summary>
        private const float RefreshSeconds = 0.2f;

        /// <summary>
        /// Entries and ByView hold the same Entry objects under two keys, and Cells groups them by
        /// grid cell. Register adds an entry to all three and Unregister removes it from all three.
        /// </summary>
        private static readonly Dictionary<Container, Entry> Entries = new Dictionary<Container, Entry>();
        private static readonly Dictionary<ZNetView, Entry> ByView = new Dictionary<ZNetView, Entry>();
        private static readonly Dictionary<Vector2Int, List<Entry>> Cells = new Dictionary<Vector2Int, List<Entry>>();
        /// <summary>
        /// Current is kept sorted by ZDOID. Watched runs in parallel with it, so Watched[i] is the
        /// inventory of Current[i], and Unregister relies on that shared index.
        /// </summary>
        private static readonly List<Container> Current = new List<Container>();
        private static readonly List<Container> Scratch = new List<Container>();
        /// <summary>
        /// Chests in range that have a proof from ChestAuthority. The flag records whether this
        /// peer owned the chest's ZDO when the scan ran.
        /// </summary>
        private static readonly List<(Entry Chest, bool NeedsOwner)> PendingProofs = new List<(Entry Chest, bool NeedsOwner)>();
        private static readonly List<Inventory> Watched = new List<Inventory>();
        private static Inventory playerInventory;
        private static long lastPlayerId;
        /// <summary>
        /// lastPosition and lastRange also let Register force a rescan when a new chest appears
        /// inside the last query area.
        /// </summary>
        private static Vector3 lastPosition;
        private static float lastRange;
        private static float refreshAt;
        /// <summary>
        /// Incremented whenever FindNearby finishes a scan or Current changes. The distance cache
        /// is reused only while distanceGeneration equals it.
        /// </summary>
        private static long queryGeneration;
        /// <summary>
        /// Starts at -1 so the first distance query can never match the generation.
        /// </summary>
        private static long distanceGeneration = -1;
        private static Vector3 distanceOrigin;
        private static readonly List<DistanceEntry> Distances = new List<DistanceEntry>();
        private static readonly List<DistanceEntry> SortedDistances = new List<DistanceEntry>();
        private static readonly List<Container> DistanceOrder = new List<Container>();
        /// <summary>
        /// Per-thread nesting count. While it is above zero, creator reads on Piece return the
        /// creator stored in the ZDO.
        /// </summary>
        [ThreadStatic]
        private static int creatorReadDepth;
        /// <summary>
        /// Bound by reflection to Container.CheckAccess(long) so it can be called directly with any
        /// player id.
        /// </summary>
        private static readonly Func<Container, long, bool> CheckContainerAccess = (Func<Container, long, bool>)AccessTools
            .Method(typeof(Container), "CheckAccess", new[] { typeof(long) })
            .CreateDelegate(typeof(Func<Container, long, bool>));
        /// <summary>
        /// Gives direct access to the Piece's own m_nview field, which CurrentCreator uses.
        /// </summary>
        private static readonly AccessTools.FieldRef<Piece, ZNetView> PieceView = AccessTools.FieldRefAccess<Piece, ZNetView>("m_nview");
        /// <summary>
        /// Bumped by ContentsChanged. Callers compare it with a stored value to tell whether chest
        /// contents or the chest set have changed.
        /// </summary>
        internal static long Revision { get; private set; }
        /// <summary>
        /// Bumped only when the distance-ordered sequence changes, or on Reset.
        /// </summary>
        internal static long OrderingRevision { get; private set; }
        internal static float Range { get => Plugin.ActiveSearchRange; }

        /// <summary>
        /// Id and Cell are captured once at registration. Unregister finds the bucket through the
        /// stored Cell, even if the chest has since moved.
        /// </summary>
        private sealed class Entry
        {
            internal readonly Container Chest;
            internal readonly ZNetView View;
            internal readonly Piece Piece;
            internal readonly ZDOID Id;
            internal readonly Vector2Int Cell;

            internal Entry(Container chest, ZNetView view, Piece piece)
            {
                Chest = chest;
                View = view;
                Piece = piece;
                Id = view.GetZDO().m_uid;
                Cell = CellOf(chest.transform.position);
            }
        }

        /// <summary>
        /// One chest's squared distance from a query origin, kept so later queries can detect a
        /// change without sorting again.
        /// </summary>
        private readonly struct DistanceEntry
        {
            internal readonly Container Chest;
            internal readonly ZDOID Id;
            internal readonly float SquaredDistance;

            internal DistanceEntry(Container chest, ZDOID id, Vector3 origin)
            {
                Chest = chest;
                Id = id;
                SquaredDistance = (chest.transform.position - origin).sqrMagnitude;
            }

        }

        /// <summary>
        /// Only x and z are used, so chests at any height share the same cell column.
        /// </summary>
        private static Vector2Int CellOf(Vector3 point) =>
            new Vector2Int(Mathf.FloorToInt(point.x / CellSize), Mathf.FloorToInt(point.z / CellSize));

        /// <summary>
        /// Returns null for a destroyed chest or one that was never registered.
        /// </summary>
        internal static ZNetView View(Container chest)
        {
            return chest && Entries.TryGetValue(chest, out Entry entry) ? entry.View : null;
        }

        private static void ContentsChanged() => Revision++;

        /// <summary>
        /// Setting refreshAt to negative infinity makes the next FindNearby skip its cache.
        /// Revision is bumped as well.
        /// </summary>
        internal static void Invalidate()
        {
            refreshAt = float.NegativeInfinity;
            ContentsChanged();
        }

        /// <summary>
        /// Accepts only chests that have an inventory, a Piece and a valid ZNetView whose ZDO id is
        /// not None. Chests under a ship, cart, tombstone or character are refused, and so are
        /// repeat registrations of a chest or view.
        /// </summary>
        private static void Register(Container chest)
        {
            if (!chest || chest.m_rootObjectOverride || chest.m_wagon || chest.GetInventory() == null || Entries.ContainsKey(chest))
                return;
            if (!chest.TryGetComponent(out ZNetView view) || !view.IsValid() || !chest.TryGetComponent(out Piece piece) || view.GetZDO().m_uid == ZDOID.None || ByView.ContainsKey(view))
                return;
            if (chest.GetComponentInParent<Ship>() || chest.GetComponentInParent<Vagon>() || chest.GetComponentInParent<TombStone>() || chest.GetComponentInParent<Character>())
                return;
            Entry entry = new Entry(chest, view, piece);
            Entries.Add(chest, entry);
            ByView.Add(view, entry);
            if (!Cells.TryGetValue(entry.Cell, out List<Entry> bucket))
                Cells.Add(entry.Cell, bucket = new List<Entry>());
            bucket.Add(entry);
            // A chest placed inside the last query circle invalidates the cached result, so it
            // shows up on the next call.
            if ((chest.transform.position - lastPosition).sqrMagnitude <= lastRange * lastRange)
                refreshAt = float.NegativeInfinity;
        }

        /// <summary>
        /// Runs from both the ResetZDO and OnDestroy prefixes. A later call for the same view finds
        /// nothing and returns.
        /// </summary>
        private static void Unregister(ZNetView view)
        {
            if (!ByView.TryGetValue(view, out Entry entry))
                return;
            ByView.Remove(view);
            Entries.Remove(entry.Chest);
            List<Entry> bucket = Cells[entry.Cell];
            bucket.Remove(entry);
            if (bucket.Count == 0)
                Cells.Remove(entry.Cell);
            // If the chest is in the current result, both parallel lists lose the same index and
            // the inventory listener is removed. Bumping the generation discards the distance
            // cache.
            int index = Current.IndexOf(entry.Chest);
            if (index >= 0)
            {
                Watched[index].m_onChanged -= ContentsChanged;
                Watched.RemoveAt(index);
                Current.RemoveAt(index);
                queryGeneration++;
                Invalidate();
            }
        }

        /// <summary>
        /// Every condition must hold. The ZDO id must still equal the one recorded at registration,
        /// distance is compared squared, and the chest must not be in use locally or flagged in use
        /// on its ZDO. Privacy and ward checks run last.
        /// </summary>
        internal static bool CanUse(Container chest, Vector3 position, long playerId, float range)
        {
            return chest && playerId != 0 && range > 0 && Entries.TryGetValue(chest, out Entry entry)
                && entry.Piece && entry.View && entry.View.IsValid() && chest.isActiveAndEnabled
                && entry.View.GetZDO() is ZDO state && state.m_uid == entry.Id
                && (chest.transform.position - position).sqrMagnitude <= range * range
                && !chest.IsInUse() && state.GetInt(ZDOVars.s_inUse, 0) == 0
                && CheckPrivacy(chest, state, playerId)
                && HasWardAccess(chest.transform.position, playerId, chest, chest.m_checkGuardStone);
        }

        /// <summary>
        /// Applies MaterialPolicies before the general usability checks.
        /// </summary>
        internal static bool CanUseSource(Container chest, Vector3 position, long playerId, float range) =>
            MaterialPolicies.SourceAllowed(chest) && CanUse(chest, position, playerId, range);

        /// <summary>
        /// A chest with no recorded creator (0) is refused before the game's access check runs.
        /// </summary>
        internal static bool CheckPrivacy(Container chest, ZDO state, long playerId)
        {
            if (state.GetLong(ZDOVars.s_creator, 0L) == 0L)
                return false;
            return AccessFor(chest, playerId);
        }

        /// <summary>
        /// Raising the depth makes GetCreator calls inside CheckAccess read the ZDO creator. The
        /// finally block restores the depth even if the check throws.
        /// </summary>
        internal static bool AccessFor(Container chest, long playerId)
        {
            creatorReadDepth++;
            try { return CheckContainerAccess(chest, playerId); }
            finally { creatorReadDepth--; }
        }

        /// <summary>
        /// A player id of 0 is always refused. Otherwise the result depends on the WardIsLove
        /// check, then managed storage, then vanilla or remote ward rules.
        /// </summary>
        internal static bool HasWardAccess(Vector3 point, long playerId, Component target = null, bool vanilla = true)
        {
            if (playerId == 0) return false;
            creatorReadDepth++;
            try
            {
                bool? wardIsLove = WardAccess.Check(point, playerId, target);
                // Only an explicit false from the WardIsLove check denies access here. A null result
                // continues to the other checks.
                if (wardIsLove == false) return false;
                // When managed storage returns a value, that branch decides the result and the
                // plain vanilla path below is skipped.
                bool? managed = WardAccess.ManagedStorage(target, point, playerId);
                if (managed.HasValue)
                {
                    if (!managed.Value) return false;
                    // Public chests pass. A private chest passes only for its current creator, and
                    // any other privacy setting is refused.
                    if (target is Container chest && chest.m_privacy != Container.PrivacySetting.Public && (chest.m_privacy != Container.PrivacySetting.Private || ChestCatalog.CurrentCreator(chest.GetComponent<Piece>()) != playerId))
                        return false;
                    // With vanilla false, the ward checks are skipped once managed access has
                    // passed.
                    if (!vanilla) return true;
                    try
                    {
                        // Only wards that are not managed are checked here. For the local player,
                        // WardAccess.LocalContainer must also accept the point.
                        return ChestCatalog.RemoteWards.Allow(point, playerId, true) &&
                            (!Player.m_localPlayer || Player.m_localPlayer.GetPlayerID() != playerId || WardAccess.LocalContainer(point));
                    }
                    catch (Exception exception)
                    {
                        // Any exception in these checks is reported and access is refused.
                        WardAccess.FailManaged(exception);
                        return false;
                    }
                }
                // The local player goes through the game's own PrivateArea check. Other player ids
                // are evaluated against the ward list by RemoteWards.
                return !vanilla || (Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == playerId
                    ? PrivateArea.CheckAccess(point, 0f, false, false)
                    : ChestCatalog.RemoteWards.Allow(point, playerId, false));
            }
            finally { creatorReadDepth--; }
        }

        /// <summary>
        /// Reads the creator straight from the ZDO behind the piece's view. Returns 0 when the
        /// piece or view is missing or invalid.
        /// </summary>
        private static long CurrentCreator(Piece piece)
        {
            if (!piece) return 0;
            ZNetView view = PieceView(piece);
            return view && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0;
        }

        /// <summary>
        /// Rewrites the GetCreator calls inside Container.CheckAccess and Piece.IsCreator so they
        /// go through ReadCreator.
        /// </summary>
        [HarmonyPatch]
        private static class AccessCreatorCalls
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Container), nameof(Container.CheckAccess));
                yield return AccessTools.Method(typeof(Piece), nameof(Piece.IsCreator));
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) => ScopedCreatorCalls(instructions);
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.GetCreator))]
        private static class AccessCreatorPatch
        {
            /// <summary>
            /// Priority.First (800) makes this postfix run before lower-priority postfixes on GetCreator,
            /// so they see the replaced value.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Postfix(Piece __instance, ref long __result)
            {
                // Outside a scoped access check, GetCreator keeps its normal result.
                if (creatorReadDepth > 0) __result = CurrentCreator(__instance);
            }
        }

        /// <summary>
        /// Every call or callvirt to GetCreator becomes a static call to ReadCreator. The Piece
        /// instance that was the receiver is now the first argument, so the stack shape does not
        /// change.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ScopedCreatorCalls(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getter = AccessTools.Method(typeof(Piece), nameof(Piece.GetCreator));
            MethodInfo scoped = AccessTools.Method(typeof(ChestCatalog), nameof(ReadCreator));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(getter))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = scoped;
                }
                yield return instruction;
            }
        }

        private static long ReadCreator(Piece piece) =>
            creatorReadDepth > 0 ? CurrentCreator(piece) : piece.GetCreator();

        /// <summary>
        /// Evaluates wards for any player id by reading PrivateArea's static list of all areas and
        /// calling its private members through delegates.
        /// </summary>
        private static class RemoteWards
        {
            private static readonly List<PrivateArea> All = (List<PrivateArea>)AccessTools.Field(typeof(PrivateArea), "m_allAreas").GetValue(null);
            private static readonly Func<PrivateArea, bool> Enabled = (Func<PrivateArea, bool>)AccessTools
                .Method(typeof(PrivateArea), "IsEnabled", Type.EmptyTypes).CreateDelegate(typeof(Func<PrivateArea, bool>));
            private static readonly Func<PrivateArea, Vector3, float, bool> Inside = (Func<PrivateArea, Vector3, float, bool>)AccessTools
                .Method(typeof(PrivateArea), "IsInside", new[] { typeof(Vector3), typeof(float) })
                .CreateDelegate(typeof(Func<PrivateArea, Vector3, float, bool>));
            private static readonly Func<PrivateArea, long, bool> Permitted = (Func<PrivateArea, long, bool>)AccessTools
                .Method(typeof(PrivateArea), "IsPermitted", new[] { typeof(long) })
                .CreateDelegate(typeof(Func<PrivateArea, long, bool>));

            /// <summary>
            /// Returns true when no enabled ward covers the point, or when a covering ward's
            /// creator is the player or the ward permits them. With two covering wards that grant
            /// nothing, it returns false. When excludeManaged is set, managed wards are ignored, so
            /// a point covered only by managed wards passes.
            /// </summary>
            internal static bool Allow(Vector3 point, long playerId, bool excludeManaged = false)
            {
                bool covered = false;
                foreach (PrivateArea area in All)
                {
                    if (!area || !Enabled(area) || !Inside(area, point, 0f)) continue;
                    if (excludeManaged && WardAccess.ManagedArea(area)) continue;
                    covered = true;
                    if (area.TryGetComponent(out Piece piece) && (ChestCatalog.CurrentCreator(piece) == playerId || Permitted(area, playerId))) return true;
                }
                return !covered;
            }
        }

        /// <summary>
        /// Returns FindNearby's result. If some chest was held back while waiting for an owner-made
        /// proof and now passes the source and query checks, it runs FindNearby a second time.
        /// </summary>
        internal static IReadOnlyList<Container> Nearby(Player player)
        {
            IReadOnlyList<Container> candidates = FindNearby(player);
            if (!player || Range <= 0 || ChestAuthority.IsReadOnlyQuery || !PendingProofs.Exists(p => p.NeedsOwner))
                return candidates;
            bool ownedProofArrived = false;
            foreach ((Entry chest, bool needsOwner) in PendingProofs.ToArray())
            {
                Container container = chest.Chest;
                if (needsOwner && CanUseSource(container, player.transform.position, player.GetPlayerID(), Range) && ChestAuthority.CanQuery(container))
                    ownedProofArrived = true;
            }
            return ownedProofArrived ? FindNearby(player) : candidates;
        }

        private static IReadOnlyList<Container> FindNearby(Player player)
        {
            // Remembers the player's inventory and moves the change listener when the inventory
            // object changes.
            if (!player) return Array.Empty<Container>();
            Inventory inventory = player.GetInventory();
            if (!ReferenceEquals(playerInventory, inventory))
            {
                if (playerInventory != null) playerInventory.m_onChanged -= ContentsChanged;
                playerInventory = inventory;
                if (inventory != null) inventory.m_onChanged += ContentsChanged;
                Invalidate();
            }
            float range = Range;
            // A changed search range forces a rescan.
            if (lastRange != range) { lastRange = range; Invalidate(); }
            // With no range the result is empty, and all chest listeners are removed.
            if (range <= 0)
            {
                if (Current.Count > 0)
                {
                    UnwatchChests();
                    Current.Clear();
                    queryGeneration++;
                }
                return Current;
            }
            // These providers are refreshed on every call, including calls that return the cached
            // list.
            CarriedContainers.Read(player);
            CarriedMaterialProviders.Refresh(player);
            DrawerStorage.RefreshNearby(player, false);

            long playerId = player.GetPlayerID();
            Vector3 position = player.transform.position;
            float now = Time.unscaledTime;
            // The cache is used when the player id is the same, the refresh time has not passed,
            // the player moved less than 0.25 units (0.0625 squared) and every pending proof is
            // unchanged.
            if (playerId == lastPlayerId && now < refreshAt &&
                (position - lastPosition).sqrMagnitude < 0.0625f && ProofsUnchanged())
            {
                return Current;
            }
            lastPlayerId = playerId;
            lastPosition = position;
            refreshAt = now + RefreshSeconds;

            // Covers the square around the player. At x = 100 with range 20, cells 2 through 3 are
            // scanned, and CanUse applies the exact circle test.
            Vector2Int min = CellOf(position - new Vector3(range, 0, range));
            Vector2Int max = CellOf(position + new Vector3(range, 0, range));
            Scratch.Clear();
            PendingProofs.Clear();
            for (int cx = min.x; cx <= max.x; cx++)
                for (int cz = min.y; cz <= max.y; cz++)
                {
                    if (!Cells.TryGetValue(new Vector2Int(cx, cz), out List<Entry> bucket))
                        continue;
                    foreach (Entry chest in bucket)
                    {
                        if (CanUseSource(chest.Chest, position, playerId, range))
                        {
                            // A chest this peer owns waits for its owner proof and is left out for
                            // now. A chest owned elsewhere stays usable.
                            if (ChestAuthority.HasProofFor(chest.Id))
                            {
                                bool owned = chest.View.GetZDO().IsOwner();
                                PendingProofs.Add((chest, owned));
                                // Wait briefly for an owner-produced proof, but retain
                                // foreign access while that proof is still in flight.
                                if (owned) continue;
                            }
                            if (ChestAuthority.CanQuery(chest.Chest)) Scratch.Add(chest.Chest);
                        }
                    }
                }
            // Sorting by id makes the comparison with Current independent of bucket order.
            Scratch.Sort(CompareIds);
            // Listeners are rebuilt only when the chest set differs. ContentsChanged then bumps
            // Revision.
            if (!SameChests())
            {
                UnwatchChests();
                Current.Clear();
                Current.AddRange(Scratch);
                foreach (Container chest in Current)
                {
                    Inventory chestInventory = chest.GetInventory();
                    chestInventory.m_onChanged += ContentsChanged;
                    Watched.Add(chestInventory);
                }
                ContentsChanged();
            }
            Scratch.Clear();
            // The generation advances after every scan, even an unchanged one, so the distance
            // cache recomputes distances.
            queryGeneration++;
            return Current;
        }

        /// <summary>
        /// The cache stays valid only while each pending proof still exists and the ZDO's ownership
        /// still matches the recorded flag.
        /// </summary>
        private static bool ProofsUnchanged()
        {
            return PendingProofs.TrueForAll(p => ChestAuthority.HasProofFor(p.Chest.Id) &&
                p.Chest.View && p.Chest.View.GetZDO()?.IsOwner() == p.NeedsOwner);
        }

        /// <summary>
        /// Orders the eligible chests by distance from origin, or from the player when origin is
        /// null. The result is reused while the generation and the exact point are unchanged.
        /// </summary>
        internal static IReadOnlyList<Container> Nearby(Player player, Component origin)
        {
            IReadOnlyList<Container> eligible = Nearby(player);
            if (!player) return eligible;
            Vector3 point = origin ? origin.transform.position : player.transform.position;
            if (distanceGeneration == queryGeneration && point.Equals(distanceOrigin))
                return DistanceOrder;
            // Any difference in count, chest, id or squared distance marks the entries as changed.
            // Otherwise sorting is skipped.
            bool entriesChanged = Distances.Count != eligible.Count;
            for (int i = 0; i < eligible.Count; i++)
            {
                Container chest = eligible[i];
                DistanceEntry candidate = new(chest, Entries[chest].Id, point);
                if (i == Distances.Count) Distances.Add(candidate);
                else
                {
                    DistanceEntry old = Distances[i];
                    if (!ReferenceEquals(old.Chest, chest) || old.Id != candidate.Id ||
                        old.SquaredDistance != candidate.SquaredDistance) entriesChanged = true;
                    Distances[i] = candidate;
                }
            }
            if (Distances.Count > eligible.Count)
                Distances.RemoveRange(eligible.Count, Distances.Count - eligible.Count);
            distanceGeneration = queryGeneration;
            distanceOrigin = point;
            if (!entriesChanged) return DistanceOrder;

            SortedDistances.Clear();
            SortedDistances.AddRange(Distances);
            SortedDistances.Sort(CompareDistances);
            // OrderingRevision moves only when the sorted sequence differs from the previous
            // order.
            bool orderChanged = DistanceOrder.Count != SortedDistances.Count;
            for (int i = 0; !orderChanged && i < SortedDistances.Count; i++)
                orderChanged = !ReferenceEquals(DistanceOrder[i], SortedDistances[i].Chest);
            if (orderChanged)
            {
                DistanceOrder.Clear();
                foreach (DistanceEntry candidate in SortedDistances) DistanceOrder.Add(candidate.Chest);
                OrderingRevision++;
            }
            return DistanceOrder;
        }

        /// <summary>
        /// Ties in distance are broken by ZDOID, so equally distant chests keep a stable order.
        /// </summary>
        private static int CompareDistances(DistanceEntry a, DistanceEntry b)
        {
            int distance = a.SquaredDistance.CompareTo(b.SquaredDistance);
            if (distance != 0) return distance;
            int user = a.Id.UserID.CompareTo(b.Id.UserID);
            return user == 0 ? a.Id.ID.CompareTo(b.Id.ID) : user;
        }

        /// <summary>
        /// Both chests must be registered, because the Entries indexer throws for a missing key.
        /// Scratch holds only chests taken from registered buckets.
        /// </summary>
        private static int CompareIds(Container a, Container b)
        {
            ZDOID left = Entries[a].Id;
            ZDOID right = Entries[b].Id;
            int user = left.UserID.CompareTo(right.UserID);
            return user == 0 ? left.ID.CompareTo(right.ID) : user;
        }

        /// <summary>
        /// Compares element by element by reference. Both lists are sorted by id, so equal sets
        /// compare equal.
        /// </summary>
        private static bool SameChests()
        {
            if (Current.Count != Scratch.Count) return false;
            for (int i = 0; i < Current.Count; i++)
                if (!ReferenceEquals(Current[i], Scratch[i])) return false;
            return true;
        }

        private static void UnwatchChests()
        {
            foreach (Inventory inventory in Watched)
                inventory.m_onChanged -= ContentsChanged;
            Watched.Clear();
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix(Container __instance) => Register(__instance);
        }

        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ResetZDO))]
        private static class UnloadPatch
        {
            private static void Prefix(ZNetView __instance) => Unregister(__instance);
        }

        [HarmonyPatch(typeof(ZNetView), "OnDestroy")]
        private static class DestroyPatch
        {
            private static void Prefix(ZNetView __instance) => Unregister(__instance);
        }

        /// <summary>
        /// Drops every index, subscription and cache. The distance generation returns to -1, and
        /// both revisions advance, so consumers treat everything as changed.
        /// </summary>
        internal static void Reset()
        {
            UnwatchChests();
            if (playerInventory != null) playerInventory.m_onChanged -= ContentsChanged;
            playerInventory = null;
            Entries.Clear();
            ByView.Clear();
            Cells.Clear();
            Current.Clear();
            Scratch.Clear();
            PendingProofs.Clear();
            Distances.Clear();
            SortedDistances.Clear();
            DistanceOrder.Clear();
            distanceGeneration = -1;
            queryGeneration++;
            OrderingRevision++;
            Invalidate();
        }
    }
}
