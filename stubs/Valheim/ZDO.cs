// Stand-in for Valheim's ZDO, ZDOID, ZDOMan, ZDOExtraData, FastIterableKeyValues and ZDOVars (game code is not available here); written from CraftFrom's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// A network object id: the creating peer's uid and a counter of that peer.
public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// A list of key/value pairs that is walked by index (a live view: removing entries changes it).
public partial class FastIterableKeyValues<TKey, TValue>
{
    private readonly List<KeyValuePair<TKey, TValue>> m_items = new();

    public int Count => m_items.Count;
    public KeyValuePair<TKey, TValue> this[int index] => m_items[index];

    private int IndexOf(TKey key) => m_items.FindIndex(pair => EqualityComparer<TKey>.Default.Equals(pair.Key, key));

    public bool TryGetValue(TKey key, out TValue value)
    {
        int index = IndexOf(key);
        value = index < 0 ? default : m_items[index].Value;
        return index >= 0;
    }

    /// Returns true when the stored value changed.
    public bool Set(TKey key, TValue value, Func<TValue, TValue, bool> same)
    {
        int index = IndexOf(key);
        if (index >= 0 && same(m_items[index].Value, value)) return false;
        if (index >= 0) m_items[index] = new(key, value);
        else m_items.Add(new(key, value));
        return true;
    }

    public bool Remove(TKey key)
    {
        int index = IndexOf(key);
        if (index >= 0) m_items.RemoveAt(index);
        return index >= 0;
    }

    public void Clear() => m_items.Clear();
}

/// Where ZDO values live: one table per value type, per ZDOID.
public static partial class ZDOExtraData
{
    private static readonly Dictionary<ZDOID, FastIterableKeyValues<int, float>> s_floats = new();
    private static readonly Dictionary<ZDOID, FastIterableKeyValues<int, Vector3>> s_vec3 = new();
    private static readonly Dictionary<ZDOID, FastIterableKeyValues<int, Quaternion>> s_quats = new();
    private static readonly Dictionary<ZDOID, FastIterableKeyValues<int, int>> s_ints = new();
    private static readonly Dictionary<ZDOID, FastIterableKeyValues<int, long>> s_longs = new();
    private static readonly Dictionary<ZDOID, FastIterableKeyValues<int, string>> s_strings = new();
    private static readonly Dictionary<ZDOID, FastIterableKeyValues<int, byte[]>> s_byteArrays = new();

    internal static FastIterableKeyValues<int, T> Table<T>(Dictionary<ZDOID, FastIterableKeyValues<int, T>> map, ZDOID id)
    {
        if (!map.TryGetValue(id, out FastIterableKeyValues<int, T> table)) map[id] = table = new();
        return table;
    }

    internal static FastIterableKeyValues<int, float> Floats(ZDOID id) => Table(s_floats, id);
    internal static FastIterableKeyValues<int, Vector3> Vec3s(ZDOID id) => Table(s_vec3, id);
    internal static FastIterableKeyValues<int, Quaternion> Quaternions(ZDOID id) => Table(s_quats, id);
    internal static FastIterableKeyValues<int, int> Ints(ZDOID id) => Table(s_ints, id);
    internal static FastIterableKeyValues<int, long> Longs(ZDOID id) => Table(s_longs, id);
    internal static FastIterableKeyValues<int, string> Strings(ZDOID id) => Table(s_strings, id);
    internal static FastIterableKeyValues<int, byte[]> ByteArrays(ZDOID id) => Table(s_byteArrays, id);

    /// The live tables of one object. This stand-in keeps no links between objects, so the last
    /// one is always None.
    public static void GetData(ZDOID id, out FastIterableKeyValues<int, float> floats, out FastIterableKeyValues<int, Vector3> vecs,
        out FastIterableKeyValues<int, Quaternion> quats, out FastIterableKeyValues<int, int> ints, out FastIterableKeyValues<int, long> longs,
        out FastIterableKeyValues<int, string> strings, out FastIterableKeyValues<int, byte[]> byteArrays, out ZDOID connection)
    {
        floats = Floats(id); vecs = Vec3s(id); quats = Quaternions(id); ints = Ints(id);
        longs = Longs(id); strings = Strings(id); byteArrays = ByteArrays(id);
        connection = ZDOID.None;
    }

