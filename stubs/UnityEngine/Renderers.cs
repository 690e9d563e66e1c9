// Stand-in for the engine's Renderer family (Renderer, MeshRenderer) and Graphics.DrawMesh: holders that keep the
// materials, flags and property block set on them; bounds come from the MeshFilter's mesh in world space.
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Renderer only stores the values that are set on it and copies material arrays in and out. Its
/// bounds are the world box around the eight transformed corners of the MeshFilter mesh's bounds,
/// or a zero box at the position when there is no mesh.
/// </summary>
public enum MotionVectorGenerationMode { Object = 1, ForceNoMotion }

public class Renderer : Component
{
    Material[] materials_ = new Material[0];
    MaterialPropertyBlock block;

    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
    public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

    public Material sharedMaterial { get => materials_.Length > 0 ? materials_[0] : null; set => sharedMaterials = new[] { value }; }
    public Material[] sharedMaterials
    {
        get => (Material[])materials_.Clone();
        set { materials_ = value == null ? new Material[0] : (Material[])value.Clone(); }
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties)
    {
        if (properties == null) { block = null; return; }
        block = new MaterialPropertyBlock();
        foreach (var p in properties.values) block.values[p.Key] = p.Value;
    }

    public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

    internal virtual Bounds? LocalBounds => null;
    public Bounds bounds
    {
        get
        {
            if (LocalBounds is not Bounds local) return new Bounds(transform.position, Vector3.zero);
            Vector3 c = local.center, e = local.extents;
            var world = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return world;
        }
    }
}

public class MeshRenderer : Renderer
{
    internal override Bounds? LocalBounds => GetComponent<MeshFilter>()?.sharedMesh is Mesh mesh && mesh != null ? mesh.bounds : null;
}

public static class Graphics
{
    /// <summary>Stand-in record of the meshes drawn since the last rendered frame (the render pass clears it).</summary>
    public static readonly System.Collections.Generic.List<(Mesh mesh, Matrix4x4 matrix, Material material, Camera camera)> drawnMeshes = new();

    /// <summary>
    /// This stub only appends the mesh, matrix, material and camera to drawnMeshes. It ignores the
    /// layer, submesh, property block, shadow and probe arguments.
    /// </summary>
    public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0,
        MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
        Transform probeAnchor = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes, LightProbeProxyVolume lightProbeProxyVolume = null)
    {
        if (mesh == null || material == null) return;
        drawnMeshes.Add((mesh, matrix, material, camera));
    }
}

public sealed class LightProbeProxyVolume : Behaviour { }
