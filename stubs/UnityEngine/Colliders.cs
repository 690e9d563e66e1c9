// Stand-in for the engine's Collider family (Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider):
// shapes that follow their transform (position, rotation, scale through parents) and answer the physics queries.
using System;

namespace UnityEngine;

public class Collider : Component
{
    internal bool enabledField = true;
    [NonSerialized] int stamp;
    [NonSerialized] Shape shape;

    public Collider() { Physics.Register(this); }

    public bool enabled { get => enabledField; set => enabledField = value; }
    public bool isTrigger { get; set; }

    /// <summary>World-space box around the collider.</summary>
    public Bounds bounds
    {
        get
        {
            var s = GetShape();
            // A disabled collider or an inactive object still reports its shape's box here, while
            // Unity gives an empty bounding box for either.
            return s == null ? new Bounds(transform.position, Vector3.zero) : new Bounds((s.Min + s.Max) * 0.5f, s.Max - s.Min);
        }
    }

    /// <summary>Ray against this collider only (layers and triggers do not matter).</summary>
    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        if (destroyed || !enabledField || gameObject is null || !gameObject.activeInHierarchy) return false;
        var s = GetShape();
        if (s == null || !s.Ray(ray.origin, ray.direction, maxDistance, out var h)) return false;
        hitInfo = new RaycastHit { m_Collider = this, m_Distance = h.T, m_Normal = h.N, m_Point = h.P, m_FaceID = h.Tri, m_Barycentric = h.Bary };
        return true;
    }

    /// <summary>The shape at the pose of the last sync (rebuilt after Physics.SyncTransforms, each frame, or a change).</summary>
    internal Shape GetShape()
    {
        if (stamp != Physics.Stamp || shape == null)
        {
            shape = transform is null ? null : Build(transform.localToWorldMatrix);
            stamp = Physics.Stamp;
        }
        return shape;
    }
    internal void Invalidate() => stamp = 0;
    internal virtual Shape Build(Matrix4x4 m) => null;

    internal static float AxisScale(Matrix4x4 m, int axis) =>
        m.MultiplyVector(axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward).magnitude;
}

public class BoxCollider : Collider
{
    Vector3 c, s = Vector3.one;
    public Vector3 center { get => c; set { c = value; Invalidate(); } }
    public Vector3 size { get => s; set { s = value; Invalidate(); } }
    internal override Shape Build(Matrix4x4 m) => new BoxShape(m, c, s);
}

public class SphereCollider : Collider
{
    /// <summary>
    /// This SphereCollider has no public center or radius, so every sphere is radius 0.5 around the
    /// transform's origin before scaling. Unity's SphereCollider exposes both.
    /// </summary>
    Vector3 c; float r = 0.5f;
    internal override Shape Build(Matrix4x4 m)
    {
        float scale = Math.Max(AxisScale(m, 0), Math.Max(AxisScale(m, 1), AxisScale(m, 2)));
        return new SphereShape(m.MultiplyPoint3x4(c), Math.Abs(r) * scale);
    }
}

public class CapsuleCollider : Collider
{
    /// <summary>
    /// dir is never changed from 1, so capsules always lie along local Y. Unity's CapsuleCollider
    /// also has a direction property that can pick the X or Z axis.
    /// </summary>
    Vector3 c; float r = 0.5f, h = 2f; int dir = 1;
    public Vector3 center { get => c; set { c = value; Invalidate(); } }
    public float radius { get => r; set { r = value; Invalidate(); } }
    public float height { get => h; set { h = value; Invalidate(); } }
    internal override Shape Build(Matrix4x4 m) => Capsule(m, c, r, h, dir);

    internal static CapsuleShape Capsule(Matrix4x4 m, Vector3 center, float radius, float height, int axis)
    {
        var world = m.MultiplyPoint3x4(center);
        var along = m.MultiplyVector(axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward);
        float axisScale = along.magnitude;
        float sideScale = Math.Max(AxisScale(m, (axis + 1) % 3), AxisScale(m, (axis + 2) % 3));
        float R = Math.Abs(radius) * sideScale;
        float half = Math.Max(0f, Math.Abs(height) * axisScale * 0.5f - R);
        var unit = axisScale > 1e-12f ? along / axisScale : Vector3.up;
        return new CapsuleShape(world - unit * half, world + unit * half, R);
    }
}

public class MeshCollider : Collider
{
    Mesh mesh;
    public MeshCollider() { if (gameObject is not null) mesh = GetComponent<MeshFilter>()?.sharedMesh; }
    public Mesh sharedMesh { get => mesh; set { mesh = value; Invalidate(); } }
    internal override Shape Build(Matrix4x4 m) => mesh == null ? null : new MeshShape(mesh, m);
}
