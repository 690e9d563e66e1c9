// Stand-in for the engine's NavMesh queries and data (NavMesh, NavMeshData, NavMeshDataInstance, NavMeshHit,
// NavMeshPath, NavMeshPathStatus, NavMeshQueryFilter, NavMeshBuildSettings). Baked data is a walkable height grid
// (see NavMeshBuilder); queries answer from the data added with NavMesh.AddNavMeshData.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI;

public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

public struct NavMeshHit
{
    public Vector3 position { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public int mask { get; set; }
    public bool hit { get; set; }
}

public struct NavMeshQueryFilter
{
    public int agentTypeID { get; set; }
    int mask; bool maskSet;
    public int areaMask { get => maskSet ? mask : NavMesh.AllAreas; set { mask = value; maskSet = true; } }
}

public struct NavMeshBuildSettings
{
    public int agentTypeID { get; set; }
    public float agentRadius { get; set; }
    public float agentHeight { get; set; }
    public float agentSlope { get; set; }
    public float agentClimb { get; set; }
    public float minRegionArea { get; set; }
    public bool overrideVoxelSize { get; set; }
    public float voxelSize { get; set; }
    public bool overrideTileSize { get; set; }
    public int tileSize { get; set; }
}

public sealed class NavMeshPath
{
    internal Vector3[] cornerList = Array.Empty<Vector3>();
    public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    public Vector3[] corners => (Vector3[])cornerList.Clone();
    public void ClearCorners() { cornerList = Array.Empty<Vector3>(); status = NavMeshPathStatus.PathInvalid; }
}

public sealed class NavMeshData : Object
{
    public NavMeshData() { }
    public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
    public Vector3 position { get; set; }
    public Quaternion rotation { get; set; } = Quaternion.identity;
    public Bounds sourceBounds { get; internal set; }
    internal int agentTypeID;
    [NonSerialized] internal NavGrid grid;
}

public struct NavMeshDataInstance
{
    internal int id;
    public bool valid => id != 0 && NavMesh.IsAdded(id);
    public Object owner { get => NavMesh.OwnerOf(id); set => NavMesh.SetOwner(id, value); }
    public void Remove() => NavMesh.RemoveNavMeshData(this);
}

public static class NavMesh
{
    public const int AllAreas = -1;

    sealed class Entry { public int Id; public NavMeshData Data; public Object Owner; }
    static readonly List<Entry> entries = new();
    static int nextId;
    static readonly List<NavMeshBuildSettings> settings = new() { Defaults(0) };

    internal static NavMeshBuildSettings Defaults(int id) => new()
    {
        agentTypeID = id, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f, minRegionArea = 2f,
        voxelSize = 0.5f / 3f, tileSize = 256,
    };

    // ---- data ----
    public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
    {
        // A null argument gives an invalid instance here, while the engine throws
        // ArgumentNullException.
        if (navMeshData == null) return default;
        var e = new Entry { Id = ++nextId, Data = navMeshData };
        entries.Add(e);
        return new NavMeshDataInstance { id = e.Id };
    }
    /// <summary>The data stays where it was baked; position and rotation are kept as given.</summary>
    public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData, Vector3 position, Quaternion rotation) => AddNavMeshData(navMeshData);
    public static void RemoveNavMeshData(NavMeshDataInstance handle) => entries.RemoveAll(e => e.Id == handle.id);
    internal static bool IsAdded(int id) => entries.Exists(e => e.Id == id && e.Data != null);
    internal static Object OwnerOf(int id) => entries.Find(e => e.Id == id)?.Owner;
    internal static void SetOwner(int id, Object owner) { var e = entries.Find(x => x.Id == id); if (e != null) e.Owner = owner; }

    // ---- agent settings ----
    public static NavMeshBuildSettings GetSettingsByIndex(int index) => settings[index];
    public static NavMeshBuildSettings GetSettingsByID(int agentTypeID)
    {
        foreach (var s in settings) if (s.agentTypeID == agentTypeID) return s;
        var none = Defaults(-1);
        return none;
    }

