using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace GiantsDeep;

/// <summary>
/// One water tornado's funnel: an outer spray shell and the inner lifting column, both rebuilt
/// around the storm's centre on every Render. Heights are metres above the funnel's foot at sea.
/// </summary>
internal sealed class DeepWaterTornadoVisual : IDisposable
{
    /// <summary>
    /// The funnel reaches this far up into the cloud deck, like the smaller offshore funnels.
    /// </summary>
    private const float FunnelHeight = 96f;
    private const int Columns = 28, Rows = 14;
    private static readonly string[] TintProperties = ["_UnlitColor", "_BaseColor", "_Color"];

    private readonly GameObject container;
    private readonly Texture2D texture;
    private readonly Mesh[] meshes = new Mesh[2];
    private readonly Material[] materials = new Material[2];
    private readonly Vector3[] vertices = new Vector3[(Columns + 1) * (Rows + 1)];

    /// <summary>
    /// The outer shell is 16 m in radius at the foot and flares to about 63 m under the clouds; it is
    /// the suction reach. With lift it is the rising column instead, the 4 m core that catches,
    /// so at the throw apex the plan's circle is 4 + EscapeMargin = 4.45 m and a throw of 3–8 m
    /// clears it.
    /// </summary>
    internal static float OuterShellRadius(float height, bool lift = false)
    {
        float h = Mathf.Clamp(height, 0f, FunnelHeight);
        return lift ? DeepTornadoMotion.CoreRadius
            : 16f + 0.2f * h + 28f * Mathf.Pow(h / FunnelHeight, 2.5f);
    }

    /// <remarks>只销毁这条水龙卷自己创建的贴图、材质、网格和物体。</remarks>
    internal DeepWaterTornadoVisual(Transform root)
    {
        var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Transparent");
        if (shader == null) throw new InvalidOperationException("水龙卷缺少可用的原版着色器，风柱不显示。");
        var template = DeepAtmosphere.FindTransparentTemplate(shader);
        container = new GameObject("Deep.WaterTornado");
        container.transform.SetParent(root, false);
        container.SetActive(false);
        texture = MakeTexture();
        var uv = new Vector2[vertices.Length];
        var triangles = new int[Columns * Rows * 6];
        for (int row = 0, cursor = 0; row <= Rows; row++)
            for (int column = 0; column <= Columns; column++)
            {
                int vertex = row * (Columns + 1) + column;
                uv[vertex] = new Vector2((float)column / Columns, (float)row / Rows);
                if (row == Rows || column == Columns) continue;
                int up = vertex + Columns + 1;
                triangles[cursor++] = vertex; triangles[cursor++] = up; triangles[cursor++] = vertex + 1;
                triangles[cursor++] = vertex + 1; triangles[cursor++] = up; triangles[cursor++] = up + 1;
            }
        for (int shell = 0; shell < 2; shell++)
        {
            // Shell 0 is the outer spray, shell 1 the lifting core, drawn after it.
            var material = template != null ? new Material(template) : new Material(shader);
            material.name = shell == 0 ? "Deep.TornadoShell" : "Deep.TornadoCore";
            foreach (string property in new[] { "_UnlitColorMap", "_BaseColorMap", "_MainTex" })
                if (material.HasProperty(property)) material.SetTexture(property, texture);
            // 正反两面都绘制。
            if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", (float)CullMode.Off);
            if (material.HasProperty("_CullModeForward")) material.SetFloat("_CullModeForward", (float)CullMode.Off);
            material.DisableKeyword("_EMISSIVE_COLOR_MAP");
            DeepAtmosphere.ConfigureOverlay(material);
            material.renderQueue = (int)RenderQueue.Transparent + 3 + shell;
            materials[shell] = material;

            var mesh = new Mesh { name = material.name };
            // Vertices are rewritten on every Render.
            mesh.MarkDynamic();
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            meshes[shell] = mesh;

            var body = new GameObject(material.name);
            body.transform.SetParent(container.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = body.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }
    }

    internal void SetVisible(bool visible)
    {
        if (container != null && container.activeSelf != visible) container.SetActive(visible);
    }

    /// <summary>
    /// Centre is the foot at sea level and heading the world xz direction of travel. The funnel
    /// reaches down from the clouds while formation01 rises, and thins and fades as dissipation01
    /// rises; the top trails up to 14 m behind the foot.
    /// </summary>
    internal void Render(Vector3 centre, Vector2 heading, float age, float formation01, float dissipation01)
    {
        if (container == null) return;
        float reach = Mathf.SmoothStep(0f, 1f, formation01), fade = Mathf.SmoothStep(0f, 1f, dissipation01);
        float opacity = Mathf.Clamp01(0.25f + 0.75f * reach) * (1f - fade);
        Vector2 trail = heading.sqrMagnitude > 1e-6f ? -heading.normalized * 14f : Vector2.zero;
        container.transform.SetPositionAndRotation(centre, Quaternion.identity);
        for (int shell = 0; shell < 2; shell++)
        {
            // The core spins faster than the shell around it.
            float spin = age * (shell == 0 ? 0.9f : 2.2f);
            for (int row = 0; row <= Rows; row++)
            {
                float v = (float)row / Rows;
                // While forming, every ring starts under the clouds and drops to its place. The
                // bottom ring sits 0.24 m lower, so the foot dips into the water.
                float height = FunnelHeight * (1f - reach * (1f - v));
                float radius = OuterShellRadius(height, shell == 1) * (1f - 0.45f * fade);
                float bend = v * v, sway = Mathf.Sin(age * 0.7f + v * 3.1f) * 1.6f * v;
                for (int column = 0; column <= Columns; column++)
                {
                    float angle = (float)column / Columns * Mathf.PI * 2f + spin;
                    float wobble = 1f + 0.06f * Mathf.Sin(angle * 3f - 9f * v + age * 1.3f);
                    vertices[row * (Columns + 1) + column] = new Vector3(
                        Mathf.Cos(angle) * radius * wobble + trail.x * bend + sway,
                        row == 0 ? height - 0.24f : height,
                        Mathf.Sin(angle) * radius * wobble + trail.y * bend);
                }
            }
            meshes[shell].vertices = vertices;
            meshes[shell].RecalculateBounds();
            foreach (string property in TintProperties)
                if (materials[shell].HasProperty(property))
                    materials[shell].SetColor(property, new Color(1f, 1f, 1f, opacity * (shell == 0 ? 0.8f : 1f)));
        }
    }

    /// <summary>
    /// U wraps around the funnel and v runs up it: bright spray at the foot, green-grey rope
    /// bands, fading out into the clouds at the top.
    /// </summary>
    private static Texture2D MakeTexture()
    {
        Color shadow = new(0.059f, 0.127f, 0.104f), water = new(0.185f, 0.316f, 0.251f), foot = new(0.61f, 0.72f, 0.64f);
        const int size = 128;
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = (float)x / (size - 1), v = (float)y / (size - 1);
                float noise = Mathf.PerlinNoise(v * 6.3f + 4f, 2.7f);
                float rope = 0.5f + 0.5f * Mathf.Sin(u * Mathf.PI * 10f + v * 18f + noise * 3f);
                Color color = Color.Lerp(Color.Lerp(shadow, water, 0.3f + 0.6f * rope), foot, Mathf.Exp(-v * 18f));
                color.a = (0.45f + 0.4f * rope) * (1f - Mathf.SmoothStep(0.72f, 1f, v));
                pixels[y * size + x] = color;
            }
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Deep.TornadoRope" };
        texture.wrapModeU = TextureWrapMode.Repeat;
        texture.wrapModeV = TextureWrapMode.Clamp;
        texture.SetPixels32(pixels);
        texture.Apply(true, true);
        return texture;
    }

    public void Dispose()
    {
        foreach (UnityEngine.Object resource in new UnityEngine.Object[]
            { container, meshes[0], meshes[1], materials[0], materials[1], texture })
            if (resource != null) UnityEngine.Object.Destroy(resource);
    }
}
