/*
 * Coordinates temporary network ownership of chests, drawers and production stations so the local
 * peer can take materials from them, or feed a smelter from them, with authority. Acquire or
 * AcquireFeed collects one Claim per target ZDO into an Attempt. Dispatch sends a Transfer request
 * for each claim owned elsewhere, and the server checks and relays it in Receive. The owner's
 * Handle saves state, hands ownership to the requester and replies with the new generation, data
 * revision and payload digest. Tick polls the claims until all are Ready, and Complete then
 * exposes the attempt as executing only while its Finished callback runs. Handed-over replicas
 * stay in Unverified until ReplicaTrusted or AcceptDestinationHandoff matches them against the
 * expected payload, while the Hello and Capability RPCs maintain the Participants set that sending
 * and range limits depend on.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CraftFrom;

/// <summary>
/// The Harmony attribute lets the patch methods below attach to members of ZRoutedRpc, ZNetView,
/// Container, ZDO and ZDOMan.
/// </summary>
[HarmonyPatch]
internal static class ChestAuthority
{
    /// <summary>
    /// Result of Claim.StateOf: Waiting keeps Tick polling, ChangedOwner and DifferentData cancel
    /// the attempt, and Ready lets it proceed.
    /// </summary>
    internal enum Replication { Waiting, ChangedOwner, DifferentData, Ready }
    /// <summary>
    /// RPC names. A peer becomes a participant only after it sends Hello, so a peer without these
    /// registrations is never sent transfers.
    /// </summary>
    private const string Hello = "zenritor.CraftFrom.Sharing7";
    private const string Capability = "zenritor.CraftFrom.PeerSharing7";
    private const string Exchange = "zenritor.CraftFrom.Ownership4";
    /// <summary>
    /// Seconds. This bounds both the real-time deadline of an attempt and the network-time expiry
    /// of its requests, which owners accept up to Timeout + 2 seconds ahead.
    /// </summary>
    private const float Timeout = 6f;
    /// <summary>
    /// Maximum distance in units between a station and the requester, checked both by the requester
    /// and by the server.
    /// </summary>
    private const float StationRange = 5f;
    /// <summary>
    /// Role codes carried in a request's DataRevision field. Dispatch also sends 0 for a plain
    /// chest, 1 for a protected destination, 3 for a drawer and 4 for a special rune chest.
    /// </summary>
    private const uint BulkCookingRemoval = 2u;
    private const uint MachineFeed = 5u;
    /// <summary>
    /// Peer UIDs known to run this protocol. On the server it holds ready peers that sent Hello; on
    /// a client it mirrors the server's Capability messages and is cleared on disconnect.
    /// </summary>
    private static readonly HashSet<long> Participants = new();
    /// <summary>
    /// Peers whose handlers are registered, so a repeated AddPeer does not register twice and Reset
    /// can unregister them all.
    /// </summary>
    private static readonly HashSet<ZNetPeer> Connections = new();
    /// <summary>
    /// Delegates for Container.Load and Container.Save, used by Refresh, Handle and Persist to
    /// reload or write a chest inventory directly.
    /// </summary>
    private static readonly Func<Container, bool> LoadInventory = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.DeclaredMethod(typeof(Container), nameof(Container.Load), Type.EmptyTypes));
    private static readonly Action<Container> SaveInventory = AccessTools.MethodDelegate<Action<Container>>(AccessTools.DeclaredMethod(typeof(Container), nameof(Container.Save), Type.EmptyTypes));
    /// <summary>
    /// Private loaded-revision and loading fields of a container. Refresh sets the revision to a
    /// mismatching value to force a reload, and clears the loading flag after a failed forced load.
    /// </summary>
    private static readonly AccessTools.FieldRef<Container, uint> LoadedRevision = AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");
    private static readonly AccessTools.FieldRef<Container, bool> Loading = AccessTools.FieldRefAccess<Container, bool>("m_loading");
    /// <summary>
    /// Depth of RPC_ZDOData calls on this thread, so ReceivedValues reacts only to data
    /// deserialized from incoming replication.
    /// </summary>
    [ThreadStatic] private static int receivingData;
    // Remote claims whose handed-over replica has not been verified yet.
    private static readonly Dictionary<ZDOID, List<Attempt>> Unverified = new();
    /// <summary>
    /// ZDOs currently being checked inside ReplicaTrusted; a nested check of the same ZDO returns
    /// false instead of re-entering.
    /// </summary>
    private static readonly HashSet<ZDOID> Validating = new();
    /// <summary>
    /// Per-ZDO record holding the owner and owner generation seen when the claim was made. For
    /// remote claims it also holds the owner's grant, its payload digest and the station values
    /// observed arriving at the handoff generation.
    /// </summary>
    internal sealed class Claim
    {
        internal Component Target;
        internal long Owner;
        internal ushort Generation;
        internal bool Remote;
        internal bool Granted;
        internal uint DataRevision;
        internal PayloadDigest ExpectedPayload;
        internal bool PayloadVerified;
        internal PayloadDigest ReceivedPayload;
        internal uint ReceivedRevision;
        internal ushort ReceivedGeneration;

        internal Replication StateOf(ZDO zdo)
        {
            // Either party may observe handoff before the eventual revision acknowledgement arrives.
            if (Remote && zdo.GetOwner() == Owner && zdo.OwnerRevision == Generation) return Replication.Waiting;
            // Local claims need the owner revision unchanged, and remote claims need it exactly
            // one higher. For example, a remote claim made at generation 4 is only ready at
            // revision 5 while owned here; revision 6 or a different owner means the target moved
            // again.
            if (!zdo.IsOwner() || zdo.OwnerRevision != Generation + (Remote ? 1 : 0)) return Replication.ChangedOwner;
            // Waits until the owner's grant has arrived and the local replica has caught up to the
            // data revision the owner reported at handoff.
            if (Remote && (!Granted || zdo.DataRevision < DataRevision)) return Replication.Waiting;
            // Until the payload is verified, the replica must match the owner's digest. A station
            // can instead pass on the digest ReceivedValues recorded at generation + 1, with a
            // revision at least the approved one, even if its current values differ. An empty
            // expected digest always counts as different data.
            if (Remote && !PayloadVerified)
            {
                bool acknowledgedHandoff = IsStation(Target)
                    && ReceivedGeneration == Generation + 1 && ReceivedRevision >= DataRevision && ExpectedPayload.Equals(ReceivedPayload);
                if (ExpectedPayload.IsEmpty || (!acknowledgedHandoff && !ExpectedPayload.Equals(PayloadDigest.Of(zdo)))) return Replication.DifferentData;
            }
            return Replication.Ready;
        }
    }
    /// <summary>
    /// One acquisition: the claims keyed by ZDO, the local player or feeding machine, the Nonce and
    /// Character that tie replies to it, a real-time Deadline, and the Finished callback that
    /// Complete invokes.
    /// </summary>
    internal sealed class Attempt
    {
        internal readonly Dictionary<ZDOID, Claim> Claims = new();
        internal Player Player;
        internal Smelter Machine;
        internal Container RepairAnvil;
        internal bool Feeding;
        /// <summary>
        /// The player's ZDOID for ordinary attempts and the machine's ZDOID for feed attempts;
        /// owners and the server compare it with the requester.
        /// </summary>
        internal ZDOID Character;
        internal long Nonce;
        internal float Deadline;
        internal Action<bool> Finished;

        internal bool AcceptReply(long from, Transfer reply)
        {
            // Replies that match no open remote claim are ignored; a denied,
            // out-of-sequence or empty grant aborts the transfer.
            if (Nonce != reply.Nonce || Character != reply.Character
                || !Claims.TryGetValue(reply.Chest, out Claim claim) || !claim.Remote
                || claim.Owner != from || claim.Granted) return true;
            // The reply generation must be exactly one past the claimed generation, which matches
            // the owner revision Handle reports right after SetOwner.
            if (!reply.Granted || reply.Generation != claim.Generation + 1
                || reply.Payload.IsEmpty) return false;
            // Stores the owner's data revision and digest, so StateOf can wait for the arriving
            // replica and compare it.
            claim.Granted = true;
            claim.DataRevision = reply.DataRevision;
            claim.ExpectedPayload = reply.Payload;
            return true;
        }
    }
    /// <summary>
    /// Wire message used in both directions; Reply selects the meaning. Handle and the server's
    /// denial path turn the same request value into its reply in place.
    /// </summary>
    internal struct Transfer
    {
        internal bool Reply;
        /// <summary>
        /// Player ID behind a feed request. It is written on the wire only for feed requests, and
        /// the server overwrites it with the sender's checked player ID or 0.
        /// </summary>
        internal long FeedOperator;
        internal long Nonce;
        internal ZDOID Chest;
        internal ZDOID Character;
        internal ushort Generation;
        // Request: requested role. Reply: the owner's data revision at handoff.
        internal uint DataRevision;
        /// <summary>
        /// Network time after which owners refuse the request.
        /// </summary>
        internal double Expiry;
        internal bool Granted;
        internal PayloadDigest Payload;
        /// <summary>
        /// The two exact package sizes TryRead accepts; a feed request adds one long for
        /// FeedOperator.
        /// </summary>
        private const int BaseSize = 80;
        private const int FeedRequestSize = BaseSize + sizeof(long);
        /// <summary>
        /// A request whose role field equals MachineFeed is a feed request. Replies never are, so
        /// FeedOperator is never written into a reply.
        /// </summary>
        internal bool IsFeedRequest => !Reply && DataRevision == MachineFeed;

        /// <summary>
        /// Accepts only while this peer still owns the named ZDO at the generation the requester
        /// saw, that generation can still be incremented, and Expiry lies in the future but no more
        /// than Timeout + 2 seconds ahead. With now = 100, that means 100 &lt; Expiry &lt;= 108.
        /// </summary>
        internal bool CurrentRequest(ZDO zdo, double now)
        {
            return zdo != null && zdo.m_uid == Chest && zdo.IsOwner()
                   && zdo.OwnerRevision == Generation
                   && Generation < ushort.MaxValue
                   && Expiry > now && Expiry <= now + Timeout + 2d;
        }

        /// <summary>
        /// Field order must match TryRead exactly, because TryRead relies on the total size to tell
        /// the two layouts apart.
        /// </summary>
        internal ZPackage Write()
        {
            ZPackage pkg = new();
            pkg.Write(Reply);
            pkg.Write(Nonce);
            pkg.Write(Chest);
            pkg.Write(Character);
            pkg.Write(Generation);
            pkg.Write(DataRevision);
            pkg.Write(Expiry);
            pkg.Write(Granted);
            Payload.Write(pkg);
            if (IsFeedRequest) pkg.Write(FeedOperator);
            return pkg;
        }
        /// <summary>
        /// Rejects any size that fits neither layout before reading anything. After decoding, it
        /// checks that the size matches the layout the decoded role implies, so a base-size package
        /// that decodes as a feed request is refused. Truncated data fails through
        /// EndOfStreamException.
        /// </summary>
        internal static bool TryRead(ZPackage pkg, out Transfer transfer)
        {
            // Every failure leaves a default transfer in the out parameter.
            transfer = default;
            int size = pkg.Size();
            if (size != BaseSize && size != FeedRequestSize) return false;
            try
            {
                Transfer candidate = new()
                {
                    Reply = pkg.ReadBool(), Nonce = pkg.ReadLong(), Chest = pkg.ReadZDOID(), Character = pkg.ReadZDOID(),
                    Generation = pkg.ReadUShort(), DataRevision = pkg.ReadUInt(), Expiry = pkg.ReadDouble(), Granted = pkg.ReadBool(),
                    Payload = PayloadDigest.Read(pkg)
                };
                if (size != (candidate.IsFeedRequest ? FeedRequestSize : BaseSize)) return false;
                if (candidate.IsFeedRequest) candidate.FeedOperator = pkg.ReadLong();
                transfer = candidate;
                return true;
            }
            catch (EndOfStreamException) { return false; }
        }
    }

    /// <summary>
    /// A pending feed attempt does not count as busy, because Acquire cancels it in favour of the
    /// local player; an executing attempt of either kind does count.
    /// </summary>
    internal static bool IsBusy => (pending?.Feeding == false) || executing != null;
    /// <summary>
    /// Includes feed attempts, so AcquireFeed never starts while anything is pending or executing.
    /// </summary>
    internal static bool HasAttempt => pending != null || executing != null;
    /// <summary>
    /// True while some handed-over replica of this ZDO still awaits verification.
    /// </summary>
    internal static bool HasProofFor(ZDOID id) => Unverified.ContainsKey(id);
    /// <summary>
    /// Returned by ReadOnlyQuery for use with a using block. Each disposal undoes one increment, so
    /// nested scopes stack.
    /// </summary>
    internal readonly struct ReadOnlyQueryScope : IDisposable { public void Dispose() => readOnlyQueries--; }
    /// <summary>
    /// While positive, ReplicaTrusted treats unverified replicas as untrusted instead of reloading
    /// them.
    /// </summary>
    internal static bool IsReadOnlyQuery => readOnlyQueries > 0;

    /// <summary>
    /// Thread-static, so a query scope on one thread does not suppress verification on another.
    /// </summary>
    [ThreadStatic] private static int readOnlyQueries;

    /// <summary>
    /// Runs after a peer joins routed RPC, and Connections.Add limits registration to once per
    /// peer. Clients honour Capability only from the server peer and ignore UID 0, and each change
    /// invalidates the chest catalog. A client then announces itself with Hello.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.AddPeer))]
    private static void Connected(ZNetPeer peer)
    {
        if (!Connections.Add(peer)) return;
        peer.m_rpc.Register(Hello, _ => OnHello(peer));
        peer.m_rpc.Register<long, bool>(Capability, (_, uid, present) =>
        {
            if (ZNet.instance.IsServer() || peer != ZNet.instance.GetServerPeer() || uid == 0L) return;
            if (present) Participants.Add(uid);
            else Participants.Remove(uid);
            ChestCatalog.Invalidate();
        });
        peer.m_rpc.Register<long, long, ZPackage>(Exchange, (_, from, to, pkg) => Receive(peer, from, to, pkg));
        if (!ZNet.instance.IsServer()) peer.m_rpc.Invoke(Hello);
    }

    /// <summary>
    /// Server side: a ready peer is admitted once and told the server's own UID and every other
    /// participant. Then every participant, the newcomer included, is told of the new UID.
    /// </summary>
    private static void OnHello(ZNetPeer peer)
    {
        if (!ZNet.instance.IsServer() || !peer.IsReady() || !Participants.Add(peer.m_uid)) return;
        peer.m_rpc.Invoke(Capability, ZNet.GetUID(), true);
        foreach (long existing in Participants)
            if (existing != peer.m_uid) peer.m_rpc.Invoke(Capability, existing, true);
        BroadcastParticipant(peer.m_uid);
    }
    /// <summary>
    /// Sends the change to each participant the server has a peer for, then invalidates the local
    /// catalog.
    /// </summary>
    private static void BroadcastParticipant(long uid, bool present = true)
    {
        foreach (long id in Participants) ZNet.instance.GetPeer(id)?.m_rpc.Invoke(Capability, uid, present);
        ChestCatalog.Invalidate();
    }

    // A server removes only the departing participant; clients clear their
    // participant cache and fail their own waiting request.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RemovePeer))]
    private static void Disconnected(ZNetPeer peer)
    {
        Connections.Remove(peer);
        Unregister(peer);
        // Clearing Participants also makes LimitFor return 0 for every other peer until
        // participants are announced again.
        if (!ZNet.instance.IsServer()) { Participants.Clear(); ChestCatalog.Invalidate(); Complete(false); return; }
        if (Participants.Remove(peer.m_uid)) BroadcastParticipant(peer.m_uid, false);
    }
    private static void Unregister(ZNetPeer peer)
    { peer.m_rpc.Unregister(Hello); peer.m_rpc.Unregister(Capability); peer.m_rpc.Unregister(Exchange); }

    /// <summary>
    /// Stations are whatever ProductionPlanner reports as supported.
    /// </summary>
    private static bool IsStation(Component target) => ProductionPlanner.Supported(target);

    /// <summary>
    /// Returns the single supported component on an object, or null when there is none or more than
    /// one. A shield generator counts only when its view is the object's own. For example, an
    /// object with both a chest and a smelter gives a count of 2 and therefore null.
    /// </summary>
    private static Component ResolveTarget(GameObject instance)
    {
        if (!instance) return null;
        Container chest = instance.GetComponent<Container>();
        Component drawer = DrawerStorage.Find(instance);
        CookingStation cooker = instance.GetComponent<CookingStation>();
        Smelter smelter = instance.GetComponent<Smelter>();
        Fireplace fire = instance.GetComponent<Fireplace>();
        Fermenter ferment = instance.GetComponent<Fermenter>();
        Turret turret = instance.GetComponent<Turret>();
        ZNetView view = instance.GetComponent<ZNetView>();
        ShieldGenerator shield = null; int shields = 0;
        foreach (ShieldGenerator candidate in instance.GetComponentsInChildren<ShieldGenerator>(true))
            if (ProductionFacilities.View(candidate) == view) { shield = candidate; shields++; }
        // Replication changes must be addressable by instance without matching
        // an unrelated sibling that happens to be a storage component.
        int count = (chest ? 1 : 0) + (cooker ? 1 : 0) + (smelter ? 1 : 0) + (fire ? 1 : 0) + (ferment ? 1 : 0) + (turret ? 1 : 0) + (drawer ? 1 : 0) + shields;
        if (count != 1) return null;
        // Exactly one of these is set here, so the order only picks the matching type.
        return chest ? chest : drawer ? drawer : cooker ? cooker : smelter ? smelter : fire ? fire : ferment ? ferment : turret ? (Component)turret : shield;
    }

    /// <summary>
    /// Finds the ZNetView through the helper for the target's kind: drawers through DrawerStorage,
    /// chests through the catalog, stations through the production facilities. Any other component,
    /// or an invalid view, yields null.
    /// </summary>
    private static ZDO State(Component target)
    {
        if (!target) return null;
        ZNetView view = !DrawerStorage.IsDrawer(target) ? (target is Container chest ? ChestCatalog.View(chest)
                        : IsStation(target) ? ProductionFacilities.View(target) : null) : DrawerStorage.View(target);
        return view && view.IsValid() ? view.GetZDO() : null;
    }

    /// <summary>
    /// Requires a trusted replica and a chest within the range allowed for its current owner; a
    /// non-participating owner gives range 0 and a refusal. If the range were 20, the squared
    /// distance would have to be at most 400. Outside a read-only scope, the trust check can
    /// trigger verification.
    /// </summary>
    internal static bool CanQuery(Container chest)
    {
        ZDO zdo = State(chest);
        if (zdo == null || !Player.m_localPlayer || !ReplicaTrusted(chest, zdo)) return false;
        float scope = LimitFor(zdo.GetOwner());
        return scope > 0f && (chest.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude <= scope * scope;
    }

    /// <summary>
    /// Other targets go through CanUse with the local player's position and ID, using the ZDO's
    /// current owner as the range source.
    /// </summary>
    internal static bool CanQuery(Component target)
    {
        if (target is Container chest) return CanQuery(chest);
        ZDO zdo = State(target);
        Player local = Player.m_localPlayer;
        return zdo != null && local && CanUse(target, local.transform.position, local.GetPlayerID(), zdo.GetOwner());
    }

    /// <summary>
    /// source is the peer whose participation sets the range, and a non-participant gets 0. Every
    /// path first requires a trusted replica.
    /// </summary>
    private static bool CanUse(Component target, Vector3 position, long playerId, long source, Container repairAnvil = null)
    {
        if (!target || !ReplicaTrusted(target, State(target))) return false;
        if (target is Container chest)
        {
            if (PovRunes.Special(chest))
            {
                float runeScope = LimitFor(source);
                // A repair anvil owned by this peer may still be used at 5 units when LimitFor
                // yields 0 for it.
                if (runeScope == 0f && chest == repairAnvil && source == ZNet.GetUID() && PovRunes.IsAnvil(chest)) runeScope = 5f;
                return PovRunes.Access(chest, position, playerId, runeScope);
            }
            // Protected destinations ignore the configured range and use a fixed 5 units.
            if (MaterialPolicies.IsProtected(chest.gameObject))
                return Participates(source) && ChestCatalog.CanUse(chest, position, playerId, 5f)
                    && MaterialPolicies.DestinationAllowed(chest, playerId);
            return ChestCatalog.CanUse(chest, position, playerId, LimitFor(source));
        }
        if (DrawerStorage.IsDrawer(target)) return DrawerStorage.CanUse(target, position, playerId, LimitFor(source));
        // A station needs a participating source and the position within StationRange, a squared
        // distance of 25, before station access rules apply.
        if (IsStation(target) && Participates(source) && (target.transform.position - position).sqrMagnitude <= StationRange * StationRange)
            return ProductionAccess.CanUse(target, position, playerId);
        return false;
    }

    /// <summary>
    /// This peer's own UID participates whenever ZNet exists; UID 0 never does.
    /// </summary>
    private static bool Participates(long uid) => uid != 0L && ZNet.instance && (uid == ZNet.GetUID() || Participants.Contains(uid));
    private static float LimitFor(long source) => Participates(source) ? ChestCatalog.Range : 0f;

    /// <summary>
    /// Validates every target before sending anything. Each early refusal reports through
    /// finished(false), and no request goes out.
    /// </summary>
    internal static void Acquire(Player player, IReadOnlyList<Container> chests, Action<bool> finished,
        Component station = null, bool cookingCollection = false, IEnumerable<Inventory> inventories = null,
        Container repairAnvil = null)
    {
        // A pending machine feed yields to the local player's own request.
        if (pending?.Feeding == true && player && player == Player.m_localPlayer) Complete(false);
        // Only one attempt can exist at a time, and only for the live local player.
        if (pending != null || executing != null || !player || player != Player.m_localPlayer || player.IsDead()) { finished(false); return; }
        // The nonce is the first eight bytes of a new GUID and ties replies to this attempt; the
        // real-time deadline starts here.
        Attempt attempt = new()
        {
            Player = player,
            RepairAnvil = repairAnvil,
            Character = player.GetZDOID(),
            Nonce = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0),
            Deadline = Time.realtimeSinceStartup + Timeout,
            Finished = finished
        };
        foreach (Container chest in chests) if (!AddClaim(attempt, chest)) { finished(false); return; }
        // Extra inventories are mapped to their storage components by MaterialSources and claimed
        // like chests.
        if (inventories != null) foreach (Component storage in MaterialSources.Targets(inventories))
        { if (!AddClaim(attempt, storage)) { finished(false); return; } }
        // A station that is not supported fails the whole acquisition instead of being skipped.
        if (station != null && (!IsStation(station) || !AddClaim(attempt, station))) { finished(false); return; }
        Dispatch(attempt, cookingCollection);
    }

    /// <summary>
    /// Requires this peer to own the smelter. The machine's ZDOID stands in for the character, and
    /// the station is claimed before the chest.
    /// </summary>
    internal static void AcquireFeed(Smelter station, Container chest, Action<bool> finished)
    {
        if (HasAttempt || !station || !chest) { finished(false); return; }
        ZDO machine = State(station);
        if (machine == null || !machine.IsOwner()) { finished(false); return; }
        Attempt attempt = new()
        {
            Feeding = true, Machine = station, Character = machine.m_uid,
            Nonce = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0),
            Deadline = Time.realtimeSinceStartup + Timeout, Finished = finished
        };
        if (!AddClaim(attempt, station) || !AddClaim(attempt, chest)) { finished(false); return; }
        Dispatch(attempt);
    }

    /// <summary>
    /// Sets pending before sending. Each remote claim joins Unverified so the replica handed over
    /// later stays under proof, and the first proof for a container invalidates the catalog. All
    /// requests share one expiry.
    /// </summary>
    private static void Dispatch(Attempt attempt, bool cookingCollection = false)
    {
        pending = attempt;
        foreach (KeyValuePair<ZDOID, Claim> item in attempt.Claims)
            if (item.Value.Remote)
            {
                if (!Unverified.TryGetValue(item.Key, out List<Attempt> proofs))
                { Unverified.Add(item.Key, proofs = new()); if (item.Value.Target is Container) ChestCatalog.Invalidate(); }
                proofs.Add(attempt);
            }
        double expiry = ZNet.instance.GetTimeSeconds() + Timeout;
        foreach (KeyValuePair<ZDOID, Claim> entry in attempt.Claims)
        {
            // Stops sending once this attempt is no longer the pending one.
            if (pending != attempt) return;
            Claim claim = entry.Value;
            if (!claim.Remote) continue;
            Container resourceTarget = claim.Target as Container;
            // The role is chosen in priority order: feed 5, special rune chest 4, drawer 3, bulk
            // cooking removal 2, protected container 1, otherwise 0. A drawer during cooking
            // collection therefore still sends 3.
            Send(ZNet.GetUID(), claim.Owner, new Transfer
            {
                Nonce = attempt.Nonce, Character = attempt.Character, Chest = entry.Key, Generation = claim.Generation,
                Expiry = expiry, FeedOperator = attempt.Feeding && Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L,
                DataRevision = attempt.Feeding ? MachineFeed
                    : resourceTarget != null && PovRunes.Special(resourceTarget) ? 4u
                    : DrawerStorage.IsDrawer(claim.Target) ? 3u
                    : cookingCollection && claim.Target is CookingStation ? BulkCookingRemoval
                    : (claim.Target is Container && MaterialPolicies.IsProtected(claim.Target.gameObject) ? 1u : 0u)
            });
        }
        // Runs the first check immediately, so an attempt with only locally owned claims can
        // finish right here.
        Tick();
    }

    /// <summary>
    /// Ordinary attempts reuse CanUse from the player's current position, with the claim's owner as
    /// source. For a feed, a chest owned by another peer must pass the local player's privacy and
    /// ward checks, or, with no local player, is allowed only on the server. The feed access rules
    /// and the trust check then apply.
    /// </summary>
    private static bool Allowed(Attempt attempt, Component target, long owner)
    {
        if (!attempt.Feeding) return CanUse(target, attempt.Player.transform.position, attempt.Player.GetPlayerID(), owner, attempt.RepairAnvil);
        if (owner != ZNet.GetUID() && target is Container feedChest)
        {
            Player local = Player.m_localPlayer;
            if (local ? !MayReceiveFeedChest(ZNet.GetUID(), local.GetPlayerID(), feedChest) : !ZNet.instance.IsServer()) return false;
        }
        return PovStations.FeedAccess(attempt.Machine, target, ZNet.GetUID(), LimitFor(owner)) && ReplicaTrusted(target, State(target));
    }

    private static bool AddClaim(Attempt attempt, Component target)
    {
        ZDO zdo = State(target);
        // A ZDO owned elsewhere that is already at the maximum owner revision is refused, because
        // its handoff generation could not be one higher.
        if (zdo == null || !Allowed(attempt, target, zdo.GetOwner()) || (!zdo.IsOwner() && zdo.OwnerRevision == ushort.MaxValue)) return false;
        // A ZDO claimed twice is accepted only if it is the same component.
        if (attempt.Claims.TryGetValue(zdo.m_uid, out Claim existing)) return existing.Target == target;
        attempt.Claims.Add(zdo.m_uid, new Claim { Target = target, Owner = zdo.GetOwner(), Generation = zdo.OwnerRevision, Remote = !zdo.IsOwner() });
        return true;
    }

    /// <summary>
    /// A message addressed to this peer is handled at once, inside this call. Otherwise the server
    /// sends straight to the destination, and a client always sends through the server. A peer that
    /// is not ready or not a participant gets nothing.
    /// </summary>
    private static void Send(long from, long to, Transfer transfer)
    {
        if (to == ZNet.GetUID()) { Handle(from, transfer); return; }
        ZNetPeer peer = ZNet.instance.IsServer() ? ZNet.instance.GetPeer(to) : ZNet.instance.GetServerPeer();
        if (peer != null && peer.IsReady() && Participants.Contains(peer.m_uid))
            peer.m_rpc.Invoke(Exchange, from, to, transfer.Write());
    }

    /// <summary>
    /// Runs on any peer that receives Exchange; messages from non-participants or with a malformed
    /// layout are dropped.
    /// </summary>
    private static void Receive(ZNetPeer peer, long from, long to, ZPackage pkg)
    {
        if (!peer.IsReady() || !Participants.Contains(peer.m_uid) || !Transfer.TryRead(pkg, out Transfer transfer)) return;
        if (ZNet.instance.IsServer())
        {
            // The server relays only messages whose stated sender is the connection they arrived
            // on and that are not addressed back to that sender.
            if (from != peer.m_uid || to == from) return;
            if (!transfer.Reply)
            {
                bool feedRequest = transfer.IsFeedRequest;
                // Ordinary requests must name the sender's own character; feed
                // requests take their operator from the sender's verified player id.
                if (!feedRequest && transfer.Character != peer.m_characterID) return;
                if (feedRequest) transfer.FeedOperator = peer.m_playerID != 0L
                        && Requester(from, peer.m_characterID) is { } sender
                        && sender.GetLong(ZDOVars.s_playerID, 0L) == peer.m_playerID ? peer.m_playerID : 0L;
                // Feed requests name the machine's ZDO, while ordinary ones must name a live
                // player owned by the sender.
                ZDO character = feedRequest ? ZDOMan.instance.GetZDO(transfer.Character) : Requester(from, transfer.Character);
                ZDO chest = ZDOMan.instance.GetZDO(transfer.Chest);
                // The target kind is resolved from the ZDO's prefab rather than from a scene
                // instance.
                GameObject prefab = chest != null && ZNetScene.instance ? ZNetScene.instance.GetPrefab(chest.GetPrefab()) : null;
                Component targetComponent = ResolveTarget(prefab);
                bool protectedDestination = targetComponent is Container && MaterialPolicies.IsProtected(prefab);
                bool validRole = ValidRequestRole(transfer.DataRevision, targetComponent, protectedDestination);
                // Protected destinations use a fixed 5 unit range and stations StationRange; any other
                // target gets 0, which forces a denial.
                float limit = DrawerStorage.IsDrawer(targetComponent) ? LimitFor(to)
                    : targetComponent is Container ? (protectedDestination ? 5f : LimitFor(to))
                    : IsStation(targetComponent) ? StationRange : 0f;
                // Any failed check turns the request into a denial, sent back to the requester as
                // if from the target owner; the request itself is not forwarded.
                if ((feedRequest && (transfer.FeedOperator == 0L || !PovStations.NetworkFeed(character, from, chest))) || !validRole
                    || character == null || chest == null || limit <= 0f
                    || (chest.GetPosition() - character.GetPosition()).sqrMagnitude > limit * limit)
                {
                    transfer.Reply = true; transfer.Granted = false; Send(to, from, transfer);
                    return;
                }
            }
            // Valid requests and all replies are relayed, changed only in the feed operator.
            Send(from, to, transfer);
        }
        else if (peer == ZNet.instance.GetServerPeer() && to == ZNet.GetUID()) Handle(from, transfer);
    }

    // Protection is local player state, so destination reads are proven with
    // the requesting player's replicated ID, not with a client-only local call.
    private static bool MayReceiveFeedChest(long peer, long playerId, Container chest)
    {
        // A feed without an operator is accepted only on a client, and only when the request came
        // from the server.
        if (playerId == 0L) return !ZNet.instance.IsServer()
            && ZNet.instance.GetServerPeer()?.m_uid == peer;
        return ChestCatalog.CheckPrivacy(chest, State(chest), playerId)
               && ChestCatalog.HasWardAccess(chest.transform.position, playerId, chest, chest.m_checkGuardStone);
    }

    /// <summary>
    /// Returns the character ZDO only if the given peer owns it, it is the player prefab, it
    /// carries a nonzero player ID and it is not dead; otherwise null.
    /// </summary>
    private static ZDO Requester(long uid, ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null || zdo.GetOwner() != uid || !Game.instance || !Game.instance.m_playerPrefab
            || zdo.GetPrefab() != Game.instance.m_playerPrefab.name.GetStableHashCode()
            || zdo.GetLong(ZDOVars.s_playerID, 0L) == 0L || zdo.GetBool(ZDOVars.s_dead, false)) return null;
        return zdo;
    }

    /// <summary>
    /// Runs on the final recipient. Replies are matched to a proof by nonce and character, and a
    /// rejected reply ends the attempt only if that attempt is still pending.
    /// </summary>
    private static void Handle(long from, Transfer transfer)
    {
        if (transfer.Reply)
        {
            if (Unverified.TryGetValue(transfer.Chest, out List<Attempt> proofAttempts))
                foreach (Attempt proof in proofAttempts)
                    if (proof.Nonce == transfer.Nonce && proof.Character == transfer.Character)
                    { if (!proof.AcceptReply(from, transfer) && pending == proof) Complete(false); ChestCatalog.Invalidate(); break; }
            return;
        }
        // For requests, the owner checks its own instance and state, the request's freshness and
        // generation, the requester, and the access rules for the requested role before handing
        // anything over.
        ZNetScene scene = ZNetScene.instance;
        GameObject instance = scene ? scene.FindInstance(transfer.Character) : null;
        Player player = instance ? instance.GetComponent<Player>() : null;
        Component target = ResolveTarget(scene ? scene.FindInstance(transfer.Chest) : null);
        ZDO chest = State(target);
        bool feedRequest = transfer.IsFeedRequest;
        ZDO requester = feedRequest ? ZDOMan.instance.GetZDO(transfer.Character) : Requester(from, transfer.Character);
        bool validRequestRole = ValidRequestRole(transfer.DataRevision, target, target is Container && MaterialPolicies.IsProtected(target.gameObject));
        // Bulk cooking removal also needs the station to be available and able to batch.
        bool granted = validRequestRole && transfer.CurrentRequest(chest, ZNet.instance.GetTimeSeconds()) && requester != null
            && (!feedRequest ? CanUse(target, player ? player.transform.position : requester.GetPosition(), requester.GetLong(ZDOVars.s_playerID, 0L), from)
                : target is Container feedChest && MayReceiveFeedChest(from, transfer.FeedOperator, feedChest)
                   && PovStations.FeedAccess(instance ? instance.GetComponent<Smelter>() : null, target, from, LimitFor(from))
                   && ReplicaTrusted(target, chest))
            && (transfer.DataRevision != BulkCookingRemoval
                || (ProductionExecution.Available(target, true) && CookingCollection.CanBatch((CookingStation)target, true)));
        transfer.Granted = granted;
        if (transfer.Granted)
        {
            try
            {
                // Ordinary chests are reloaded and then saved, so the digest below covers the
                // inventory as stored. A failed reload aborts the grant.
                if (target is Container localChest && !PovRunes.Special(localChest))
                {
                    if (!Refresh(localChest)) throw new InvalidOperationException("Owner inventory did not load.");
                    SaveInventory(localChest);
                }
                // The digest is taken before ownership moves.
                transfer.Payload = PayloadDigest.Of(chest);
                chest.SetOwner(from);
                // The ordinary create packet is mirror-gated and may race the ZRouted
                // transfer. Send an authoritative correction directly to the claimant.
                ZDOMan.instance.ForceSendZDO(from, chest.m_uid);
                // These are read after SetOwner, and the requester accepts only a generation
                // exactly one past the one it claimed.
                transfer.Generation = chest.OwnerRevision;
                transfer.DataRevision = chest.DataRevision;
            }
            catch (Exception error) { transfer.Granted = false; Plugin.Log.LogWarning($"Could not hand off resource target {transfer.Chest}. {error.GetBaseException().Message}"); }
        }
        // Every request gets an answer, granted or not.
        transfer.Reply = true;
        Send(ZNet.GetUID(), from, transfer);
    }

    /// <summary>
    /// Polls the pending attempt; completion depends on repeated calls. It fails on timeout, when
    /// ZNet is gone, or when the local player changes, dies or gets a new character ZDO. For feeds,
    /// it fails when the machine's ZDO changes.
    /// </summary>
    internal static void Tick()
    {
        Attempt attempt = pending;
        if (attempt == null) return;
        if (!ZNet.instance || Time.realtimeSinceStartup >= attempt.Deadline
            || (!attempt.Feeding ? (!attempt.Player || attempt.Player != Player.m_localPlayer || attempt.Player.IsDead() || attempt.Player.GetZDOID() != attempt.Character)
                : (!attempt.Machine || State(attempt.Machine)?.m_uid != attempt.Character))) { Complete(false); return; }
        bool waiting = false;
        foreach (KeyValuePair<ZDOID, Claim> item in attempt.Claims)
        {
            Claim claim = item.Value;
            ZDO zdo = State(claim.Target);
            // A claim also fails when its ZDO changed identity or its remote owner left the
            // participants.
            if (zdo == null || zdo.m_uid != item.Key || (claim.Remote && !Participants.Contains(claim.Owner))) { Complete(false); return; }
            Replication status;
            try { status = claim.StateOf(zdo); }
            catch (Exception error) { Plugin.Log.LogWarning($"Could not verify resource target {item.Key}; operation cancelled. {error.GetBaseException().Message}"); Complete(false); return; }
            if (status == Replication.ChangedOwner || status == Replication.DifferentData)
            {
                if (status == Replication.DifferentData) Plugin.Log.LogWarning($"Resource target {item.Key} differs from the owner's handoff payload (local revision {zdo.DataRevision}, approved {claim.DataRevision}); operation cancelled without payment.");
                Complete(false);
                return;
            }
            // Any Waiting claim keeps the attempt pending, while the deadline still applies.
            waiting |= status == Replication.Waiting;
        }
        if (!waiting)
        {
            // Before success, every claim is checked again for access, using its original owner as
            // the range source, and reloaded.
            foreach (Claim claim in attempt.Claims.Values)
                if (!Allowed(attempt, claim.Target, claim.Owner) || !Refresh(claim.Target)) { Complete(false); return; }
            Complete(true);
        }
    }

    internal static bool Ready(Container chest) => Ready((Component)chest);
    internal static bool HasTransactionAuthority(Container chest) => HasTransactionAuthority((Component)chest);
    /// <summary>
    /// True only during the Finished(true) callback, for a locally owned target that the executing
    /// attempt claimed and that is still Ready.
    /// </summary>
    internal static bool HasTransactionAuthority(Component target)
    {
        ZDO zdo = State(target);
        return zdo != null && zdo.IsOwner() && executing != null && executing.Claims.TryGetValue(zdo.m_uid, out Claim claim)
               && claim.Target == target && claim.StateOf(zdo) == Replication.Ready;
    }
    /// <summary>
    /// Checks authority both before and after saving. It then serializes the live inventory again
    /// and requires the result to equal the bytes stored under the items key; any mismatch throws.
    /// </summary>
    internal static void Persist(Container chest)
    {
        if (!HasTransactionAuthority(chest)) throw new InvalidOperationException("Material source lost authority before saving.");
        SaveInventory(chest);
        if (!HasTransactionAuthority(chest)) throw new InvalidOperationException("Material source changed authority while saving.");
        ZPackage saved = new(); chest.GetInventory().Save(saved);
        byte[] stored = State(chest).GetByteArray(ZDOVars.s_items);
        if (stored == null || !stored.SequenceEqual(saved.GetArray())) throw new InvalidOperationException("Material inventory save did not preserve the committed stacks.");
    }

    /// <summary>
    /// Outside a transaction, any locally owned, usable and reloadable target counts. Inside one,
    /// the target must be a Ready claim: feeds use the feed rules, and ordinary attempts judge
    /// range by the claim's original owner rather than this peer.
    /// </summary>
    internal static bool Ready(Component target)
    {
        ZDO zdo = State(target);
        if (zdo == null || !zdo.IsOwner()) return false;
        long owner = zdo.GetOwner();
        if (executing != null)
        {
            if (!executing.Claims.TryGetValue(zdo.m_uid, out Claim claim) || claim.Target != target || claim.StateOf(zdo) != Replication.Ready) return false;
            if (executing.Feeding) return Allowed(executing, target, claim.Owner) && Refresh(target);
            owner = claim.Owner;
        }
        Player player = Player.m_localPlayer;
        if (!player || !CanUse(target, player.transform.position, player.GetPlayerID(), owner, executing?.RepairAnvil)) return false;
        return Refresh(target);
    }

    /// <summary>
    /// Brings a target's local view up to date. Special rune chests need rune support installed and
    /// a state, drawers defer to DrawerStorage, stations just need to be supported, and chests
    /// reload their inventory. A chest counts as fresh only when its loaded revision equals the
    /// ZDO's data revision.
    /// </summary>
    private static bool Refresh(Component target, bool force = false)
    {
        if (target is Container special && PovRunes.Special(special)) return PovRunes.Installed && State(special) != null;
        if (DrawerStorage.IsDrawer(target)) return DrawerStorage.Refresh(target);
        if (target is not Container chest) return target && IsStation(target);
        try
        {
            // Forcing invalidates the loaded revision so the inventory is read
            // again from the current replicated data.
            if (force) LoadedRevision(chest) = chest.GetComponent<ZNetView>().GetZDO().DataRevision ^ 0x80000000u;
            // Flipping the top bit makes the values differ, for example 7 against 0x80000007. The
            // check below then passes only if Load brought the loaded revision back to the ZDO's
            // value.
            LoadInventory(chest);
            return LoadedRevision(chest) == chest.GetComponent<ZNetView>().GetZDO().DataRevision;
        }
        catch (Exception error)
        {
            // A failed forced load clears the loading flag and leaves the revisions mismatched, so
            // the next load tries again.
            if (force) { Loading(chest) = false; LoadedRevision(chest) = chest.GetComponent<ZNetView>().GetZDO().DataRevision ^ 0x80000000u; }
            Plugin.Log.LogWarning("Could not refresh a chest for crafting. " + error.GetBaseException().Message);
            return false;
        }
    }

    /// <summary>
    /// The trust check here can itself verify the replica and clear its proof.
    /// </summary>
    internal static bool RequiresProof(Component target)
    {
        ZDO zdo = State(target);
        return zdo != null && zdo.IsOwner() && Unverified.ContainsKey(zdo.m_uid) && !ReplicaTrusted(target, zdo);
    }

    // Retries the proof of a locally owned, still unverified chest that is not
    // part of a running transfer whenever the container checks for changes.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
    private static void RecoverDetachedChest(Container __instance)
    {
        // Skipped during read-only queries and when there is no local player.
        if (Unverified.Count == 0 || IsReadOnlyQuery || !Player.m_localPlayer) return;
        ZDO zdo = State(__instance);
        if (zdo == null || !zdo.IsOwner() || !HasProofFor(zdo.m_uid)) return;
        // Targets of a live attempt are verified through that attempt instead.
        if ((pending?.Claims.ContainsKey(zdo.m_uid) ?? false) || (executing?.Claims.ContainsKey(zdo.m_uid) ?? false)) return;
        Player player = Player.m_localPlayer;
        if (!ChestCatalog.CanUseSource(__instance, player.transform.position, player.GetPlayerID(), ChestCatalog.Range)) return;
        // The result is ignored; the call only serves to verify the replica and clear its proof.
        ReplicaTrusted(__instance, zdo);
    }

    // Accepts the previous owner's exact serialized copy of a protected
    // destination as proof for the replica this server now owns.
    internal static bool AcceptDestinationHandoff(string provider, ZDO state, ZNetPeer previousOwner, ushort previousGeneration, byte[] payload)
    {
        // Server only. The previous owner must be a ready, connected, live player peer, and the
        // owner revision must be exactly one past previousGeneration. The payload must be
        // non-empty and at most 1048576 bytes, and the target must not be part of the executing
        // transaction.
        if (!Plugin.PatchesReady || !ZNet.instance || !ZNet.instance.IsServer() || state == null || !state.IsOwner()
            || ZDOMan.instance.GetZDO(state.m_uid) != state || !MaterialPolicies.OwnsDestination(provider, state)
            || previousOwner == null || !previousOwner.IsReady() || !ZNet.instance.GetPeers().Contains(previousOwner)
            || previousOwner.m_uid == ZNet.GetUID() || Requester(previousOwner.m_uid, previousOwner.m_characterID) == null
            || previousGeneration == ushort.MaxValue || state.OwnerRevision != unchecked((ushort)(previousGeneration + 1))
            || payload == null || payload.Length == 0 || payload.Length > 1048576 || (executing?.Claims.ContainsKey(state.m_uid) ?? false)) return false;
        try
        {
            ZPackage current = new();
            state.Serialize(current);
            // The replica must serialize to exactly the bytes the previous owner sent.
            if (!current.GetArray().SequenceEqual(payload)) return false;
            ZDOID id = state.m_uid;
            // A granted claim built from the handoff, kept as this ZDO's proof if acceptance
            // fails.
            Attempt attempt = new();
            Claim claim = new()
            {
                Owner = previousOwner.m_uid, Generation = previousGeneration, Remote = true,
                Granted = true, DataRevision = state.DataRevision, ExpectedPayload = PayloadDigest.Of(payload)
            };
            attempt.Claims.Add(id, claim);
            // A pending attempt that claims the same ZDO is cancelled first.
            if (pending != null && pending.Claims.ContainsKey(id)) Complete(false);
            Unverified.TryGetValue(id, out List<Attempt> previousProof);
            // The ZDO leaves Unverified while it is reloaded; the finally block restores it if
            // acceptance fails.
            Unverified.Remove(id);
            bool accepted = false;
            try
            {
                ZNetView instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(state) : null;
                if (instance)
                {
                    Container chest = instance.GetComponent<Container>();
                    claim.Target = chest;
                    // A chest loaded in the scene must reload from the replicated data; a missing
                    // Container or a failed reload rejects.
                    if (!chest || !Refresh(chest, true)) return false;
                }
                current.Clear(); state.Serialize(current);
                // Serialized again after the reload, so ownership, generation and bytes must all
                // still match.
                accepted = state.IsOwner() && state.OwnerRevision == previousGeneration + 1 && payload.SequenceEqual(current.GetArray());
                return accepted;
            }
            finally
            {
                // On failure keep the earlier proofs and add this handoff to them.
                if (!accepted)
                {
                    List<Attempt> proofs = previousProof ?? new();
                    proofs.Add(attempt);
                    Unverified[id] = proofs;
                }
                ChestCatalog.Invalidate();
            }
        }
        catch (Exception error) { Plugin.Log.LogWarning("Material destination handoff proof failed. " + error.GetBaseException().Message); return false; }
    }

    /// <summary>
    /// While a station, drawer, protected chest or special rune chest still needs proof, IsOwner
    /// reports false for it even though this peer owns its ZDO.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.IsOwner))]
    private static void HoldUnverifiedStation(ZNetView __instance, ref bool __result)
    {
        // Only a true result for a ZDO under proof is examined.
        if (!__result || Unverified.Count == 0) return;
        ZDO zdo = __instance.GetZDO();
        if (zdo == null || !Unverified.ContainsKey(zdo.m_uid)) return;
        Component target = ResolveTarget(__instance.gameObject);
        if ((IsStation(target) || DrawerStorage.IsDrawer(target)
             || target is Container chest && (MaterialPolicies.IsProtected(chest.gameObject) || PovRunes.Special(chest))) && RequiresProof(target)) __result = false;
    }

    // Read-only queries never verify. Otherwise an unverified replica becomes
    // trusted once one of its claims is ready and its data reloads cleanly.
    private static bool ReplicaTrusted(Component target, ZDO state)
    {
        if (state == null) return false;
        // A replica not owned here, or never handed over, is trusted.
        if (!state.IsOwner() || !Unverified.TryGetValue(state.m_uid, out List<Attempt> attempts)) return true;
        if (readOnlyQueries > 0) return false;
        // A nested check of the same ZDO reports untrusted.
        if (!Validating.Add(state.m_uid)) return false;
        try
        {
            // The first attempt whose claim is Ready decides. A claim whose payload is not yet
            // verified must survive a forced reload and still be Ready.
            foreach (Attempt current in attempts)
            {
                Claim claim = current.Claims[state.m_uid];
                if (claim.StateOf(state) != Replication.Ready) continue;
                if (!claim.PayloadVerified)
                {
                    if (!Refresh(target, true) || claim.StateOf(state) != Replication.Ready) return false;
                    claim.PayloadVerified = true;
                }
                // Removing the entry drops every proof for this ZDO at once.
                Unverified.Remove(state.m_uid);
                if (target is Container) ChestCatalog.Invalidate();
                return true;
            }
        }
        catch (Exception error) { Plugin.Log.LogWarning($"Resource target {state.m_uid} remains unverified. {error.GetBaseException().Message}"); }
        finally { Validating.Remove(state.m_uid); }
        return false;
    }

    /// <summary>
    /// Use in a using statement so the returned scope decrements the counter again.
    /// </summary>
    internal static ReadOnlyQueryScope ReadOnlyQuery() { readOnlyQueries++; return default; }

    /// <summary>
    /// This prefix and the finalizer below bracket RPC_ZDOData. The finalizer decrements even when
    /// the call throws, and passes the same exception on.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
    private static void BeginReplication(out bool __state) { __state = true; receivingData++; }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
    private static Exception EndReplication(Exception __exception, bool __state)
    { if (__state) receivingData--; return __exception; }

    // While replicated data is being received, record for every unverified
    // station claim the payload it saw at its handoff generation.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    private static void ReceivedValues(ZDO __instance)
    {
        // Only owned ZDOs under proof are considered, and only during incoming replication.
        if (receivingData <= 0 || !__instance.IsOwner()
            || !Unverified.TryGetValue(__instance.m_uid, out List<Attempt> attempts)) return;
        PayloadDigest? received = null;
        foreach (Attempt attempt in attempts)
        {
            Claim claim = attempt.Claims[__instance.m_uid];
            // Only unverified station claims at their handoff generation record values, and the
            // digest is computed once and shared between them.
            if (!IsStation(claim.Target) || claim.PayloadVerified || __instance.OwnerRevision != claim.Generation + 1) continue;
            claim.ReceivedPayload = received ??= PayloadDigest.Of(__instance);
            claim.ReceivedRevision = __instance.DataRevision;
            claim.ReceivedGeneration = __instance.OwnerRevision;
        }
    }

    /// <summary>
    /// Special rune chests accept only role 4, and only while rune support is active. For other
    /// targets: feed needs feed support and a non-protected chest, bulk removal needs a cooking
    /// station with collection patches ready, role 3 needs a drawer, and roles 0 or 1 need a
    /// non-drawer whose protection matches. A protected chest sent role 0 is therefore refused.
    /// </summary>
    private static bool ValidRequestRole(uint role, Component target, bool protectedDestination)
    {
        if (target is not Container chest || !PovRunes.Special(chest))
            return role == MachineFeed ? PovStations.FeedInstalled && target is Container && !protectedDestination
                : role == BulkCookingRemoval ? target is CookingStation && Plugin.CollectionPatchesReady
                : role == 3u ? DrawerStorage.IsDrawer(target)
                : role <= 1u && !DrawerStorage.IsDrawer(target) && (role == 1u) == protectedDestination;
        return role == 4u && PovRunes.Installed && PathOfValheiman.Active;
    }

    /// <summary>
    /// Fails the pending attempt, if any; an executing attempt is unaffected.
    /// </summary>
    internal static void Cancel() => Complete(false);

    /// <summary>
    /// pending is the attempt being acquired; executing is set only while that attempt's
    /// Finished(true) callback runs.
    /// </summary>
    private static Attempt pending;
    private static Attempt executing;
    /// <summary>
    /// Clearing pending first makes later calls no-ops, so an attempt completes only once.
    /// </summary>
    private static void Complete(bool success)
    {
        Attempt attempt = pending;
        if (attempt == null) return;
        pending = null;
        if (success) executing = attempt;
        // A failed remote claim whose target was not handed to this peer can never be proven, so
        // it stops holding the target.
        else foreach (KeyValuePair<ZDOID, Claim> item in attempt.Claims)
            if (item.Value.Remote && (State(item.Value.Target) is not { } zdo || !zdo.IsOwner() || zdo.OwnerRevision != item.Value.Generation + 1)
                && Unverified.TryGetValue(item.Key, out List<Attempt> proofs) && proofs.Remove(attempt))
            {
                if (proofs.Count == 0) Unverified.Remove(item.Key);
                if (item.Value.Target is Container) ChestCatalog.Invalidate();
            }
        // Whether Finished returns or throws, executing is cleared and the attempt's references
        // are dropped.
        try { attempt.Finished(success); }
        finally { executing = null; attempt.Finished = null; attempt.Player = null; attempt.Machine = null; attempt.RepairAnvil = null; }
    }

    /// <summary>
    /// Unverified is cleared before Complete(false), so the failed attempt has no proofs left to
    /// remove.
    /// </summary>
    internal static void Reset()
    {
        foreach (ZNetPeer peer in Connections) Unregister(peer);
        Connections.Clear(); Participants.Clear(); Unverified.Clear(); Validating.Clear(); Complete(false);
    }
}
