// Stand-in for the engine's Transform: hierarchy in child order and TRS local/world conversions through parents.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine;

/// <summary>
/// Keeps a parent link and an ordered child list. World values are derived through parent matrices.
/// Every local change bumps one global version, which marks all cached world matrices and rotations
/// stale. SetParent moves roots in and out of the scene's root list and re-runs activation when
/// activeInHierarchy flips. Zero scale components invert to 0, not infinity.
/// </summary>
public class Transform : Component, IEnumerable
{
    // Any change anywhere invalidates the cached world values (cheap and correct; caches help read-heavy phases).
    static int version = 1;
    internal static void Changed() => version++;

    internal Transform parentTransform;
    internal readonly List<Transform> children = new();
    internal Vector3 localPositionField;
    internal Quaternion localRotationField = Quaternion.identity;
    internal Vector3 localScaleField = Vector3.one;

    int cacheVersion;
    Matrix4x4 cachedLocalToWorld;
    Quaternion cachedRotation;

    internal Transform() { }

    static void Touch() => version++;

    void Refresh()
    {
        if (cacheVersion == version) return;
        var local = Matrix4x4.TRS(localPositionField, localRotationField, localScaleField);
        if (parentTransform == null) { cachedLocalToWorld = local; cachedRotation = localRotationField; }
        else { cachedLocalToWorld = parentTransform.localToWorldMatrix * local; cachedRotation = parentTransform.rotation * localRotationField; }
        cacheVersion = version;
    }

    // ---- hierarchy ----
    public Transform parent { get => parentTransform; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == parentTransform) return;
        if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot parent a transform under its own child."); return; }
        Vector3 wp = default, ws = default; Quaternion wr = default;
        if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
        bool wasActive = gameObject.activeInHierarchy;
        var scene = root.gameObject.sceneData;
        if (parentTransform != null) parentTransform.children.Remove(this);
        else SceneManager.RemoveRoot(gameObject);
        parentTransform = p;
        GameObject.activeVersion++;
        if (p != null) p.children.Add(this);
        else SceneManager.AddRoot(gameObject, scene);
        Touch();
        if (worldPositionStays)
        {
            position = wp; rotation = wr;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScaleField = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            Touch();
        }
        bool isActive = gameObject.activeInHierarchy;
        if (wasActive != isActive)
        {
            // Moving under an (in)active parent wakes or disables the object's behaviours.
            if (isActive) GameObject.Activated(gameObject);
            else GameObject.Deactivated(gameObject);
        }
    }
    static float Div(float a, float b) => b == 0f ? 0f : a / b;

    internal void DetachFromParentOnDestroy()
    {
        if (parentTransform != null) { parentTransform.children.Remove(this); Touch(); }
    }

    public bool IsChildOf(Transform p)
    {
        if (p == null) return false;
        for (var t = this; t != null; t = t.parentTransform) if (ReferenceEquals(t, p)) return true;
        return false;
    }

    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (var c in t.children) if (!c.destroyed && c.gameObject.name == part) { next = c; break; }
            if (next == null) return null;
            t = next;
        }
        return t;
    }
    // ---- local ----
    public Vector3 localPosition { get => localPositionField; set { localPositionField = value; Touch(); } }
    public Quaternion localRotation { get => localRotationField; set { localRotationField = value; Touch(); } }
    public Vector3 localScale { get => localScaleField; set { localScaleField = value; Touch(); } }

    // ---- world ----
    public Matrix4x4 localToWorldMatrix { get { Refresh(); return cachedLocalToWorld; } }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 position
    {
        get => parentTransform == null ? localPositionField : parentTransform.TransformPoint(localPositionField);
        set { localPositionField = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); Touch(); }
    }
    public Quaternion rotation
    {
        get { if (parentTransform == null) return localRotationField; Refresh(); return cachedRotation; }
        set { localRotationField = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; Touch(); }
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    /// <summary>
    /// Here lossyScale multiplies the parent's and local scales component by component, ignoring
    /// rotation. Under a rotated, non-uniformly scaled parent, the engine's value, which it reads
    /// from the world matrix, can differ.
    /// </summary>
    public Vector3 lossyScale => parentTransform == null ? localScaleField : Vector3.Scale(parentTransform.lossyScale, localScaleField);
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
    public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var q = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
        return Unscale(Quaternion.Inverse(localRotationField) * (q - localPositionField));
    }
    public Vector3 InverseTransformVector(Vector3 v)
    {
        var q = parentTransform == null ? v : parentTransform.InverseTransformVector(v);
        return Unscale(Quaternion.Inverse(localRotationField) * q);
    }
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    Vector3 Unscale(Vector3 v) => new(Div(v.x, localScaleField.x), Div(v.y, localScaleField.y), Div(v.z, localScaleField.z));
}
