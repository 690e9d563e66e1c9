// Stand-in for the engine's Mesh, MeshFilter, CombineInstance and MeshTopology: keeps the geometry that is set and
// computes normals, tangents and bounds for real (the physics stand-in reads vertices and triangles from here).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Only Triangles is defined here; Unity's MeshTopology also has Quads, Lines, LineStrip and
/// Points.
/// </summary>
public enum MeshTopology { Triangles = 0 }

public struct CombineInstance
{
    public Mesh mesh { get; set; }
    public int subMeshIndex { get; set; }
    public Matrix4x4 transform { get; set; }
}

public sealed class Mesh : Object
{
    Vector3[] verts = Array.Empty<Vector3>();
    Vector3[] norms = Array.Empty<Vector3>();
    Vector4[] tans = Array.Empty<Vector4>();
    Color[] cols = Array.Empty<Color>();
    readonly Vector2[][] uvs = new Vector2[8][];
    List<int[]> subs = new() { Array.Empty<int>() };
    List<MeshTopology> topo = new() { MeshTopology.Triangles };
    Bounds box;

    // Physics cache: bumped whenever positions or indices change; the collider tree is rebuilt lazily.
    [NonSerialized] internal int version;
    [NonSerialized] internal MeshTree tree;

    public Mesh() { }

    public IndexFormat indexFormat { get; set; }
    public bool isReadable { get; private set; } = true;
    public int vertexCount => verts.Length;
    public Bounds bounds { get => box; set => box = value; }

    public int subMeshCount
    {
        get => subs.Count;
        set
        {
            value = Math.Max(0, value);
            while (subs.Count > value) { subs.RemoveAt(subs.Count - 1); topo.RemoveAt(topo.Count - 1); }
            while (subs.Count < value) { subs.Add(Array.Empty<int>()); topo.Add(MeshTopology.Triangles); }
            version++;
        }
    }

