// Stand-in for the engine's built-in primitive meshes (cube, sphere, capsule, cylinder, plane, quad) in engine sizes.
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Builds and caches one shared mesh per primitive type: a cube of six quads, a 10×10 plane grid, a
/// unit quad facing back, and the sphere, capsule and cylinder as surfaces of revolution of a
/// profile of points around the y axis. A cached mesh that has since been destroyed compares equal
/// to null, so it is built again. In engine sizes, the sphere has radius 0.5, and the capsule and
/// cylinder have radius 0.5 and height 2.
/// </summary>
static class Primitives
{
    static readonly Dictionary<PrimitiveType, Mesh> cache = new();

    public static Mesh Get(PrimitiveType type)
    {
        if (cache.TryGetValue(type, out var m) && m != null) return m;
        var b = new Builder();
        switch (type)
        {
            case PrimitiveType.Cube: b.Cube(); break;
            case PrimitiveType.Sphere: b.Revolve(Arc(0.5f, 0f, -90f, 90f, 16)); break;
            case PrimitiveType.Capsule:
                var profile = Arc(0.5f, -0.5f, -90f, 0f, 8);
                profile.AddRange(Arc(0.5f, 0.5f, 0f, 90f, 8));
                b.Revolve(profile); break;
            case PrimitiveType.Cylinder:
                b.Revolve(new List<(float, float, float, float)> { (0f, -1f, 0f, -1f), (0.5f, -1f, 0f, -1f), (0.5f, -1f, 1f, 0f), (0.5f, 1f, 1f, 0f), (0.5f, 1f, 0f, 1f), (0f, 1f, 0f, 1f) }); break;
            case PrimitiveType.Plane: b.Grid(10f, 10); break;
            case PrimitiveType.Quad:
                b.Quad(new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0), Vector3.back,
                    new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1)); break;
        }
        m = b.Build(type.ToString());
        cache[type] = m;
        return m;
    }

    // Profile points (radius, height, normal radial part, normal vertical part) on a circle arc around (0, centerY).
    static List<(float, float, float, float)> Arc(float radius, float centerY, float fromDeg, float toDeg, int steps)
    {
        var list = new List<(float, float, float, float)>();
        for (int i = 0; i <= steps; i++)
        {
            float a = (fromDeg + (toDeg - fromDeg) * i / steps) * Mathf.Deg2Rad;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            list.Add((radius * c, centerY + radius * s, c, s));
        }
        return list;
    }

    sealed class Builder
    {
        readonly List<Vector3> v = new(), n = new();
        readonly List<Vector2> uv = new();
        readonly List<int> t = new();

        int Add(Vector3 p, Vector3 normal, Vector2 coord) { v.Add(p); n.Add(normal); uv.Add(coord); return v.Count - 1; }

        // Triangle whose winding faces along the outward normal (engine winding: clockwise seen from outside).
        void Tri(int a, int b, int c, Vector3 outward)
        {
            var cross = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            if (cross.sqrMagnitude < 1e-12f) return;
            if (Vector3.Dot(cross, outward) < 0) (b, c) = (c, b);
            t.Add(a); t.Add(b); t.Add(c);
        }

        public void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal, Vector2 u0, Vector2 u1, Vector2 u2, Vector2 u3)
        {
            int a = Add(p0, normal, u0), b = Add(p1, normal, u1), c = Add(p2, normal, u2), d = Add(p3, normal, u3);
            Tri(a, b, c, normal); Tri(a, c, d, normal);
        }

        public void Cube()
        {
            Vector3[] normals = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
            foreach (var nn in normals)
            {
                var u = Mathf.Abs(nn.y) > 0.5f ? Vector3.right : Vector3.up;
                var w = Vector3.Cross(nn, u);
                var c = nn * 0.5f;
                Quad(c - u * 0.5f - w * 0.5f, c + u * 0.5f - w * 0.5f, c + u * 0.5f + w * 0.5f, c - u * 0.5f + w * 0.5f, nn,
                    new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
            }
        }

        public void Grid(float size, int cells)
        {
            int start = v.Count;
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                    Add(new Vector3(size * 0.5f - size * x / cells, 0, size * 0.5f - size * z / cells), Vector3.up, new Vector2((float)x / cells, (float)z / cells));
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                {
                    int i = start + z * (cells + 1) + x;
                    Tri(i, i + 1, i + cells + 2, Vector3.up); Tri(i, i + cells + 2, i + cells + 1, Vector3.up);
                }
        }

        public void Revolve(List<(float r, float y, float nr, float ny)> profile, int segments = 24)
        {
            int rows = profile.Count, start = v.Count;
            for (int i = 0; i < rows; i++)
                for (int s = 0; s <= segments; s++)
                {
                    float a = 2f * Mathf.PI * s / segments, c = Mathf.Cos(a), sn = Mathf.Sin(a);
                    var (r, y, nr, ny) = profile[i];
                    Add(new Vector3(r * c, y, r * sn), new Vector3(nr * c, ny, nr * sn).normalized, new Vector2((float)s / segments, (float)i / (rows - 1)));
                }
            for (int i = 0; i < rows - 1; i++)
            {
                if (profile[i].r == profile[i + 1].r && profile[i].y == profile[i + 1].y) continue; // hard edge, no surface
                for (int s = 0; s < segments; s++)
                {
                    int a = start + i * (segments + 1) + s, b = a + 1, c = a + segments + 1, d = c + 1;
                    var outward = n[a] + n[b] + n[c] + n[d];
                    Tri(a, b, d, outward); Tri(a, d, c, outward);
                }
            }
        }

        public Mesh Build(string name)
        {
            var mesh = new Mesh { name = name };
            mesh.vertices = v.ToArray();
            mesh.normals = n.ToArray();
            mesh.uv = uv.ToArray();
            mesh.triangles = t.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
