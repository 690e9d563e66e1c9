/*
 * Builds the shared ring meshes and materials, the per-island ground layouts, and the runtime
 * helpers for islands and the bridges between them. RingVisualAssets creates its materials first,
 * then gathers triangles into Facets buckets keyed by material slot and turns them into an arch
 * mesh, a lamp rim and three wavy section meshes, all registered on the terrain. Landscape picks a
 * fixed layout by index and derives ground height from ripples plus hills, pulled toward zero near
 * pads, approach points and tracks. Island tests whether a world point lies on it using its
 * outline and a downward ray. Bridge keeps two ring visuals and two gates in step with alignment,
 * power and warning state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;

namespace GiantsDeep;

internal sealed partial class DeepTerrain : IDisposable
{
    private sealed partial class DeepRingVisual
    {
        /// <summary>
        /// Creates a named child of parent that draws the shared mesh. The shadows flag switches
        /// casting and receiving together, and when it is false light probes are also turned off
        /// for that renderer.
        /// </summary>
        private static MeshRenderer Render(Transform parent, string name, Mesh mesh, bool shadows)
        {
            var pivot = Child(parent, name, Vector3.zero);
            pivot.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = pivot.gameObject.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = shadows
                ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = shadows;
            if (!shadows) renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            return renderer;
        }
    }

    /// <summary>
    /// Creates the ring materials and meshes once, for use by every ring visual. The order in the
    /// constructor matters: the Blue slot holds Departure while the arch and lamp meshes are built,
    /// and holds Wave while the section meshes are built.
    /// </summary>
    private sealed class RingVisualAssets
    {
        /// <summary>
        /// Each section mesh holds this many separate wavy rings, spaced along the ring's forward
        /// axis.
        /// </summary>
        private const int RingsPerSection = 2;
        internal readonly Mesh Arch;
        internal readonly Mesh Lamp;
        /// <summary>
        /// Three section variants. The array length is also the divisor in BuildSection's phase
        /// formula, so changing it spreads the phases differently.
        /// </summary>
        internal readonly Mesh[] Sections = new Mesh[3];
        internal readonly Material[] Stone;
        internal readonly Material Departure;
        internal readonly Material Arrival;
        internal readonly Material Wave;
        internal readonly Material Amber;
        /// <summary>
        /// Center of every ring, 1.98 units up. Rings lie in the local XY plane and have their
        /// depth along forward z.
        /// </summary>
        private static readonly Vector3 Axis = Vector3.up * 1.98f;

        internal RingVisualAssets(
            DeepTerrain terrain,
            Func<string, Texture2D> textureSource)
        {
            // A null textureSource gives a null texture here, so the gold material is painted
            // without one.
            var ancientStone = textureSource?.Invoke("RingNomaiStone");
            // One slot for each Ruin value, addressed by casting the enum to int. Facets buckets
            // use the same indices.
            var materials = new Material[Enum.GetValues(typeof(Ruin)).Length];
            materials[(int)Ruin.Gold] = terrain.Paint(
                "牵引环 · 铜褐色环体", new Color(0.62f, .41f, .26f),
                .28f, .20f, 0, ancientStone);
            materials[(int)Ruin.Weathered] = terrain.Paint(
                "牵引环 · 深褐三角", new Color(0.34f, .24f, .18f),
                .28f, .12f, 0, null);
            materials[(int)Ruin.Oxide] = terrain.Paint(
                "牵引环 · 古铜菱面", new Color(0.53f, .39f, .26f),
                .30f, .18f, 0, null);
            // Departure is stored both as a field and in the Blue slot, so the lamp rim built
            // below is drawn with it.
            Departure = materials[(int)Ruin.Blue] = terrain.Paint(
                "牵引环 · 去程冰蓝内缘", new Color(0.23f, .55f, 1),
                .26f, 0, 1.70f, null);
            // Arrival and Amber are kept only as fields and never enter the materials array, so no
            // mesh built here uses them.
            Arrival = terrain.Paint(
                "牵引环 · 到达柔蓝内缘", new Color(0.24f, .30f, .80f),
                .26f, 0, 0.86f, null);
            Wave = MakeWaveMaterial(terrain);
            Amber = terrain.Paint(
                "牵引环 · 琥珀停运信号", new Color(0.96f, .31f, .07f),
                .28f, 0, 1.55f, null);
            // Zeroes the emissive exposure weight on the four glowing materials, but only where
            // their shader has that property.
            foreach (var material in new[] { Departure, Arrival, Wave, Amber })
            {
                if (material.HasProperty("_EmissiveExposureWeight"))
                    material.SetFloat("_EmissiveExposureWeight", 0);
            }
            // The stone and lamp geometry go into separate collectors so they become two meshes.
            // Build takes a shadow flag, true for the arch and false for the lamp.
            var stone = new Facets(materials.Length);
            var lamps = new Facets(materials.Length);
            BuildArch(stone, lamps);
            Arch = stone.Build("挪麦牵引环 · 铜褐纹环", materials, out Stone, -1, true);
            Lamp = lamps.Build("挪麦牵引环 · 连续内缘", materials, out _, -1, false);
            // The built meshes are added to the terrain's meshes list, in the same way
            // MakeWaveMaterial adds its material to the terrain's materials list.
            terrain.meshes.Add(Arch);
            terrain.meshes.Add(Lamp);

            // Swaps Wave into the Blue slot after the arch and lamp are built. Every section
            // triangle uses the Blue slot, so the sections render with the translucent wave
            // material.
            materials[(int)Ruin.Blue] = Wave;
            // Each variant gets its own collector and passes its index n to BuildSection, which
            // shifts the wave phase.
            for (int n = 0; n < Sections.Length; n++)
            {
                var glow = new Facets(materials.Length);
                BuildSection(glow, n);
                Sections[n] = glow.Build("挪麦牵引环 · 波纹组 " + (n + 1), materials, out _, -1, false);
                terrain.meshes.Add(Sections[n]);
            }
        }

        /// <summary>
        /// Tries HDRP/Unlit, then Sprites/Default. If neither shader exists, it falls back to an
        /// ordinary painted material with the same color. Otherwise it copies a transparent
        /// template when DeepAtmosphere has one, so the copy keeps that template's transparency
        /// settings.
        /// </summary>
        private static Material MakeWaveMaterial(DeepTerrain terrain)
        {
            var color = new Color(0.36f, .54f, 1f, .72f);
            var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Sprites/Default");
            if (shader == null)
                return terrain.Paint("牵引环 · 蓝紫波纹", color, .24f, 0f, .75f, null);

            var template = DeepAtmosphere.FindTransparentTemplate(shader);
            var material = template != null
                ? new Material(template)
                : new Material(shader);
            material.name = "Deep.RingWave";
            material.color = color;
            // Sets a white color map and a full 0 to 1 alpha remap, so the color's alpha of .72
            // alone sets the translucency.
            if (material.HasProperty("_UnlitColorMap"))
                material.SetTexture("_UnlitColorMap", Texture2D.whiteTexture);
            if (material.HasProperty("_UnlitColor"))
                material.SetColor("_UnlitColor", color);
            if (material.HasProperty("_AlphaRemapMin"))
                material.SetFloat("_AlphaRemapMin", 0f);
            if (material.HasProperty("_AlphaRemapMax"))
                material.SetFloat("_AlphaRemapMax", 1f);
            // Turns off the emissive map and sets the emissive color to black, so only the unlit
            // color shows.
            material.DisableKeyword("_EMISSIVE_COLOR_MAP");
            if (material.HasProperty("_EmissiveColor"))
                material.SetColor("_EmissiveColor", Color.black);
            DeepAtmosphere.ConfigureOverlay(material);
            // RenderQueue.Transparent is 3000, so this material draws at 3004, after transparent
            // materials on the default queue.
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 4;
            terrain.materials.Add(material);
            return material;
        }

        /// <summary>
        /// The stone band spans radii 2.01 to 2.33. The lamp band spans 1.93 to 2.025, so it
        /// overlaps the stone's inner edge by .015. It is also .015 deeper on each side (half-depth
        /// .185 against .17).
        /// </summary>
        private static void BuildArch(Facets stone, Facets lamps)
        {
            Annulus(stone, 2.01f, 2.33f, .17f, Ruin.Oxide);
            Annulus(lamps, 1.93f, 2.025f, .185f, Ruin.Blue);
            // Decorates both faces. The diamonds sit at z ±.175, which is .005 outside the stone
            // faces at ±.17.
            foreach (var face in new[] { -1, 1 })
            {
                var z = Axis + Vector3.forward * (face * .175f);
                // Places 38 diamonds around a radius of 2.172, the middle of the band. Each step
                // is about .165 rad, or about .359 units of arc. Each diamond is .314 wide along
                // the tangent, which leaves a gap of about .045 between neighbours.
                for (int i = 0; i < 38; i++)
                {
                    var r = Polar(i * 2 * Mathf.PI / 38);
                    // r rotated 90 degrees in the XY plane, which is the tangent direction around
                    // the ring.
                    var t = new Vector3(-r.y, r.x, 0);
                    var center = z + r * 2.172f;
                    var leading = center + r * .115f;
                    var trailing = center - r * .115f;
                    var inner = center - t * .157f;
                    var outer = center + t * .157f;
                    // Splits each diamond along its tangent axis into a Weathered triangle on the
                    // inner radial tip and a Gold triangle on the outer tip.
                    FaceTriangle(stone, inner, outer, trailing, face, Ruin.Weathered);
                    FaceTriangle(stone, inner, leading, outer, face, Ruin.Gold);
                }
            }
        }

        /// <summary>
        /// Not static because it reads Sections.Length. Phase is (variant*2+piece)*4π/6. Variant 0
        /// gives 0 and 2π/3, variant 1 gives 4π/3 and 2π, and variant 2 gives 8π/3 and 10π/3, so
        /// all six rings differ.
        /// </summary>
        private void BuildSection(Facets light, int variant)
        {
            const int material = (int)Ruin.Blue;
            const int sides = 40, strands = 3, pieces = RingsPerSection;
            // One corners buffer is reused for every piece. It is completely rewritten before each
            // piece's quads read it.
            var corners = new Vector3[sides, strands];
            for (int piece = 0; piece < pieces; piece++)
            {
                float phase = (variant * pieces + piece) * 4 * Mathf.PI / (Sections.Length * pieces);
                // Applies a small phase-driven wobble to the center. The z offset (piece+.5)/2
                // puts the two rings at .25 and .75 along forward.
                var center = Axis + new Vector3(Mathf.Sin(phase) * .07f, Mathf.Cos(phase) * .05f, (piece + .5f) / pieces);
                for (int i = 0; i < sides; i++)
                {
                    float a = i * 2 * Mathf.PI / sides;
                    var r = Polar(a);
                    // Three harmonics add at most .234 to the base radius, so the wave stays
                    // between about 1.396 and 1.864, inside the lamp rim's inner radius of 1.93.
                    float radius = 1.63f + .13f * Mathf.Sin(a * 2 + phase)
                        + .071f * Mathf.Sin(a * 5 - phase)
                        + .033f * Mathf.Sin(a * 9 + phase * 2);
                    var p = center + r * radius + Vector3.forward * (.017f * Mathf.Sin(a * 3 + phase));
                    // Replaces each path point with three strand corners 120 degrees apart on a
                    // small ellipse (.021 radial, .0105 forward), giving a thin triangular tube.
                    for (int s = 0; s < strands; s++)
                    {
                        float b = s * 2 * Mathf.PI / strands;
                        corners[i, s] = p + r * (.021f * Mathf.Cos(b)) + Vector3.forward * (.0105f * Mathf.Sin(b));
                    }
                }
                // The modulo wraps point 39 back to 0 and strand 2 back to 0, closing the tube
                // both along the ring and around its cross-section. Each piece makes 120 quads, or
                // 240 triangles.
                for (int i = 0; i < sides; i++)
                {
                    int next = (i + 1) % sides;
                    for (int s = 0; s < strands; s++)
                    {
                        int side = (s + 1) % strands;
                        light.Quad(corners[i, s], corners[next, s], corners[next, side], corners[i, side], material);
                    }
                }
            }
        }

        /// <summary>
        /// Builds 56 segments, each with four quads: the front face, the back face with reversed
        /// order so it faces the other way, the outer rim, and the inner rim.
        /// </summary>
        private static void Annulus(Facets facets, float inner, float outer, float halfDepth, Ruin kind)
        {
            int material = (int)kind;
            const int segments = 56;
            var front = Axis + Vector3.forward * halfDepth;
            var back = Axis - Vector3.forward * halfDepth;
            for (int i = 0; i < segments; i++)
            {
                var a = Polar(i * 2 * Mathf.PI / segments);
                var b = Polar((i + 1) * 2 * Mathf.PI / segments);
                var ia = a * inner;
                var ib = b * inner;
                var oa = a * outer;
                var ob = b * outer;
                facets.Quad(front + ia, front + oa, front + ob, front + ib, material);
                facets.Quad(back + ia, back + ib, back + ob, back + oa, material);
                facets.Quad(front + oa, back + oa, back + ob, front + ob, material);
                facets.Quad(front + ia, front + ib, back + ib, back + ia, material);
            }
        }

        /// <summary>
        /// Returns a unit direction in the XY plane with z at zero, the plane every ring lies in.
        /// </summary>
        private static Vector3 Polar(float radians) =>
            new(Mathf.Cos(radians), Mathf.Sin(radians), 0);

        /// <summary>
        /// For negative faces, swaps b and c so the winding flips and the back-side triangles face
        /// away from the ring like the front ones.
        /// </summary>
        private static void FaceTriangle(Facets facets, Vector3 a, Vector3 b, Vector3 c,
            int face, Ruin kind)
        {
            if (face > 0)
                facets.Triangle(a, b, c, (int)kind);
            else
                facets.Triangle(a, c, b, (int)kind);
        }
    }

    /// <summary>
    /// Holds one island's fixed 2D ground layout. Tracks are polylines, each pad is a rectangle
    /// (center x,y and half extents z,w), and each hill is a bump (center x,y, radius z, height w).
    /// </summary>
    private sealed class Landscape
    {
        private readonly Vector2[][] tracks;
        private readonly Vector4[] pads;
        private readonly Vector4[] hills;
        /// <summary>
        /// The first point of each track. In layout 1, the first and fourth tracks share a start
        /// point, so a point can appear twice. This is harmless, because RouteWeight only keeps the
        /// minimum.
        /// </summary>
        internal Vector2[] Approaches { get; }

        private Landscape(Vector2[][] tracks, Vector4[] pads, Vector4[] hills)
        {
            this.tracks = tracks;
            this.pads = pads;
            this.hills = hills;
            Approaches = new Vector2[tracks.Length];
            for (int i = 0; i < tracks.Length; i++) Approaches[i] = tracks[i][0];
        }

        /// <summary>
        /// Indexes 0, 1 and 2 have their own layouts. Any other value, negative ones included, gets
        /// the default layout.
        /// </summary>
        internal static Landscape For(int index)
        {
            switch (index)
            {
                case 0:
                    return new(new[] {
                        new[] { new Vector2(0, 26), new Vector2(0, 16), new Vector2(0, 0) },
                        new[] { new Vector2(21.5f, 11f), new Vector2(15f, 8f),
                            new Vector2(8f, 6f), new Vector2(0, 0) },
                    }, new[] { new Vector4(0, -1, 12.9f, 21.7f) },
                    new[] { new Vector4(-21, -4, 10.4f, 3.8f),
                        new Vector4(-19, 17, 9.1f, 2.7f),
                        new Vector4(20, -15, 10.8f, 3.9f),
                        new Vector4(-12, -23, 7.7f, 2.15f) });
                case 1:
                    return new(new[] {
                        new[] { new Vector2(0, -34), new Vector2(2, -23),
                            new Vector2(4, -12), new Vector2(5, -5) },
                        new[] { new Vector2(28, -25), new Vector2(23, -15),
                            new Vector2(14, -10), new Vector2(5, -5) },
                        new[] { new Vector2(-30, 25), new Vector2(-21, 18),
                            new Vector2(-11, 7), new Vector2(-3, -6), new Vector2(5, -5) },
                        new[] { new Vector2(0, -34), new Vector2(-9, -23),
                            new Vector2(-17, -19), new Vector2(-25, -10), new Vector2(-20, 3),
                            new Vector2(-17, 13), new Vector2(-21, 18), new Vector2(-30, 25) },
                    }, new[] { new Vector4(5, 4, 14.3f, 14.2f), new Vector4(17.5f, -5, 5.5f, 5.7f) },
                    new[] { new Vector4(-34, -8, 16.5f, 7.8f),
                        new Vector4(-26, 15, 15.0f, 8.5f), new Vector4(-12, 27, 18.5f, 5.3f),
                        new Vector4(32, 17, 21.0f, 8.8f), new Vector4(30, -24, 15.5f, 4.7f),
                        new Vector4(12, 35, 17.6f, 4.4f), new Vector4(8, 26, 14.8f, 6.7f) });
                case 2:
                    return new(new[] {
                        new[] { new Vector2(-17, -8), new Vector2(-8, -3), new Vector2(-3, 3) },
                        new[] { new Vector2(-8, 14), new Vector2(-8, 8), new Vector2(-3, 3) },
                    }, new[] { new Vector4(1, 4, 10.7f, 10.2f) },
                    new[] { new Vector4(14, -5, 10.7f, 4.8f),
                        new Vector4(10, 12, 9.2f, 2.8f), new Vector4(-7, -13, 7.4f, 2.6f) });
                default:
                    return new(new[] {
                        new[] { new Vector2(16, -15), new Vector2(9, -8), new Vector2(3, -3),
                            new Vector2(1, 0) },
                    }, new[] { new Vector4(-2, 4, 11.5f, 12.0f) },
                    new[] { new Vector4(-16, 5, 11.1f, 5.8f),
                        new Vector4(-6, 18, 12.1f, 5.2f),
                        new Vector4(14, 12, 11.3f, 4.2f),
                        new Vector4(-10, -14, 8.2f, 3.1f) });
            }
        }

        internal float Height(Vector2 local) => Height(local, RouteWeight(local));

        /// <summary>
        /// The base ripple ranges from .03 to .55. Each hill adds hill.w scaled by one minus Ramp
        /// of distance over radius. Negative totals are clamped to zero before route scales the
        /// height down near routes.
        /// </summary>
        internal float Height(Vector2 local, float route)
        {
            float h = .29f + .15f * Mathf.Sin(local.x * .34f + local.y * .24f)
                + .11f * Mathf.Sin(local.x * .59f - local.y * .32f);
            foreach (var hill in hills)
            {
                float u = Vector2.Distance(local, new(hill.x, hill.y)) / hill.z;
                h += (1 - Ramp(0, 1, u)) * hill.w;
            }
            return Mathf.Max(0, h) * route;
        }

        internal float RouteWeight(Vector2 local)
        {
            return RouteWeight(local, out _);
        }

        /// <summary>
        /// Starts at 1 and keeps the smallest Ramp from every pad, approach point and track
        /// segment. nearestTrack stays positive infinity when no track has a segment.
        /// </summary>
        internal float RouteWeight(Vector2 local, out float nearestTrack)
        {
            float w = 1;
            nearestTrack = float.PositiveInfinity;
            foreach (var pad in pads)
            {
                // The larger of dx and dz is the distance outside the rectangle along the worse
                // axis. It is negative or zero inside, and that distance is fed to Ramp(0, 5.8).
                float dx = Mathf.Abs(local.x - pad.x) - pad.z;
                float dz = Mathf.Abs(local.y - pad.y) - pad.w;
                w = Mathf.Min(w, Ramp(0, 5.8f, Mathf.Max(dx, dz)));
            }
            foreach (var approach in Approaches)
                w = Mathf.Min(w, Ramp(28.6225f, 71.4025f,
                    (local - approach).sqrMagnitude));
            foreach (var track in tracks)
            {
                for (int i = 1; i < track.Length; i++)
                {
                    var d = track[i] - track[i - 1];
                    // Projects the point onto the segment and clamps to the endpoints, so r is the
                    // true distance to the segment rather than to its infinite line.
                    float t = Mathf.Clamp01(Vector2.Dot(local - track[i - 1], d) / d.sqrMagnitude);
                    float r = Vector2.Distance(local, track[i - 1] + d * t);
                    w = Mathf.Min(w, Ramp(3.35f, 8.65f, r));
                    nearestTrack = Mathf.Min(nearestTrack, r);
                }
            }
            return w;
        }
    }

    /// <summary>
    /// An island root together with the polygon outline and waterline used for point tests and
    /// drawing. Home keeps the root's local position at construction.
    /// </summary>
    private sealed class Island
    {
        internal readonly Transform Root;
        internal readonly Vector3 Home;
        internal readonly GroundSurface Ground;
        internal readonly MeshCollider TerrainCollider;
        private readonly Vector3[] outline;
        internal readonly Vector3[] Waterline;
        internal Island(Transform root, Vector3[] outline, Vector3[] waterline,
            GroundSurface ground, MeshCollider terrainCollider)
        {
            Root = root; Home = root.localPosition; Ground = ground;
            TerrainCollider = terrainCollider;
            this.outline = outline; Waterline = waterline;
        }

        /// <summary>
        /// A point counts as on the island when it lies inside the outline in local XZ, using an
        /// even-odd crossing test. Its local height must also be between -1.2 and above+15. An
        /// empty outline never flips inside, so the result is false.
        /// </summary>
        internal bool Contains(Vector3 worldPoint, float above)
        {
            var local = Root.InverseTransformPoint(worldPoint);
            if (local.y < -1.2f || local.y > above + 15f) return false;
            bool inside = false;
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
            {
                var a = outline[i]; var b = outline[j];
                if ((a.z > local.z) != (b.z > local.z)
                    && local.x < (b.x - a.x) * (local.z - a.z) / (b.z - a.z) + a.x)
                    inside = !inside;
            }
            // Points at or below the above height need only the outline test. Higher points also
            // need a downward ray on layer mask 256 that hits a collider under this island's root.
            if (!inside || local.y <= above) return inside;
            return Physics.Raycast(worldPoint + Vector3.up * .15f, Vector3.down,
                out var hit, above + .2f, 256, QueryTriggerInteraction.Ignore)
                && hit.collider.transform.IsChildOf(Root);
        }
    }

    /// <summary>
    /// Connects a start mouth and an end mouth with two ring lanes, one for each direction. It
    /// drives their pose and power and keeps the blocking gates active whenever the bridge is not
    /// open.
    /// </summary>
    private sealed class Bridge
    {
        private readonly Transform surface, startMouth, endMouth;
        private readonly GameObject startGate, endGate;
        private readonly DeepRingVisual outbound, inbound;
        /// <summary>
        /// Open needs both alignment and power of at least .999, so slightly dimmed power still
        /// counts as closed.
        /// </summary>
        internal bool Open => aligned && power >= .999f;
        internal Transform StartIsland => startMouth.parent;
        internal Transform EndIsland => endMouth.parent;
        internal bool Touches(Transform island) => startMouth.parent == island
            || endMouth.parent == island;
        internal (Vector3 start, Vector3 end) Ends =>
            (startMouth.position, endMouth.position);
        /// <summary>
        /// Each landing is RingLandingInset behind its mouth, along the mouth's local negative z.
        /// </summary>
        internal (Vector3 start, Vector3 end) Landings =>
            (startMouth.TransformPoint(0, 0, -RingLandingInset), endMouth.TransformPoint(0, 0, -RingLandingInset));
        private float power = 1;
        private bool aligned = true;
        internal Bridge(Transform surface, Transform startMouth, Transform endMouth,
            GameObject startGate, GameObject endGate,
            DeepRingVisual outbound, DeepRingVisual inbound)
        {
            this.surface = surface;
            this.startMouth = startMouth;
            this.endMouth = endMouth;
            this.startGate = startGate;
            this.endGate = endGate;
            this.outbound = outbound;
            this.inbound = inbound;
            // Runs after every field is set, so the visuals get their first pose and the gates
            // match the initial open state.
            SetAlignment(true);
        }

        internal void SetAlignment(bool value)
        {
            aligned = value;
            var outboundLane = Lane(false);
            var inboundLane = Lane(true);
            outbound.SetPose(surface.InverseTransformPoint(outboundLane.startWorld), surface.InverseTransformPoint(outboundLane.endWorld));
            inbound.SetPose(
                surface.InverseTransformPoint(inboundLane.startWorld),
                surface.InverseTransformPoint(inboundLane.endWorld));
            RefreshPower();
        }

        /// <summary>
        /// Both directions offset along startMouth.right, with opposite signs, so the two lanes sit
        /// on opposite sides of the center line. The reverse lane also swaps start with end and
        /// landing with departure.
        /// </summary>
        internal (Vector3 startWorld, Vector3 endWorld, Vector3 landingWorld, Vector3 departureWorld)
            Lane(bool reverse)
        {
            var side = startMouth.right
                * (reverse ? -RingLaneOffset : RingLaneOffset);
            var landings = Landings;
            return reverse
                ? (endMouth.position + side, startMouth.position + side,
                    landings.end + side, landings.start + side)
                : (startMouth.position + side, endMouth.position + side,
                    landings.start + side, landings.end + side);
        }

        internal void SetPower(float value)
        {
            // Skips near-equal values to avoid refreshing visuals and gates every frame.
            if (Mathf.Approximately(power, value)) return;
            power = value; RefreshPower();
        }

        private bool warning;
        private bool warningDim;
        internal void SetWarning(bool value, bool dim)
        {
            if (warning == value && warningDim == dim) return;
            warning = value; warningDim = dim; RefreshPower();
        }

        internal void SetViewer(Vector3 position)
        {
            outbound.SetViewer(position);
            inbound.SetViewer(position);
        }

        /// <summary>
        /// Works in start-mouth space and assumes the end mouth lies along its forward axis. For a
        /// 20-unit span, z must be between .55 and 19.45, |x| below 4.9, and y between -1.2 and 3.
        /// </summary>
        internal bool ContainsSpan(Vector3 world)
        {
            var local = startMouth.InverseTransformPoint(world);
            float length = Vector3.Distance(startMouth.position, endMouth.position);
            return local.z > .55f && local.z < length - .55f && Mathf.Abs(local.x) < 4.9f
                && local.y > -1.2f && local.y < 3f;
        }

        /// <summary>
        /// Misaligned lanes get zero power whatever the stored value. Only the start gate's state
        /// is checked, and the end gate is switched with it. A null start gate skips gate handling
        /// entirely.
        /// </summary>
        private void RefreshPower()
        {
            outbound.SetPower(aligned ? power : 0, warning, warningDim);
            inbound.SetPower(aligned ? power : 0, warning, warningDim);
            if (startGate == null || startGate.activeSelf == !Open) return;
            startGate.SetActive(!Open);
            endGate.SetActive(!Open);
        }
    }

    private sealed partial class Facets
    {
        private readonly List<Vector3> vertices = new();
        private readonly List<Vector2> uv = new();
        /// <summary>
        /// One index list per material slot. Every triangle adds three new vertices, so no vertex
        /// is shared and each face keeps its own UVs.
        /// </summary>
        private readonly List<int>[] sections;
        internal Facets(int slots)
        {
            sections = new List<int>[slots];
            for (int i = 0; i < slots; i++) sections[i] = new List<int>();
        }
        /// <summary>
        /// Bridges two matching rings of points between index i and index next using two triangles.
        /// </summary>
        internal void Between(Vector3[] inner, Vector3[] outer, int i, int next,
            int material)
        {
            Triangle(inner[i], inner[next], outer[i], material);
            Triangle(inner[next], outer[next], outer[i], material);
        }
        internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int material)
        {
            Triangle(a, b, c, material);
            Triangle(a, c, d, material);
        }
        internal void Triangle(Vector3 a, Vector3 b, Vector3 c, int material)
        {
            var normal = Vector3.Cross(b - a, c - a);
            Triangle(a, b, c, material, SurfaceUv(a, normal), SurfaceUv(b, normal),
                SurfaceUv(c, normal));
        }

        /// <summary>
        /// Maps x from -bounds.x to bounds.x, and z from -bounds.y to bounds.y, into 0 to 1. For
        /// example, x equal to bounds.x gives u of 1.
        /// </summary>
        internal void GroundTriangle(Vector3 a, Vector3 b, Vector3 c, int material,
            Vector2 bounds)
        {
            Vector2 Map(Vector3 point) => new(point.x / (2 * bounds.x) + .5f,
                point.z / (2 * bounds.y) + .5f);
            Triangle(a, b, c, material, Map(a), Map(b), Map(c));
        }

        internal void Triangle(Vector3 a, Vector3 b, Vector3 c, int material,
            Vector2 aUv, Vector2 bUv, Vector2 cUv)
        {
            // The base index is the vertex count before the three new vertices are added. The
            // material must be within the slot count given to the constructor.
            int i = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c);
            uv.Add(aUv); uv.Add(bUv); uv.Add(cUv);
            sections[material].Add(i); sections[material].Add(i + 1); sections[material].Add(i + 2);
        }

        internal void DetailBox(Vector3 center, Vector3 size, Finish finish,
            Quaternion? rotation = null)
        {
            var rotated = rotation ?? Quaternion.identity;
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                // i%4 walks the corners of one face (-x-y, +x-y, +x+y, -x+y), and i of 4 or more
                // selects the +z face. BoxFaces rows then name each face's corner, its two
                // neighbours and the diagonal corner.
                bool positiveX = i % 4 is 1 or 2;
                float x = (positiveX ? .5f : -.5f) * size.x;
                float y = (i % 4 >= 2 ? .5f : -.5f) * size.y;
                float z = (i >= 4 ? .5f : -.5f) * size.z;
                corners[i] = center + rotated * new Vector3(x, y, z);
            }
            for (int face = 0; face < BoxFaces.GetLength(0); face++)
            {
                var corner = corners[BoxFaces[face, 0]];
                var first = corners[BoxFaces[face, 1]];
                var second = corners[BoxFaces[face, 2]];
                var diagonal = corners[BoxFaces[face, 3]];
                Triangle(corner, first, second, (int)finish);
                Triangle(corner, second, diagonal, (int)finish);
            }
        }

        /// <summary>
        /// Uses the Finish value as the material slot and 10 as the side count for the general Tube
        /// overload.
        /// </summary>
        internal void Tube(Vector3 start, Vector3 end, float radius, Finish finish)
        {
            Tube(start, end, radius, (int)finish, 10);
        }
    }
}
