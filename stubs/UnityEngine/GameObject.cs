// Stand-in for the engine's GameObject: component list, activation, layer, tag, scene, primitives.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public sealed class GameObject : Object
{
    static readonly List<GameObject> live = new();
    static int deadCount;
    [ThreadStatic] internal static GameObject constructing;

    internal readonly List<Component> components = new();
    internal SceneData sceneData; // set on root objects only
    bool active = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Attach(new Transform(), false);
        live.Add(this);
        SceneManager.AddRoot(this, SceneManager.ActiveData);
        foreach (var t in components) AddComponent(t);
    }

    public Transform transform { get; private set; }
    /// <summary>
    /// Any integer is kept here, while Unity accepts only layers 0 to 31 and logs an error
    /// otherwise.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted here, while Unity throws when the tag is not defined in the project's
    /// tag list.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => active;
    // Cached until any activation or parent change anywhere (activeVersion).
    internal static int activeVersion = 1;
    int activeCacheVersion;
    bool activeCache;
    public bool activeInHierarchy
    {
        get
        {
            if (activeCacheVersion == activeVersion) return activeCache;
            var parent = transform.parentTransform;
            activeCache = active && (parent == null || parent.gameObject.activeInHierarchy);
            activeCacheVersion = activeVersion;
            return activeCache;
        }
    }
    public Scene scene => new Scene(transform.root.gameObject.sceneData);

    internal static List<GameObject> LiveList() => live; // may hold destroyed ones until compaction

    // ---- components ----
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        if (destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed.");
        // RequireComponent attributes are not honoured here, so only the asked-for component is
        // added. Unity also adds the components it requires.
        var c = Create(componentType);
        Attach(c, true);
        return c;
    }

    internal Component Create(Type type)
    {
        var previous = constructing;
        constructing = this;
        try { return (Component)Activator.CreateInstance(type, true); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
        finally { constructing = previous; }
    }

    internal void Attach(Component c, bool wake)
    {
        c.gameObject = this;
        if (c is Transform t) transform = t;
        c.transform = transform;
        components.Add(c);
        if (c is MonoBehaviour mb) EngineLoop.Register(mb);
        if (wake && activeInHierarchy) Wake(c);
    }

    // Awake (once) and OnEnable for a component on an active object.
    internal static void Wake(Component c)
    {
        if (c.destroyed) return;
        if (!c.awoken)
        {
            c.awoken = true;
            EngineLoop.Call(c, "Awake");
        }
        if (c is Behaviour b && b.enabledField && !b.onEnableCalled && !c.destroyed && c.gameObject.activeInHierarchy)
        {
            b.onEnableCalled = true;
            EngineLoop.Call(c, "OnEnable");
        }
    }

    public T GetComponent<T>() { foreach (var c in components) if (c is T t && !c.destroyed) return t; return default; }
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive)
    {
        foreach (var go in Descendants(includeInactive)) { var c = go.GetComponent<T>(); if (c != null) return c; }
        return default;
    }
    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var result = new List<T>();
        foreach (var go in Descendants(includeInactive)) foreach (var c in go.components) if (c is T t && !c.destroyed) result.Add(t);
        return result.ToArray();
    }
    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (var t = transform; t != null; t = t.parentTransform)
            if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
        return default;
    }
    // Self and descendants in depth-first order; without includeInactive, inactive branches are skipped.
    internal IEnumerable<GameObject> Descendants(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        var stack = new Stack<Transform>();
        stack.Push(transform);
        while (stack.Count > 0)
        {
            var t = stack.Pop();
            if (t.destroyed) continue;
            if (!includeInactive && !t.gameObject.active) continue;
            yield return t.gameObject;
            for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
        }
    }

    // ---- activation ----
    public void SetActive(bool value)
    {
        if (destroyed || active == value) return;
        bool parentActive = transform.parentTransform == null || transform.parentTransform.gameObject.activeInHierarchy;
        active = value;
        activeVersion++;
        if (!parentActive) return;
        if (value) Activated(this);
        else Deactivated(this);
    }

    internal static void Activated(GameObject go)
    {
        foreach (var c in go.components.ToArray()) Wake(c);
        foreach (var child in go.transform.children.ToArray())
            if (child.gameObject.active && !child.destroyed) Activated(child.gameObject);
    }

    internal static void Deactivated(GameObject go)
    {
        foreach (var c in go.components.ToArray())
        {
            if (c is MonoBehaviour mb) EngineLoop.StopAll(mb);
            if (c is Behaviour b && b.onEnableCalled) { b.onEnableCalled = false; EngineLoop.Call(c, "OnDisable"); }
        }
        foreach (var child in go.transform.children.ToArray())
            if (child.gameObject.active) Deactivated(child.gameObject);
    }

    // ---- destruction ----
    internal void DestroyHierarchy()
    {
        if (destroyed) return;
        if (active && activeInHierarchy) Deactivated(this);
        DestroyComponentsAndChildren(this);
        transform.DetachFromParentOnDestroy();
        SceneManager.RemoveRoot(this);
        Compact();
    }

    static void DestroyComponentsAndChildren(GameObject go)
    {
        foreach (var c in go.components.ToArray())
        {
            if (c is Transform) continue;
            if (c.awoken) EngineLoop.Call(c, "OnDestroy");
            c.destroyed = true;
        }
        foreach (var child in go.transform.children.ToArray()) DestroyComponentsAndChildren(child.gameObject);
        go.transform.destroyed = true;
        go.destroyed = true;
        deadCount++;
    }

    internal static void Compact()
    {
        if (deadCount < 256) return;
        live.RemoveAll(g => g.destroyed);
        deadCount = 0;
    }

    // ---- instantiation ----
    internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.name);
        copy.active = source.active;
        activeVersion++;
        copy.layer = source.layer;
        copy.tag = source.tag;
        map[source] = copy;
        map[source.transform] = copy.transform;
        var t = copy.transform;
        t.localPositionField = source.transform.localPositionField;
        t.localRotationField = source.transform.localRotationField;
        t.localScaleField = source.transform.localScaleField;
        foreach (var c in source.components)
        {
            if (c is Transform || c.destroyed) continue;
            var cc = copy.Create(c.GetType());
            copy.Attach(cc, false);
            map[c] = cc;
        }
        foreach (var child in source.transform.children)
        {
            if (child.destroyed) continue;
            var cc = CloneHierarchy(child.gameObject, map);
            cc.transform.SetParent(copy.transform, false);
        }
        return copy;
    }

    // Copies start asleep: wake them once their fields are in place.
    internal void ActivateCloned()
    {
        Transform.Changed();
        if (activeInHierarchy) Activated(this);
    }

    // ---- lookup ----
    public static GameObject[] FindGameObjectsWithTag(string tag) => live.Where(g => !g.destroyed && g.tag == tag && g.activeInHierarchy).ToArray();

    // ---- primitives ----
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = Primitives.Get(type);
        go.AddComponent<MeshRenderer>();
        switch (type)
        {
            case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
            case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
            default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
        }
        return go;
    }
}


public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }
