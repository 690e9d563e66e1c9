// Stand-in for the engine's Object root class: names, ids, engine-null, Destroy, Instantiate, Find*.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsSortMode { None, InstanceID }
public enum FindObjectsInactive { Include = 1 }

public class Object
{
    static int nextId;
    // Assets (everything that is neither a GameObject nor a Component), weakly held for Resources.FindObjectsOfTypeAll.
    static readonly List<WeakReference<Object>> assets = new();
    static readonly List<(Object obj, float at)> pendingDestroy = new();

    internal readonly int instanceId;
    internal bool destroyed;
    string objectName = "";

    public Object()
    {
        instanceId = ++nextId;
        if (this is not GameObject && this is not Component)
            lock (assets) assets.Add(new WeakReference<Object>(this));
    }

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => objectName;
    internal virtual void SetName(string value) => objectName = value ?? "";

    public override int GetHashCode() => instanceId;
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override string ToString() => $"{name} ({GetType().FullName})";

    static bool IsNull(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b)
    {
        bool an = IsNull(a), bn = IsNull(b);
        if (an || bn) return an && bn;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);

    // ---- Destroy ----
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (IsNull(obj)) return;
        pendingDestroy.Add((obj, t > 0f ? Time.time + t : float.NegativeInfinity));
    }
    public static void DestroyImmediate(Object obj) => DestroyNow(obj);

    // Run by the frame driver at the end of each frame.
    internal static void ProcessPendingDestroys()
    {
        if (pendingDestroy.Count == 0) return;
        var now = Time.time;
        var due = new List<Object>();
        for (int i = 0; i < pendingDestroy.Count; i++)
            if (pendingDestroy[i].at <= now) { due.Add(pendingDestroy[i].obj); pendingDestroy.RemoveAt(i--); }
        foreach (var o in due) DestroyNow(o);
    }

    internal static void DestroyNow(Object obj)
    {
        if (IsNull(obj)) return;
        switch (obj)
        {
            case GameObject go: go.DestroyHierarchy(); break;
            case Transform t: Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead."); break;
            case Component c: c.DestroyComponent(); break;
            case ScriptableObject so:
                EngineLoop.Call(so, "OnDisable");
                EngineLoop.Call(so, "OnDestroy");
                so.destroyed = true;
                break;
            default: obj.destroyed = true; break;
        }
    }

    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go == null) return;
        SceneManagement.SceneManager.MoveToDontDestroy(go.transform.root.gameObject);
    }

    // ---- Instantiate ----
    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, (position, rotation));
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, (position, rotation));

    static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? pose)
    {
        if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is GameObject || original is Component)
        {
            var sourceGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = GameObject.CloneHierarchy(sourceGo, map);
            copy.name = sourceGo.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldStays);
            if (pose is { } p) copy.transform.SetPositionAndRotation(p.p, p.r);
            foreach (var pair in map) FieldCopier.CopyFields(pair.Key, pair.Value, map);
            copy.ActivateCloned();
            return original is GameObject ? copy : map[original];
        }
        var type = original.GetType();
        Object clone;
        if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { type }, null) is { } copyCtor)
            clone = (Object)copyCtor.Invoke(new object[] { original }); // e.g. a material's copy constructor
        else
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                clone = (Object)Activator.CreateInstance(type, true);
            else
            {
                clone = (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                typeof(Object).GetConstructor(Type.EmptyTypes).Invoke(clone, null);
            }
            FieldCopier.CopyFields(original, clone, null);
        }
        clone.name = original.name + "(Clone)";
        if (clone is ScriptableObject so) { EngineLoop.Call(so, "Awake"); EngineLoop.Call(so, "OnEnable"); }
        return clone;
    }

    // ---- Find ----
    public static T[] FindObjectsOfType<T>() where T : Object => Array<T>(Find(typeof(T), false));
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Array<T>(Find(typeof(T), includeInactive));
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Array<T>(Sorted(Find(typeof(T), false), sortMode));
    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        => Array<T>(Sorted(Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include), sortMode));
    public static T FindObjectOfType<T>() where T : Object => (T)Find(typeof(T), false, true).FirstOrDefault();

    static T[] Array<T>(List<Object> found)
    {
        var result = new T[found.Count];
        for (int i = 0; i < result.Length; i++) result[i] = (T)(object)found[i];
        return result;
    }
    static List<Object> Sorted(List<Object> objects, FindObjectsSortMode mode)
    {
        if (mode == FindObjectsSortMode.InstanceID) objects.Sort((a, b) => a.instanceId.CompareTo(b.instanceId));
        return objects;
    }

    // Live objects of a type: GameObjects, components on live GameObjects (active ones unless includeInactive), assets.
    internal static List<Object> Find(Type type, bool includeInactive, bool firstOnly = false)
    {
        var result = new List<Object>();
        bool isGameObject = type == typeof(GameObject), isComponent = typeof(Component).IsAssignableFrom(type) || type.IsInterface;
        if (isGameObject || isComponent || type == typeof(Object))
            foreach (var go in GameObject.LiveList())
            {
                if (go.destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) result.Add(go);
                var list = go.components;
                if (isComponent || type == typeof(Object))
                    for (int i = 0; i < list.Count; i++)
                        if (!list[i].destroyed && type.IsInstanceOfType(list[i])) result.Add(list[i]);
                if (firstOnly && result.Count > 0) return result;
            }
        if (!isGameObject && (!isComponent || type.IsInterface))
            foreach (var a in LiveAssets())
                if (type.IsInstanceOfType(a)) result.Add(a);
        return result;
    }

    internal static List<Object> LiveAssets()
    {
        var result = new List<Object>();
        lock (assets)
        {
            int w = 0;
            for (int i = 0; i < assets.Count; i++)
                if (assets[i].TryGetTarget(out var o) && !o.destroyed) { result.Add(o); assets[w++] = assets[i]; }
            assets.RemoveRange(w, assets.Count - w);
        }
        return result;
    }
}

