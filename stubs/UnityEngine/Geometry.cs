// Stand-in for the engine's geometry value types: Bounds (axis-aligned box) and Ray.
using System;

namespace UnityEngine;

/// <summary>Axis-aligned box kept as center and extents (half the size).</summary>
public struct Bounds : IEquatable<Bounds>
{
    private Vector3 m_Center, m_Extents;

    public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

    public Vector3 center { get => m_Center; set => m_Center = value; }
    public Vector3 extents { get => m_Extents; set => m_Extents = value; }
    public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
    public Vector3 min { get => m_Center - m_Extents; set => SetMinMax(value, max); }
    public Vector3 max { get => m_Center + m_Extents; set => SetMinMax(min, value); }

    public void SetMinMax(Vector3 min, Vector3 max)
    {
        m_Extents = (max - min) * 0.5f;
        m_Center = min + m_Extents;
    }

    public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
    public void Encapsulate(Bounds bounds)
    {
        Encapsulate(bounds.center - bounds.extents);
        Encapsulate(bounds.center + bounds.extents);
    }

    /// <summary>Grows the size by amount on every axis (half on each side).</summary>
    public void Expand(float amount) => m_Extents += new Vector3(amount, amount, amount) * 0.5f;
    public void Expand(Vector3 amount) => m_Extents += amount * 0.5f;

    public bool Contains(Vector3 point)
    {
        Vector3 lo = min, hi = max;
        return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
    }

    public bool Intersects(Bounds bounds)
    {
        Vector3 aMin = min, aMax = max, bMin = bounds.min, bMax = bounds.max;
        return aMin.x <= bMax.x && aMax.x >= bMin.x && aMin.y <= bMax.y && aMax.y >= bMin.y && aMin.z <= bMax.z && aMax.z >= bMin.z;
    }

    /// <summary>
    /// Unity's Bounds also defines == and != operators; this stub has only Equals, so comparing two
    /// Bounds with == does not compile here.
    /// </summary>
    public bool Equals(Bounds other) => center.Equals(other.center) && extents.Equals(other.extents);
    public override bool Equals(object other) => other is Bounds b && Equals(b);
    public override int GetHashCode() => center.GetHashCode() ^ (extents.GetHashCode() << 2);
    public override string ToString() => $"Center: {m_Center}, Extents: {m_Extents}";
}

/// <summary>A half-line from origin along a normalized direction.</summary>
public struct Ray
{
    private Vector3 m_Origin, m_Direction;

    public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }

    public Vector3 origin { get => m_Origin; set => m_Origin = value; }
    public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }

    public override string ToString() => $"Origin: {m_Origin}, Dir: {m_Direction}";
}
