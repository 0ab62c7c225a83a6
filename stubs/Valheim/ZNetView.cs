// Stand-in for Valheim's ZNetView and ZNetScene (game code is not available here); written from CraftFrom's callers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// The link between a GameObject and its ZDO, and the object's RPCs by name (run on the ZDO's
/// owner unless a target peer is given).
public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = ZRoutedRpc.Everybody;
    /// While set, new ZNetViews take no ZDO (placement ghosts and the like).
    public static bool m_forceDisableInit;
    /// A ZDO the creator prepared; the next ZNetView to wake takes it instead of making one.
    public static ZDO m_initZDO;

    private ZDO m_zdo;
    private Dictionary<int, ZRpc.Method> m_functions = new();

    private void Awake()
    {
        m_functions = new(); // a clone must not share its prefab's RPC table
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetZDO()
    {
        m_zdo = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    /// Removes the object and its ZDO through ZNetScene.
    public void Destroy()
    {
        ZNetScene.instance.Destroy(gameObject);
    }

    public void Register(string name, System.Action<long> f) => m_functions[name.GetStableHashCode()] = new ZRpc.Method(f);
    public void Register<T>(string name, System.Action<long, T> f) => m_functions[name.GetStableHashCode()] = new ZRpc.Method(f);
    public void Register<T, U>(string name, System.Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new ZRpc.Method(f);
    public void Register<T, U, V>(string name, System.Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new ZRpc.Method(f);
    public void Register<T, U, V, B>(string name, System.Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new ZRpc.Method(f);

    /// Runs the RPC on the ZDO's owner (here at once when this peer owns it).
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null) ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (m_functions.TryGetValue(rpcData.m_methodHash, out ZRpc.Method method))
            method.Invoke(rpcData.m_senderPeerID, rpcData.m_parameters);
    }
}

/// The prefab registry and the live instance of each ZDO. Each frame it keeps owned ZDOs at their
/// objects' positions and makes objects for ZDOs that came from other peers.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        // Prefabs the host added to m_prefabs are indexed on first lookup.
        if (m_namedPrefabs.Count != m_prefabs.Count)
            foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        return m_namedPrefabs.TryGetValue(hash, out GameObject found) ? found : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && current == view) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = ZDOMan.instance == null ? null : FindInstance(ZDOMan.instance.GetZDO(id));
        return view ? view.gameObject : null;
    }

    /// Removes a networked object: its ZDO too when this peer owns it.
    public void Destroy(GameObject go)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.Remove(zdo, out ZNetView view) || !view) return;
        view.ResetZDO();
        Object.Destroy(view.gameObject);
    }

    private void Update()
    {
        // Owned objects write where they are; the others stand where their owner last said.
        foreach ((ZDO zdo, ZNetView view) in m_instances.ToArray())
            if (view && zdo.IsOwner()) { zdo.SetPosition(view.transform.position); zdo.SetRotation(view.transform.rotation); }
            else if (view) { view.transform.position = zdo.GetPosition(); view.transform.rotation = zdo.GetRotation(); }
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.Objects.ToArray())
        {
            if (zdo.IsOwner() || m_instances.ContainsKey(zdo) || GetPrefab(zdo.GetPrefab()) is not { } prefab) continue;
            ZNetView.m_initZDO = zdo;
            Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.m_initZDO = null;
        }
    }
}