    // ---- queries ----
    /// <summary>Nearest walkable point within maxDistance over all added data.</summary>
    internal static bool Locate(Vector3 p, float maxDistance, int areaMask, out NavGrid grid, out int node, out Vector3 pos, out float dist)
    {
        grid = null; node = -1; pos = Vector3.positiveInfinity; dist = float.PositiveInfinity;
        // Only area 0 exists in this stub: a mask without bit 0 finds nothing and every hit
        // reports mask 1, whereas the engine keeps several areas and reports the area of the
        // polygon that was hit.
        if ((areaMask & 1) == 0) return false;
        foreach (var e in entries)
        {
            var g = e.Data?.grid;
            if (g == null) continue;
            if (g.Nearest(p, Math.Min(maxDistance, dist), out int n, out var at, out float d) && d < dist)
            { grid = g; node = n; pos = at; dist = d; }
        }
        return grid != null;
    }

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = new NavMeshHit { position = Vector3.positiveInfinity, normal = Vector3.zero, distance = float.PositiveInfinity };
        if (!Locate(sourcePosition, maxDistance, areaMask, out var g, out int node, out var pos, out float dist)) return false;
        hit = new NavMeshHit { position = pos, normal = g.N[node], distance = dist, mask = 1, hit = true };
        return true;
    }
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

    public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
    {
        hit = new NavMeshHit { position = Vector3.positiveInfinity, distance = float.PositiveInfinity };
        if (!Locate(sourcePosition, 2f, areaMask, out var g, out int node, out _, out _)) return false;
        g.EdgePoint(node, out var edge, out var inward);
        hit = new NavMeshHit { position = edge, normal = inward, distance = (edge - sourcePosition).magnitude, mask = 1, hit = true };
        return true;
    }
    public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        => FindClosestEdge(sourcePosition, out hit, filter.areaMask);

    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        path.ClearCorners();
        if (!Plan(sourcePosition, targetPosition, areaMask, 1.5f, out var corners, out var status)) return false;
        path.cornerList = corners;
        path.status = status;
        return true;
    }
    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);

    /// <summary>Straight line when it stays on the surface, else grid A* smoothed to corners; partial toward the nearest reachable point.</summary>
    internal static bool Plan(Vector3 source, Vector3 target, int areaMask, float targetSearch, out Vector3[] corners, out NavMeshPathStatus status)
    {
        corners = Array.Empty<Vector3>(); status = NavMeshPathStatus.PathInvalid;
        if (!Locate(source, 1.5f, areaMask, out var g, out int a, out var from, out _)) return false;
        if (!g.Nearest(target, targetSearch, out int b, out var to, out _))
        {
            if (!Locate(target, targetSearch, areaMask, out _, out _, out _, out _)) return false;
            b = -1;
        }
        status = NavMeshPathStatus.PathComplete;
        if (b < 0 || g.Comp[b] != g.Comp[a])
        {
            b = g.NearestInComponent(g.Comp[a], target);
            to = g.Center(b);
            status = NavMeshPathStatus.PathPartial;
        }
        corners = g.Route(a, from, b, to);
        return true;
    }
}