    public static bool RemoveFloat(ZDOID id, int hash) => Floats(id).Remove(hash);
    public static bool RemoveVec3(ZDOID id, int hash) => Vec3s(id).Remove(hash);
    public static bool RemoveQuaternion(ZDOID id, int hash) => Quaternions(id).Remove(hash);
    public static bool RemoveInt(ZDOID id, int hash) => Ints(id).Remove(hash);
    public static bool RemoveLong(ZDOID id, int hash) => Longs(id).Remove(hash);
    public static bool RemoveString(ZDOID id, int hash) => Strings(id).Remove(hash);
    public static bool RemoveByteArray(ZDOID id, int hash) => ByteArrays(id).Remove(hash);

    /// Drops every value of the object.
    public static void Release(ZDOID id)
    {
        s_floats.Remove(id); s_vec3.Remove(id); s_quats.Remove(id); s_ints.Remove(id);
        s_longs.Remove(id); s_strings.Remove(id); s_byteArrays.Remove(id);
    }

    internal static void Reset()
    {
        s_floats.Clear(); s_vec3.Clear(); s_quats.Clear(); s_ints.Clear();
        s_longs.Clear(); s_strings.Clear(); s_byteArrays.Clear();
    }
}

/// A network object's state. Values are kept in ZDOExtraData under m_uid; each change of a value
/// raises DataRevision, each change of owner raises OwnerRevision.
public partial class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    public ushort OwnerRevision { get; internal set; }
    public uint DataRevision { get; internal set; }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner != 0L && m_owner == ZNet.GetUID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    /// Sets owner and revisions as another peer sent them (ZDOMan's receive path only).
    internal void SetReceived(long owner, ushort ownerRevision, uint dataRevision)
    {
        m_owner = owner;
        OwnerRevision = ownerRevision;
        DataRevision = dataRevision;
    }

    public void IncreaseDataRevision() => DataRevision++;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; IncreaseDataRevision(); } }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) { if (!m_position.Equals(position)) { m_position = position; IncreaseDataRevision(); } }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) { if (!m_rotation.Equals(rotation)) { m_rotation = rotation; IncreaseDataRevision(); } }

    private static int Hash(string name) => name.GetStableHashCode();

    private void Store<T>(FastIterableKeyValues<int, T> table, int hash, T value, Func<T, T, bool> same)
    {
        if (table.Set(hash, value, same)) IncreaseDataRevision();
    }

    private static T Read<T>(FastIterableKeyValues<int, T> table, int hash, T defaultValue) =>
        table.TryGetValue(hash, out T value) ? value : defaultValue;

    public void Set(int hash, float value) => Store(ZDOExtraData.Floats(m_uid), hash, value, (a, b) => a.Equals(b));
    public void Set(int hash, Vector3 value) => Store(ZDOExtraData.Vec3s(m_uid), hash, value, (a, b) => a.Equals(b));
    public void Set(int hash, Quaternion value) => Store(ZDOExtraData.Quaternions(m_uid), hash, value, (a, b) => a.Equals(b));
    public void Set(int hash, int value) => Store(ZDOExtraData.Ints(m_uid), hash, value, (a, b) => a == b);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, long value) => Store(ZDOExtraData.Longs(m_uid), hash, value, (a, b) => a == b);
    public void Set(int hash, string value) => Store(ZDOExtraData.Strings(m_uid), hash, value ?? "", (a, b) => a == b);
    public void Set(int hash, byte[] value) => Store(ZDOExtraData.ByteArrays(m_uid), hash, value ?? Array.Empty<byte>(), (a, b) => a.AsSpan().SequenceEqual(b));
    public void Set(string name, float value) => Set(Hash(name), value);
    public void Set(string name, Vector3 value) => Set(Hash(name), value);
    public void Set(string name, Quaternion value) => Set(Hash(name), value);
    public void Set(string name, int value) => Set(Hash(name), value);
    public void Set(string name, bool value) => Set(Hash(name), value);
    public void Set(string name, long value) => Set(Hash(name), value);
    public void Set(string name, string value) => Set(Hash(name), value);
    public void Set(string name, byte[] value) => Set(Hash(name), value);

    public float GetFloat(int hash, float defaultValue = 0f) => Read(ZDOExtraData.Floats(m_uid), hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Read(ZDOExtraData.Vec3s(m_uid), hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Read(ZDOExtraData.Quaternions(m_uid), hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Read(ZDOExtraData.Ints(m_uid), hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public long GetLong(int hash, long defaultValue = 0L) => Read(ZDOExtraData.Longs(m_uid), hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Read(ZDOExtraData.Strings(m_uid), hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Read(ZDOExtraData.ByteArrays(m_uid), hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(Hash(name), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(Hash(name), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(Hash(name), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(Hash(name), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(Hash(name), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(Hash(name), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(Hash(name), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(Hash(name), defaultValue);

    private static IEnumerable<KeyValuePair<int, T>> Sorted<T>(FastIterableKeyValues<int, T> table) =>
        Enumerable.Range(0, table.Count).Select(i => table[i]).OrderBy(pair => pair.Key);

    private static void WriteTable<T>(ZPackage pkg, FastIterableKeyValues<int, T> table, Action<T> write)
    {
        pkg.Write(table.Count);
        foreach (KeyValuePair<int, T> pair in Sorted(table)) { pkg.Write(pair.Key); write(pair.Value); }
    }

    private static void ReadTable<T>(ZPackage pkg, FastIterableKeyValues<int, T> table, Func<T> read)
    {
        for (int count = pkg.ReadInt(); count > 0; count--) { int key = pkg.ReadInt(); table.Set(key, read(), (_, _) => false); }
    }

    /// The object's data only: prefab, position, rotation and every value, keys in order, so two
    /// peers holding the same data write the same bytes. Owner and revisions are not included.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        WriteTable(pkg, ZDOExtraData.Floats(m_uid), pkg.Write);
        WriteTable(pkg, ZDOExtraData.Vec3s(m_uid), pkg.Write);
        WriteTable(pkg, ZDOExtraData.Quaternions(m_uid), pkg.Write);
        WriteTable(pkg, ZDOExtraData.Ints(m_uid), pkg.Write);
        WriteTable(pkg, ZDOExtraData.Longs(m_uid), pkg.Write);
        WriteTable(pkg, ZDOExtraData.Strings(m_uid), pkg.Write);
        WriteTable(pkg, ZDOExtraData.ByteArrays(m_uid), pkg.Write);
    }

    /// Reads what Serialize wrote and stores the values as they are; revisions are left alone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        ReadTable(pkg, ZDOExtraData.Floats(m_uid), pkg.ReadSingle);
        ReadTable(pkg, ZDOExtraData.Vec3s(m_uid), pkg.ReadVector3);
        ReadTable(pkg, ZDOExtraData.Quaternions(m_uid), pkg.ReadQuaternion);
        ReadTable(pkg, ZDOExtraData.Ints(m_uid), pkg.ReadInt);
        ReadTable(pkg, ZDOExtraData.Longs(m_uid), pkg.ReadLong);
        ReadTable(pkg, ZDOExtraData.Strings(m_uid), pkg.ReadString);
        ReadTable(pkg, ZDOExtraData.ByteArrays(m_uid), pkg.ReadByteArray);
    }

    public override string ToString() => "ZDO " + m_uid;
}

/// The peer's table of network objects, and their exchange with the other peers: each change is
/// sent as (uid, owner, owner revision, data revision, Serialize bytes).
public partial class ZDOMan
{
    public static ZDOMan instance;

    private sealed class ZDOPeer
    {
        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, (ushort owner, uint data)> m_sent = new();
    }

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private readonly List<ZDOPeer> m_peers = new();
    private readonly List<ZDOID> m_destroySendList = new();
    private uint m_nextUid = 1;
    /// While set, changes wait here (a slow link: the other peers keep seeing the old data).
    public bool m_holdChanges;

    public ZDOMan() => instance = this;

    internal IEnumerable<ZDO> Objects => m_objectsByID.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new(new ZDOID(ZNet.GetUID(), m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(ZNet.GetUID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// Removes an object this peer owns, here and (on the next update) on the other peers.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_destroySendList.Add(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    /// The local part of a removal: the object leaves the table, its values and its instance go.
    public void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        m_objectsByID.Remove(uid);
        ZDOExtraData.Release(uid);
        if (ZNetScene.instance) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(new ZDOPeer { m_peer = peer });
        peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.RemoveAll(p => p.m_peer == peer);

    /// Sends the object to that peer now (a client sends it to the server, which passes it on).
    public void ForceSendZDO(long peerUid, ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        ZNetPeer target = ZNet.instance.IsServer() ? ZNet.instance.GetPeer(peerUid) : ZNet.instance.GetServerPeer();
        ZDOPeer peer = m_peers.Find(p => p.m_peer == target);
        if (zdo != null && peer != null) Send(peer, new List<ZDO> { zdo }, new List<ZDOID>());
    }

    /// Each frame: what changed since it was last sent goes to each ready peer. A server sends
    /// every object, a client the objects it owns.
    internal void Update()
    {
        if (m_holdChanges) return;
        // This stub sends every changed object to every ready peer on each call, while Valheim's
        // ZDOMan picks each peer's objects by the zones near that peer and paces its sends with a
        // timer, so nearness and timing play no part here.
        foreach (ZDOPeer peer in m_peers)
        {
            if (!peer.m_peer.IsReady()) continue;
            List<ZDO> changed = m_objectsByID.Values.Where(zdo => (ZNet.instance.IsServer() || zdo.IsOwner())
                && (!peer.m_sent.TryGetValue(zdo.m_uid, out var sent) || sent != (zdo.OwnerRevision, zdo.DataRevision))).ToList();
            if (changed.Count > 0 || m_destroySendList.Count > 0) Send(peer, changed, m_destroySendList);
        }
        m_destroySendList.Clear();
    }

    private static void Send(ZDOPeer peer, List<ZDO> zdos, List<ZDOID> destroyed)
    {
        ZPackage pkg = new();
        pkg.Write(zdos.Count);
        foreach (ZDO zdo in zdos)
        {
            ZPackage data = new();
            zdo.Serialize(data);
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.GetOwner());
            pkg.Write(zdo.OwnerRevision);
            pkg.Write(zdo.DataRevision);
            pkg.Write(data);
            peer.m_sent[zdo.m_uid] = (zdo.OwnerRevision, zdo.DataRevision);
        }
        pkg.Write(destroyed.Count);
        foreach (ZDOID id in destroyed) pkg.Write(id);
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
    }

    /// Receive path: a newer version replaces the local one (owner and revisions first, then
    /// Deserialize); removals are carried out and, on a server, passed on.
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOPeer from = m_peers.Find(p => p.m_peer.m_rpc == rpc);
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            ZDOID id = pkg.ReadZDOID();
            long owner = pkg.ReadLong();
            ushort ownerRevision = pkg.ReadUShort();
            uint dataRevision = pkg.ReadUInt();
            ZPackage data = pkg.ReadPackage();
            ZDO zdo = GetZDO(id);
            if (from != null) from.m_sent[id] = (ownerRevision, dataRevision);
            if (zdo != null && (ownerRevision < zdo.OwnerRevision || ownerRevision == zdo.OwnerRevision && dataRevision <= zdo.DataRevision)) continue;
            if (zdo == null) m_objectsByID[id] = zdo = new ZDO(id, Vector3.zero);
            zdo.SetReceived(owner, ownerRevision, dataRevision);
            ZDOExtraData.Release(id);
            zdo.Deserialize(data);
        }
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            ZDOID id = pkg.ReadZDOID();
            if (GetZDO(id) == null) continue;
            HandleDestroyedZDO(id);
            if (ZNet.instance.IsServer()) m_destroySendList.Add(id);
        }
    }

    internal void Clear()
    {
        foreach (ZDOID id in m_objectsByID.Keys) ZDOExtraData.Release(id);
        m_objectsByID.Clear();
        m_peers.Clear();
        m_destroySendList.Clear();
    }
}

/// ZDO value keys.
public static partial class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_startTime = "startTime".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_ammoType = "ammoType".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
}
