// Stand-in for Unity's object model (the engine is not available here); written from CraftFrom's callers.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public partial class Object
{
    internal bool destroyed;
    private string objectName = "";
    public virtual string name { get => objectName; set => objectName = value; }

    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other) || other is null && !this;
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    /// <summary>
    /// Identity hash codes are not guaranteed unique, so two live objects may share an ID here,
    /// unlike Unity's instance IDs.
    /// </summary>
    public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);
    public override string ToString() => $"{name} ({GetType().FullName})";

    public static T Instantiate<T>(T original) where T : Object => (T)StubRuntime.Clone(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)StubRuntime.Clone(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
        (T)StubRuntime.Clone(original, parent, instantiateInWorldSpace, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)StubRuntime.Clone(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        (T)StubRuntime.Clone(original, parent, true, position, rotation);

    public static void Destroy(Object obj)
    {
        if (!obj) return;
        // Outside StubRuntime.Frame the object goes at once, unlike Unity, which always waits
        // until the end of the current frame; inside a frame it goes after LateUpdate.
        if (StubRuntime.InFrame) StubRuntime.Pending.Add(obj);
        else StubRuntime.DestroyNow(obj);
    }
    public static void DestroyImmediate(Object obj) { if (obj) StubRuntime.DestroyNow(obj); }

    internal Object CloneRaw() => (Object)MemberwiseClone();
}

public partial class GameObject : Object
{
    internal List<Component> components = new();
    internal Transform tr;
    internal bool active = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        tr = typeof(RectTransform).IsAssignableFrom(components.FirstOrDefault()) ? new RectTransform() : new Transform();
        tr.gameObject = this;
        this.components.Add(tr);
        StubRuntime.Live.Add(this);
        foreach (Type type in components) if (!type.IsInstanceOfType(tr)) AddComponent(type);
    }

    public Transform transform => tr;
    public GameObject gameObject => this;
    public bool activeSelf => active;
    public bool activeInHierarchy => active && !destroyed && (tr.parentT is null || tr.parentT.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        bool was = activeInHierarchy;
        active = value;
        if (was != activeInHierarchy) StubRuntime.Propagate(this, !was);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type))
        {
            if (type.IsInstanceOfType(tr)) return tr;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.gameObject = this; t.parentT = tr.parentT; t.children = tr.children; t.position = tr.position; t.rotation = tr.rotation;
            tr.parentT?.children.Insert(tr.parentT.children.IndexOf(tr), t); tr.parentT?.children.Remove(tr);
            foreach (Transform child in t.children) child.parentT = t;
            tr.destroyed = true; components[0] = tr = t;
            return t;
        }
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        components.Add(c);
        if (activeInHierarchy) StubRuntime.Wake(c);
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public T GetComponentInParent<T>() => tr.GetComponentInParent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => tr.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => tr.GetComponentsInChildren<T>(includeInactive);
}

public partial class Component : Object
{
    internal bool awoken;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.tr;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
    public Component GetComponentInParent(Type type)
    {
        // Inactive GameObjects are searched too, unlike Unity, which by default returns only
        // components on active ones.
        for (Transform t = transform; t is not null; t = t.parentT)
            if (t.gameObject.GetComponent(type) is { } c) return c;
        return null;
    }
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        void Walk(Transform t)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform child in t.children) Walk(child);
        }
        Walk(transform);
        return found.ToArray();
    }
}

public partial class Behaviour : Component
{
    private bool isEnabled = true;
    public bool enabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value) return;
            isEnabled = value;
            if (awoken && gameObject && gameObject.activeInHierarchy) StubRuntime.Call(this, value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => isEnabled && gameObject && gameObject.activeInHierarchy;
}

public partial class MonoBehaviour : Behaviour
{
    internal bool started;
}

