// Stand-in for the navigation package's NavMeshSurface and CollectObjects: bakes the colliders or render meshes in
// its scope into NavMeshData and keeps it added while the surface is enabled.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation;

public enum CollectObjects { All = 0, Volume = 1, Children = 2 }

public class NavMeshSurface : MonoBehaviour
{
    public int agentTypeID { get; set; }
    public CollectObjects collectObjects { get; set; } = CollectObjects.All;
    public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
    public Vector3 center { get; set; } = new Vector3(0f, 2f, 0f);
    public LayerMask layerMask { get; set; } = -1;
    public NavMeshCollectGeometry useGeometry { get; set; } = NavMeshCollectGeometry.RenderMeshes;
    public int defaultArea { get; set; }
    public bool ignoreNavMeshAgent { get; set; } = true;
    public bool overrideTileSize { get; set; }
    public int tileSize { get; set; } = 256;
    public bool overrideVoxelSize { get; set; }
    public float voxelSize { get; set; }
    public NavMeshData navMeshData { get; set; }

    public static List<NavMeshSurface> activeSurfaces { get; } = new();
    NavMeshDataInstance instance;

    void OnEnable() { if (!activeSurfaces.Contains(this)) activeSurfaces.Add(this); AddData(); }
    void OnDisable() { RemoveData(); activeSurfaces.Remove(this); }

    public void AddData()
    {
        if (instance.valid || navMeshData == null) return;
        instance = NavMesh.AddNavMeshData(navMeshData, transform.position, transform.rotation);
        instance.owner = this;
    }

    public void RemoveData()
    {
        instance.Remove();
        instance = default;
    }

    public NavMeshBuildSettings GetBuildSettings()
    {
        var s = NavMesh.GetSettingsByID(agentTypeID);
        // An agent type ID with no settings silently falls back to the first settings here, while
        // the package logs a warning and keeps the unknown ID in the settings.
        if (s.agentTypeID == -1) s = NavMesh.GetSettingsByIndex(0);
        if (overrideVoxelSize) { s.overrideVoxelSize = true; s.voxelSize = voxelSize; }
        if (overrideTileSize) { s.overrideTileSize = true; s.tileSize = tileSize; }
        return s;
    }

    public void BuildNavMesh()
    {
        var sources = CollectSources();
        Bounds world;
        if (collectObjects == CollectObjects.Volume) world = new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
        else
        {
            world = new Bounds(transform.position, Vector3.zero);
            bool first = true;
            foreach (var s in sources)
            {
                var b = s.component is Collider c ? c.bounds : s.component is MeshFilter f && f.GetComponent<Renderer>() is { } r ? r.bounds : default;
                if (first) { world = b; first = false; } else world.Encapsulate(b);
            }
            world.Expand(1f);
        }
        // These bounds follow the world axes and are only shifted by the position, so the
        // surface's rotation is not taken out of them; the package computes them in the surface's
        // local space.
        var data = NavMeshBuilder.BuildNavMeshData(GetBuildSettings(), sources, new Bounds(world.center - transform.position, world.size), transform.position, transform.rotation);
        data.name = gameObject.name;
        RemoveData();
        navMeshData = data;
        if (isActiveAndEnabled) AddData();
    }

    List<NavMeshBuildSource> CollectSources()
    {
        var sources = new List<NavMeshBuildSource>();
        var markups = new List<NavMeshBuildMarkup>();
        if (collectObjects == CollectObjects.Children) NavMeshBuilder.CollectSources(transform, layerMask, useGeometry, defaultArea, markups, sources);
        else
        {
            var within = collectObjects == CollectObjects.Volume
                ? new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale))
                : new Bounds(Vector3.zero, new Vector3(1e6f, 1e6f, 1e6f));
            NavMeshBuilder.CollectSources(within, layerMask, useGeometry, defaultArea, markups, sources);
        }
        if (ignoreNavMeshAgent) sources.RemoveAll(s => s.component != null && s.component.GetComponent<NavMeshAgent>() != null);
        return sources;
    }
}
