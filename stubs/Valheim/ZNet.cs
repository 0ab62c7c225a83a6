// Stand-in for Valheim's ZNet, ZNetPeer, ZRpc and ZRoutedRpc (game code is not available here); written from CraftFrom's callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using UnityEngine;

/// One end of a connection: handlers by name, and calls whose arguments travel in a ZPackage.
/// Frames are written to the stream as they are sent; what arrives is run by Update on the frame.
public partial class ZRpc
{
    /// A handler and the types of its arguments after the first one (the ZRpc, or the sender's uid).
    internal sealed class Method
    {
        private readonly Delegate m_action;
        private readonly Type[] m_types;

        public Method(Delegate action)
        {
            m_action = action;
            m_types = action.GetType().GetMethod("Invoke").GetParameters().Skip(1).Select(p => p.ParameterType).ToArray();
        }

        public void Invoke(object first, ZPackage pkg)
        {
            object[] args = new object[m_types.Length + 1];
            args[0] = first;
            for (int i = 0; i < m_types.Length; i++) args[i + 1] = ReadArg(pkg, m_types[i]);
            try { m_action.DynamicInvoke(args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    internal static void WriteArgs(ZPackage pkg, object[] args)
    {
        foreach (object arg in args)
            switch (arg)
            {
                case bool v: pkg.Write(v); break;
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ushort v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Enum v: pkg.Write(Convert.ToInt32(v)); break;
                default: throw new ArgumentException("Unsupported RPC argument: " + arg);
            }
    }

    internal static object ReadArg(ZPackage pkg, Type type) =>
        type == typeof(bool) ? pkg.ReadBool() :
        type == typeof(int) ? pkg.ReadInt() :
        type == typeof(uint) ? pkg.ReadUInt() :
        type == typeof(long) ? pkg.ReadLong() :
        type == typeof(ushort) ? pkg.ReadUShort() :
        type == typeof(float) ? pkg.ReadSingle() :
        type == typeof(double) ? pkg.ReadDouble() :
        type == typeof(string) ? pkg.ReadString() :
        type == typeof(byte[]) ? pkg.ReadByteArray() :
        type == typeof(Vector3) ? pkg.ReadVector3() :
        type == typeof(Quaternion) ? pkg.ReadQuaternion() :
        type == typeof(ZDOID) ? pkg.ReadZDOID() :
        type == typeof(ZPackage) ? pkg.ReadPackage() :
        type.IsEnum ? Enum.ToObject(type, pkg.ReadInt()) :
        throw new ArgumentException("Unsupported RPC argument type: " + type);

    private readonly Dictionary<int, Method> m_functions = new();
    private readonly ConcurrentQueue<byte[]> m_inbox = new();
    private readonly Stream m_stream;
    private volatile bool m_closed;

    public ZRpc(Stream stream)
    {
        m_stream = stream;
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    private void ReadLoop()
    {
        try
        {
            using BinaryReader reader = new(m_stream, Encoding.UTF8, true);
            while (!m_closed)
            {
                int length = reader.ReadInt32();
                byte[] frame = reader.ReadBytes(length);
                if (frame.Length != length) break;
                m_inbox.Enqueue(frame);
            }
        }
        catch (Exception) { }
        m_closed = true;
    }

    public bool IsConnected() => !m_closed;

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = new Method(f);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = new Method(f);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = new Method(f);
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name.GetStableHashCode()] = new Method(f);
    public void Register<T, U, V, B>(string name, Action<ZRpc, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new Method(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// Runs the handler of that name on the other end of the connection.
    public void Invoke(string method, params object[] parameters)
    {
        if (m_closed) return;
        ZPackage pkg = new();
        pkg.Write(method.GetStableHashCode());
        WriteArgs(pkg, parameters);
        byte[] data = pkg.GetArray();
        try
        {
            lock (m_stream)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length));
                m_stream.Write(data);
                m_stream.Flush();
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { m_closed = true; }
    }

    /// Runs the handlers of the calls that arrived (ZNet does this each frame).
    internal void Update()
    {
        while (m_inbox.TryDequeue(out byte[] data))
        {
            ZPackage pkg = new(data);
            if (!m_functions.TryGetValue(pkg.ReadInt(), out Method method)) continue;
            try { method.Invoke(this, pkg); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public void Close()
    {
        m_closed = true;
        m_stream.Dispose();
    }
}

/// Another peer as this one sees it. It is ready once its handshake (uid) has arrived.
public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public long m_playerID;

    public ZNetPeer(ZRpc rpc, bool server)
    {
        m_rpc = rpc;
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;
}

/// The session: this peer's uid, server or client, its peers, the network clock. Each frame it
/// runs what the peers sent and sends the ZDO changes.
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// Set by the host before the ZNet component is added: false makes this peer a client.
    public static bool m_openServer = true;
    private static long s_uid;
    private bool m_isServer;
    public List<ZNetPeer> m_peers = new();
    // The world clock starts at one hour, so no stored time is 0; a client takes the server's.
    private double m_timeOffset = 3600.0;
    private ZDOID m_sentCharacter = ZDOID.None;
    private TcpListener m_listener;
    private readonly ConcurrentQueue<TcpClient> m_accepted = new();
    /// Set by the host: the folder of the server's adminlist.txt.
    public static string m_saveFolder = "";
    /// The server's admins by player id: adminlist.txt's lines when the server starts, or added at run time.
    public readonly HashSet<long> m_adminList = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_isServer = m_openServer;
        s_uid = System.Random.Shared.NextInt64(1L, long.MaxValue);
        string admins = Path.Combine(m_saveFolder, "adminlist.txt");
        if (m_isServer && File.Exists(admins))
            foreach (string line in File.ReadAllLines(admins))
                if (long.TryParse(line.Trim(), out long id)) m_adminList.Add(id);
        ZDOExtraData.Reset();
        new ZRoutedRpc(m_isServer);
        new ZDOMan();
    }

    public bool IsAdmin(long playerID) => m_adminList.Contains(playerID);

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => uid == 0L ? null : m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public double GetTimeSeconds() => m_timeOffset + Time.time;

    /// Adds a connection to another peer. A client introduces itself at once; each side adds the
    /// peer to ZDOMan and ZRoutedRpc when the other side's introduction arrives (the server first).
    public ZNetPeer Connect(ZRpc rpc)
    {
        ZNetPeer peer = new(rpc, !m_isServer);
        m_peers.Add(peer);
        rpc.Register<long, long, ZDOID, double>("PeerInfo", (_, uid, playerID, character, time) => RPC_PeerInfo(peer, uid, playerID, character, time));
        if (!m_isServer) SendPeerInfo(peer);
        return peer;
    }

    /// Server: accepts clients on this loopback port (each becomes a peer on the next frame).
    public void Listen(int port)
    {
        TcpListener listener = m_listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            try { while (true) m_accepted.Enqueue(listener.AcceptTcpClient()); }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    /// Client: connects to a server's port.
    public ZNetPeer ConnectTo(string host, int port)
    {
        TcpClient client = new(host, port) { NoDelay = true };
        return Connect(new ZRpc(client.GetStream()));
    }

    private void SendPeerInfo(ZNetPeer peer)
    {
        Player player = Player.m_localPlayer;
        m_sentCharacter = player ? player.GetZDOID() : ZDOID.None;
        peer.m_rpc.Invoke("PeerInfo", GetUID(), player ? player.GetPlayerID() : 0L, m_sentCharacter, GetTimeSeconds());
    }

    private void RPC_PeerInfo(ZNetPeer peer, long uid, long playerID, ZDOID character, double time)
    {
        peer.m_playerID = playerID;
        peer.m_characterID = character;
        if (peer.IsReady() || uid == 0L) return;
        peer.m_uid = uid;
        if (!m_isServer) m_timeOffset = time - Time.time;
        // The server answers first, so the client has its handlers before anything else arrives.
        if (m_isServer) SendPeerInfo(peer);
        ZDOMan.instance.AddPeer(peer);
        ZRoutedRpc.instance.AddPeer(peer);
    }

    private void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        if (peer.IsReady())
        {
            ZRoutedRpc.instance.RemovePeer(peer);
            ZDOMan.instance.RemovePeer(peer);
        }
        peer.m_rpc.Close();
    }

    private void Update()
    {
        while (m_accepted.TryDequeue(out TcpClient client))
        {
            client.NoDelay = true;
            Connect(new ZRpc(client.GetStream()));
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_rpc.IsConnected()) Disconnect(peer);
        }
        // A client tells the server when its player character changes.
        Player player = Player.m_localPlayer;
        if (!m_isServer && GetServerPeer() is { } server && (player ? player.GetZDOID() : ZDOID.None) != m_sentCharacter) SendPeerInfo(server);
        ZDOMan.instance.Update();
    }

    /// Ends the session's connections.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAll()
    {
        m_listener?.Stop();
        m_listener = null;
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        StopAll();
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }
}

/// Calls by name to a peer (or Everybody), optionally aimed at one network object. The arguments
/// always travel in a package; a call for this peer runs at once, others go through the server.
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    private readonly Dictionary<int, ZRpc.Method> m_functions = new();
    private readonly List<ZNetPeer> m_peers = new();
    private readonly bool m_server;
    private long m_rpcMsgID;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new ZRpc.Method(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new ZRpc.Method(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new ZRpc.Method(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new ZRpc.Method(f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new()
        {
            m_msgID = ++m_rpcMsgID, m_senderPeerID = ZNet.GetUID(), m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode()
        };
        ZRpc.WriteArgs(data.m_parameters, parameters);
        ZPackage pkg = new();
        data.Serialize(pkg);
        if (targetPeerID != ZNet.GetUID()) Route(pkg, targetPeerID, null);
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID())
        {
            // Local delivery reads the same bytes a peer would get.
            RoutedRPCData local = new();
            local.Deserialize(new ZPackage(pkg.GetArray()));
            HandleRoutedRPC(local);
        }
    }

    /// A client sends everything to the server; the server sends to the target (or to all but
    /// the peer the message came from).
    private void Route(ZPackage pkg, long target, ZNetPeer from)
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (peer != from && peer.IsReady() && (!m_server || target == Everybody || peer.m_uid == target))
                peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new();
        data.Deserialize(pkg);
        if (m_server && data.m_targetPeerID != ZNet.GetUID()) Route(pkg, data.m_targetPeerID, m_peers.Find(p => p.m_rpc == rpc));
        if (data.m_targetPeerID == Everybody || data.m_targetPeerID == ZNet.GetUID()) HandleRoutedRPC(data);
    }

    /// Runs a message here: one aimed at a network object goes to its ZNetView, others to the
    /// handler registered under that name.
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (!data.m_targetZDO.IsNone())
        {
            GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(data.m_targetZDO) : null;
            ZNetView view = go ? go.GetComponent<ZNetView>() : null;
            if (view) view.HandleRoutedRPC(data);
        }
        else if (m_functions.TryGetValue(data.m_methodHash, out ZRpc.Method method))
            method.Invoke(data.m_senderPeerID, data.m_parameters);
    }
}