// Copies field values the way the engine's instantiation does: object references into the copied hierarchy are
// remapped to the copies, other object references are shared, arrays/lists/serializable classes are copied.
static class FieldCopier
{
    static readonly Dictionary<Type, FieldInfo[]> cache = new();
    static readonly HashSet<Type> stopTypes = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform), typeof(GameObject), typeof(object) };

    static FieldInfo[] Fields(Type type)
    {
        lock (cache)
        {
            if (cache.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && !stopTypes.Contains(t); t = t.BaseType)
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(fi.FieldType)) list.Add(fi);
            return cache[type] = list.ToArray();
        }
    }

    public static void CopyFields(object from, object to, Dictionary<Object, Object> map)
    {
        if (from is Transform) return;
        if (from is Behaviour fb && to is Behaviour tb) tb.enabledField = fb.enabledField;
        foreach (var f in Fields(from.GetType()))
        {
            var value = f.GetValue(from);
            if (TryCopy(value, map, 0, out var copied)) f.SetValue(to, copied);
        }
    }

    static bool TryCopy(object value, Dictionary<Object, Object> map, int depth, out object result)
    {
        result = value;
        if (value == null) return true;
        var type = value.GetType();
        if (value is Object o) { if (map != null && map.TryGetValue(o, out var m)) result = m; return true; }
        if (type.IsPrimitive || type.IsEnum || value is string || value is decimal) return true;
        if (depth > 8) return false;
        if (type.IsValueType)
        {
            if (!HasReferences(type)) return true;
            // Structs copy by value; remap object references they hold.
            var boxed = RuntimeCopy(value);
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsPrimitive && TryCopy(f.GetValue(value), map, depth + 1, out var v)) f.SetValue(boxed, v);
            result = boxed;
            return true;
        }
        if (value is Array array)
        {
            var element = type.GetElementType();
            if (element.IsPrimitive || element.IsEnum || element.IsValueType && !HasReferences(element)) { result = array.Clone(); return true; }
            var copy = Array.CreateInstance(type.GetElementType(), array.Length);
            for (int i = 0; i < array.Length; i++)
                if (TryCopy(array.GetValue(i), map, depth + 1, out var v)) copy.SetValue(v, i);
            result = copy;
            return true;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var src = (IList)value;
            var copy = (IList)Activator.CreateInstance(type, src.Count);
            foreach (var item in src) copy.Add(TryCopy(item, map, depth + 1, out var v) ? v : item);
            result = copy;
            return true;
        }
        if (value is IEnumerable)
        {
            // Other collections: a fresh one with the same items when there is a copy constructor.
            foreach (var ctor in type.GetConstructors())
            {
                var ps = ctor.GetParameters();
                if (ps.Length == 1 && ps[0].ParameterType.IsInstanceOfType(value)) { result = ctor.Invoke(new[] { value }); return true; }
            }
            return false;
        }
        if (type.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(type)
            && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
        {
            var copy = Activator.CreateInstance(type, true);
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && TryCopy(f.GetValue(value), map, depth + 1, out var v)) f.SetValue(copy, v);
            result = copy;
            return true;
        }
        return false; // not copyable: the copy keeps its own initial value
    }

    static readonly Dictionary<Type, bool> refs = new();
    static bool HasReferences(Type type)
    {
        lock (refs)
        {
            if (refs.TryGetValue(type, out var r)) return r;
            refs[type] = false;
            r = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasReferences(f.FieldType)));
            return refs[type] = r;
        }
    }

    static object RuntimeCopy(object boxedStruct)
        => typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(boxedStruct, null);
}
