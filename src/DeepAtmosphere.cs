/*
 * Builds and animates a stormy outdoor scene under a parent transform. The pieces are a cloud
 * dome, an ocean surface, shoreline foam and submerged reef ribbons, offshore waterspouts with a
 * landmark tornado, occasional heat-glow flashes, and a rain box that follows the viewer. The
 * constructor picks shaders according to whether HDRP is active, generates every texture and mesh
 * procedurally, records each created asset in `assets`, and leaves the container inactive. Tick,
 * called each frame with the viewer position and a time value, shows or hides the whole scene,
 * moves the sky and rain onto the viewer, and updates material parameters and dynamic vertex
 * arrays. It also drives an orbit sky and cloud deck drawn through camera callbacks. Dispose
 * unsubscribes those callbacks and destroys the container and every recorded asset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace GiantsDeep;

/// <summary>
/// Owns the GameObject tree and every generated mesh, material and texture, so it must be disposed
/// to release them.
/// </summary>
internal sealed class DeepAtmosphere : IDisposable
{
    /// <summary>
    /// Size of the box that rain drops wrap inside, centred on the viewer: 21 units across in X and
    /// Z, 16 units tall.
    /// </summary>
    private const float RainWidth = 21f, RainHeight = 16f;
    /// <summary>
    /// Height of the orbit cloud deck above sea level. Its opacity only starts rising once the
    /// viewer is 4 units above this height.
    /// </summary>
    private const float OrbitCloudHeight = 100f;
    private const string WaterShaderName = "GiantsDeep/Storm Water";
    private const string WaterShaderAsset = "assets/deepwater/deepstormwater.shader";
    private const string ShoreShaderName = "GiantsDeep/Shore Breakers";
    private const string ShoreShaderAsset = "assets/deepwater/deepshorebreakers.shader";
    /// <summary>
    /// Name of the manifest resource holding the asset bundle that FindWaterShader reads.
    /// </summary>
    private const string WaterBundleResource = "GiantsDeep.Water.Win64";
    /// <summary>
    /// Seaward reach of each dynamic shore ribbon. The same value is passed to the shore shader as
    /// _OffshoreSpan, so the geometry and the shader agree on the width.
    /// </summary>
    private const float ShoreSpan = 6.4f;
    private const string ShoreFoamAsset = "assets/deepwater/deepshorefoam.png";
    /// <summary>
    /// Static caches filled by LoadWaterShader and shared by every instance. They stay null when
    /// the bundle is missing or fails to load.
    /// </summary>
    private static Shader packedWaterShader, packedShoreShader;
    /// <summary>
    /// Set before the first load attempt, so the bundle is read at most once per process, whether
    /// or not the attempt succeeds.
    /// </summary>
    private static bool triedWaterBundle;
    private static Texture2D packedShoreFoam;
    private readonly GameObject container;
    private readonly Transform root;
    private readonly float seaLevel, horizonRadius;
    /// <summary>
    /// The transparentTemplate entry is an existing scene material found by
    /// FindTransparentTemplate, used as the copy source for overlays. It is null outside HDRP or
    /// when no match exists.
    /// </summary>
    private readonly Material skyMaterial, orbitSkyMaterial, orbitCloudMaterial, seaMaterial, depthMaterial, cycloneMaterial, cycloneFoamMaterial, landmarkCycloneMaterial, shorelineMaterial, submergedReefMaterial, heatGlowMaterial, transparentTemplate;
    /// <summary>
    /// True only when the bundle supplied a usable shore shader. It switches the shoreline ribbons
    /// between shader animation and texture scrolling.
    /// </summary>
    private readonly bool dynamicShore;
    private readonly Transform sky;
    private readonly Mesh skyMesh, orbitCloudMesh;
    private readonly Transform heatGlow;
    /// <summary>
    /// Always allocated, with zero length when waterspouts are disabled. Tick tests Length rather
    /// than null.
    /// </summary>
    private readonly Cyclone[] cyclones;
    private readonly Transform landmarkCyclone;
    private readonly Mesh wavecapMesh;
    private readonly Wavecap[] wavecaps;
    /// <summary>
    /// Vertex buffers kept alive so UpdateWaveLayer can rewrite positions in place without
    /// allocating.
    /// </summary>
    private readonly Vector3[] wavecapVertices;
    private readonly Mesh fallbackSwells;
    private readonly Wavecap[] fallbackWaves;
    private readonly Vector3[] fallbackWaveVertices;
    private readonly List<Shoreline> shorelines = [];
    private readonly Transform rain;
    private readonly Mesh rainMesh;
    private readonly Vector3[] rainVertices;
    private readonly Drop[] drops;
    /// <summary>
    /// shallowWater means transparent water is possible and at least one coast was found. litWaves
    /// additionally requires the custom bundle water shader.
    /// </summary>
    private readonly bool shallowWater, litWaves;
    /// <summary>
    /// Filled by BuildShorelines and read by MakeOceanTexture to make water near coasts
    /// see-through.
    /// </summary>
    private readonly List<CoastArea> coastAreas = [];
    /// <summary>
    /// Anchor is the home position the funnel circles around. Phase offsets both its wander path
    /// and its spin.
    /// </summary>
    private readonly struct Cyclone(Transform root, Transform foam, Vector3 anchor, float phase)
    {
        internal readonly Transform Root = root, Foam = foam; internal readonly Vector3 Anchor = anchor; internal readonly float Phase = phase;
    }

    /// <summary>
    /// HomeY is the coast object's local height when the ribbons were built. Tick hides the ribbons
    /// once the coast moves vertically away from it.
    /// </summary>
    private readonly struct Shoreline(Transform coast, Transform foam, Transform reef, float homeY)
    {
        internal readonly Transform Coast = coast, Foam = foam, Reef = reef;
        internal readonly float HomeY = homeY;
    }

    /// <summary>
    /// A set of waterline segments for one coast object, with a padded bounding box used for fast
    /// rejection.
    /// </summary>
    private sealed class CoastArea
    {
        /// <summary>
        /// Distance over which water fades from see-through at the waterline to opaque. It is also
        /// the pad added to the bounding box.
        /// </summary>
        internal const float WaterClarityRange = 8.5f;
        private readonly Vector2 minimum, maximum;
        private readonly CoastSegment[] segments;
        /// <summary>
        /// Requires a non-empty contour because it seeds the bounds from the first segment.
        /// BuildShorelines only constructs it when the contour has segments.
        /// </summary>
        internal CoastArea(List<CoastSegment> contour)
        {
            segments = contour.ToArray();
            minimum = maximum = segments[0].Start;
            foreach (CoastSegment segment in segments)
            {
                minimum = Vector2.Min(minimum, Vector2.Min(segment.Start, segment.End));
                maximum = Vector2.Max(maximum, Vector2.Max(segment.Start, segment.End));
            }
            // Padding keeps points that lie just outside the raw box but within the clarity range
            // from being rejected.
            minimum -= Vector2.one * WaterClarityRange;
            maximum += Vector2.one * WaterClarityRange;
        }
        /// <summary>
        /// Returns infinity outside the padded box. Inside, it returns the smallest squared segment
        /// distance, capped at range², which is 72.25. For example, a point 3 units from its
        /// nearest segment returns 9, and a point inside the box but 20 units from every segment
        /// returns 72.25.
        /// </summary>
        internal float DistanceSquared(Vector2 point)
        {
            if (point.x < minimum.x || point.x > maximum.x || point.y < minimum.y || point.y > maximum.y)
                return float.PositiveInfinity;
            float result = WaterClarityRange * WaterClarityRange;
            foreach (CoastSegment segment in segments) result = Mathf.Min(result, segment.DistanceSquared(point));
            return result;
        }
    }

    /// <summary>
    /// A 2D segment in the XZ plane, with its direction and inverse squared length precomputed for
    /// repeated distance queries.
    /// </summary>
    private readonly struct CoastSegment
    {
        internal readonly Vector2 Start, End;
        private readonly Vector2 line;
        private readonly float inverseLengthSquared;
        internal CoastSegment(Vector2 start, Vector2 end)
        {
            // A zero-length segment would make the inverse infinite. BuildShorelines drops
            // segments shorter than about 0.19 units, and both endpoints share one height, so that
            // length holds in XZ too.
            Start = start; End = end; line = end - start; inverseLengthSquared = 1f / line.sqrMagnitude;
        }
        internal float DistanceSquared(Vector2 point)
        {
            Vector2 delta = point - Start;
            // Projects the point onto the segment and clamps to the ends. For start (0,0), end
            // (10,0) and point (4,3), t is 0.4 and the result is 9. For point (-2,1), t clamps to
            // 0 and the result is 5.
            float t = Mathf.Clamp01(Vector2.Dot(delta, line) * inverseLengthSquared);
            return (delta - line * t).sqrMagnitude;
        }
    }

    /// <summary>
    /// One animated streak. Direction lies along the streak, Life is the cycle length in seconds,
    /// Offset shifts the cycle in time, and Speed is the sideways travel per second.
    /// </summary>
    private readonly struct Wavecap(Vector3 origin, Vector3 direction, float length, float width, float life, float offset, float speed = 0.39f)
    {
        internal readonly Vector3 Origin = origin, Direction = direction;
        internal readonly float Length = length, Width = width, Life = life, Offset = offset, Speed = speed;
    }

    /// <summary>
    /// Base position of a drop inside the rain box, plus its fall speed and its streak length and
    /// width.
    /// </summary>
    private readonly struct Drop(float x, float y, float z, float speed, float length, float width)
    {
        internal readonly float X = x, Y = y, Z = z, Speed = speed, Length = length, Width = width;
    }

    /// <summary>
    /// Non-null exactly while the render callbacks are subscribed. UpdateOrbitView and
    /// StopOrbitView keep the two in step.
    /// </summary>
    private Camera orbitCamera;
    private Matrix4x4 orbitSkyPose, orbitCloudPose;
    private float orbitCloudOpacity;
    private readonly List<UnityEngine.Object> assets = [];
    /// <summary>
    /// lastCyclonePose starts at negative infinity, so the first visible Tick always refreshes the
    /// waterspout poses.
    /// </summary>
    private float skyBrightness = 1f, cycloneOpacity = 1f, nextWavecaps, lastCyclonePose = float.NegativeInfinity;
    private bool disposed;

    /// <summary>
    /// seaLevel and horizonRadius are in the parent's local units. detailed raises mesh and
    /// particle counts. cloudInput can supply the "Clouds" texture instead of the generated one.
    /// </summary>
    internal DeepAtmosphere(Transform parent, float seaLevel, float horizonRadius = 650f, bool detailed = false, Func<string, Texture2D> cloudInput = null, bool showOffshoreWaterspouts = true)
    {
        this.seaLevel = seaLevel;
        this.horizonRadius = horizonRadius;
        // root is the coordinate frame for all geometry below. Every position is computed in its
        // local space.
        container = new GameObject("Deep.Atmosphere"); root = container.transform; root.SetParent(parent, false);
        RenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline;
        // Detects HDRP by the full type name of the active pipeline asset.
        bool highDefinition = pipeline != null && pipeline.GetType().FullName == "UnityEngine.Rendering.HighDefinition.HDRenderPipelineAsset";
        // Falls back through two shaders for each pipeline. If none of them exists, construction
        // fails with an exception.
        Shader shader = highDefinition ? Shader.Find("HDRP/Unlit") ?? Shader.Find("HDRP/Lit") : Shader.Find("Unlit/Texture") ?? Shader.Find("Standard");
        if (shader == null) throw new InvalidOperationException("深巨星远景缺少可用的原版着色器。");
        // A texture returned by cloudInput is not added to `assets`, so Dispose leaves it alone. A
        // null return falls back to the generated texture.
        Texture2D clouds = cloudInput?.Invoke("Clouds") ?? MakeCloudTexture();
        skyMaterial = MakeStableSurface(shader, "Deep.CloudCanopy", clouds);
        // The dome is wound to face inward, so back-face culling hides its outside while the
        // viewer sits inside.
        SetFloat(skyMaterial, "_CullMode", (float)CullMode.Back);
        SetFloat(skyMaterial, "_CullModeForward", (float)CullMode.Back);
        skyMaterial.renderQueue = (int)RenderQueue.Geometry;
        skyMesh = Dome(); sky = RenderMesh("Full storm cloud sphere", skyMesh, skyMaterial);
        // True when the chosen base shader is an HDRP one. Overlays then reuse it with
        // transparency switched on.
        bool unlitHighDefinition = shader.name.StartsWith("HDRP/", StringComparison.Ordinal);
        // Outside HDRP this may be null, which disables every overlay-based feature below.
        Shader overlay = unlitHighDefinition ? shader : Shader.Find("Unlit/Transparent");
        transparentTemplate = unlitHighDefinition ? FindTransparentTemplate(shader) : null;
        // FindWaterShader must run before FindShoreShader, because it is what loads the shore
        // shader and foam texture into the static caches.
        Shader waterShader = highDefinition ? FindWaterShader() : null;
        Shader shoreShader = highDefinition ? FindShoreShader() : null;
        dynamicShore = shoreShader != null;
        // Transparent water needs either the custom shader, or an overlay shader that is usable:
        // any non-HDRP overlay, an HDRP one with a template, or any overlay in the editor.
        bool transparentWater = waterShader != null || overlay != null && (!unlitHighDefinition || transparentTemplate != null || Application.isEditor);
        if (overlay != null)
        {
            orbitSkyMaterial = MakeOverlay(overlay, "Deep.OrbitSky", MakeOrbitSkyTexture());
            orbitCloudMaterial = MakeOverlay(overlay, "Deep.OrbitCloudDeck", MakeOrbitCloudTexture());
            // Transparent queue offsets order the overlays: abyss -2, sea 0, shore and swells +1,
            // wavecaps and cyclone foam +2, funnels +3, heat glow +5, this cloud deck +6, rain
            // +20.
            orbitCloudMaterial.renderQueue = (int)RenderQueue.Transparent + 6;
            // A single quad spanning -1..1 in X and Z. The orbit cloud pose scales it to the deck
            // radius.
            orbitCloudMesh = Grid("Deep.OrbitCloudDeck", 1, 1, (u, v) => new(u * 2f - 1f, 0f, v * 2f - 1f), false);
            foreach (Material orbit in new[] { orbitSkyMaterial, orbitCloudMaterial })
            {
                // Pins alpha remapping and turns off emission, so the alpha written by SetOpacity
                // alone controls how visible the orbit layers are.
                SetFloat(orbit, "_AlphaRemapMin", 0f); SetFloat(orbit, "_AlphaRemapMax", 1f);
                orbit.DisableKeyword("_EMISSIVE_COLOR_MAP"); SetColor(orbit, "_EmissiveColor", Color.black);
            }
            if (dynamicShore)
            {
                // Created directly from the bundle shader rather than through MakeMaterial, so it
                // must be added to `assets` by hand for disposal.
                shorelineMaterial = new Material(shoreShader) { name = "Deep.ShoreBreakers" };
                shorelineMaterial.SetFloat("_OffshoreSpan", ShoreSpan);
                Texture2D shoreFoam = FindShoreFoam();
                if (shoreFoam != null) shorelineMaterial.SetTexture("_FoamGrain", shoreFoam);
                assets.Add(shorelineMaterial);
            }
            else shorelineMaterial = MakeOverlay(overlay, "Deep.ShoreBreakersFallback", MakeShorelineTexture());
            // Draws just after the transparent sea, so the foam sits over the water.
            shorelineMaterial.renderQueue = (int)RenderQueue.Transparent + 1;
            // The reef shelf is only worth building when the water above it can be seen through.
            if (transparentWater)
                submergedReefMaterial = MakeStableSurface(shader, "Deep.SubmergedReef", MakeReefTexture());
            // Must run after the shoreline and reef materials are set, because it checks them to
            // decide which ribbons to emit. It also fills coastAreas, which shallowWater depends
            // on.
            BuildShorelines(parent);
            // The heat glow needs the detailed setting and an HDRP overlay. It starts hidden until
            // TickHeatGlow schedules a flash.
            if (detailed && unlitHighDefinition)
            {
                heatGlowMaterial = MakeOverlay(overlay, "Deep.CloudHeatGlow", MakeGlowTexture());
                heatGlowMaterial.renderQueue = (int)RenderQueue.Transparent + 5;
                heatGlow = RenderMesh("Distant muted heat lightning", GlowQuad(), heatGlowMaterial);
                heatGlow.gameObject.SetActive(false);
            }
        }
        // Computed here, after BuildShorelines and before MakeOceanTexture, which reads this field
        // to decide whether to bake coast transparency.
        shallowWater = transparentWater && coastAreas.Count > 0;
        litWaves = waterShader != null && shallowWater;
        Texture2D ocean = MakeOceanTexture(litWaves);
        // With lit waves the surface gets a finer grid whose UVs are remapped to match the
        // texture's mapping.
        Mesh surface = OceanSurface(horizonRadius, litWaves);
        if (shallowWater)
        {
            // coastAreas is only filled when an overlay exists, so overlay is non-null whenever
            // this branch runs.
            depthMaterial = MakeOverlay(overlay, "Deep.Abyss", MakeAbyssTexture());
            depthMaterial.renderQueue = (int)RenderQueue.Transparent - 2;
            float depthRadius = horizonRadius * 0.56f;
            // A disc of 28 slices, centred at z = 43 like the ocean. v runs from the centre (0) to
            // the rim (1) at 0.56 of the horizon radius.
            Mesh abyss = Grid("Deep.AbyssUnderlay", 28, 1, (u, v) =>
            {
                float angle = u * Mathf.PI * 2f;
                return new(Mathf.Cos(angle) * depthRadius * v, 0f, 43f + Mathf.Sin(angle) * depthRadius * v);
            }, true);
            // Sits 3.25 units below the waves to darken what shows through the transparent sea.
            RenderMesh("Optical depth below the waves", abyss, depthMaterial).localPosition = Vector3.up * (seaLevel - 3.25f);
            if (litWaves)
            {
                // The bundle material is also created directly from its shader, so it is
                // registered in `assets` by hand.
                seaMaterial = new Material(waterShader) { name = "Deep.WorldSpaceStormWater" };
                seaMaterial.SetTexture("_SeaAtlas", ocean);
                seaMaterial.SetTexture("_WaveSlopes", MakeWaveSlopes());
                seaMaterial.SetFloat("_SeaRadius", horizonRadius);
                assets.Add(seaMaterial);
            }
            else
            {
                // Fallback transparent sea using the overlay shader, with back faces culled.
                seaMaterial = MakeOverlay(overlay, "Deep.TransparentOcean", ocean);
                SetFloat(seaMaterial, "_CullMode", (float)CullMode.Back);
            }
        }
        else seaMaterial = MakeStableSurface(shader, "Deep.Ocean", ocean);
        RenderMesh("Storm ocean", surface, seaMaterial).localPosition = Vector3.up * seaLevel;
        // Wavecap streaks are built whenever an overlay exists and the custom water shader is not
        // in use.
        if (overlay != null && !litWaves)
        {
            Material wavecapMaterial = MakeOverlay(overlay, "Deep.LocalWavecaps", MakeWavecapTexture());
            wavecapMaterial.renderQueue = (int)RenderQueue.Transparent + 2;
            (wavecapMesh, wavecaps, wavecapVertices) = BuildWavecaps(detailed ? 154 : 109, wavecapMaterial);
        }
        // Crossing swells are an extra layer only for the transparent fallback sea.
        if (shallowWater && !litWaves)
        {
            Material swellMaterial = MakeOverlay(overlay, "Deep.NativeCrossedSwells", MakeSwellTexture());
            swellMaterial.renderQueue = (int)RenderQueue.Transparent + 1;
            (fallbackSwells, fallbackWaves, fallbackWaveVertices) = BuildWavecaps(detailed ? 226 : 174, swellMaterial, true);
        }
        // 7 funnels in detailed mode, 5 otherwise, 0 when waterspouts are disabled. The location
        // table below holds exactly 7 entries.
        cyclones = new Cyclone[showOffshoreWaterspouts ? detailed ? 7 : 5 : 0];
        if (cyclones.Length > 0)
        {
            Texture2D funnel = MakeCycloneTexture(), foot = MakeCycloneFootTexture();
            // Without an overlay shader the funnels and foam fall back to plain materials using
            // the base shader.
            cycloneMaterial = overlay == null ? MakeMaterial(shader, "Deep.OffshoreFunnels", Color.white, funnel) : MakeOverlay(overlay, "Deep.OffshoreFunnels", funnel);
            cycloneFoamMaterial = overlay == null ? MakeMaterial(shader, "Deep.CycloneFoam", Color.white, foot) : MakeOverlay(overlay, "Deep.CycloneFoam", foot);
            SetFloat(cycloneMaterial, "_CullMode", (float)CullMode.Back);
            SetFloat(cycloneMaterial, "_CullModeForward", (float)CullMode.Back);
            if (overlay != null)
            {
                cycloneMaterial.renderQueue = (int)RenderQueue.Transparent + 3;
                cycloneFoamMaterial.renderQueue = (int)RenderQueue.Transparent + 2;
                foreach (Material cyclone in new[] { cycloneMaterial, cycloneFoamMaterial })
                {
                    SetFloat(cyclone, "_AlphaRemapMin", 0f);
                    SetFloat(cyclone, "_AlphaRemapMax", 1f);
                    cyclone.DisableKeyword("_EMISSIVE_COLOR_MAP");
                    SetColor(cyclone, "_EmissiveColor", Color.black);
                }
            }
            Mesh foam = Foam();
            // X and Z give each funnel's anchor. Y is reused as that funnel's height.
            Vector3[] locations =
            [
                new(-111f, 123f, 191f), new(207f, 101f, 303f),
                new(166f, 117f, -156f), new(-189f, 88f, -152f),
                new(39f, 151f, 320f), new(-272f, 108f, 166f),
                new(282f, 130f, 127f)
            ];
            for (int i = 0; i < cyclones.Length; i++)
            {
                Mesh funnelMesh = Funnel(i, locations[i].y, detailed);
                Transform funnelRoot = RenderMesh($"Offshore waterspout {i + 1}", funnelMesh, cycloneMaterial);
                Transform splash = RenderMesh($"Offshore foam {i + 1}", foam, cycloneFoamMaterial, funnelRoot);
                // Lifts the spray ring slightly off the funnel base and widens it to match the
                // funnel's width factor.
                splash.localPosition = Vector3.up * 0.56f;
                float width = FunnelWidth(i);
                splash.localScale = new(width, 1f, width);
                // The anchor sits 0.36 below sea level so the funnel base meets the water. Phases
                // are spaced 1.93 apart so the funnels move out of step.
                cyclones[i] = new(funnelRoot, splash, new(locations[i].x, seaLevel - 0.36f, locations[i].z), i * 1.93f);
            }
            // Copies the funnel material as a template, so the landmark inherits its transparency
            // setup and render queue.
            landmarkCycloneMaterial = MakeMaterial(cycloneMaterial.shader, "Deep.OffshoreLandmark", Color.white, MakeLandmarkCycloneTexture(), cycloneMaterial);
            landmarkCycloneMaterial.renderQueue = cycloneMaterial.renderQueue;
            SetFloat(landmarkCycloneMaterial, "_CullMode", (float)CullMode.Back);
            SetFloat(landmarkCycloneMaterial, "_CullModeForward", (float)CullMode.Back);
            landmarkCyclone = RenderMesh("Offshore landmark tornado", LandmarkCycloneMesh(detailed), landmarkCycloneMaterial);
            // Fixed far-off position. Only its rotation and opacity change in Tick.
            landmarkCyclone.localPosition = new(-225f, seaLevel, 615f);
            Transform polarFoam = RenderMesh("Polar cyclone sea spray", foam, cycloneFoamMaterial, landmarkCyclone);
            polarFoam.localPosition = Vector3.up * 0.33f;
            polarFoam.localScale = new(10.8f, 1f, 10.8f);
        }
        // Each drop is a camera-facing quad of 4 vertices and 6 indices in one shared dynamic
        // mesh.
        int dropCount = detailed ? 720 : 520;
        rainVertices = new Vector3[dropCount * 4];
        drops = new Drop[dropCount];
        rainMesh = MakeMesh("Deep.RainMesh");
        rainMesh.MarkDynamic();
        Vector2[] rainUvs = new Vector2[rainVertices.Length];
        int[] rainTriangles = new int[dropCount * 6];
        // A fixed seed gives the same drop layout on every run.
        System.Random random = new(27413);
        for (int i = 0; i < dropCount; i++)
        {
            int vertex = i * 4;
            rainUvs[vertex] = Vector2.zero; rainUvs[vertex + 1] = Vector2.right; rainUvs[vertex + 2] = Vector2.up; rainUvs[vertex + 3] = Vector2.one;
            int triangle = i * 6;
            // Two triangles per quad: vertices 0 and 1 form the top edge, and 2 and 3 form the
            // tail edge.
            rainTriangles[triangle] = vertex; rainTriangles[triangle + 1] = vertex + 2; rainTriangles[triangle + 2] = vertex + 1;
            rainTriangles[triangle + 3] = vertex + 1; rainTriangles[triangle + 4] = vertex + 2; rainTriangles[triangle + 5] = vertex + 3;
            float x = (float)random.NextDouble() * RainWidth, y = (float)random.NextDouble() * RainHeight, z = (float)random.NextDouble() * RainWidth;
            // nearness in 0..1 raises speed (14 to 24, plus up to 2), length (cubically, 0.12 to
            // 0.64) and width together. For nearness 0.5, the length is 0.12 + 0.125 × 0.52 ≈
            // 0.185.
            float nearness = (float)random.NextDouble(), speed = 14f + nearness * 8f + (float)random.NextDouble() * 2f;
            float length = 0.12f + nearness * nearness * nearness * 0.52f;
            drops[i] = new(x, y, z, speed, length, 0.0052f + nearness * 0.0062f);
        }
        rainMesh.vertices = rainVertices; rainMesh.uv = rainUvs; rainMesh.triangles = rainTriangles;
        // Fixed bounds, because UpdateRain uploads vertices with DontRecalculateBounds. The box is
        // the rain volume plus 3 units, centred on the mesh origin that follows the viewer.
        rainMesh.bounds = new(Vector3.zero, new(RainWidth + 3f, RainHeight + 3f, RainWidth + 3f));
        Material rainMaterial = overlay != null ? MakeOverlay(overlay, "Deep.Rain", MakeRainTexture()) : MakeMaterial(shader, "Deep.Rain", new(0.46f, 0.57f, 0.55f));
        if (overlay != null) rainMaterial.renderQueue = (int)RenderQueue.Transparent + 20;
        rain = RenderMesh("Local rain", rainMesh, rainMaterial);
        // Starts hidden. The first Tick with outdoors set to true activates it.
        container.SetActive(false);
    }

    /// <summary>
    /// Diagnostic summary of which water, shore, spray and cyclone paths were chosen. The text
    /// labels are fixed localized strings.
    /// </summary>
    internal string RenderMode => "海水=" + seaMaterial.shader.name + "/" + (shallowWater ? $"近岸透视 {coastAreas.Count} 处" : "不透明回退") + (litWaves ? " · 双层动态波面" : fallbackSwells != null ? " · 原版材质双向涌浪" : "")
        + "；岸浪=" + (dynamicShore ? "沿岸碎浪着色器" : shorelineMaterial != null ? "原版材质回退" : "未启用")
        + $"；水雾={cycloneMaterial?.shader.name ?? "关闭"}/{(transparentTemplate != null ? transparentTemplate.name : "独立材质")}；远海水柱={cyclones.Length}；巨型地标龙卷={landmarkCyclone != null}";

    /// <summary>
    /// Changes smaller than 0.004 are ignored. The emissive branch matches materials built by
    /// MakeStableSurface, and at brightness 1 it restores the values MakeStableSurface set.
    /// </summary>
    internal void SetSkyBrightness(float brightness)
    {
        if (disposed || Mathf.Abs(skyBrightness - brightness) < 0.004f) return;
        skyBrightness = brightness;
        if (skyMaterial.IsKeywordEnabled("_EMISSIVE_COLOR_MAP"))
        {
            float emissive = 0.91f * brightness, unlit = 0.1f * brightness;
            SetColor(skyMaterial, "_EmissiveColor", new(emissive, emissive, emissive));
            SetColor(skyMaterial, "_UnlitColor", new(unlit, unlit, unlit));
        }
        else
        {
            Color color = new(brightness, brightness, brightness);
            SetColor(skyMaterial, "_UnlitColor", color);
            SetColor(skyMaterial, "_BaseColor", color);
            SetColor(skyMaterial, "_Color", color);
        }
    }

    /// <summary>
    /// Current orbit blend while the orbit view is active, or 0 after StopOrbitView.
    /// </summary>
    internal float OrbitSkyBlend { get; private set; }
    internal bool OrbitCloudDeckVisible => orbitCloudOpacity > 0.015f;

    /// <summary>
    /// orbitBlend and cloudPass both range over 0..1. The first fades in the orbit sky and hides
    /// rain and funnels. The second fades distant layers as the view passes through the clouds.
    /// </summary>
    internal void Tick(Vector3 viewerWorld, bool outdoors, float time, Camera gameplayCamera = null, float orbitBlend = 0f, float cloudPass = 0f)
    {
        if (disposed || container == null) return;
        // Only toggles when the state differs, avoiding redundant SetActive calls each frame.
        if (container.activeSelf != outdoors) container.SetActive(outdoors);
        if (!outdoors) { StopOrbitView(); return; }
        // Converts the viewer into root space, since every transform and mesh here is local to
        // root.
        Vector3 viewer = root.InverseTransformPoint(viewerWorld);
        Camera camera = gameplayCamera != null ? gameplayCamera : Camera.main;
        float clippingRadius = camera != null ? camera.farClipPlane : 400f;
        sky.localPosition = viewer;
        // Keeps the dome inside the far clip plane. For example, with a far plane of 500 and a
        // horizon of 650, the radius becomes 492.5.
        float skyRadius = Mathf.Min(horizonRadius, clippingRadius * 0.985f);
        sky.localScale = Vector3.one * skyRadius;
        UpdateOrbitView(camera, viewer, skyRadius, orbitBlend);
        // Distant layers fade as cloudPass rises: 1 at 0, 0.5 at 0.41, and 0 from 0.82 upward.
        float distantVisibility = 1f - Mathf.SmoothStep(0f, 1f, cloudPass / 0.82f);
        if (depthMaterial != null) SetOpacity(depthMaterial, distantVisibility);
        if (litWaves)
        {
            seaMaterial.SetFloat("_DeepTime", time);
            seaMaterial.SetFloat("_CloudVisibility", distantVisibility);
        }
        else if (shallowWater) SetOpacity(seaMaterial, distantVisibility);
        else Scroll(seaMaterial, new(Mathf.Sin(time * 0.038f) * 0.009f, Mathf.Sin(time * 0.029f) * 0.007f));
        TickWavecaps(time);
        if (shorelineMaterial != null)
        {
            if (dynamicShore) shorelineMaterial.SetFloat("_DeepTime", time);
            else Scroll(shorelineMaterial, new(time * 0.039f, Mathf.Sin(time * 0.85f) * 0.029f));
        }
        foreach (Shoreline shore in shorelines)
        {
            // A destroyed coast yields infinity, which hides both of its ribbons.
            float coastShift = shore.Coast == null ? float.PositiveInfinity : Mathf.Abs(root.InverseTransformPoint(shore.Coast.position).y - shore.HomeY);
            // Shader-driven foam is hidden after a 0.42 unit vertical shift, and fallback foam and
            // reefs after 1.6.
            bool foam = coastShift < (dynamicShore ? 0.42f : 1.6f), reef = coastShift < 1.6f;
            if (shore.Foam != null && shore.Foam.gameObject.activeSelf != foam) shore.Foam.gameObject.SetActive(foam);
            if (shore.Reef != null && shore.Reef.gameObject.activeSelf != reef) shore.Reef.gameObject.SetActive(reef);
        }
        if (heatGlow != null) TickHeatGlow(viewer, time);
        if (cyclones.Length > 0)
        {
            float runout = Mathf.Max(orbitBlend, cloudPass);
            // Funnel opacity follows whichever of orbit blend and cloud pass is further along,
            // eased with SmoothStep.
            float targetOpacity = 1f - Mathf.SmoothStep(0f, 1f, runout);
            bool visible = targetOpacity > 0.01f;
            // Compares the previous opacity with the new visibility. Because cycloneOpacity starts
            // at 1, the first visible frame does not count as a change.
            bool visibilityChanged = cycloneOpacity > 0.01f != visible;
            if (!Mathf.Approximately(cycloneOpacity, targetOpacity))
            {
                cycloneOpacity = targetOpacity;
                SetOpacity(cycloneMaterial, targetOpacity);
                // Foam opacity is only driven when the foam is a transparent overlay. In the
                // plain-material path it stays opaque.
                if (cycloneFoamMaterial.renderQueue >= (int)RenderQueue.Transparent) SetOpacity(cycloneFoamMaterial, targetOpacity);
                SetOpacity(landmarkCycloneMaterial, targetOpacity);
            }
            // Poses refresh at most every 0.05 seconds while visible, immediately on becoming
            // visible, and whenever time goes backwards.
            bool poseRefresh = visible && (visibilityChanged || time < lastCyclonePose || time - lastCyclonePose >= 0.05f);
            if (visibilityChanged) landmarkCyclone.gameObject.SetActive(visible);
            if (visibilityChanged || poseRefresh)
            {
                if (poseRefresh)
                {
                    lastCyclonePose = time;
                    Scroll(cycloneMaterial, new(-time * 0.032f, 0f));
                    Scroll(landmarkCycloneMaterial, new(-time * 0.024f, 0f));
                    landmarkCyclone.localRotation = Quaternion.Euler(0f, time * 2.4f, 0f);
                }
                foreach (Cyclone cyclone in cyclones)
                {
                    if (visibilityChanged) cyclone.Root.gameObject.SetActive(visible);
                    if (!poseRefresh) continue;
                    float sweep = time * 0.048f + cyclone.Phase;
                    // Each funnel wanders up to 15 units in X and 19 in Z around its anchor, on a
                    // slow Lissajous-like path.
                    cyclone.Root.localPosition = cyclone.Anchor + new Vector3(Mathf.Sin(sweep) * 15f, 0f, Mathf.Cos(sweep * 0.73f) * 19f);
                    cyclone.Root.localRotation = Quaternion.Euler(0f, time * 10f + cyclone.Phase * 35f, 0f);
                    Vector3 horizontal = cyclone.Root.localPosition - viewer;
                    horizontal.y = 0f;
                    // Spray rings are only shown within 360 units of the viewer horizontally.
                    bool foamVisible = horizontal.sqrMagnitude < 360f * 360f;
                    if (cyclone.Foam.gameObject.activeSelf != foamVisible) cyclone.Foam.gameObject.SetActive(foamVisible);
                }
            }
        }

        rain.localPosition = viewer;
        UpdateRain(viewer, camera, time, orbitBlend, cloudPass);
    }

    /// <summary>
    /// Rewrites every drop's quad relative to the viewer, so the rain mesh, placed at the viewer,
    /// always surrounds the camera.
    /// </summary>
    private void UpdateRain(Vector3 viewer, Camera camera, float time, float orbitBlend, float cloudPass)
    {
        // Drop quads are widened along the camera's right vector so they stay facing the view.
        // Without a camera they use world X.
        Vector3 sideways = camera != null ? root.InverseTransformDirection(camera.transform.right).normalized : Vector3.right;
        // Fraction of the storm now below the viewer: 0 up to 44 units above sea level, 1 from 68
        // upward.
        float stormBelow = Mathf.SmoothStep(0f, 1f, (viewer.y - seaLevel - 44f) / 24f);
        // For example, 68 or more units up with no orbit and no cloud pass gives an exposure of
        // 0.44. A full orbit blend gives 0 and hides the rain.
        float exposure = (1f - 0.56f * stormBelow) * (1f - Mathf.Clamp01(orbitBlend)) * (1f - 0.35f * Mathf.Clamp01(cloudPass));
        bool visible = exposure > 0.015f;
        if (rain.gameObject.activeSelf != visible) rain.gameObject.SetActive(visible);
        if (!visible) return;
        float xPhase = time * 0.64f, zPhase = time * 0.47f + 0.8f;
        // Offsets advance linearly with small sine wobbles. driftX and driftZ are their time
        // derivatives (4.4 + 0.64 × 1.8 × cos), which set the streak lean below.
        float xOffset = time * 4.4f + Mathf.Sin(xPhase) * 1.8f, zOffset = time * 1.8f + Mathf.Sin(zPhase) * 1.7f;
        float driftX = 4.4f + Mathf.Cos(xPhase) * 1.152f, driftZ = 1.8f + Mathf.Cos(zPhase) * 0.799f;
        for (int i = 0; i < drops.Length; i++)
        {
            Drop drop = drops[i];
            // Wrap keeps each coordinate within half a span of the viewer, so drops that fall
            // below the box reappear at its top and the field never runs out.
            Vector3 delta = new(Wrap(drop.X + xOffset - viewer.x, RainWidth), Wrap(drop.Y - time * drop.Speed - viewer.y, RainHeight),
                Wrap(drop.Z + zOffset - viewer.z, RainWidth));
            // 1 at the box wall (10.5 units horizontally, 8 vertically). cameraCore then fades
            // drops out between 0.75 and 1 of that distance.
            float boxDistance = Mathf.Max(Mathf.Max(Mathf.Abs(delta.x), Mathf.Abs(delta.z)) / 10.5f, Mathf.Abs(delta.y) / 8f);
            float cameraCore = 1f - Mathf.SmoothStep(0f, 1f, (boxDistance - 0.75f) * 4f);
            float distanceSquared = delta.sqrMagnitude;
            // Hides drops within 1 unit of the camera and shows them fully beyond about 2.1 units.
            float nearby = Mathf.SmoothStep(0f, 1f, (distanceSquared - 1f) / 3.4f);
            // Fades out drops that have fallen below sea level.
            float above = Mathf.SmoothStep(0f, 1f, (delta.y + viewer.y - seaLevel) / 0.38f);
            float cameraVisibility = exposure * cameraCore * nearby * above;
            // Far drops are drawn shorter: at a squared distance of 115 the length factor reaches
            // 0.77.
            float visibleLength = drop.Length * cameraVisibility * Mathf.Lerp(1f, 0.77f, distanceSquared / 115f);
            // The tail extends upward and against the drift per unit of fall, so each streak
            // trails back along the path its drop came from.
            Vector3 lean = new(-driftX / drop.Speed, 1f, -driftZ / drop.Speed);
            Vector3 top = delta, bottom = delta + lean * visibleLength;
            // Width also scales with visibility, so hidden drops collapse to zero-area quads
            // rather than being removed.
            Vector3 face = sideways * (drop.Width * cameraVisibility);
            int vertex = i * 4;
            rainVertices[vertex] = top - face; rainVertices[vertex + 1] = top + face;
            // The tail is 0.27 as wide as the head, tapering the streak.
            rainVertices[vertex + 2] = bottom - face * 0.27f; rainVertices[vertex + 3] = bottom + face * 0.27f;
        }
        rainMesh.SetVertices(rainVertices, 0, rainVertices.Length, MeshUpdateFlags.DontRecalculateBounds);
    }

    /// <summary>
    /// Computes the orbit sky and cloud deck poses for DrawOrbit and subscribes the render
    /// callbacks on first use. A null camera or a blend at or below 0.001 tears the view down
    /// instead.
    /// </summary>
    private void UpdateOrbitView(Camera camera, Vector3 viewer, float skyRadius, float blend)
    {
        blend = Mathf.Clamp01(blend);
        if (camera == null || orbitSkyMaterial == null || blend <= 0.001f) { StopOrbitView(); return; }
        // Subscribes only on the transition from inactive, so the handlers are never registered
        // twice.
        if (orbitCamera == null)
        {
            RenderPipelineManager.beginCameraRendering += OnOrbitCameraRendering;
            Camera.onPreCull += OnOrbitCameraPreCull;
        }
        orbitCamera = camera;
        OrbitSkyBlend = blend;
        // The star sphere sits at 0.97 of the storm dome radius, centred on the viewer.
        orbitSkyPose = root.localToWorldMatrix * Matrix4x4.TRS(viewer, Quaternion.identity, Vector3.one * (skyRadius * 0.97f));
        // The cloud deck fades in as the viewer climbs from 104 to 124 units above sea level.
        float clouds = Mathf.SmoothStep(0f, 1f, (viewer.y - seaLevel - OrbitCloudHeight - 4f) / 20f);
        orbitCloudOpacity = blend * clouds;
        float deckRadius = skyRadius * 0.94f;
        Vector3 cloudCenter = new(viewer.x, seaLevel + OrbitCloudHeight, viewer.z);
        orbitCloudPose = root.localToWorldMatrix * Matrix4x4.TRS(cloudCenter, Quaternion.identity, new(deckRadius, 1f, deckRadius));
        SetOpacity(orbitSkyMaterial, blend);
        // Over the last 2% of the blend the deck dims from brightness 1 to 0.76.
        float overheadPass = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.98f, 1f, blend));
        SetOpacity(orbitCloudMaterial, orbitCloudOpacity, Mathf.Lerp(1f, 0.76f, overheadPass));
    }

    /// <summary>
    /// Overwrites the tint with grey at the given brightness and the given alpha, on whichever
    /// colour properties the shader has.
    /// </summary>
    private static void SetOpacity(Material material, float opacity, float brightness = 1f)
    {
        Color color = new(brightness, brightness, brightness, opacity);
        SetColor(material, "_UnlitColor", color);
        SetColor(material, "_BaseColor", color);
        SetColor(material, "_Color", color);
    }

    /// <summary>
    /// The render-pipeline callback, invoked for every camera that renders. DrawOrbit filters for
    /// the orbit camera.
    /// </summary>
    private void OnOrbitCameraRendering(ScriptableRenderContext context, Camera camera)
        => DrawOrbit(camera);

    private void OnOrbitCameraPreCull(Camera camera)
    {
        // The pre-cull path is only used with the built-in pipeline, so each frame is drawn
        // through one callback.
        if (GraphicsSettings.currentRenderPipeline == null) DrawOrbit(camera);
    }

    /// <summary>
    /// Queues the orbit meshes for the recorded camera only, and only while each layer has any
    /// opacity.
    /// </summary>
    private void DrawOrbit(Camera camera)
    {
        if (camera != orbitCamera || disposed) return;
        if (OrbitSkyBlend > 0.001f)
            Graphics.DrawMesh(skyMesh, orbitSkyPose, orbitSkyMaterial, 0, camera, 0, null, ShadowCastingMode.Off, false, null, LightProbeUsage.Off, null);
        if (OrbitCloudDeckVisible)
            Graphics.DrawMesh(orbitCloudMesh, orbitCloudPose, orbitCloudMaterial, 0, camera, 0, null, ShadowCastingMode.Off, false, null, LightProbeUsage.Off, null);
    }

    /// <summary>
    /// No-op unless the view is active. Otherwise it unsubscribes both callbacks and zeroes the
    /// layer opacities.
    /// </summary>
    private void StopOrbitView()
    {
        if (orbitCamera == null) return;
        RenderPipelineManager.beginCameraRendering -= OnOrbitCameraRendering;
        Camera.onPreCull -= OnOrbitCameraPreCull;
        orbitCamera = null;
        OrbitSkyBlend = 0f;
        orbitCloudOpacity = 0f;
        SetOpacity(orbitSkyMaterial, 0f);
        SetOpacity(orbitCloudMaterial, 0f);
    }

    /// <summary>
    /// Safe to call more than once. It deactivates before destroying so nothing renders during the
    /// remainder of the frame.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        StopOrbitView();
        if (container != null) { container.SetActive(false); UnityEngine.Object.Destroy(container); }
        foreach (UnityEngine.Object asset in assets)
            if (asset != null) UnityEngine.Object.Destroy(asset);
        assets.Clear();
    }

    /// <summary>
    /// Maps any value into [-span/2, span/2). For value 12 and span 21, Repeat(22.5, 21) is 1.5,
    /// and subtracting 10.5 gives -9.
    /// </summary>
    private static float Wrap(float value, float span) => Mathf.Repeat(value + span * 0.5f, span) - span * 0.5f;

    /// <summary>
    /// Returns the cached result after the first call. The first call copies the embedded bundle
    /// into memory and loads it, logging a fallback on any failure.
    /// </summary>
    private static Shader FindWaterShader()
    {
        if (triedWaterBundle) return packedWaterShader;
        triedWaterBundle = true;
        try
        {
            using Stream resource = typeof(DeepAtmosphere).Assembly.GetManifestResourceStream(WaterBundleResource);
            // A missing resource also counts as the one attempt, so later instances skip the
            // lookup.
            if (resource == null) return ReportWaterFallback("缺少内嵌 Windows 海水资源");
            using MemoryStream memory = new();
            resource.CopyTo(memory);
            packedWaterShader = LoadWaterShader(memory.ToArray());
        }
        catch (Exception exception) { ReportWaterFallback(exception.Message); }
        return packedWaterShader;
    }

    /// <summary>
    /// Loads the optional shore shader and foam texture first, then the water shader. `loaded`
    /// records whether anything is kept, which decides how the bundle is unloaded.
    /// </summary>
    private static Shader LoadWaterShader(byte[] bytes)
    {
        AssetBundle bundle = AssetBundle.LoadFromMemory(bytes);
        if (bundle == null) return ReportWaterFallback($"内嵌海水资源无法打开（{bytes.Length} 字节）");
        bool loaded = false;
        try
        {
            Shader shoreShader = bundle.LoadAsset<Shader>(ShoreShaderAsset);
            // Accepts the shore shader only if its name matches and it is supported with at least
            // one pass. Otherwise shorelines use the fallback texture.
            if (shoreShader != null && shoreShader.name == ShoreShaderName && shoreShader.isSupported && shoreShader.passCount > 0)
            {
                packedShoreShader = shoreShader;
                packedShoreFoam = bundle.LoadAsset<Texture2D>(ShoreFoamAsset);
                loaded = true;
            }
            else Debug.LogWarning("深巨星 · 岸边浪花着色器不可用，使用原版材质岸边泡沫。");

            Shader shader = null;
            // Looks up the water shader by asset path first, ignoring case, and then by shader
            // name among all shaders in the bundle.
            foreach (string name in bundle.GetAllAssetNames())
                if (string.Equals(name, WaterShaderAsset, StringComparison.OrdinalIgnoreCase)) { shader = bundle.LoadAsset<Shader>(name); break; }
            if (shader == null)
                foreach (Shader candidate in bundle.LoadAllAssets<Shader>())
                    if (candidate != null && candidate.name == WaterShaderName) { shader = candidate; break; }
            if (shader == null) return ReportWaterFallback("资源包内缺少海水着色器");
            // A shader that is found but unsupported or pass-less is rejected, even though a valid
            // shore shader may already be kept.
            if (shader.name != WaterShaderName || !shader.isSupported || shader.passCount < 1)
                return ReportWaterFallback($"海水着色器不可用（{shader.name}，支持={shader.isSupported}，通道={shader.passCount}）");
            loaded = true;
            Debug.Log($"深巨星 · 已载入双层动态海水（{bytes.Length} 字节，{Application.unityVersion}，{SystemInfo.graphicsDeviceType}）");
            return shader;
        }
        finally { bundle.Unload(!loaded); }
    }

    /// <summary>
    /// These only return what LoadWaterShader cached, so they yield null until FindWaterShader has
    /// run.
    /// </summary>
    private static Shader FindShoreShader() => packedShoreShader;
    private static Texture2D FindShoreFoam() => packedShoreFoam;
    /// <summary>
    /// Logs the reason with the engine version and graphics API, then returns null so callers can
    /// return it as the failed shader.
    /// </summary>
    private static Shader ReportWaterFallback(string reason)
    {
        Debug.LogWarning($"深巨星 · 海水回退原版动态材质 · {reason} · Unity {Application.unityVersion} · {SystemInfo.graphicsDeviceType}");
        return null;
    }

    /// <summary>
    /// Builds a quad mesh for whitecaps or crossing swells at a slight height above the sea. It
    /// returns the mesh, the per-quad parameters and the vertex buffer so UpdateWaveLayer can
    /// animate them. Both layers use the same fixed seed.
    /// </summary>
    private (Mesh, Wavecap[], Vector3[]) BuildWavecaps(int count, Material material, bool swells = false)
    {
        var layer = new Wavecap[count];
        var vertices = new Vector3[count * 4];
        var uvs = new Vector2[vertices.Length];
        var triangles = new int[count * 6];
        var random = new System.Random(53981);
        for (int i = 0; i < count; i++)
        {
            int vertex = i * 4, triangle = i * 6;
            uvs[vertex] = Vector2.zero; uvs[vertex + 1] = Vector2.right; uvs[vertex + 2] = Vector2.up; uvs[vertex + 3] = Vector2.one;
            triangles[triangle] = vertex; triangles[triangle + 1] = vertex + 2; triangles[triangle + 2] = vertex + 1;
            triangles[triangle + 3] = vertex + 1; triangles[triangle + 4] = vertex + 2; triangles[triangle + 5] = vertex + 3;
            // Headings span from about -0.49 to 1.13 radians.
            float angle = (float)random.NextDouble() * 1.62f - 0.49f;
            // Every third whitecap is placed in a tighter box near the coast instead of the wide
            // field.
            bool coastal = i % 3 == 0;
            float x = (float)random.NextDouble(), z = (float)random.NextDouble();
            if (swells)
            {
                // Odd indices form a second swell family at 1.06 radians to the first. It is
                // shorter, narrower and travels about twice as fast.
                bool second = i % 2 != 0;
                float heading = 0.18f + angle * 0.48f + (second ? 1.06f : 0f);
                layer[i] = new(new(-95f + x * 195f, 0f, -43f + z * 223f), new(Mathf.Cos(heading), 0, Mathf.Sin(heading)),
                    (second ? 3.1f : 5.8f) + (float)random.NextDouble() * (second ? 4.4f : 7.8f), (second ? 0.64f : 1.12f) + (float)random.NextDouble() * (second ? 0.78f : 1.34f),
                    (second ? 3.4f : 6.1f) + (float)random.NextDouble() * (second ? 3.5f : 4.6f), (float)random.NextDouble() * 19f, second ? 1.77f : 0.83f);
                continue;
            }
            layer[i] = new(new(coastal ? -53f + x * 140f : -93f + x * 191f, 0f, coastal ? -17f + z * 126f : -42f + z * 221f),
                new(Mathf.Cos(angle), 0, Mathf.Sin(angle)), 0.7f + (float)random.NextDouble() * 1.91f, 0.17f + (float)random.NextDouble() * 0.38f, 3.6f + (float)random.NextDouble() * 7.2f, (float)random.NextDouble() * 19f);
        }
        Mesh mesh = MakeMesh(swells ? "Deep.NativeCrossedSwellsMesh" : "Deep.LocalWavecapMesh");
        mesh.MarkDynamic();
        mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles;
        // Fixed bounds centred at (2, 0, 69), sized to cover the spawn boxes of the chosen layer.
        mesh.bounds = new(new(2f, 0f, 69f), swells ? new(250f, 2f, 278f) : new(207f, 2f, 239f));
        // Swells sit 0.013 above sea level and whitecaps 0.026, so whitecaps draw over swells and
        // both over the surface.
        RenderMesh(swells ? "Crossing native ocean swells" : "Small broken whitecaps", mesh, material).localPosition = Vector3.up * (seaLevel + (swells ? 0.013f : 0.026f));
        return (mesh, layer, vertices);
    }

    private void TickWavecaps(float time)
    {
        // Throttles wave updates to every 0.1 seconds. Swells are only built in cases where
        // whitecaps also exist, so the null check on wavecapMesh covers both layers.
        if (wavecapMesh == null || time < nextWavecaps) return;
        nextWavecaps = time + 0.1f;
        UpdateWaveLayer(wavecapMesh, wavecaps, wavecapVertices, time);
        if (fallbackSwells != null) UpdateWaveLayer(fallbackSwells, fallbackWaves, fallbackWaveVertices, time);
    }

    /// <summary>
    /// Each quad grows and fades over its cycle while sliding sideways. For example, at life 0.25
    /// the streak has 0.71 of its length and 0.5 of its width, and at 0.5 it is full size.
    /// </summary>
    private static void UpdateWaveLayer(Mesh mesh, Wavecap[] layer, Vector3[] vertices, float time)
    {
        for (int i = 0; i < layer.Length; i++)
        {
            Wavecap cap = layer[i];
            float life = Mathf.Repeat(time + cap.Offset, cap.Life) / cap.Life, breathe = Mathf.Sin(life * Mathf.PI);
            // `across` is Direction rotated 90° in the XZ plane. The centre travels along it by
            // the elapsed seconds times Speed.
            Vector3 across = new(-cap.Direction.z, 0, cap.Direction.x), center = cap.Origin + across * (life * cap.Life * cap.Speed);
            Vector3 along = cap.Direction * (cap.Length * breathe), rise = across * (cap.Width * breathe * breathe);
            int vertex = i * 4;
            vertices[vertex] = center - along - rise; vertices[vertex + 1] = center + along - rise;
            vertices[vertex + 2] = center - along + rise; vertices[vertex + 3] = center + along + rise;
        }
        mesh.vertices = vertices;
    }

    /// <summary>
    /// Shows one flash every 43 seconds, lasting 1.45 seconds. The +12 offset means the first flash
    /// starts at time 31 and ends at 32.45.
    /// </summary>
    private void TickHeatGlow(Vector3 viewer, float time)
    {
        const float interval = 43f, duration = 1.45f;
        float phase = Mathf.Repeat(time + 12f, interval);
        bool active = phase < duration;
        if (heatGlow.gameObject.activeSelf != active) heatGlow.gameObject.SetActive(active);
        if (!active) return;
        // Each cycle moves the flash 2.39 radians around a 285-unit circle, 102 units above sea
        // level, so successive flashes appear in different directions.
        float angle = Mathf.Floor((time + 12f) / interval) * 2.39f + 0.76f;
        heatGlow.localPosition = new Vector3(Mathf.Cos(angle) * 285f, seaLevel + 102f, Mathf.Sin(angle) * 285f);
        heatGlow.localRotation = Quaternion.LookRotation(heatGlow.localPosition - viewer, Vector3.up);
        // A squared sine pulse that peaks at an alpha of 0.64 halfway through the flash.
        float pulse = Mathf.Pow(Mathf.Sin(phase / duration * Mathf.PI), 2f) * 0.64f;
        Color glow = new(0.70f, 0.29f, 0.18f, pulse);
        SetColor(heatGlowMaterial, "_UnlitColor", glow);
        SetColor(heatGlowMaterial, "_BaseColor", glow);
    }

    /// <summary>
    /// Scans the parent's mesh filters, including inactive ones, for coast objects. For every
    /// triangle that straddles sea level, it emits a waterline segment. Each segment becomes a foam
    /// ribbon and a reef ribbon radiating outward from the object's centre, plus a CoastArea used
    /// for water clarity.
    /// </summary>
    private void BuildShorelines(Transform parent)
    {
        foreach (MeshFilter filter in parent.GetComponentsInChildren<MeshFilter>(true))
        {
            // Only filters whose names end in one of three fixed suffixes, and that have a mesh,
            // are treated as coasts.
            if (!(filter.name.EndsWith(" · 天然侵蚀地形", StringComparison.Ordinal) || filter.name.EndsWith(" · 低潮侵蚀岸", StringComparison.Ordinal) || filter.name.EndsWith(" · 片岩海岸", StringComparison.Ordinal)) || filter.sharedMesh == null) continue;
            // Prefers the collider mesh when the object has one.
            Mesh source = filter.GetComponent<MeshCollider>()?.sharedMesh ?? filter.sharedMesh;
            Vector3 center = root.InverseTransformPoint(filter.transform.position);
            Vector3[] vertices = source.vertices;
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = root.InverseTransformPoint(filter.transform.TransformPoint(vertices[i]));
            var points = new List<Vector3>(); var submerged = new List<Vector3>();
            var contour = new List<CoastSegment>(); var uvs = new List<Vector2>(); var indices = new List<int>();
            int[] triangles = source.triangles;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                // With strict below/above tests, a triangle has either zero or exactly two
                // crossing edges.
                bool ab = CrossesSea(a, b), bc = CrossesSea(b, c), ca = CrossesSea(c, a);
                if (!ab && !bc && !ca) continue;

                // Picks the two crossing edges: ab and bc, ab and ca, or bc and ca.
                Vector3 start = ab ? Waterline(a, b) : Waterline(b, c);
                Vector3 end = bc && ab ? Waterline(b, c) : Waterline(c, a);
                // Drops segments shorter than about 0.19 units, which also keeps CoastSegment's
                // inverse length finite.
                if ((start - end).sqrMagnitude < 0.035f) continue;

                contour.Add(new(new(start.x, start.z), new(end.x, end.z)));
                // Horizontal unit directions from the object's centre. These point seaward for a
                // coast that surrounds its centre.
                var radial = start - center; radial = new Vector3(radial.x, 0f, radial.z).normalized;
                var radialEnd = end - center; radialEnd = new Vector3(radialEnd.x, 0f, radialEnd.z).normalized;
                float startAngle = Mathf.Atan2(radial.z, radial.x) * Mathf.Rad2Deg;
                float endAngle = Mathf.Atan2(radialEnd.z, radialEnd.x) * Mathf.Rad2Deg;
                float startAngleUv = startAngle / 24f;
                // u is in degrees divided by 24. The end uses DeltaAngle to avoid the jump at
                // ±180°. For example, 170° to -170° maps to 7.08 through 7.92 rather than to
                // -7.08.
                float endAngleUv = startAngleUv + Mathf.DeltaAngle(startAngle, endAngle) / 24f;
                // Both ribbons push four vertices per segment in the same order, so one UV list
                // and one index list serve both meshes.
                int vertex = uvs.Count;
                if (shorelineMaterial != null)
                {
                    // Each ribbon starts 0.15 inland and reaches ShoreSpan seaward, or a varying
                    // FoamWidth in the fallback.
                    points.Add(start - radial * 0.15f); points.Add(end - radialEnd * 0.15f);
                    points.Add(start + radial * (dynamicShore ? ShoreSpan : FoamWidth(startAngle)));
                    points.Add(end + radialEnd * (dynamicShore ? ShoreSpan : FoamWidth(endAngle)));
                }
                if (submergedReefMaterial != null)
                {
                    // The reef starts 0.2 inland and 0.31 below the waterline, then slopes to
                    // ReefEdge.
                    submerged.Add(start - radial * 0.2f - Vector3.up * 0.31f);
                    submerged.Add(end - radialEnd * 0.2f - Vector3.up * 0.31f);
                    submerged.Add(ReefEdge(start, radial, startAngle, center));
                    submerged.Add(ReefEdge(end, radialEnd, endAngle, center));
                }
                uvs.Add(new(startAngleUv, 0f)); uvs.Add(new(endAngleUv, 0f));
                uvs.Add(new(startAngleUv, 1f)); uvs.Add(new(endAngleUv, 1f));
                // Chooses the winding so the quad faces upward whichever way the segment runs.
                if (Vector3.Cross(radial, end - start).y >= 0f)
                    indices.AddRange([vertex, vertex + 2, vertex + 1, vertex + 1, vertex + 2, vertex + 3]);
                else
                    indices.AddRange([vertex, vertex + 1, vertex + 2, vertex + 1, vertex + 3, vertex + 2]);
            }
            if (contour.Count == 0) continue;
            Transform foam = null;
            if (points.Count > 0)
            {
                Mesh mesh = MeshData("Deep.WaterlineRibbon", points.ToArray(), uvs.ToArray(), indices.ToArray());
                foam = RenderMesh($"{filter.name} · 海浪泡沫", mesh, shorelineMaterial);
            }
            Transform reef = null;
            if (submerged.Count > 0)
            {
                Mesh mesh = MeshData("Deep.SubmergedShelf", submerged.ToArray(), uvs.ToArray(), indices.ToArray());
                reef = RenderMesh($"{filter.name} · 水下岩架", mesh, submergedReefMaterial);
            }
            // Added only for objects that produced at least one segment, which the CoastArea
            // constructor relies on.
            coastAreas.Add(new(contour));
            shorelines.Add(new(filter.transform, foam, reef, center.y));
        }
    }

    /// <summary>
    /// Shelf width ranges from 2.6 to 6.45 and depth from 0.96 to 2.42. Both vary with angle and
    /// with the object's position, so nearby coasts differ.
    /// </summary>
    private static Vector3 ReefEdge(Vector3 waterline, Vector3 radial, float angle, Vector3 origin)
    {
        float radians = angle * Mathf.Deg2Rad;
        float ledge = 0.5f + 0.5f * Mathf.Sin(radians * 5f + origin.x * 0.17f);
        float slope = 0.5f + 0.5f * Mathf.Cos(radians * 9f + origin.z * 0.09f);
        float width = 2.6f + ledge * 2.23f + slope * 1.62f;
        float depth = 0.96f + ledge * 0.88f + slope * 0.58f;
        return waterline + radial * width - Vector3.up * depth;
    }

    /// <summary>
    /// Fallback foam width ranges from about 1.24 to 2.96 as the angle goes around the coast.
    /// </summary>
    private static float FoamWidth(float angle)
    {
        float curve = angle * Mathf.Deg2Rad;
        return 2.1f + 0.61f * Mathf.Sin(curve * 5f) + 0.25f * Mathf.Cos(curve * 13f);
    }

    /// <summary>
    /// A vertex exactly at sea level counts as above the water.
    /// </summary>
    private bool CrossesSea(Vector3 a, Vector3 b) => a.y < seaLevel != b.y < seaLevel;

    /// <summary>
    /// Only called on edges that CrossesSea accepted, so the endpoints' heights differ and the
    /// division is defined. The point is lifted 0.055 above the sea.
    /// </summary>
    private Vector3 Waterline(Vector3 a, Vector3 b)
    {
        Vector3 point = Vector3.Lerp(a, b, (seaLevel - a.y) / (b.y - a.y));
        point.y = seaLevel + 0.055f;
        return point;
    }

    /// <summary>
    /// Every renderer skips shadows, probes and motion vectors. Parenting defaults to root.
    /// </summary>
    private Transform RenderMesh(string name, Mesh mesh, Material material, Transform parent = null)
    {
        GameObject body = new(name);
        body.transform.SetParent(parent != null ? parent : root, false);
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = body.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        return body.transform;
    }

    /// <summary>
    /// Registers the mesh so Dispose destroys it.
    /// </summary>
    private Mesh MakeMesh(string name)
    {
        Mesh mesh = new() { name = name };
        assets.Add(mesh);
        return mesh;
    }

    private Mesh MeshData(string name, Vector3[] vertices, Vector2[] uv, int[] triangles)
    {
        Mesh mesh = MakeMesh(name);
        mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles; mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Includes the emissive map so Scroll also moves the emissive layer set by MakeStableSurface.
    /// </summary>
    private static readonly string[] TextureProperties = ["_UnlitColorMap", "_BaseColorMap", "_MainTex", "_EmissiveColorMap"];

    /// <summary>
    /// Texture-less Unlit/Texture is swapped for Unlit/Color. With a template the material copies
    /// it, otherwise the shader. Culling defaults to off, and the result is registered for
    /// disposal.
    /// </summary>
    private Material MakeMaterial(Shader shader, string name, Color tint, Texture2D texture = null, Material template = null)
    {
        if (texture == null && shader.name == "Unlit/Texture") shader = Shader.Find("Unlit/Color") ?? shader;
        Material material = template != null ? new(template) : new(shader);
        material.name = name;
        material.enableInstancing = true;
        SetColor(material, "_UnlitColor", tint);
        SetColor(material, "_BaseColor", tint);
        SetColor(material, "_Color", tint);
        SetFloat(material, "_CullMode", (float)CullMode.Off);
        SetFloat(material, "_CullModeForward", (float)CullMode.Off);
        SetFloat(material, "_Smoothness", 0.34f);
        if (texture != null)
        {
            SetTexture(material, "_UnlitColorMap", texture);
            SetTexture(material, "_BaseColorMap", texture);
            SetTexture(material, "_MainTex", texture);
        }
        assets.Add(material);
        return material;
    }

    /// <summary>
    /// For HDRP/Unlit, most of the brightness comes from an emissive map at 0.91 over a base of
    /// 0.1, with indirect lighting excluded. SetSkyBrightness later scales these two colours.
    /// </summary>
    private Material MakeStableSurface(Shader shader, string name, Texture2D texture)
    {
        Material material = MakeMaterial(shader, name, Color.white, texture);
        if (shader.name != "HDRP/Unlit" || !material.HasProperty("_EmissiveColorMap")) return material;

        SetColor(material, "_UnlitColor", new(0.10f, 0.10f, 0.10f, 1f));
        SetColor(material, "_EmissiveColor", new(0.91f, 0.91f, 0.91f, 1f));
        SetColor(material, "_EmissiveColorLDR", Color.white);
        SetFloat(material, "_EmissiveExposureWeight", 0f);
        SetFloat(material, "_IncludeIndirectLighting", 0f);
        SetTexture(material, "_EmissiveColorMap", texture);
        material.EnableKeyword("_EMISSIVE_COLOR_MAP");
        return material;
    }

    /// <summary>
    /// Returns a material from the loaded scene that uses the given shader and is transparent with
    /// fog and without alpha test, skipping materials named with the "Deep." prefix. One specific
    /// name wins immediately; otherwise the first alpha-blend match is used, or null.
    /// </summary>
    internal static Material FindTransparentTemplate(Shader shader)
    {
        Material alphaBlendTemplate = null;
        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (material.name.StartsWith("Deep.", StringComparison.Ordinal) ||
                material.shader != shader || !material.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT") ||
                !material.IsKeywordEnabled("_ENABLE_FOG_ON_TRANSPARENT") || material.IsKeywordEnabled("_ALPHATEST_ON"))
                continue;

            if (material.name == "RainParticle 1") return material;

            if (alphaBlendTemplate == null &&
                material.HasProperty("_BlendMode") && Mathf.Approximately(material.GetFloat("_BlendMode"), 0f))
                alphaBlendTemplate = material;
        }
        return alphaBlendTemplate;
    }

    /// <summary>
    /// Overlays use the transparent template when there is one, so they inherit its HDRP
    /// transparency state.
    /// </summary>
    private Material MakeOverlay(Shader shader, string name, Texture2D texture) => ConfigureOverlay(MakeMaterial(shader, name, Color.white, texture, transparentTemplate));

    /// <summary>
    /// Outside HDRP only the queue changes. In HDRP it sets alpha blending with
    /// One/OneMinusSrcAlpha, turns off depth writes and disables the depth and motion passes.
    /// Callers often raise the queue afterwards.
    /// </summary>
    internal static Material ConfigureOverlay(Material material)
    {
        material.renderQueue = (int)RenderQueue.Transparent;
        if (!material.shader.name.StartsWith("HDRP/", StringComparison.Ordinal)) return material;

        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.EnableKeyword("_ENABLE_FOG_ON_TRANSPARENT");
        SetFloat(material, "_EnableFogOnTransparent", 1f);
        SetFloat(material, "_SurfaceType", (float)SurfaceType.Transparent);
        SetFloat(material, "_BlendMode", (float)UnityEngine.Rendering.HighDefinition.BlendMode.Alpha);
        SetFloat(material, "_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
        SetFloat(material, "_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        SetFloat(material, "_AlphaSrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
        SetFloat(material, "_AlphaDstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        SetFloat(material, "_ZTestDepthEqualForOpaque", (float)CompareFunction.LessEqual);
        SetFloat(material, "_ZTestTransparent", (float)CompareFunction.LessEqual);
        SetFloat(material, "_ZWrite", 0f);
        SetFloat(material, "_TransparentZWrite", 0f);
        material.SetShaderPassEnabled("DepthForwardOnly", false);
        material.SetShaderPassEnabled("DepthOnly", false);
        material.SetShaderPassEnabled("MotionVectors", false);
        material.SetShaderPassEnabled("TransparentDepthPrepass", false);
        material.SetShaderPassEnabled("TransparentDepthPostpass", false);
        return material;
    }

    /// <summary>
    /// Properties the shader lacks are skipped, so the same setup runs on HDRP and built-in
    /// shaders.
    /// </summary>
    private static void SetColor(Material material, string property, Color value)
    {
        if (material.HasProperty(property)) material.SetColor(property, value);
    }

    private static void SetFloat(Material material, string property, float value)
    {
        if (material.HasProperty(property)) material.SetFloat(property, value);
    }

    private static void SetTexture(Material material, string property, Texture value)
    {
        if (material.HasProperty(property)) material.SetTexture(property, value);
    }

    /// <summary>
    /// Sets an absolute offset, so callers pass a value derived from time rather than a step.
    /// </summary>
    private static void Scroll(Material material, Vector2 offset)
    {
        foreach (string property in TextureProperties)
            if (material.HasProperty(property)) material.SetTextureOffset(property, offset);
    }

    /// <summary>
    /// The plain surface uses a 48-by-48 grid spaced by OceanAxis, which is dense near the centre.
    /// The wave surface uses 113 custom positions per axis, with UVs solved so the baked texture
    /// lines up with the plain mapping.
    /// </summary>
    private Mesh OceanSurface(float radius, bool waves)
    {
        if (!waves)
            return Grid("Deep.SeaSurface", 48, 48, (u, v) => new(OceanAxis(u, radius), 0f, 43f + OceanAxis(v, radius)), false);

        float shelf = Mathf.Min(154f, radius * 0.42f);
        float[] position = new float[113], nominal = new float[113];
        for (int i = 0; i < 113; i++)
        {
            int index = i - 56;
            float magnitude = Mathf.Abs(index);
            // For radius 650, the shelf is 154: index 24 lies at 77, index 52 at about 318, and
            // index 56 at 650.
            float value = magnitude <= 48f ? shelf * magnitude / 48f :
                Mathf.Lerp(shelf, radius, Mathf.Pow((magnitude - 48f) / 8f, 1.6f));
            position[i] = Mathf.Sign(index) * value;
            float low = 0f, high = 1f;
            // OceanAxis increases monotonically, so bisection finds the uv that maps to this
            // position. Eighteen halvings give about 4e-6 precision.
            for (int iteration = 0; iteration < 18; iteration++)
            {
                float nominalUv = (low + high) * 0.5f;
                if (OceanAxis(nominalUv, radius) < position[i]) low = nominalUv; else high = nominalUv;
            }
            nominal[i] = (low + high) * 0.5f;
        }

        Mesh mesh = Grid("Deep.SeaSurface", 112, 112, (u, v) => new(
            position[Mathf.RoundToInt(u * 112f)], 0f, 43f + position[Mathf.RoundToInt(v * 112f)]), false);
        Vector2[] undistortedUvs = new Vector2[113 * 113];
        for (int z = 0; z < 113; z++)
            for (int x = 0; x < 113; x++)
                undistortedUvs[z * 113 + x] = new(nominal[x], nominal[z]);
        mesh.uv = undistortedUvs;
        // Covers the full disc with a thin height.
        mesh.bounds = new(mesh.bounds.center, new(radius * 2f, 1.6f, radius * 2f));
        return mesh;
    }

    /// <summary>
    /// Maps uv 0..1 to -radius..radius on a cubic curve. For uv 0.75 and radius 650, the result is
    /// 650 × (0.085 + 0.10375) ≈ 122.7.
    /// </summary>
    private static float OceanAxis(float uv, float radius)
    {
        float signed = uv * 2f - 1f;
        return radius * (0.17f * signed + 0.83f * signed * signed * signed);
    }

    /// <summary>
    /// Unit sphere with 64 columns and 32 rows, phi running from the bottom pole to the top. It is
    /// wound inward because the viewer sits inside.
    /// </summary>
    private Mesh Dome()
    {
        return Grid("Deep.CloudCanopy", 64, 32, (u, v) =>
        {
            float theta = u * Mathf.PI * 2f, phi = (v - 0.5f) * Mathf.PI;
            // Max guards against small negative cosines at the poles.
            float radius = Mathf.Max(0f, Mathf.Cos(phi));
            return new(Mathf.Cos(theta) * radius, Mathf.Sin(phi), Mathf.Sin(theta) * radius);
        }, true);
    }

    /// <summary>
    /// A 90 by 40 quad in the XY plane, turned toward the viewer by TickHeatGlow.
    /// </summary>
    private Mesh GlowQuad() => MeshData("Deep.HeatGlowQuad", [
        new(-45f, -20f, 0f), new(45f, -20f, 0f), new(-45f, 20f, 0f), new(45f, 20f, 0f)
    ], [Vector2.zero, Vector2.right, Vector2.up, Vector2.one], [0, 1, 2, 1, 3, 2]);

    /// <summary>
    /// Variants 0 and 2 get a finer grid. Radius grows from about 12.5 at the base to about 45 at
    /// the top, before the width factor and ripples.
    /// </summary>
    private Mesh Funnel(int variant, float height, bool detailed)
    {
        float seed = variant * 1.917f, width = FunnelWidth(variant);
        bool finer = variant is 0 or 2;
        int columns = detailed ? finer ? 34 : 28 : finer ? 28 : 22;
        int rows = detailed ? finer ? 17 : 14 : finer ? 14 : 11;
        return Grid($"Deep.Funnel{variant}", columns, rows, (u, v) =>
        {
            float angle = u * Mathf.PI * 2f;
            float radius = 8.4f + 4.1f * Mathf.Exp(-v * 20f) + 4.8f * v + (32f + 5.5f * Mathf.Sin(seed + 0.3f)) * Mathf.Pow(v, 2.55f);
            float sway = 0.089f * Mathf.Sin(angle * 3f - 17f * v + seed) + 0.042f * Mathf.Cos(angle * 5f - 28f * v + seed) + 0.029f * Mathf.Sin(angle * 2f + 8f * v - seed);
            radius *= width * (1f + sway);
            // The centreline bends with height in X and Z, so each funnel leans and curves
            // differently.
            float x = v * (5.6f * Mathf.Sin(v * 5.2f + seed) + v * (12f + 11f * Mathf.Sin(seed)));
            float z = v * (8.8f * Mathf.Sin(v * 5.8f + seed) - v * (8f + 6f * Mathf.Cos(seed)));
            float taper = 1f + v * v * (0.085f * Mathf.Sin(angle * 2f + seed) + 0.037f * Mathf.Cos(angle * 5f - seed));
            // The bottom ring is pushed 0.24 below the anchor so the base dips into the water.
            float y = v == 0f ? -0.24f : v * height * taper;
            return new(Mathf.Cos(angle) * radius + x, y, Mathf.Sin(angle) * radius + z);
        }, false);
    }

    /// <summary>
    /// Radius grows from about 173 at the base to about 243 near the top, over a height of -2 to
    /// 261. Raggedness and drift only apply above the middle.
    /// </summary>
    private Mesh LandmarkCycloneMesh(bool detailed)
    {
        return Grid("Deep.LandmarkFunnel", detailed ? 52 : 40, detailed ? 35 : 28, (u, v) =>
        {
            float angle = u * Mathf.PI * 2f;
            float lift = Mathf.SmoothStep(0f, 1f, (v - 0.49f) / 0.48f);
            float radius = 163f + 10f * Mathf.Exp(-v * 16f) + 29f * v + 51f * lift;
            float rope = 0.022f * Mathf.Sin(3f * angle - 12f * v) + 0.014f * Mathf.Cos(7f * angle - 25f * v);
            float ragged = lift * (0.078f * Mathf.Sin(3f * angle - 6f * v) + 0.043f * Mathf.Cos(5f * angle - 12f * v));
            radius *= 1f + rope + ragged;
            float drift = lift * (13f * Mathf.Sin(2f * angle - 3f * v) + 9f * Mathf.Cos(5f * angle + 5f * v));
            return new(Mathf.Cos(angle) * radius, -2f + v * 263f + drift, Mathf.Sin(angle) * radius);
        }, false);
    }

    /// <summary>
    /// Variant 0 and any unlisted index use a width of 1.
    /// </summary>
    private static float FunnelWidth(int variant) => variant switch { 1 => 0.73f, 2 => 0.91f, 3 => 0.8f, 4 => 1.03f, 5 => 0.79f, 6 => 0.92f, _ => 1f };

    /// <summary>
    /// Builds (columns+1) × (rows+1) vertices with UVs at grid fractions. Each cell becomes two
    /// triangles, and `inward` reverses their winding.
    /// </summary>
    private Mesh Grid(string name, int columns, int rows, Func<float, float, Vector3> sample, bool inward)
    {
        int width = columns + 1;
        var vertices = new Vector3[width * (rows + 1)];
        var uvs = new Vector2[vertices.Length];
        var triangles = new int[columns * rows * 6];
        for (int z = 0; z <= rows; z++)
        {
            for (int x = 0; x <= columns; x++)
            {
                int vertex = z * width + x;
                Vector2 uv = new((float)x / columns, (float)z / rows);
                vertices[vertex] = sample(uv.x, uv.y); uvs[vertex] = uv;
                // The last row and column only add vertices, since their cells would reach past
                // the grid.
                if (z == rows || x == columns) continue;
                int triangle = (z * columns + x) * 6, lowerLeft = vertex, upperLeft = vertex + width;
                triangles[triangle] = lowerLeft;
                triangles[triangle + 1] = inward ? lowerLeft + 1 : upperLeft;
                triangles[triangle + 2] = inward ? upperLeft : lowerLeft + 1;
                triangles[triangle + 3] = lowerLeft + 1;
                triangles[triangle + 4] = inward ? upperLeft + 1 : upperLeft;
                triangles[triangle + 5] = inward ? upperLeft : upperLeft + 1;
            }
        }
        return MeshData(name, vertices, uvs, triangles);
    }

    /// <summary>
    /// Five partial spray arcs of 11 samples each, two vertices per sample, at radii of roughly 10
    /// to 19 units before scaling.
    /// </summary>
    private Mesh Foam()
    {
        var vertices = new Vector3[5 * 11 * 2];
        var uvs = new Vector2[vertices.Length];
        var triangles = new int[5 * 10 * 6];
        for (int band = 0; band < 5; band++)
        {
            for (int sample = 0; sample <= 10; sample++)
            {
                float u = sample / 10f;
                // Each band starts 1.72 radians further around and spans 1.82 radians for the
                // first three bands or 1.15 for the last two.
                float angle = band * 1.72f + u * (band < 3 ? 1.82f : 1.15f);
                float center = 10.1f + band * 1.43f + (1.9f + band * 0.72f) * u + 0.72f * Mathf.Sin(u * 9f + band * 2.2f);
                // Width falls to zero at both ends of each arc, tapering the spray.
                float width = Mathf.Sin(u * Mathf.PI) * (band < 3 ? 2.34f : 1.61f);
                Vector3 radial = new(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                int vertex = (band * 11 + sample) * 2;
                vertices[vertex] = radial * (center - width); vertices[vertex + 1] = radial * (center + width);
                uvs[vertex] = new(u, 0f); uvs[vertex + 1] = new(u, 1f);
                if (sample == 10) continue;
                int triangle = (band * 10 + sample) * 6;
                triangles[triangle] = vertex; triangles[triangle + 1] = vertex + 2; triangles[triangle + 2] = vertex + 1;
                triangles[triangle + 3] = vertex + 1; triangles[triangle + 4] = vertex + 2; triangles[triangle + 5] = vertex + 3;
            }
        }
        return MeshData("Deep.SprayArcs", vertices, uvs, triangles);
    }

    /// <summary>
    /// The pattern is centred near uv (0.55, 0.57). With shallow water, alpha is baked from coast
    /// distance using the same OceanAxis mapping and 43-unit Z offset as the surface mesh.
    /// </summary>
    private Texture2D MakeOceanTexture(bool dynamicWaves)
    {
        Color deep = new(0.026f, 0.096f, 0.105f), blue = new(0.071f, 0.21f, 0.219f), foam = new(0.362f, 0.49f, 0.458f), core = new(0.114f, 0.253f, 0.218f), shelf = new(0.157f, 0.32f, 0.277f), horizon = new(0.158f, 0.246f, 0.222f);
        return Texture("Deep.OceanGradient", 512, 512, TextureWrapMode.Clamp, (u, v) =>
        {
            float x = (u - 0.55f) * 2f, z = (v - 0.57f) * 2f, distance = Mathf.Sqrt(x * x + z * z), angle = Mathf.Atan2(z, x) + distance * 11.6f;
            float broad = Mathf.PerlinNoise(u * 11f + 7f, v * 9f + 20f);
            float warpU = Mathf.PerlinNoise(u * 25f + 17f, v * 24f + 6f), warpV = Mathf.PerlinNoise(u * 21f + 48f, v * 25f + 22f);
            float px = u + (warpU - 0.5f) * 0.017f, pv = v + (warpV - 0.5f) * 0.014f;
            float rippleField = Mathf.PerlinNoise(px * 34f + pv * 9f, pv * 38f - px * 12f);
            float streakField = Mathf.PerlinNoise(px * 62f + pv * 29f + rippleField * 1.4f, pv * 116f - px * 27f + warpV * 1.6f);
            float broken = Mathf.PerlinNoise(px * 39f + pv * 12f, pv * 57f + px * 15f);
            float tension = 0.5f + 0.5f * Mathf.Sin(16f * distance + Mathf.Sin(angle * 3f) * 2f);
            float fracture = 0.5f + 0.5f * Mathf.Sin(46f * distance - 3f * angle + broad * 3.8f);
            float cyclone = Mathf.Pow(tension, 4f) * Mathf.Exp(-distance * 3.2f) * (0.07f + 0.16f * broad) * (0.56f + 0.44f * fracture);
            // With dynamic waves the base is flatter and the foam streaks are skipped below.
            float water = dynamicWaves ? 0.38f + rippleField * 0.09f + broad * 0.14f : Mathf.Clamp01(0.17f + rippleField * 0.26f + streakField * 0.36f + broad * 0.13f);
            Color value = Color.Lerp(deep, blue, water);
            value = Color.Lerp(value, core, cyclone * (dynamicWaves ? 0.31f : 1f));
            float streak = Mathf.Pow(Mathf.Clamp01((streakField - 0.52f) * 2.8f), 2.25f);
            streak *= Mathf.SmoothStep(0f, 1f, (broken - 0.37f) * 3.35f);
            if (!dynamicWaves) value = Color.Lerp(value, foam, streak * (0.24f + broad * 0.36f));
            float farVeil = Mathf.SmoothStep(0f, 1f, (distance - 0.33f) * 2.05f);
            value = Color.Lerp(value, horizon, farVeil);
            if (shallowWater)
            {
                Vector2 waterPoint = new(OceanAxis(u, horizonRadius), OceanAxis(v, horizonRadius));
                Vector2 local = waterPoint + new Vector2(0f, 43f);
                float coastDistanceSquared = float.PositiveInfinity;
                foreach (CoastArea area in coastAreas)
                    coastDistanceSquared = Mathf.Min(coastDistanceSquared, area.DistanceSquared(local));
                // Clarity is 0 at the waterline and 1 at 8.5 units or more. Alpha moves from about
                // 0.23–0.37 at the shore to fully opaque.
                float clarity = Mathf.SmoothStep(0, 1, Mathf.Sqrt(coastDistanceSquared) / CoastArea.WaterClarityRange);
                float sand = 1f - clarity;
                value = Color.Lerp(value, shelf, sand * (0.37f + 0.20f * streakField));
                value.a = Mathf.Lerp(0.23f + 0.14f * streakField, 1f, clarity);
                float seaDistance = waterPoint.magnitude / horizonRadius;
                // Alpha also fades out between 0.63 and 0.88 of the horizon radius, reaching half
                // at about 0.755.
                value.a *= 1f - Mathf.SmoothStep(0f, 1f, (seaDistance - 0.63f) / 0.25f);
            }
            return value;
        });
    }

    private Texture2D MakeWaveSlopes(){return Texture("Deep.PeriodicWaterNormals",128,128,TextureWrapMode.Repeat,(u,v)=>{
        // Built only from integer-frequency sines of a full turn, so the height field tiles
        // seamlessly under Repeat wrapping.
        static float height(float u,float v){float a=u*Mathf.PI*2f,b=v*Mathf.PI*2f;return .035f*Mathf.Sin(a+2f*b+.46f*Mathf.Sin(2f*a-b))+.024f*Mathf.Cos(3f*a-b+.24f*Mathf.Sin(a+3f*b))+.014f*Mathf.Sin(2f*a+5f*b+1.83f)+.007f*Mathf.Cos(7f*a-4f*b+.8f)+.005f*Mathf.Sin(9f*a+2f*b-1.28f);}
        // Central differences over ±0.002 in uv give the slopes. They are clamped and stored as
        // 0.5 ± 0.47 in red and green, with height in blue, in a linear texture.
        float dx=(height(u+.002f,v)-height(u-.002f,v))*954.92957f,dz=(height(u,v+.002f)-height(u,v-.002f))*954.92957f;
        return new(.5f+.47f*Mathf.Clamp(dx,-1,1),.5f+.47f*Mathf.Clamp(dz,-1,1),Mathf.Clamp01(.5f+height(u,v)*7f),1);},true);}
    /// <summary>
    /// u wraps around the coast and v runs seaward. Terrace bands darken toward v = 1.
    /// </summary>
    private Texture2D MakeReefTexture()
    {
        Color crevice = new(0.061f, 0.119f, 0.118f), planes = new(0.26f, 0.382f, 0.333f);
        return Texture("Deep.ReefSlate", 128, 64, TextureWrapMode.Repeat, (u, v) =>
        {
            float angle = u * Mathf.PI * 2f, cx = Mathf.Cos(angle), cz = Mathf.Sin(angle);
            float fold = Mathf.PerlinNoise(15f + cx * 5f + v * 4f, 7f + cz * 5f + v * 11f);
            float grain = Mathf.PerlinNoise(43f + cx * 2f, 37f + cz * 2f + v * 6f);
            float terrace = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(v * 34f + fold * 5f + cz * 2f), 3.4f);
            return Color.Lerp(crevice, planes, Mathf.Clamp01((0.22f + grain * 0.49f + terrace * 0.46f) * (1f - v * 0.46f)));
        });
    }

    /// <summary>
    /// v is the radius on the abyss disc, so alpha fades out between 0.65 and 0.98 toward its rim.
    /// </summary>
    private Texture2D MakeAbyssTexture()
    {
        Color trench = new(0.020f, 0.047f, 0.060f), current = new(0.037f, 0.100f, 0.098f);
        return Texture("Deep.UnderwaterDarkness", 128, 128, TextureWrapMode.Clamp, (u, v) =>
        {
            Color depths = Color.Lerp(trench, current, Mathf.PerlinNoise(u * 13f + 8f, v * 16f + 9f) * 0.66f);
            depths.a = 1f - Mathf.SmoothStep(0f, 1f, (v - 0.65f) / 0.33f);
            return depths;
        });
    }

    /// <summary>
    /// v below 0.5 is the lower hemisphere and gets only a horizon-to-sea gradient. Above that,
    /// noise is sampled on the dome's projected circle so u wraps without a seam.
    /// </summary>
    private Texture2D MakeCloudTexture()
    {
        Color horizon = new(0.282f, 0.373f, 0.329f);
        Color cloud = new(0.081f, 0.143f, 0.143f);
        Color lowStorm = new(0.252f, 0.326f, 0.22f);
        Color upperStorm = new(0.088f, 0.153f, 0.164f);
        Color bottom = new(0.063f, 0.169f, 0.178f);
        const float bandCompression = 4.3f;
        return Texture("Deep.StormSky", 512, 256, TextureWrapMode.Clamp, (u, v) =>
        {
            const float twoPi = Mathf.PI * 2f;
            float angle = u * twoPi;
            float hemisphere = v * 2f - 1f;
            float altitude = Mathf.Max(0f, hemisphere);
            if (hemisphere < 0f)
            {
                float atsea = Mathf.SmoothStep(0f, 1f, -hemisphere * 4.4f);
                return Color.Lerp(horizon, bottom, atsea);
            }
            float radius = Mathf.Cos(altitude * Mathf.PI * 0.5f);
            float domeX = Mathf.Cos(angle) * radius, domeZ = Mathf.Sin(angle) * radius;
            float stratus = Mathf.PerlinNoise(domeX * 2.8f + 41f, domeZ * 2.8f + altitude * bandCompression + 19f);
            float core = Mathf.PerlinNoise(domeX * 4.1f + stratus * 1.65f + 15f, domeZ * 4.1f + altitude * 3.8f + 8f);
            float tendril = Mathf.PerlinNoise(domeX * 11f + altitude * 5.2f + 22f, domeZ * 11f + stratus * 2.5f + 31f);

            float phase = 0.5f + 0.5f * Mathf.Sin(altitude * 37f + core * 8.5f + domeX * 2.4f + stratus * 3.2f);
            float veil = Mathf.SmoothStep(0f, 1f, (altitude - 0.16f) * 1.95f);
            const float occupied = 0.87f;
            Color mass = Color.Lerp(lowStorm, upperStorm, veil);
            Color sky = Color.Lerp(mass, cloud, Mathf.SmoothStep(0f, 1f, (core - 0.23f) * 1.82f + tendril * 0.21f + phase * 0.26f) * occupied);

            Color warm = new(0.419f, 0.458f, 0.294f);
            float tops = Mathf.Pow(Mathf.Clamp01((core - 0.32f) * 2f), 2.4f);
            // Fades into the horizon colour near altitude 0, fully released by about 0.156.
            sky = Color.Lerp(Color.Lerp(sky, warm, tops * (0.33f + 0.46f * tendril) * (1f - veil * 0.66f)), horizon, 1f - Mathf.SmoothStep(0f, 1f, altitude * 6.4f));
            return sky;
        });
    }

    /// <summary>
    /// A 2048-by-1024 equirectangular sky with a faint haze band near the horizon row and 390
    /// stars. Wrap repeats in U and clamps in V.
    /// </summary>
    private Texture2D MakeOrbitSkyTexture()
    {
        var pixels = new Color32[2048 * 1024];
        var summitHaze = new float[2048];
        for (int x = 0; x < 2048; x++)
        {
            float angle = x / 2048f * Mathf.PI * 2f;
            summitHaze[x] = 0.91f + 0.06f * Mathf.Cos(angle) + 0.03f * Mathf.Sin(angle * 3f);
        }

        for (int y = 0; y < 1024; y++)
        {
            float altitude = y / 1023f;
            float zenithGlow = 1f - Mathf.SmoothStep(0f, 1f, (altitude - 0.31f) / 0.16f);
            for (int x = 0; x < 2048; x++)
            {
                float arc = (altitude - 0.479f) * 180f + (summitHaze[x] - 0.91f) * 9f;
                float horizonHaze = Mathf.Exp(-Mathf.Abs(arc) / (arc >= 0f ? 4.1f : 2.2f)) * summitHaze[x];
                // Byte values stay small so the sky is nearly black apart from the haze.
                pixels[y * 2048 + x] = new((byte)(1f + 5f * horizonHaze + 2f * zenithGlow),
                    (byte)(1f + 20f * horizonHaze + 6f * zenithGlow), (byte)(2f + 20f * horizonHaze + 8f * zenithGlow), 255);
            }
        }

        var random = new System.Random(423);
        for (int i = 0; i < 390; i++)
        {
            int x = random.Next(1, 2047);
            // Taking asin of a uniform sine spreads stars evenly over the upper hemisphere's area
            // instead of crowding the pole.
            double latitude = Math.Asin(0.025 + 0.97 * random.NextDouble());
            int y = (int)((0.5 + latitude / Math.PI) * 1023);
            byte brightness = (byte)Mathf.Lerp(53f, 219f, Mathf.Pow((float)random.NextDouble(), 2.55f));
            pixels[y * 2048 + x] = new((byte)(brightness * 0.90f), (byte)(brightness * 0.95f), brightness, 255);
        }

        var texture = new Texture2D(2048, 1024, TextureFormat.RGB24, true) { name = "Deep.OrbitStarAtlas" };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapModeU = TextureWrapMode.Repeat;
        texture.wrapModeV = TextureWrapMode.Clamp;
        texture.SetPixels32(pixels);
        // Uploads with mipmaps and drops the CPU copy.
        texture.Apply(true, true);
        assets.Add(texture);
        return texture;
    }

    /// <summary>
    /// Alpha falls off radially with a noisy edge and also fades at the very rim.
    /// </summary>
    private Texture2D MakeOrbitCloudTexture()
    {
        return Texture("Deep.OrbitCloudDeck", 256, 256, TextureWrapMode.Clamp, (u, v) =>
        {
            float radius = new Vector2((u - 0.5f) * 2f, (v - 0.5f) * 2f).magnitude;
            float broad = Mathf.PerlinNoise(u * 4f + 27f, v * 5f + 91f);
            float fold = Mathf.PerlinNoise(u * 5f + broad * 1.2f + 16f, v * 8f + 37f);
            float grain = Mathf.PerlinNoise(u * 17f + 3f, v * 23f + 42f);
            float cloud = Mathf.SmoothStep(0f, 1f, (fold * 0.8f + grain * 0.2f - 0.16f) / 0.67f);
            Color color = Color.Lerp(new(0.065f, 0.110f, 0.115f), new(0.220f, 0.320f, 0.270f), cloud);
            float edge = Mathf.SmoothStep(0f, 1f, (radius - 0.42f + (fold - 0.5f) * 0.19f) / 0.56f);
            float centerFade = Mathf.SmoothStep(0f, 1f, (1f - radius) / 0.13f);
            color.a = (1f - edge) * centerFade * (0.7f + 0.27f * cloud);
            return color;
        });
    }

    /// <summary>
    /// u wraps around the funnel via cosine and sine, so it is seamless, and v runs from base to
    /// top. The base is whitened near v = 0, alpha fades toward the top, and a thin dark band at
    /// the water contact follows.
    /// </summary>
    private Texture2D MakeCycloneTexture()
    {
        Color shadow = new(0.059f, 0.127f, 0.104f), water = new(0.185f, 0.316f, 0.251f), foot = new(0.61f, 0.72f, 0.64f), crown = new(0.191f, 0.282f, 0.205f);
        var texture = Texture("Deep.FunnelRibbons", 128, 128, TextureWrapMode.Repeat, (u, v) =>
        {
            float angle = u * Mathf.PI * 2f, cx = Mathf.Cos(angle), cz = Mathf.Sin(angle);
            float broken = Mathf.PerlinNoise(cx * 5.4f + 9f, cz * 5.4f + v * 11.4f + 11f);
            float shell = Mathf.PerlinNoise(cx * 2.3f + 7f, cz * 2.3f + v * 4.7f + 12f);
            float rope = 0.5f + 0.5f * Mathf.Sin(angle * 3f + v * 24f + shell * 7.2f + broken * 2.3f), cross = 0.5f + 0.5f * Mathf.Cos(angle * 2f - v * 7.8f + shell * 2.5f), helix = 0.5f + 0.5f * Mathf.Cos(angle - v * 2.5f);
            float darkness = 0.09f + shell * 0.43f + helix * 0.17f + Mathf.Pow(rope, 2.4f) * (0.16f + 0.13f * cross);
            Color color = Color.Lerp(shadow, water, darkness);
            float crownness = Mathf.SmoothStep(0f, 1f, (v - 0.56f) / 0.31f);
            color = Color.Lerp(color, crown, crownness * (0.39f + 0.46f * shell));
            float bandedShell = Mathf.SmoothStep(0f, 1f, (broken * 0.62f + rope * 0.38f - 0.32f) / 0.44f);
            color = Color.Lerp(color, foot, Mathf.Exp(-v * 22f) * (0.29f + 0.63f * bandedShell));
            float alpha = 1f - Mathf.SmoothStep(0f, 1f, (v - (0.51f + 0.16f * shell + 0.09f * cross)) / 0.34f);
            float edgeClip = Mathf.Lerp(1f, 0.25f + 0.75f * broken * shell, crownness);
            float contactRoot = Mathf.SmoothStep(0f, 1f, v / (0.031f + 0.013f * shell));
            float contactLightness = Mathf.Lerp(Mathf.Lerp(0.2f, 0.6f, bandedShell), 1f, contactRoot);
            color.a = alpha * (0.7f + 0.18f * helix + 0.09f * rope) * edgeClip * contactLightness;
            return color;
        });
        // V is clamped so the top and bottom do not bleed into each other, while U still repeats
        // around the funnel.
        texture.wrapModeV = TextureWrapMode.Clamp;
        return texture;
    }

    private Texture2D MakeCycloneFootTexture()
    {
        // The sin(u·π)·sin(v·π) factor drives alpha to zero on all four edges of each spray arc.
        return Texture("Deep.OffshoreFoot", 96, 32, TextureWrapMode.Clamp, (u, v) =>
        {
            float breakup = Mathf.PerlinNoise(u * 7.3f + 15f, v * 3.6f + 21f), spray = Mathf.PerlinNoise(u * 21f + 7f, v * 13f + 14f);
            float line = 0.37f + 0.24f * breakup + 0.075f * Mathf.Sin(u * 12f);
            float commotion = Mathf.Exp(-Mathf.Pow((v - line) * (6.7f + 4.8f * spray), 2f));
            float torrent = Mathf.Exp(-Mathf.Pow((v - line - 0.23f) * 8.3f, 2f));
            float edge = Mathf.Sin(u * Mathf.PI) * Mathf.Sin(v * Mathf.PI) * (commotion * (0.28f + 0.42f * spray) + torrent * (0.12f + 0.2f * breakup));
            return new(0.54f + 0.14f * spray, 0.67f + 0.11f * spray, 0.61f + 0.12f * spray, edge);
        });
    }

    private Texture2D MakeLandmarkCycloneTexture()
    {
        Color shadow = new(0.073f, 0.126f, 0.088f), water = new(0.182f, 0.322f, 0.249f), canopy = new(0.190f, 0.230f, 0.128f), spray = new(0.541f, 0.631f, 0.538f);
        // Same layout as the funnel texture: u wraps around and v climbs. It adds a canopy tint
        // toward the top and spray near the base.
        var texture = Texture("Deep.LandmarkFunnelCloud", 256, 256, TextureWrapMode.Repeat, (u, v) =>
        {
            float angle = u * Mathf.PI * 2f, cx = Mathf.Cos(angle), cz = Mathf.Sin(angle);
            float rope = Mathf.PerlinNoise(8.8f + 3.1f * cx + 3.3f * v, 7.3f + 3.1f * cz + 5.6f * v), flow = Mathf.PerlinNoise(13f + 9.4f * cx + 12f * v, 19.8f + 9.4f * cz + 13f * v), burst = Mathf.PerlinNoise(24.9f + 20f * cx + 24f * v, 34.6f + 20f * cz + 23f * v);
            float spiral = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(angle + 40f * v + 0.96f * rope + 0.24f * flow), 6f) * (0.58f + 0.39f * flow);
            Color color = Color.Lerp(shadow, water, 0.19f * rope + 0.72f * spiral + 0.11f * burst);
            float crown = Mathf.SmoothStep(0f, 1f, (v - 0.5f) / 0.33f);
            color = Color.Lerp(color, canopy, crown * (0.36f + 0.53f * rope));
            color = Color.Lerp(color, spray, Mathf.Exp(-v * 34f) * (0.12f + 0.62f * Mathf.Pow(flow, 1.6f)));
            float chaos = Mathf.SmoothStep(0f, 1f, (0.45f * rope + 0.39f * flow + 0.16f * burst - 0.27f) / 0.44f), torn = 0.58f + 0.19f * rope + 0.12f * flow, edge = 1f - Mathf.SmoothStep(0f, 1f, (v - torn) / (1f - torn));
            float contactRoot = Mathf.SmoothStep(0f, 1f, v / (0.024f + 0.01f * flow));
            color.a = edge * Mathf.Lerp(0.89f + 0.09f * spiral, 0.31f + 0.66f * chaos, crown) * Mathf.Lerp(Mathf.Lerp(0.24f, 0.58f, chaos), 1f, contactRoot);
            return color;
        });
        texture.wrapModeV = TextureWrapMode.Clamp;
        return texture;
    }

    private Texture2D MakeRainTexture()
    {
        // A streak that is bright near v = 0 and fades over the rest of its length, with a soft
        // profile across its width.
        return Texture("Deep.FeatheredRaindrop", 16, 48, TextureWrapMode.Clamp, (u, v) =>
        {
            float across = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(u * 2f - 1f)), 1.92f);
            float along = Mathf.SmoothStep(0f, 1f, v * 14f) * (1f - Mathf.SmoothStep(0f, 1f, (v - 0.17f) / 0.83f));
            return new(0.70f, 0.76f, 0.74f, across * along * 0.73f);
        });
    }

    private Texture2D MakeShorelineTexture()
    {
        // v = 0 is the waterline. An incoming foam band sits near 0.14 and a fainter backwash band
        // near 0.43, broken up by noise around the coast.
        Texture2D texture = Texture("Deep.WaveEdgeFoam", 256, 32, TextureWrapMode.Repeat, (u, v) =>
        {
            float angle = u * Mathf.PI * 2f;
            float cx = Mathf.Cos(angle), cz = Mathf.Sin(angle);
            float comingIn = Mathf.PerlinNoise(cx * 7f + 10f, cz * 7f + v * 3.7f + 7f);
            float goingOut = Mathf.PerlinNoise(cx * 15f + 6f, cz * 15f + v * 17f + 8f);
            float comingBand = Mathf.Exp(-Mathf.Pow((v - 0.14f - comingIn * 0.09f) * 9f, 2f));
            float backwash = Mathf.Exp(-Mathf.Pow((v - 0.43f - comingIn * 0.06f) * 11f, 2f));
            float crest = Mathf.SmoothStep(0f, 1f, (goingOut - 0.31f) * 2.7f);
            float anchorAngle = Mathf.PerlinNoise(cx * 3f + 13f, cz * 3f + 23f);
            float anchored = Mathf.SmoothStep(0f, 1f, (comingIn * 0.52f + anchorAngle * 0.48f - 0.36f) * 3.7f);
            float alpha = Mathf.SmoothStep(0f, 1f, v * 14f) * (1f - Mathf.SmoothStep(0f, 1f, (v - 0.52f) * 2.09f))
                * (comingBand * (0.10f + 0.67f * crest) * anchored + backwash * 0.23f * crest * anchorAngle);
            return new(0.56f + crest * 0.16f, 0.65f + crest * 0.14f, 0.6f + crest * 0.14f, alpha);
        });
        texture.wrapModeV = TextureWrapMode.Clamp;
        return texture;
    }

    private Texture2D MakeWavecapTexture()
    {
        // A soft crest along the streak with a fainter trailing band, tapered to zero at both ends
        // in u.
        return Texture("Deep.BrokenWavecap", 96, 24, TextureWrapMode.Clamp, (u, v) =>
        {
            float plume = Mathf.PerlinNoise(u * 6.1f + 13f, v * 2.8f + 7f);
            float spray = Mathf.PerlinNoise(u * 17f + 9f, v * 5.7f + 19f);
            float center = 0.45f + 0.18f * Mathf.Sin(u * Mathf.PI) + (plume - 0.5f) * 0.24f;
            float leading = Mathf.Exp(-Mathf.Pow((v - center) * (9f + spray * 5f), 2f));
            float trailing = Mathf.Exp(-Mathf.Pow((v - center + 0.2f) * 9f, 2f)) * 0.33f;
            float breakup = Mathf.SmoothStep(0f, 1f, (plume - 0.32f) * 2.9f) * (0.26f + spray * 0.74f);
            float along = Mathf.Sin(u * Mathf.PI);
            float alpha = (leading + trailing) * breakup * along * along * 0.93f;
            return new(0.65f + 0.12f * spray, 0.72f + 0.11f * spray, 0.68f + 0.11f * spray, alpha);
        });
    }

    private Texture2D MakeSwellTexture()
    {
        Color troughColor = new(0.025f, 0.072f, 0.087f), crestColor = new(0.32f, 0.46f, 0.47f);
        // Colour blends from trough to crest across v, and alpha vanishes at every edge of the
        // quad.
        return Texture("Deep.NativeSwellFace", 128, 48, TextureWrapMode.Clamp, (u, v) =>
        {
            float smooth = Mathf.PerlinNoise(u * 6.9f + 17f, v * 2.8f + 53f), flow = Mathf.PerlinNoise(u * 14.1f + 29f, v * 6.4f + 6f);
            float center = 0.47f + (smooth - 0.5f) * 0.32f + Mathf.Sin(u * Mathf.PI * 2f) * 0.075f;
            float trough = Mathf.Exp(-Mathf.Pow((v - center + 0.13f) * 5.8f, 2f)), broad = Mathf.Exp(-Mathf.Pow((v - center - 0.10f) * (10f + 3f * flow), 2f));
            Color color = Color.Lerp(troughColor, crestColor, broad / Mathf.Max(0.001f, broad + trough));
            float along = Mathf.Sin(u * Mathf.PI) * Mathf.Sin(v * Mathf.PI);
            color.a = along * along * Mathf.Max(trough * 0.22f, broad * (0.16f + 0.17f * flow));
            return color;
        });
    }

    private Texture2D MakeGlowTexture()
    {
        // A soft radial blob with noisy intensity, tinted warm by the material colour in
        // TickHeatGlow.
        return Texture("Deep.DistantCloudGlow", 96, 48, TextureWrapMode.Clamp, (u, v) =>
        {
            float x = (u - 0.5f) * 2f, y = (v - 0.5f) * 2f, distance = Mathf.Sqrt(x * x + y * y);
            float core = 1f - Mathf.SmoothStep(0f, 1f, distance), storm = Mathf.PerlinNoise(u * 4f + 3f, v * 2.5f + 7f);
            return new(1f, 0.82f, 0.64f, core * core * (0.22f + 0.60f * storm));
        });
    }

    /// <summary>
    /// Samples at x/(width-1) and y/(height-1) so the edge pixels hit 0 and 1 exactly. It builds a
    /// mipmapped, trilinear texture, drops the CPU copy and registers it for disposal.
    /// </summary>
    private Texture2D Texture(string name, int width, int height, TextureWrapMode wrap, Func<float, float, Color> sample, bool linear = false)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, true, linear) { name = name, wrapMode = wrap, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
        var pixels = new Color32[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = sample((float)x / (width - 1), (float)y / (height - 1));
        texture.SetPixels32(pixels);
        texture.Apply(true, true);
        assets.Add(texture);
        return texture;
    }
}
