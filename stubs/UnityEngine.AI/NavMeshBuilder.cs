// Stand-in for the engine's NavMeshBuilder and its source types (NavMeshBuildSource, NavMeshBuildMarkup,
// NavMeshCollectGeometry, NavMeshBuildSourceShape): collects colliders or render meshes and bakes them into
// NavMeshData (a walkable height grid, see NavGrid.Bake).
using System.Collections.Generic;

namespace UnityEngine.AI;

public enum NavMeshCollectGeometry { RenderMeshes = 0, PhysicsColliders = 1 }
/// <summary>
/// This stub lacks Unity's Terrain (1) and ModifierBox (5) shapes, so no source here can describe
/// terrain or a modifier volume.
/// </summary>
public enum NavMeshBuildSourceShape { Mesh = 0, Box = 2, Sphere = 3, Capsule = 4 }

public struct NavMeshBuildSource
{
    public Matrix4x4 transform { get; set; }
    public Vector3 size { get; set; }
    public NavMeshBuildSourceShape shape { get; set; }
    public int area { get; set; }
    public Object sourceObject { get; set; }
    public Component component { get; set; }
}

/// <summary>
/// This struct is empty, while Unity's markup carries fields such as overrideArea, area and
/// ignoreFromBuild. Both CollectSources overloads also ignore the markups list, so no per-object
/// override or exclusion takes effect.
/// </summary>
public struct NavMeshBuildMarkup { }

public static class NavMeshBuilder
{
    public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
    {
        results.Clear();
        if (root == null) return;
        Collect(geometry == NavMeshCollectGeometry.PhysicsColliders ? root.GetComponentsInChildren<Collider>(false) : null,
            geometry == NavMeshCollectGeometry.RenderMeshes ? root.GetComponentsInChildren<MeshFilter>(false) : null,
            includedLayerMask, defaultArea, null, results);
    }

    public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
    {
        results.Clear();
        Collect(geometry == NavMeshCollectGeometry.PhysicsColliders ? Object.FindObjectsOfType<Collider>() : null,
            geometry == NavMeshCollectGeometry.RenderMeshes ? Object.FindObjectsOfType<MeshFilter>() : null,
            includedLayerMask, defaultArea, includedWorldBounds, results);
    }

    static void Collect(Collider[] colliders, MeshFilter[] filters, int mask, int area, Bounds? within, List<NavMeshBuildSource> results)
    {
        bool Keep(Component c) => c != null && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0;
        if (colliders != null)
            foreach (var c in colliders)
            {
                if (!Keep(c) || !c.enabled || c.isTrigger || c is CharacterController) continue;
                if (within is Bounds b && !b.Intersects(c.bounds)) continue;
                var shape = c switch
                {
                    BoxCollider => NavMeshBuildSourceShape.Box,
                    SphereCollider => NavMeshBuildSourceShape.Sphere,
                    CapsuleCollider => NavMeshBuildSourceShape.Capsule,
                    _ => NavMeshBuildSourceShape.Mesh,
                };
                results.Add(new NavMeshBuildSource
                {
                    shape = shape, area = area, component = c, transform = c.transform.localToWorldMatrix,
                    sourceObject = (c as MeshCollider)?.sharedMesh, size = (c as BoxCollider)?.size ?? Vector3.one,
                });
            }
        if (filters != null)
            foreach (var f in filters)
            {
                if (!Keep(f) || f.sharedMesh == null) continue;
                var r = f.GetComponent<MeshRenderer>();
                if (r == null || !r.enabled) continue;
                if (within is Bounds b && !b.Intersects(r.bounds)) continue;
                results.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, area = area, component = f, sourceObject = f.sharedMesh, transform = f.transform.localToWorldMatrix });
            }
    }

    /// <summary>Bakes the sources inside localBounds (placed at position; rotation is kept but not applied).</summary>
    public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
    {
        var data = new NavMeshData(buildSettings.agentTypeID) { position = position, rotation = rotation };
        UpdateNavMeshData(data, buildSettings, sources, localBounds);
        return data;
    }

    public static bool UpdateNavMeshData(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
    {
        if (data == null || sources == null) return false;
        var world = new Bounds(localBounds.center + data.position, localBounds.size);
        var shapes = new List<(Shape, bool)>();
        foreach (var s in sources) shapes.Add((ShapeOf(s), s.area != 1));
        data.grid = NavGrid.Bake(shapes, world, buildSettings);
        data.sourceBounds = world;
        return true;
    }

    static Shape ShapeOf(NavMeshBuildSource s)
    {
        if (s.component is Collider c && c != null) return c.Build(c.transform.localToWorldMatrix);
        var m = s.transform;
        switch (s.shape)
        {
            case NavMeshBuildSourceShape.Mesh: return s.sourceObject is Mesh mesh && mesh != null ? new MeshShape(mesh, m) : null;
            case NavMeshBuildSourceShape.Box: return new BoxShape(m, Vector3.zero, s.size);
            case NavMeshBuildSourceShape.Sphere: return new SphereShape(m.MultiplyPoint3x4(Vector3.zero), s.size.x * 0.5f * Collider.AxisScale(m, 0));
            case NavMeshBuildSourceShape.Capsule: return CapsuleCollider.Capsule(m, Vector3.zero, s.size.x * 0.5f, s.size.y, 1);
            default: return null;
        }
    }
}