public partial class Transform : Component, IEnumerable
{
    internal Transform parentT;
    internal List<Transform> children = new();
    private Vector3 worldPosition;
    /// World space; children move along with their parent.
    public Vector3 position
    {
        get => worldPosition;
        set
        {
            Vector3 delta = value - worldPosition;
            worldPosition = value;
            foreach (Transform child in children) child.position += delta;
        }
    }
    /// <summary>
    /// Setting rotation neither turns nor moves any child, and localScale scales no child, unlike
    /// Unity, where children follow their parent's rotation and scale.
    /// </summary>
    public Quaternion rotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    /// <summary>
    /// Local position is only the offset from the parent's world position, ignoring the parent's
    /// rotation and scale that Unity applies; rotation stays a world value, so SetParent with
    /// worldPositionStays false keeps world rather than local rotation.
    /// </summary>
    public Vector3 localPosition
    {
        get => parentT is null ? position : position - parentT.position;
        set => position = parentT is null ? value : parentT.position + value;
    }
    public Transform parent { get => parentT; set => SetParent(value); }
    public Transform root => parentT is null ? this : parentT.root;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

    public void SetParent(Transform newParent) => SetParent(newParent, true);
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        bool was = gameObject.activeInHierarchy;
        Vector3 local = localPosition;
        parentT?.children.Remove(this);
        parentT = newParent;
        newParent?.children.Add(this);
        if (!worldPositionStays) localPosition = local;
        if (was != gameObject.activeInHierarchy) StubRuntime.Propagate(gameObject, !was);
    }

    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
            if ((t = t.children.FirstOrDefault(c => c.name == part)) is null) return null;
        return t;
    }
    /// <summary>
    /// Only this transform's own localScale is used, not the scale accumulated from its parents, so
    /// under a scaled parent the result differs from Unity's.
    /// </summary>
    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(localScale, p);
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 v = Quaternion.Inverse(rotation) * (p - position);
        return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
    }
}

/// Stand-in-only: the host's frame loop and the bookkeeping behind Destroy, Instantiate and messages.
public static partial class StubRuntime
{
    internal static readonly List<GameObject> Live = new();
    internal static readonly List<Object> Pending = new();
    internal static bool InFrame;
    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

    public static IReadOnlyList<GameObject> All => Live;