    public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => SetVertices(value ?? Array.Empty<Vector3>()); }
    /// <summary>
    /// Normals and UVs of any length are stored as given, whereas Unity rejects an array whose
    /// length differs from the vertex count and logs an error.
    /// </summary>
    public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
    public Vector2[] uv { get => GetUv(0); set => uvs[0] = Copy(value); }

    /// <summary>All triangle-topology sub-meshes in order.</summary>
    public int[] triangles
    {
        get
        {
            var all = new List<int>();
            for (int i = 0; i < subs.Count; i++) if (topo[i] == MeshTopology.Triangles) all.AddRange(subs[i]);
            return all.ToArray();
        }
        set
        {
            // As in SetIndices, no index is checked against the vertex count, unlike Unity.
            subs = new List<int[]> { Copy(value) };
            topo = new List<MeshTopology> { MeshTopology.Triangles };
            version++;
            RecalculateBounds();
        }
    }

    static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();
    Vector2[] GetUv(int channel) => uvs[channel] == null ? Array.Empty<Vector2>() : (Vector2[])uvs[channel].Clone();

    // ---- setters with lists and ranges ----
    public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices.ToArray());
    public void SetVertices(Vector3[] inVertices) => SetVertices(inVertices, 0, inVertices.Length);
    public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
    {
        verts = new Vector3[length];
        Array.Copy(inVertices, start, verts, 0, length);
        version++;
        if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
    }
    public void SetUVs(int channel, List<Vector2> inUvs) => uvs[channel] = inUvs.ToArray();
    public void SetUVs(int channel, Vector2[] inUvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
    {
        var a = new Vector2[length];
        Array.Copy(inUvs, start, a, 0, length);
        uvs[channel] = a;
    }

    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
    public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
    public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
    {
        if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException($"Specified sub mesh ({submesh}) is out of range. Must be less than subMeshCount ({subs.Count}).");
        // Indices are not checked against the vertex count, whereas Unity refuses indices that
        // point past the last vertex and logs an error.
        var a = new int[indices.Length];
        for (int i = 0; i < a.Length; i++) a[i] = indices[i] + baseVertex;
        subs[submesh] = a;
        topo[submesh] = topology;
        version++;
        if (calculateBounds) RecalculateBounds();
    }

    // ---- state ----
    public void MarkDynamic() { }
    public void Clear() => Clear(true);
    /// <summary>
    /// keepVertexLayout is ignored: vertices, every attribute and all sub-meshes are dropped either
    /// way, whereas Unity keeps the vertex attribute layout when it is true.
    /// </summary>
    public void Clear(bool keepVertexLayout)
    {
        verts = Array.Empty<Vector3>(); norms = Array.Empty<Vector3>(); tans = Array.Empty<Vector4>(); cols = Array.Empty<Color>();
        Array.Clear(uvs);
        subs = new List<int[]> { Array.Empty<int>() };
        topo = new List<MeshTopology> { MeshTopology.Triangles };
        box = default;
        version++;
    }

    // ---- computed data ----
    public void RecalculateBounds()
    {
        if (verts.Length == 0) { box = default; return; }
        Vector3 min = verts[0], max = verts[0];
        foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        box = new Bounds((min + max) * 0.5f, max - min);
    }

    /// <summary>Area-weighted face normals summed per vertex index, then normalised.</summary>
    public void RecalculateNormals()
    {
        var n = new Vector3[verts.Length];
        ForEachTriangle((a, b, c) =>
        {
            var f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            n[a] += f; n[b] += f; n[c] += f;
        });
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        norms = n;
    }

    /// <summary>Tangents from the UV gradients of each triangle, made orthogonal to the normals; w holds handedness.</summary>
    public void RecalculateTangents()
    {
        int count = verts.Length;
        var uv0 = uvs[0] != null && uvs[0].Length == count ? uvs[0] : new Vector2[count];
        var nrm = norms.Length == count ? norms : null;
        var tan = new Vector3[count];
        var bit = new Vector3[count];
        ForEachTriangle((a, b, c) =>
        {
            Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
            Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
            float det = d1.x * d2.y - d2.x * d1.y;
            if (Math.Abs(det) < 1e-12f) return;
            float r = 1f / det;
            var t = (e1 * d2.y - e2 * d1.y) * r;
            var bt = (e2 * d1.x - e1 * d2.x) * r;
            tan[a] += t; tan[b] += t; tan[c] += t;
            bit[a] += bt; bit[b] += bt; bit[c] += bt;
        });
        var result = new Vector4[count];
        for (int i = 0; i < count; i++)
        {
            var n = nrm != null ? nrm[i] : Vector3.up;
            var t = tan[i] - n * Vector3.Dot(n, tan[i]);
            if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n, Math.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right);
            t = t.normalized;
            float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
            result[i] = new Vector4(t.x, t.y, t.z, w);
        }
        tans = result;
    }

    void ForEachTriangle(Action<int, int, int> body)
    {
        for (int s = 0; s < subs.Count; s++)
        {
            if (topo[s] != MeshTopology.Triangles) continue;
            var idx = subs[s];
            for (int i = 0; i + 2 < idx.Length; i += 3) body(idx[i], idx[i + 1], idx[i + 2]);
        }
    }

    /// <summary>Appends each instance's sub-mesh, moved by its matrix when useMatrices; one sub-mesh when merged.</summary>
    public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
    {
        // hasLightmapData is ignored. Only UV channel 0 and colors are carried over besides
        // positions, normals and tangents, so the other UV channels are lost. Unity combines those
        // channels and applies each renderer's lightmap scale and offset when hasLightmapData is
        // set.
        var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector4>(); var u = new List<Vector2>(); var c = new List<Color>();
        bool allNormals = true, allTangents = true, anyUv = false, anyColor = false;
        var parts = new List<int[]>();
        foreach (var ci in combine)
        {
            var m = ci.mesh;
            if (m == null) throw new ArgumentException("Combine instance mesh is null.");
            if (m.norms.Length != m.verts.Length) allNormals = false;
            if (m.tans.Length != m.verts.Length) allTangents = false;
            anyUv |= m.uvs[0] != null && m.uvs[0].Length == m.verts.Length;
            anyColor |= m.cols.Length == m.verts.Length;
        }
        foreach (var ci in combine)
        {
            var m = ci.mesh;
            var matrix = useMatrices ? ci.transform : Matrix4x4.identity;
            var normalMatrix = matrix.inverse.transpose;
            int offset = v.Count;
            for (int i = 0; i < m.verts.Length; i++)
            {
                v.Add(matrix.MultiplyPoint3x4(m.verts[i]));
                if (allNormals) n.Add(normalMatrix.MultiplyVector(m.norms[i]).normalized);
                if (allTangents) { var tt = m.tans[i]; var d = matrix.MultiplyVector(new Vector3(tt.x, tt.y, tt.z)).normalized; t.Add(new Vector4(d.x, d.y, d.z, tt.w)); }
                if (anyUv) u.Add(m.uvs[0] != null && i < m.uvs[0].Length ? m.uvs[0][i] : default);
                if (anyColor) c.Add(i < m.cols.Length ? m.cols[i] : Color.white);
            }
            int sub = Math.Clamp(ci.subMeshIndex, 0, Math.Max(0, m.subs.Count - 1));
            var src = m.subs.Count > 0 ? m.subs[sub] : Array.Empty<int>();
            var idx = new int[src.Length];
            for (int i = 0; i < idx.Length; i++) idx[i] = src[i] + offset;
            parts.Add(idx);
        }
        Clear();
        verts = v.ToArray();
        if (allNormals) norms = n.ToArray();
        if (allTangents) tans = t.ToArray();
        if (anyUv) uvs[0] = u.ToArray();
        if (anyColor) cols = c.ToArray();
        if (v.Count > 65535) indexFormat = IndexFormat.UInt32;
        if (mergeSubMeshes)
        {
            var all = new List<int>();
            foreach (var p in parts) all.AddRange(p);
            subs = new List<int[]> { all.ToArray() };
            topo = new List<MeshTopology> { MeshTopology.Triangles };
        }
        else
        {
            subs = parts;
            topo = new List<MeshTopology>();
            foreach (var _ in parts) topo.Add(MeshTopology.Triangles);
        }
        version++;
        RecalculateBounds();
    }

    // Read access for the physics stand-in without copies.
    internal Vector3[] RawVertices => verts;
    internal void RawTriangles(List<int> into)
    {
        into.Clear();
        for (int s = 0; s < subs.Count; s++) if (topo[s] == MeshTopology.Triangles) into.AddRange(subs[s]);
    }
}

public class MeshFilter : Component
{
    Mesh shared;
    public Mesh sharedMesh { get => shared; set => shared = value; }
}