/// <summary>Walkable height grid: nodes are walkable surface cells, linked to neighbours within climb; eroded by the agent radius.</summary>
internal sealed class NavGrid
{
    static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 }, DZ = { 0, 0, 1, -1, 1, -1, 1, -1 };
    public float Cell, X0, Z0;
    public int NX, NZ;
    public int[] ColStart;   // nodes of column c are ColStart[c]..ColStart[c+1]-1
    public float[] Y;
    public Vector3[] N;
    public int[] Col, Link, Comp, EdgeOf;
    public bool[] Alive;
    public float[] EdgeDist;
    int[] seen; float[] cost; int[] from; int stamp;
    struct Sample { public int Col; public float Y; public Vector3 N; public byte Flags; }

    public int Count => Y.Length;
    public Vector3 Center(int n) => new(X0 + (Col[n] % NX + 0.5f) * Cell, Y[n], Z0 + (Col[n] / NX + 0.5f) * Cell);

    float HeightAt(int n, float x, float z)
    {
        var c = Center(n);
        var nn = N[n];
        return nn.y > 0.05f ? Y[n] - (nn.x * (x - c.x) + nn.z * (z - c.z)) / nn.y : Y[n];
    }
    Vector3 OnNode(int n, float x, float z)
    {
        var c = Center(n);
        float h = Cell * 0.5f;
        x = Math.Clamp(x, c.x - h, c.x + h); z = Math.Clamp(z, c.z - h, c.z + h);
        return new Vector3(x, HeightAt(n, x, z), z);
    }

    public bool Nearest(Vector3 p, float maxDistance, out int node, out Vector3 pos, out float dist)
    {
        node = -1; pos = default; dist = float.PositiveInfinity;
        if (float.IsNaN(p.x) || float.IsInfinity(p.x) || float.IsInfinity(p.z)) return false;
        float reach = Math.Min(maxDistance, 1e4f);
        int r = (int)Math.Ceiling(reach / Cell) + 1;
        int cx = (int)Math.Floor((p.x - X0) / Cell), cz = (int)Math.Floor((p.z - Z0) / Cell);
        for (int z = Math.Max(0, cz - r); z <= Math.Min(NZ - 1, cz + r); z++)
            for (int x = Math.Max(0, cx - r); x <= Math.Min(NX - 1, cx + r); x++)
            {
                int c = z * NX + x;
                for (int n = ColStart[c]; n < ColStart[c + 1]; n++)
                {
                    if (!Alive[n] || Math.Abs(Y[n] - p.y) > reach + Cell) continue;
                    var at = OnNode(n, p.x, p.z);
                    float d = (at - p).magnitude;
                    if (d <= maxDistance && d < dist) { dist = d; node = n; pos = at; }
                }
            }
        return node >= 0;
    }

    public int NearestInComponent(int comp, Vector3 p)
    {
        int best = -1; float bd = float.PositiveInfinity;
        for (int n = 0; n < Count; n++)
        {
            if (!Alive[n] || Comp[n] != comp) continue;
            float d = (Center(n) - p).sqrMagnitude;
            if (d < bd) { bd = d; best = n; }
        }
        return best;
    }

    public void EdgePoint(int node, out Vector3 point, out Vector3 inward)
    {
        int e = EdgeOf[node] >= 0 ? EdgeOf[node] : node;
        var dir = Vector3.zero;
        for (int k = 0; k < 4; k++) { int m = Link[e * 8 + k]; if (m < 0 || !Alive[m]) dir += new Vector3(DX[k], 0f, DZ[k]); }
        if (dir.sqrMagnitude < 1e-6f) dir = Vector3.right;
        dir = dir.normalized;
        var c = Center(e);
        point = OnNode(e, c.x + dir.x * Cell * 0.5f, c.z + dir.z * Cell * 0.5f);
        inward = -dir;
    }

    /// <summary>Follows the straight line from a (on node) toward b over linked cells.</summary>
    public bool Walk(int node, Vector3 a, Vector3 b, out int end, out Vector3 at)
    {
        float dx = b.x - a.x, dz = b.z - a.z;
        float len = (float)Math.Sqrt(dx * dx + dz * dz);
        int steps = Math.Max(1, (int)Math.Ceiling(len / (Cell * 0.4f)));
        int cur = node;
        at = a;
        for (int i = 1; i <= steps; i++)
        {
            float x = a.x + dx * i / steps, z = a.z + dz * i / steps;
            int cx = (int)Math.Floor((x - X0) / Cell), cz = (int)Math.Floor((z - Z0) / Cell);
            int ox = Col[cur] % NX, oz = Col[cur] / NX;
            int sx = Math.Sign(cx - ox), sz = Math.Sign(cz - oz);
            if (sx != 0 || sz != 0)
            {
                int k = Dir(sx, sz);
                int next = Link[cur * 8 + k];
                if (next < 0 || !Alive[next] || Math.Abs(cx - ox) > 1 || Math.Abs(cz - oz) > 1) { end = cur; return false; }
                cur = next;
            }
            at = new Vector3(x, HeightAt(cur, x, z), z);
        }
        end = cur;
        return true;
    }

    /// <summary>Ended on the cell, or beside it and linked (a point on a shared cell border).</summary>
    bool Reaches(int end, int b)
    {
        if (end == b) return true;
        for (int k = 0; k < 8; k++) if (Link[end * 8 + k] == b) return true;
        return false;
    }

    static int Dir(int sx, int sz)
    {
        for (int k = 0; k < 8; k++) if (DX[k] == sx && DZ[k] == sz) return k;
        return 0;
    }

    /// <summary>Corners from a to b (same component): straight when clear, else A* over cells pulled taut.</summary>
    public Vector3[] Route(int a, Vector3 from, int b, Vector3 to)
    {
        if (Walk(a, from, to, out int end, out _) && Reaches(end, b)) return new[] { from, to };
        var cells = AStar(a, b);
        if (cells == null) return new[] { from, Center(a) };
        var corners = new List<Vector3> { from };
        int anchor = a; var anchorPos = from; int i = 0;
        while (true)
        {
            if (Walk(anchor, anchorPos, to, out end, out _) && Reaches(end, b)) { corners.Add(to); break; }
            // Farthest path cell in plain sight (the visible part of the path is taken as a prefix).
            int lo = Math.Min(i + 1, cells.Count - 1), hi = cells.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (Walk(anchor, anchorPos, Center(cells[mid]), out end, out _) && Reaches(end, cells[mid])) lo = mid;
                else hi = mid - 1;
            }
            int best = lo;
            if (best == i) { corners.Add(to); break; }
            anchor = cells[best]; anchorPos = Center(anchor); i = best;
            // Corners between the ends lie at cell centres here, not on navmesh edge vertices as
            // the engine's path corners do.
            corners.Add(anchorPos);
            if (i >= cells.Count - 1) { corners.Add(to); break; }
        }
        return corners.ToArray();
    }

    List<int> AStar(int a, int b)
    {
        if (seen == null || seen.Length != Count) { seen = new int[Count]; cost = new float[Count]; from = new int[Count]; }
        stamp++;
        var goal = Center(b);
        var open = new PriorityQueue<int, float>();
        seen[a] = stamp; cost[a] = 0f; from[a] = -1;
        open.Enqueue(a, (Center(a) - goal).magnitude);
        while (open.TryDequeue(out int u, out float f))
        {
            if (u == b) break;
            if (f - (Center(u) - goal).magnitude > cost[u] + 1e-3f) continue;
            var cu = Center(u);
            for (int k = 0; k < 8; k++)
            {
                int v = Link[u * 8 + k];
                if (v < 0 || !Alive[v]) continue;
                // The step cost is plain distance, while the engine's pathfinding weighs each area
                // by its cost.
                float g = cost[u] + (Center(v) - cu).magnitude;
                if (seen[v] == stamp && g >= cost[v]) continue;
                seen[v] = stamp; cost[v] = g; from[v] = u;
                open.Enqueue(v, g + (Center(v) - goal).magnitude);
            }
        }
        if (seen[b] != stamp) return null;
        var path = new List<int>();
        for (int n = b; n >= 0; n = from[n]) path.Add(n);
        path.Reverse();
        return path;
    }

    // ---- baking ----
    /// <summary>Rasterises the shapes into columns (vertical rays), keeps up-facing surfaces within the slope with clear
    /// headroom, links neighbours within climb, erodes by the agent radius and drops regions smaller than minRegionArea.</summary>
    public static NavGrid Bake(List<(Shape shape, bool walkable)> shapes, Bounds bounds, NavMeshBuildSettings s)
    {
        var d = NavMesh.Defaults(s.agentTypeID);
        float radius = s.agentRadius > 0f ? s.agentRadius : d.agentRadius;
        float height = s.agentHeight > 0f ? s.agentHeight : d.agentHeight;
        float slope = s.agentSlope > 0f ? s.agentSlope : d.agentSlope;
        float climb = s.agentRadius > 0f ? Math.Max(0f, s.agentClimb) : d.agentClimb;
        float minArea = s.agentRadius > 0f ? s.minRegionArea : d.minRegionArea;
        // Unless the size is overridden, a cell is 0.8 of the agent radius, clamped to 0.25–0.5
        // (0.4 for the default radius of 0.5). That is coarser than the engine's default of a
        // third of the radius (about 0.167). The tileSize setting is never read here.
        float cell = s.overrideVoxelSize && s.voxelSize > 0f ? s.voxelSize : Math.Clamp(radius * 0.8f, 0.25f, 0.5f);
        var size = bounds.size;
        while ((double)Math.Ceiling(size.x / cell) * Math.Ceiling(size.z / cell) > 8e6) cell *= 1.5f;
        var g = new NavGrid
        {
            Cell = cell, X0 = bounds.min.x, Z0 = bounds.min.z,
            NX = Math.Max(1, (int)Math.Ceiling(size.x / cell)), NZ = Math.Max(1, (int)Math.Ceiling(size.z / cell)),
        };
        float top = bounds.max.y + 0.5f, depth = size.y + 1f, bottom = bounds.min.y;
        float cosSlope = (float)Math.Cos(Math.Min(89.9f, slope) * Math.PI / 180.0);

        // Surface crossings per column: meshes rasterise their triangles at the cell centres, other shapes cast a ray per cell.
        var samples = new List<Sample>();
        var hits = new List<(float t, Vector3 n)>();
        float low = bottom - height;
        foreach (var (shape, walk) in shapes)
        {
            if (shape == null || shape.Max.y < low || shape.Min.y > top) continue;
            byte flags = (byte)((walk ? 1 : 0) | (shape.Closed ? 2 : 0));
            if (shape is MeshShape mesh)
            {
                for (int i = 0; i < mesh.TriangleCount; i++)
                {
                    mesh.WorldTriangle(i, out var a, out var b, out var c);
                    float area = (b.x - a.x) * (c.z - a.z) - (c.x - a.x) * (b.z - a.z);
                    if (Math.Abs(area) < 1e-9f) continue;
                    var n = Vector3.Cross(b - a, c - a).normalized;
                    int x0 = Math.Max(0, (int)Math.Ceiling((Math.Min(a.x, Math.Min(b.x, c.x)) - g.X0) / cell - 0.5f));
                    int x1 = Math.Min(g.NX - 1, (int)Math.Floor((Math.Max(a.x, Math.Max(b.x, c.x)) - g.X0) / cell - 0.5f));
                    int z0 = Math.Max(0, (int)Math.Ceiling((Math.Min(a.z, Math.Min(b.z, c.z)) - g.Z0) / cell - 0.5f));
                    int z1 = Math.Min(g.NZ - 1, (int)Math.Floor((Math.Max(a.z, Math.Max(b.z, c.z)) - g.Z0) / cell - 0.5f));
                    for (int z = z0; z <= z1; z++)
                        for (int x = x0; x <= x1; x++)
                        {
                            float px = g.X0 + (x + 0.5f) * cell, pz = g.Z0 + (z + 0.5f) * cell;
                            float w1 = ((px - a.x) * (c.z - a.z) - (c.x - a.x) * (pz - a.z)) / area;
                            float w2 = ((b.x - a.x) * (pz - a.z) - (px - a.x) * (b.z - a.z)) / area;
                            if (w1 < 0f || w2 < 0f || w1 + w2 > 1f) continue;
                            float y = a.y + (b.y - a.y) * w1 + (c.y - a.y) * w2;
                            if (y >= low && y <= top) samples.Add(new Sample { Col = z * g.NX + x, Y = y, N = n, Flags = flags });
                        }
                }
                continue;
            }
            int cx0 = Math.Max(0, (int)Math.Floor((shape.Min.x - g.X0) / cell)), cx1 = Math.Min(g.NX - 1, (int)Math.Floor((shape.Max.x - g.X0) / cell));
            int cz0 = Math.Max(0, (int)Math.Floor((shape.Min.z - g.Z0) / cell)), cz1 = Math.Min(g.NZ - 1, (int)Math.Floor((shape.Max.z - g.Z0) / cell));
            for (int z = cz0; z <= cz1; z++)
                for (int x = cx0; x <= cx1; x++)
                {
                    hits.Clear();
                    var o = new Vector3(g.X0 + (x + 0.5f) * cell, top, g.Z0 + (z + 0.5f) * cell);
                    shape.RayAll(o, Vector3.down, depth + height, hits);
                    foreach (var (t, n) in hits) samples.Add(new Sample { Col = z * g.NX + x, Y = top - t, N = n, Flags = flags });
                }
        }

        // Bucket by column, highest first within a column.
        int columns = g.NX * g.NZ;
        var start = new int[columns + 1];
        foreach (var sm in samples) start[sm.Col + 1]++;
        for (int c = 0; c < columns; c++) start[c + 1] += start[c];
        var sorted = new Sample[samples.Count];
        var fill = (int[])start.Clone();
        foreach (var sm in samples) sorted[fill[sm.Col]++] = sm;
        for (int c = 0; c < columns; c++)
            for (int i = start[c] + 1; i < start[c + 1]; i++)
            {
                var v = sorted[i]; int j = i - 1;
                while (j >= start[c] && sorted[j].Y < v.Y) { sorted[j + 1] = sorted[j]; j--; }
                sorted[j + 1] = v;
            }

        // Walkable nodes: up-facing, gentle, in the bounds, not inside a closed solid, with headroom to the next surface above.
        var ys = new List<float>(); var ns = new List<Vector3>(); var cols = new List<int>();
        g.ColStart = new int[columns + 1];
        for (int c = 0; c < columns; c++)
        {
            g.ColStart[c] = ys.Count;
            for (int i = start[c]; i < start[c + 1]; i++)
            {
                var sm = sorted[i];
                float y = sm.Y;
                if ((sm.Flags & 1) == 0 || sm.N.y < cosSlope || y < bottom || y > bounds.max.y) continue;
                bool blocked = false;
                int inside = 0;
                for (int j = i - 1; j >= start[c]; j--)
                {
                    var above = sorted[j];
                    if (above.Y <= y + 0.05f) continue;
                    if (above.Y - y < height) blocked = true;
                    // A crossing repeated at the same height (a cell centre on a shared edge) counts once.
                    if ((above.Flags & 2) != 0 && !(j > start[c] && Math.Abs(sorted[j - 1].Y - above.Y) < 1e-3f && (sorted[j - 1].N.y > 0f) == (above.N.y > 0f)))
                        inside += above.N.y > 0f ? 1 : -1;
                }
                if (blocked || inside > 0) continue;
                if (ys.Count > g.ColStart[c] && Math.Abs(ys[ys.Count - 1] - y) < 0.05f) continue;
                ys.Add(y); ns.Add(sm.N.normalized); cols.Add(c);
            }
        }
        g.ColStart[g.NX * g.NZ] = ys.Count;
        g.Y = ys.ToArray(); g.N = ns.ToArray(); g.Col = cols.ToArray();
        int count = g.Y.Length;
        g.Alive = new bool[count];
        Array.Fill(g.Alive, true);

        // Links to the neighbouring cell whose surface height is nearest, within climb (or the slope over the step).
        g.Link = new int[count * 8];
        Array.Fill(g.Link, -1);
        float tan = (float)Math.Tan(Math.Min(89f, slope) * Math.PI / 180.0);
        for (int u = 0; u < count; u++)
        {
            int ux = g.Col[u] % g.NX, uz = g.Col[u] / g.NX;
            for (int k = 0; k < 8; k++)
            {
                int vx = ux + DX[k], vz = uz + DZ[k];
                if (vx < 0 || vz < 0 || vx >= g.NX || vz >= g.NZ) continue;
                float maxDy = Math.Max(climb, cell * (k < 4 ? 1f : 1.4143f) * tan * 1.25f);
                int vc = vz * g.NX + vx, best = -1; float bd = float.PositiveInfinity;
                for (int v = g.ColStart[vc]; v < g.ColStart[vc + 1]; v++)
                {
                    float dy = Math.Abs(g.Y[v] - g.Y[u]);
                    if (dy <= maxDy && dy < bd) { bd = dy; best = v; }
                }
                g.Link[u * 8 + k] = best;
            }
        }
        for (int u = 0; u < count; u++)
            for (int k = 4; k < 8; k++)
            {
                // Diagonal steps only where both side steps exist.
                int a = g.Link[u * 8 + Dir(DX[k], 0)], b = g.Link[u * 8 + Dir(0, DZ[k])];
                if (a < 0 || b < 0) g.Link[u * 8 + k] = -1;
            }
        g.Distances();
        for (int u = 0; u < count; u++) if (g.EdgeDist[u] < radius - 1e-4f) g.Alive[u] = false;
        g.Components(minArea);
        g.Distances();
        return g;
    }

    /// <summary>Distance to the nearest edge cell (one missing side neighbour) over live links, and which edge cell it is.</summary>
    void Distances()
    {
        int count = Y.Length;
        EdgeDist = new float[count]; EdgeOf = new int[count];
        Array.Fill(EdgeDist, float.PositiveInfinity); Array.Fill(EdgeOf, -1);
        var open = new PriorityQueue<int, float>();
        for (int u = 0; u < count; u++)
        {
            if (!Alive[u]) continue;
            for (int k = 0; k < 4; k++)
            {
                int v = Link[u * 8 + k];
                if (v < 0 || !Alive[v]) { EdgeDist[u] = Cell * 0.5f; EdgeOf[u] = u; open.Enqueue(u, EdgeDist[u]); break; }
            }
        }
        while (open.TryDequeue(out int u, out float d))
        {
            if (d > EdgeDist[u]) continue;
            for (int k = 0; k < 8; k++)
            {
                int v = Link[u * 8 + k];
                if (v < 0 || !Alive[v]) continue;
                float nd = d + Cell * (k < 4 ? 1f : 1.4142f);
                if (nd < EdgeDist[v]) { EdgeDist[v] = nd; EdgeOf[v] = EdgeOf[u]; open.Enqueue(v, nd); }
            }
        }
    }

    /// <summary>Connected regions over live links; regions under minArea are dropped.</summary>
    void Components(float minArea)
    {
        int count = Y.Length;
        Comp = new int[count];
        Array.Fill(Comp, -1);
        var members = new List<int>();
        var stack = new Stack<int>();
        int id = 0;
        for (int s = 0; s < count; s++)
        {
            if (!Alive[s] || Comp[s] >= 0) continue;
            members.Clear();
            Comp[s] = id; stack.Push(s);
            while (stack.Count > 0)
            {
                int u = stack.Pop();
                members.Add(u);
                for (int k = 0; k < 8; k++)
                {
                    int v = Link[u * 8 + k];
                    if (v >= 0 && Alive[v] && Comp[v] < 0) { Comp[v] = id; stack.Push(v); }
                }
            }
            if (members.Count * Cell * Cell < minArea) foreach (int u in members) Alive[u] = false;
            id++;
        }
    }
}