    public static void Frame(float deltaTime)
    {
        Time.Advance(deltaTime);
        InFrame = true;
        try
        {
            List<MonoBehaviour> Behaviours() => Live.ToArray().Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour b in Behaviours())
                if (!b.started && b && b.isActiveAndEnabled) { b.started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in Behaviours()) if (b.started && b && b.isActiveAndEnabled) Call(b, "Update");
            foreach (MonoBehaviour b in Behaviours()) if (b.started && b && b.isActiveAndEnabled) Call(b, "LateUpdate");
        }
        finally
        {
            InFrame = false;
            foreach (Object o in Pending.ToArray()) DestroyNow(o);
            Pending.Clear();
        }
    }

    public static void Reset()
    {
        InFrame = false;
        Pending.Clear();
        foreach (GameObject g in Live.ToArray()) if (g && g.transform.parent is null) DestroyNow(g);
        foreach (GameObject g in Live.ToArray()) if (g) DestroyNow(g);
        Live.Clear();
        Time.Advance(0f, reset: true);
        Input.Clear();
    }

    internal static void Call(Component target, string method)
    {
        Type type = target.GetType();
        if (!Methods.TryGetValue((type, method), out MethodInfo found))
        {
            for (Type t = type; t is not null && found is null; t = t.BaseType)
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            Methods[(type, method)] = found;
        }
        // The return value is dropped, so an IEnumerator Start never runs its body, unlike Unity,
        // which starts it as a coroutine.
        try { found?.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }

    internal static void Wake(Component c)
    {
        if (!c.awoken) { c.awoken = true; Call(c, "Awake"); }
        if (c is Behaviour { enabled: true } && c) Call(c, "OnEnable");
    }

    internal static void Propagate(GameObject g, bool nowActive)
    {
        foreach (Component c in g.components.ToArray())
            if (!c) continue;
            else if (nowActive) Wake(c);
            else if (c is Behaviour { enabled: true } && c.awoken) Call(c, "OnDisable");
        foreach (Transform child in g.transform.children.ToArray())
            if (child.gameObject.activeSelf) Propagate(child.gameObject, nowActive);
    }

    internal static void DestroyNow(Object obj)
    {
        if (!obj) return;
        // A Transform passed here takes its whole GameObject with it, unlike Unity, which refuses
        // to destroy a Transform and logs an error.
        if (obj is Transform t) obj = t.gameObject;
        if (obj is GameObject g)
        {
            g.transform.parentT?.children.Remove(g.transform);
            DestroyTree(g, g.activeInHierarchy);
        }
        else if (obj is Component c)
        {
            c.gameObject.components.Remove(c);
            Retire(c, c.gameObject.activeInHierarchy);
        }
        else obj.destroyed = true;
    }

    private static void DestroyTree(GameObject g, bool wasActive)
    {
        foreach (Transform child in g.transform.children.ToArray())
            DestroyTree(child.gameObject, wasActive && child.gameObject.activeSelf);
        foreach (Component c in g.components.ToArray()) Retire(c, wasActive);
        g.destroyed = true;
        Live.Remove(g);
    }

    private static void Retire(Component c, bool wasActive)
    {
        if (c.destroyed) return;
        if (wasActive && c is Behaviour { enabled: true } && c.awoken) Call(c, "OnDisable");
        if (c.awoken) Call(c, "OnDestroy");
        c.destroyed = true;
    }

    internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
    {
        if (original is not GameObject && original is not Component) return original.CloneRaw();
        GameObject source = original as GameObject ?? ((Component)original).gameObject;
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var created = new List<GameObject>();
        GameObject copy = CloneTree(source, map, created);
        copy.name = source.name + "(Clone)";
        // MemberwiseClone copied every field, private and non-serialized ones too, and lists stay
        // shared with the original; only Object fields and Object arrays are remapped, whereas
        // Unity copies just serialized fields, gives fresh lists and remaps inside them too.
        foreach (object o in map.Values)
            for (Type t = o.GetType(); o is Component && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType && f.GetValue(o) is Object value && map.TryGetValue(value, out object counterpart))
                        f.SetValue(o, counterpart);
                    else if (f.GetValue(o) is Object[] array && array.Any(e => e is not null && map.ContainsKey(e)))
                    {
                        // Arrays of the clone's own parts point at the clone's counterparts.
                        var copied = (Object[])array.Clone();
                        for (int i = 0; i < copied.Length; i++)
                            if (copied[i] is not null && map.TryGetValue(copied[i], out object part)) copied[i] = (Object)part;
                        f.SetValue(o, copied);
                    }
        Live.AddRange(created);
        if (parent is not null)
        {
            Vector3 local = source.transform.localPosition;
            copy.transform.SetParent(parent, true);
            if (!worldSpace && position is null) copy.transform.localPosition = local;
        }
        if (position is { } p) copy.transform.position = p;
        if (rotation is { } r) copy.transform.rotation = r;
        if (copy.activeInHierarchy) Propagate(copy, true);
        return (Object)map[original];
    }

    private static GameObject CloneTree(GameObject g, Dictionary<object, object> map, List<GameObject> created)
    {
        var n = (GameObject)g.CloneRaw();
        map[g] = n;
        created.Add(n);
        n.components = new();
        foreach (Component c in g.components)
        {
            var k = (Component)c.CloneRaw();
            k.gameObject = n; k.awoken = false;
            if (k is MonoBehaviour m) m.started = false;
            n.components.Add(k);
            map[c] = k;
        }
        n.tr = (Transform)map[g.tr];
        n.tr.parentT = null;
        n.tr.children = new();
        foreach (Transform child in g.tr.children)
        {
            GameObject cc = CloneTree(child.gameObject, map, created);
            cc.tr.parentT = n.tr;
            n.tr.children.Add(cc.tr);
        }
        return n;
    }
}
