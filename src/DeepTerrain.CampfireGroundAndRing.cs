/*
 * Builds a procedural campfire (stone ring, log teepee, ember bed, flame and smoke sprite cards
 * with their generated texture atlas), a ground-mark store that rasterizes capsule stamps into
 * byte masks, a precomputed height/slope/route grid, and a ring visual posed between two feet.
 * Every Mesh, Texture2D and Material the campfire code creates is added to the shared assets list,
 * and Dispose destroys them all. The fixed random seed makes the campfire layout identical on
 * every build. The ring visual reacts to SetPose, SetPower and SetViewer, and repaints only when
 * alignment, power, warning state or the viewer's position has changed enough to matter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GiantsDeep;

internal sealed partial class DeepTerrain : IDisposable {
    private sealed partial class DeepCampfire : IDisposable {
        /// <summary>
        /// Adds the fuel geometry in three passes: 11 ring stones, then 6 leaning logs, then 17
        /// small bed pebbles. The integer slot passed with each face indexes the six-entry
        /// materials array built afterwards, so reordering that array recolours the geometry.
        /// </summary>
        private void BuildFuel(Shader shader)
        {
            var mesh = new Facets(6);
            // A fixed seed gives the same stones and logs each time. Any extra Range call inserted
            // earlier shifts every value drawn after it.
            var random = new System.Random(2279);
            for (var i = 0; i < 11; i++) {
                // The angle is jittered by up to 0.22 of one eleventh of a turn, about ±0.126 rad,
                // so neighbouring stones keep their order around the circle.
                var angle = (i + Range(random, -0.22f, 0.22f)) * Mathf.PI * 2f / 11f;
                var radius = Range(random, 0.69f, 0.78f);
                var pebble = new Vector3(Mathf.Cos(angle) * radius, -0.035f, Mathf.Sin(angle) * radius);
                // Every third ring stone (i = 0, 3, 6, 9) uses slot 1 and the rest use slot 0,
                // mixing the two stone colours.
                Stone(mesh, pebble, Range(random, 0.19f, 0.28f), Range(random, 0.16f, 0.25f),
                    Range(random, 0.2f, 0.37f), random, i % 3 == 0 ? 1 : 0);
            }
            // Each log starts on an outer circle of radius 0.4–0.58, just above the ground, and
            // ends near the centre (0.02–0.2) raised 0.41–0.72, so the six logs lean together into
            // a teepee.
            for (var i = 0; i < 6; i++) {
                var angle = i * Mathf.PI * 2f / 6f + Range(random, -0.28f, 0.28f);
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var start = outward * Range(random, 0.4f, 0.58f) + Vector3.up * 0.095f;
                var end = outward * Range(random, 0.02f, 0.2f) + Vector3.up * Range(random, 0.41f, 0.72f);
                SplitLog(mesh, start, end, Range(random, 0.105f, 0.16f), random);
            }
            for (var i = 0; i < 17; i++) {
                // A step of 2.39 rad (about 137°) between pebbles spreads them evenly around the
                // bed instead of stacking them along a few rays.
                var angle = i * 2.39f;
                var distance = Range(random, 0.04f, 0.49f);
                var center = new Vector3(Mathf.Cos(angle) * distance, -0.02f, Mathf.Sin(angle) * distance);
                Stone(mesh, center, Range(random, 0.08f, 0.16f), Range(random, 0.07f, 0.13f),
                    Range(random, 0.065f, 0.15f), random, i % 3 == 0 ? 5 : 4);
            }
            // Slot order: 0 and 1 are stone, 2 is bark, 3 is the split wood face, 4 is ash and 5
            // is ember. Only slot 5 gets a glow colour, so only it turns on emission.
            var materials = new[] {
                Solid(shader, "湿黑石", new Color(0.133f, 0.128f, 0.113f)),
                Solid(shader, "灰褐石", new Color(0.2f, 0.185f, 0.158f)),
                Solid(shader, "焦黑柴皮", new Color(0.105f, 0.061f, 0.036f)),
                Solid(shader, "开裂木芯", new Color(0.38f, 0.199f, 0.089f)),
                Solid(shader, "灰烬", new Color(0.081f, 0.057f, 0.041f)),
                Solid(shader, "余烬", new Color(0.23f, 0.062f, 0.015f), new Color(2.2f, 0.23f, 0.025f))
            };
            var fuel = mesh.Build("Deep.CampfireFuel", materials, out var submeshMaterials);
            // Registered so Dispose destroys the mesh.
            assets.Add(fuel);
            Render("石圈、柴堆和炭床", fuel, submeshMaterials, true);
        }

        /// <summary>
        /// Builds one low stone as a six-sided ring stack capped by an apex. x and z are the
        /// half-widths along the two ground axes, giving an oval footprint, and the random phase
        /// turns each stone differently.
        /// </summary>
        private static void Stone(Facets mesh, Vector3 center, float x, float z, float height,
            System.Random random, int slot)
        {
            var lower = new Vector3[6];
            var middle = new Vector3[6];
            var upper = new Vector3[6];
            var phase = Range(random, 0f, Mathf.PI * 2f);
            for (var i = 0; i < 6; i++) {
                var angle = phase + (i + Range(random, -0.14f, 0.14f)) * Mathf.PI * 2f / 6f;
                var outward = new Vector3(Mathf.Cos(angle) * x, 0f, Mathf.Sin(angle) * z);
                // Three rings shape the stone. The base ring is scaled between 0.68
                // and 0.84. The widest belt sits at 27–49 % of the height, and a pulled-in
                // shoulder at 74–100 %. There is no bottom cap.
                lower[i] = center + outward * Range(random, 0.68f, 0.84f);
                middle[i] = center + outward * Range(random, 0.88f, 1.07f) +
                    Vector3.up * height * Range(random, 0.27f, 0.49f);
                upper[i] = center + outward * Range(random, 0.56f, 0.83f) +
                    Vector3.up * height * Range(random, 0.74f, 1f);
            }
            // The apex is shifted by 16 % of x and −13 % of z so the peak sits off centre.
            var top = center + new Vector3(x * 0.16f, height, -z * 0.13f);
            // Each face lists its vertices so that edges shared with a neighbour run in opposite
            // directions, which gives all faces one winding. Swapping the order in one call would
            // flip that face.
            for (var i = 0; i < 6; i++) {
                var next = (i + 1) % 6;
                mesh.Quad(lower[next], lower[i], middle[i], middle[next], slot);
                mesh.Quad(middle[next], middle[i], upper[i], upper[next], slot);
                mesh.Triangle(top, upper[next], upper[i], slot);
            }
        }

        /// <summary>
        /// Builds a hexagonal log from low to high, with caps on both ends. The ring is built in a
        /// frame perpendicular to the log's axis.
        /// </summary>
        private static void SplitLog(Facets mesh, Vector3 low, Vector3 high, float radius,
            System.Random random)
        {
            var axis = (high - low).normalized;
            // Needs low and high to be offset horizontally, or the cross product with up is zero.
            // BuildFuel keeps the ends at least 0.2 apart horizontally.
            var horizontal = Vector3.Cross(axis, Vector3.up).normalized;
            var normal = Vector3.Cross(axis, horizontal);
            var lower = new Vector3[6];
            var upper = new Vector3[6];
            for (var i = 0; i < 6; i++) {
                var angle = (i + Range(random, -0.07f, 0.07f)) * Mathf.PI * 2f / 6f;
                var outward = (horizontal * Mathf.Cos(angle) + normal * Mathf.Sin(angle)) * radius;
                lower[i] = low + outward;
                // The top ring shrinks to 74–93 % of the radius and each of its vertices slides a
                // little along the axis, so the upper end tapers and is cut unevenly.
                upper[i] = high + outward * Range(random, 0.74f, 0.93f) +
                    axis * Range(random, -0.052f, 0.05f);
            }
            for (var i = 0; i < 6; i++) {
                var next = (i + 1) % 6;
                // Side face 1 shows the split core (slot 3). Bottom-cap triangles alternate
                // between core and bark. Only top triangle 4 glows as ember (slot 5).
                mesh.Quad(lower[i], lower[next], upper[next], upper[i], i == 1 ? 3 : 2);
                mesh.Triangle(low, lower[next], lower[i], i % 2 == 0 ? 3 : 2);
                mesh.Triangle(high, upper[i], upper[next], i == 4 ? 5 : 2);
            }
        }

        /// <summary>
        /// Builds the shared effect mesh: per sprite, two crossed cards, each a ladder of row pairs
        /// (left and right vertex). UVs and triangles are fixed here. Only the vertex positions
        /// change later, through DrawSprite.
        /// </summary>
        private Mesh BuildEffectMesh()
        {
            var uv = new Vector2[vertices.Length];
            // Sized for three quads per card, matching v = row / 3 and the skip at row 3, so the
            // layout assumes rows 0 to 3.
            var triangles = new int[SpriteCount * 2 * 3 * 6];
            for (var sprite = 0; sprite < SpriteCount; sprite++) {
                // Sprites 1 and 4 use the hotter flame tile 1, other flames use tile 0, the next
                // Puffs sprites use smoke tile 2, and the rest use glow tile 3. For example,
                // sprite 0 gives tile 0 whenever Flames is above zero.
                var tile = sprite == 1 || sprite == 4 ? 1
                    : sprite < Flames ? 0 : sprite < Flames + Puffs ? 2 : 3;
                for (var card = 0; card < 2; card++) {
                    for (var row = 0; row < Rows; row++) {
                        var vertex = sprite * VerticesPerSprite + card * Rows * 2 + row * 2;
                        var v = row / 3f;
                        uv[vertex] = AtlasUv(tile, 0f, v);
                        uv[vertex + 1] = AtlasUv(tile, 1f, v);
                        if (row == 3) {
                            continue;
                        }
                        // Slot of this row's quad. Example: sprite 1, card 0, row 2 gives ((2 + 0)
                        // * 3 + 2) * 6 = 48.
                        var index = ((sprite * 2 + card) * 3 + row) * 6;
                        // The two triangles (v, v+2, v+1) and (v+1, v+2, v+3) join this row's left
                        // and right vertices to the row above.
                        triangles[index] = vertex; triangles[index + 1] = vertex + 2;
                        triangles[index + 2] = vertex + 1; triangles[index + 3] = vertex + 1;
                        triangles[index + 4] = vertex + 2; triangles[index + 5] = vertex + 3;
                    }
                }
            }
            var effect = new Mesh { name = "Deep.CampfireEffect" };
            // Hints that vertex data will be rewritten often, which is what DrawSprite does to the
            // shared vertices array.
            effect.MarkDynamic();
            effect.vertices = vertices;
            effect.uv = uv;
            effect.SetTriangles(triangles, 0, false);
            // A fixed box is set and SetTriangles is told not to recompute bounds, so culling does
            // not depend on where the moving sprites happen to be.
            effect.bounds = new Bounds(new Vector3(0.35f, 1.5f, 0f), new Vector3(4f, 4f, 3f));
            assets.Add(effect);
            return effect;
        }

        /// <summary>
        /// Places one sprite's two cards. Card 0 spreads its width along the yaw direction and card
        /// 1 along the perpendicular, forming a cross seen from above.
        /// </summary>
        private void DrawSprite(int sprite, Vector3 bottom, float width, float height,
            float yaw, float lean)
        {
            var face = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
            // Turning face by 90° in the ground plane gives the second card's direction.
            var side = new Vector3(-face.z, 0f, face.x);
            for (var card = 0; card < 2; card++) {
                for (var row = 0; row < Rows; row++) {
                    var v = row / 3f;
                    // The sideways lean grows with v², so the base stays put and the tip bends.
                    // For example, with lean 0.3 the row at v = 1/3 shifts 0.033 in x and the top
                    // row shifts 0.3 in x and 0.048 in z.
                    var center = bottom + new Vector3(lean * v * v, height * v, 0.16f * lean * v);
                    var outward = (card == 0 ? face : side) * (0.5f * width);
                    var vertex = sprite * VerticesPerSprite + card * Rows * 2 + row * 2;
                    vertices[vertex] = center - outward;
                    vertices[vertex + 1] = center + outward;
                }
            }
        }

        /// <summary>
        /// Paints a two-by-two atlas of procedural tiles (two flames, smoke, glow) into one RGBA
        /// texture with mipmaps.
        /// </summary>
        private Texture2D BuildAtlas()
        {
            const int size = TileSize * 2;
            var atlas = new Texture2D(size, size, TextureFormat.RGBA32, true) {
                name = "Deep.CampfireProceduralAtlas",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++) {
                for (var x = 0; x < size; x++) {
                    // Tile numbering: bottom-left 0, bottom-right 1, top-left 2, top-right 3.
                    var tile = x / TileSize + 2 * (y / TileSize);
                    pixels[y * size + x] = SpritePixel(tile, (x % TileSize) / 63f, (y % TileSize) / 63f);
                }
            }
            atlas.SetPixels32(pixels);
            // Generates the mipmaps and drops the CPU copy of the pixels, so the texture can no
            // longer be read or rewritten from script.
            atlas.Apply(true, true);
            assets.Add(atlas);
            return atlas;
        }

        /// <summary>
        /// Returns the colour of one texel in tile space, with u and v in 0..1. Tiles 2 and 3 are
        /// soft radial disks. Tiles 0 and 1 are a flame tongue that narrows, sways and cools
        /// towards the top.
        /// </summary>
        private static Color SpritePixel(int tile, float u, float v)
        {
            var noise = Mathf.PerlinNoise(1.4f + 5.2f * u, 2.7f + 8.9f * v);
            if (tile >= 2) {
                var distance = (new Vector2(u, v) - Vector2.one * 0.5f).magnitude;
                // The disk is opaque inside radius 0.055 and fades to nothing by 0.49 for smoke or
                // 0.34 for glow. Smoke stays faint (alpha at most 0.29 times noise), while the
                // glow brightens towards yellow at its centre.
                var disk = 1f - Ramp(0.055f, tile == 2 ? 0.49f : 0.34f, distance);
                return tile == 2
                    ? new Color(0.245f, 0.181f, 0.128f, disk * 0.29f * noise)
                    : new Color(1f, 0.42f + 0.38f * disk, 0.06f + 0.45f * disk, disk * 0.92f);
            }
            // The flame's centreline sway is scaled by v, so the base stays at u = 0.5 and the tip
            // moves most.
            var wind = (0.1f * Mathf.Sin(v * 10.5f) + 0.042f * Mathf.Sin(v * 26f + 1f)) * v;
            var width = Mathf.Lerp(0.37f, 0.016f, Mathf.Pow(v, 1.85f)) * (0.75f + 0.43f * noise);
            // Distance from the centreline measured in flame widths. The 0.012 floor keeps the
            // division finite near the narrow top.
            var wick = Mathf.Abs(u - 0.5f - wind) / Mathf.Max(0.012f, width);
            var shape = 1f - Ramp(0.32f, 1.2f, wick);
            // Fades in over the bottom 0.015–0.19 and out over 0.78–1. At v = 0 the alpha is zero
            // even on the centreline.
            var vertical = Ramp(0.015f, 0.19f, v) * (1f - Ramp(0.78f, 1f, v));
            // Tile 1 is scaled by 1.3 rather than 0.77, so more of it reaches the pale yellow end
            // of the gradient. Squaring temperature keeps most of the flame orange-red.
            var temperature = Mathf.Clamp01((1f - wick * 0.82f) *
                (tile == 1 ? 1.3f : 0.77f) + 0.27f * noise - 0.23f * v);
            var color = Color.Lerp(new Color(1f, 0.17f, 0.025f), new Color(1f, 0.88f, 0.44f),
                temperature * temperature);
            color.a = vertical * shape * (0.69f + 0.29f * noise);
            return color;
        }

        /// <summary>
        /// Maps tile-local u and v into the atlas, inset by 1.5 texels so filtering stays inside
        /// the tile. Example: tile 3 at u = 0 samples at (TileSize + 1.5) / (2 * TileSize) on both
        /// axes.
        /// </summary>
        private static Vector2 AtlasUv(int tile, float u, float v) => new Vector2(
            ((tile % 2) * TileSize + 1.5f + 61f * u) / (2f * TileSize),
            ((tile / 2) * TileSize + 1.5f + 61f * v) / (2f * TileSize));

        /// <summary>
        /// Makes a simple opaque material, registered in assets. Passing no glow leaves emission
        /// off.
        /// </summary>
        private Material Solid(Shader shader, string name, Color color, Color glow = default)
        {
            var material = new Material(shader) { name = "Deep.Campfire." + name };
            // Both naming conventions are set because Set skips properties the shader lacks, so
            // one call serves shaders that use either name.
            Set(material, "_Color", color);
            Set(material, "_BaseColor", color);
            Set(material, "_Smoothness", 0.26f);
            Set(material, "_Glossiness", 0.26f);
            // A default Color is all zeros, so any non-zero glow turns on emission.
            if (glow != default) {
                Set(material, "_EmissiveColor", glow);
                Set(material, "_EmissionColor", glow);
                material.EnableKeyword("_EMISSION");
            }
            assets.Add(material);
            return material;
        }

        /// <summary>
        /// Creates a child of Root with a mesh renderer. When lit is false, the object neither
        /// casts nor receives shadows.
        /// </summary>
        private MeshRenderer Render(string name, Mesh mesh, Material[] materials, bool lit)
        {
            var child = new GameObject(name);
            child.transform.SetParent(Root, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = lit ? ShadowCastingMode.On : ShadowCastingMode.Off;
            renderer.receiveShadows = lit;
            // No motion vectors are generated for these objects.
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return renderer;
        }

        /// <summary>
        /// Uniform value in [from, to), because NextDouble never returns 1.
        /// </summary>
        private static float Range(System.Random random, float from, float to) => Mathf.Lerp(
            from, to, (float)random.NextDouble());

        /// <summary>
        /// Smooth 0-to-1 step: 0 at or below from, 1 at or above to. Example: Ramp(0.32, 1.2, 0.76)
        /// = 0.5.
        /// </summary>
        private static float Ramp(float from, float to, float x) => Mathf.SmoothStep(
            0f, 1f, Mathf.InverseLerp(from, to, x));

        /// <summary>
        /// Writes only when the shader has the property, so missing names are ignored without
        /// error.
        /// </summary>
        private static void Set(Material material, string key, float value)
        {
            if (material.HasProperty(key)) material.SetFloat(key, value);
        }

        private static void Set(Material material, string key, Color value)
        {
            if (material.HasProperty(key)) material.SetColor(key, value);
        }

        /// <summary>
        /// Hides the root at once before the deferred Destroy runs, then destroys every registered
        /// asset. Clearing the list means a repeated call does not destroy those assets again.
        /// </summary>
        public void Dispose()
        {
            if (Root != null) {
                Root.gameObject.SetActive(false);
                Destroy(Root.gameObject);
            }
            foreach (var asset in assets) Destroy(asset);
            assets.Clear();
        }
        private static void Destroy(UnityEngine.Object asset) => UnityEngine.Object.Destroy(asset);
    }

    /// <summary>
    /// Holds the ground material, landscape and extents, and collects stamps that Rasterize turns
    /// into masks.
    /// </summary>
    private sealed class GroundSurface {
        internal readonly Material Material;
        internal readonly Landscape Shape;
        internal readonly Vector2 Bounds, Radius;
        internal readonly Vector3[] Shore;
        internal readonly int Seed, Size;
        internal readonly List<GroundStamp> Trees = [], Roots = [], Stones = [];
        internal readonly List<GroundStamp> RepairTrail = [];
        internal readonly List<GroundStamp> RepairContacts = [];
        internal readonly List<GroundStamp> RepairVerge = [];

        internal GroundSurface(Material material, Landscape shape, Vector2 bounds, Vector2 radius,
            Vector3[] shore, int seed, int size)
        {
            Material = material;
            Shape = shape;
            Bounds = bounds;
            Radius = radius;
            Shore = shore;
            Seed = seed;
            Size = size;
        }

        /// <summary>
        /// Stretches the mark downwind from the stem by 0.18 × height. Width is 0.29 × height +
        /// 0.37, held to 1.04–2.4. For example, height 5 gives 1.82 and height 1 gives 1.04.
        /// </summary>
        internal void MarkTree(Vector3 stem, Vector3 wind, float height)
        {
            var start = new Vector2(stem.x, stem.z);
            var end = start + new Vector2(wind.x, wind.z) * (0.18f * height);
            Trees.Add(new GroundStamp(start, end,
                Mathf.Clamp(0.29f * height + 0.37f, 1.04f, 2.4f)));
        }
        /// <summary>
        /// Root marks widen with thickness: 0.51 plus 1.35 per unit of thickness.
        /// </summary>
        internal void MarkRoot(Vector3 start, Vector3 end, float thickness) =>
            Roots.Add(new GroundStamp(new Vector2(start.x, start.z), new Vector2(end.x, end.z),
                (0.51f + 1.35f * thickness)));
        /// <summary>
        /// Start equals end, so the stamp is a round disk.
        /// </summary>
        internal void MarkStone(Vector2 center, float radius) => Stones.Add(new GroundStamp(center, center, radius));

        /// <summary>
        /// Rasterizes capsule stamps over world X/Z in [−Bounds, Bounds] into a Size × Size mask.
        /// Rows follow world z. Pigment is 255 on the stamp's axis and falls to 0 at Width. An
        /// empty list gives an all-zero image.
        /// </summary>
        internal byte[] Rasterize(List<GroundStamp> stamps)
        {
            var image = new byte[Size * Size];
            // Texels per world unit on each axis.
            var scale = new Vector2(Size / (2f * Bounds.x), Size / (2f * Bounds.y));
            foreach (var stamp in stamps) {
                var padding = Vector2.one * stamp.Width;
                var min = Vector2.Scale(Vector2.Min(stamp.Start, stamp.End) - padding + Bounds, scale);
                var max = Vector2.Scale(Vector2.Max(stamp.Start, stamp.End) + padding + Bounds, scale);
                var minX = Mathf.Max(0, Mathf.FloorToInt(min.x));
                var minY = Mathf.Max(0, Mathf.FloorToInt(min.y));
                var maxX = Mathf.Min(Size - 1, Mathf.CeilToInt(max.x));
                var maxY = Mathf.Min(Size - 1, Mathf.CeilToInt(max.y));
                var axis = stamp.End - stamp.Start;
                // The floor on the squared length keeps zero-length stamps finite. For them the
                // axis is zero, t stays 0, and the distance is measured from Start.
                var inverseLength = 1f / Mathf.Max(0.0001f, axis.sqrMagnitude);
                var inverseWidth = 1f / (stamp.Width * stamp.Width);
                for (var y = minY; y <= maxY; y++) for (var x = minX; x <= maxX; x++) {
                    var point = new Vector2((x + 0.5f) / scale.x - Bounds.x,
                        (y + 0.5f) / scale.y - Bounds.y) - stamp.Start;
                    var t = Mathf.Clamp01(Vector2.Dot(point, axis) * inverseLength);
                    // Squared distance to the segment divided by Width², so 1 means exactly at the
                    // stamp's edge.
                    var distance = (point - axis * t).sqrMagnitude * inverseWidth;
                    // Example: Width 2, texel 1 unit from the axis, distance 0.25, Ramp 0.139,
                    // pigment 219.
                    var pigment = (byte)Mathf.RoundToInt(255f * (1f - Ramp(0.02f, 1f, distance)));
                    var index = y * Size + x;
                    // Overlapping stamps keep the strongest value instead of adding, so the byte
                    // never overflows.
                    if (pigment > image[index]) image[index] = pigment;
                }
            }
            return image;
        }
    }

    /// <summary>
    /// A capsule on the ground plane: the segment from Start to End, widened by Width on each side.
    /// </summary>
    private readonly struct GroundStamp {
        internal readonly Vector2 Start, End;
        internal readonly float Width;
        internal GroundStamp(Vector2 start, Vector2 end, float width) => (Start, End, Width) = (start, end, width);
    }

    // 60x60 bilinear grid. X=world height, Y=slope, Z=smoothed neighbourhood minus height, W=route weight.
    private sealed class GroundShapeField {
        private const int Samples = 60;
        private readonly Vector4[] field = new Vector4[Samples * Samples];
        private readonly float[] packedTrack = new float[Samples * Samples];

        /// <summary>
        /// Fills the grid in two passes. The slope and relief passes need every height, so heights
        /// and route data must all be written first.
        /// </summary>
        internal GroundShapeField(Landscape shape, Vector2 bounds)
        {
            // Dividing by Samples − 1 puts the first and last samples exactly on −bounds and
            // +bounds.
            var cell = bounds * 2f / (Samples - 1);
            for (var z = 0; z < Samples; z++) for (var x = 0; x < Samples; x++) {
                var point = new Vector2(x * cell.x - bounds.x, z * cell.y - bounds.y);
                var route = shape.RouteWeight(point, out var separation);
                var index = z * Samples + x;
                field[index] = new Vector4(shape.Height(point, route), 0f, 0f, route);
                // 1 where separation is at most 1.25, 0 beyond 4.1, with a smooth fade between.
                packedTrack[index] = 1f - Ramp(1.25f, 4.1f, separation);
            }
            for (var z = 0; z < Samples; z++) for (var x = 0; x < Samples; x++) {
                var index = z * Samples + x;
                var left = Height(x - 1, z); var right = Height(x + 1, z);
                var down = Height(x, z - 1); var up = Height(x, z + 1);
                // Central difference. At the border, Height clamps to the edge sample, which
                // halves the difference there.
                var dx = (right - left) / (2f * cell.x); var dz = (up - down) / (2f * cell.y);
                field[index].y = Mathf.Sqrt(dx * dx + dz * dz);
                var local = (left + right + down + up) * 0.25f;
                var broad = (Height(x - 2, z - 2) + Height(x - 2, z + 2) +
                    Height(x + 2, z - 2) + Height(x + 2, z + 2)) * 0.25f;
                // Positive in hollows and negative on ridges. The near four neighbours weigh 0.72
                // and the diagonals two cells away weigh 0.28.
                field[index].z = 0.72f * local + 0.28f * broad - field[index].x;
            }
        }
        private float Height(int x, int z) => field[Mathf.Clamp(z, 0, Samples - 1) * Samples +
            Mathf.Clamp(x, 0, Samples - 1)].x;
        /// <summary>
        /// Bilinear lookup with uv in 0..1 across the bounds. Returns the interpolated field and
        /// outputs the route track value.
        /// </summary>
        internal Vector4 Sample(Vector2 uv, out float track)
        {
            var sx = uv.x * (Samples - 1); var sz = uv.y * (Samples - 1);
            // Capping at Samples − 2 keeps x + 1 inside the grid. At uv 1, sx = 59 gives x = 58
            // with fraction 1, which is exactly the last sample.
            var x = Mathf.Min(Mathf.FloorToInt(sx), Samples - 2);
            var z = Mathf.Min(Mathf.FloorToInt(sz), Samples - 2); var index = z * Samples + x;
            var a = Vector4.LerpUnclamped(field[index], field[index + 1], sx - x);
            var b = Vector4.LerpUnclamped(field[index + Samples], field[index + Samples + 1], sx - x);
            var tx = Mathf.LerpUnclamped(packedTrack[index], packedTrack[index + 1], sx - x);
            var ty = Mathf.LerpUnclamped(packedTrack[index + Samples], packedTrack[index + Samples + 1], sx - x);
            track = Mathf.LerpUnclamped(tx, ty, sz - z);
            return Vector4.LerpUnclamped(a, b, sz - z);
        }
    }
    /// <summary>
    /// Plain record of a solid's parent, name, box and rotation. Radius defaults to 0.
    /// </summary>
    private readonly struct OutdoorSolid {
        internal readonly Transform Parent;
        internal readonly string Name; internal readonly Vector3 Center, Size;
        internal readonly Quaternion Rotation;
        internal readonly float Radius;
        internal OutdoorSolid(Transform parent, string name, Vector3 center, Vector3 size,
            Quaternion rotation, float radius = 0f) =>
            (Parent, Name, Center, Size, Rotation, Radius) = (parent, name, center, size, rotation, radius);
    }

    private sealed partial class DeepRingVisual {
        /// <summary>
        /// The span may drift up to 0.22 from the first pose before it counts as misaligned.
        /// </summary>
        private const float AlignmentTolerance = 0.22f;
        /// <summary>
        /// Wave sections are at full strength within 25 of the viewer and vanish beyond 62.
        /// </summary>
        private const float WaveFadeNear = 25f, WaveFadeFar = 62f;
        private readonly Transform root, span, startAnchor, endAnchor;
        private readonly MeshRenderer startLamp, endLamp;
        private readonly MeshRenderer[] sections;
        private readonly RingVisualAssets assets;
        private readonly MaterialPropertyBlock light = new();
        /// <summary>
        /// Starts aligned, so the first SetPose, which matches its own docked span, does not
        /// repaint.
        /// </summary>
        private bool warning, dimWarning, aligned = true;
        private float power = 1f;
        /// <summary>
        /// dockedSpan is set on the first SetPose. waveViewer stays null until SetViewer runs, and
        /// until then no distance fade applies.
        /// </summary>
        private Vector3? dockedSpan, waveViewer;
        internal DeepRingVisual(DeepTerrain terrain, Transform parent, string name, float length,
            Func<string, Texture2D> textureSource = null) {
            // The first ring creates the terrain's shared asset set. Later rings reuse it, and
            // their textureSource is ignored.
            assets = terrain.ringVisualAssets ??= new RingVisualAssets(terrain, textureSource);
            root = Child(parent, name + " · 挪麦牵引环", Vector3.zero);
            span = Child(root, "蓝色牵引通道", Vector3.zero);
            startAnchor = Child(root, "起点石环", Vector3.zero);
            endAnchor = Child(root, "对岸石环", Vector3.zero);
            Render(startAnchor, "连续铜褐纹环", assets.Arch, assets.Stone, true);
            Render(endAnchor, "连续铜褐纹环", assets.Arch, assets.Stone, true);
            startLamp = Render(startAnchor, "去程冰蓝内缘", assets.Lamp, assets.Departure);
            endLamp = Render(endAnchor, "到达柔蓝内缘", assets.Lamp, assets.Arrival);
            // One section per 7.8 of length, held to 2–9. For example, length 30 gives 4, 5 gives
            // 2, and 100 gives 9.
            sections = new MeshRenderer[Mathf.Clamp(Mathf.CeilToInt(length / 7.8f), 2, 9)];
            for (var i = 0; i < sections.Length; i++)
                sections[i] = Render(span, $"悬浮光环 {i + 1:00}", assets.Sections[i % assets.Sections.Length], assets.Wave);
        }

        /// <summary>
        /// Places the anchors at the feet facing each other and lays the sections end to end along
        /// the span.
        /// </summary>
        internal void SetPose(Vector3 startFoot, Vector3 endFoot)
        {
            var toFar = endFoot - startFoot;
            var flat = Vector3.ProjectOnPlane(toFar, Vector3.up);
            // When the feet are nearly straight above each other, forward stands in for the ground
            // direction, so LookRotation never gets a zero vector.
            if (flat.sqrMagnitude < 0.01f)
                flat = Vector3.forward;
            startAnchor.localPosition = startFoot;
            endAnchor.localPosition = endFoot;
            startAnchor.localRotation = Quaternion.LookRotation(flat, Vector3.up);
            endAnchor.localRotation = Quaternion.LookRotation(-flat, Vector3.up);
            span.localPosition = startFoot;
            span.localRotation = Quaternion.LookRotation(toFar.sqrMagnitude > 0.01f ? toFar : flat,
                Vector3.up);
            // Each section sits sectionLength × i along the span's forward axis and is stretched
            // by sectionLength in z (at least 0.01).
            var sectionLength = toFar.magnitude / sections.Length;
            for (var i = 0; i < sections.Length; i++) {
                var section = sections[i].transform;
                section.localPosition = Vector3.forward * (sectionLength * i);
                section.localScale = new Vector3(1f, 1f, Mathf.Max(0.01f, sectionLength));
            }
            // The first span seen is kept as the reference. Later poses count as aligned only
            // while they stay within the tolerance of it.
            dockedSpan ??= toFar;
            var alignedSpan = (toFar - dockedSpan.Value).sqrMagnitude <=
                AlignmentTolerance * AlignmentTolerance;
            // Repaints only when alignment flips. While misaligned, power is treated as zero.
            if (aligned == alignedSpan)
                return;
            aligned = alignedSpan;
            ShowPower();
        }

        internal void SetPower(float extent, bool preparing, bool dim = false)
        {
            extent = Mathf.Clamp01(extent);
            // Unchanged input returns at once, so calling this every frame costs little.
            if (power == extent && warning == preparing && dimWarning == dim)
                return;
            power = extent;
            warning = preparing;
            dimWarning = dim;
            ShowPower();
        }

        internal void SetViewer(Vector3 position)
        {
            // Ignores moves of less than 1 unit. Only the waves are refreshed here, because the
            // lamps do not depend on the viewer.
            if (waveViewer.HasValue && (position - waveViewer.Value).sqrMagnitude < 1f)
                return;
            waveViewer = position;
            ShowWaves(aligned ? power : 0f);
        }

        private void ShowPower()
        {
            var active = aligned ? power : 0f;
            ShowWaves(active);
            // Lamps reach full glow once the first section is fully lit. For example, with 4
            // sections and power 0.1 the glow is 0.4. A dim warning cuts it to 28 %.
            var glow = Mathf.Clamp01(active * sections.Length) * (warning && dimWarning ? 0.28f : 1f);
            SetGlow(startLamp, glow, warning ? assets.Amber : assets.Departure);
            SetGlow(endLamp, glow, warning ? assets.Amber : assets.Arrival);
        }

        private void ShowWaves(float active)
        {
            for (var i = 0; i < sections.Length; i++) {
                var renderer = sections[i];
                // Sections fill in order from the start. With 4 sections and power 0.6: sections 0
                // and 1 are full, section 2 is at 0.4, and section 3 is off.
                var intensity = Mathf.Clamp01(active * sections.Length - i);
                if (intensity > 0f && waveViewer.HasValue) {
                    // Fades by the section's own centre, so far sections go dark first along long
                    // spans.
                    var distance = Vector3.Distance(renderer.bounds.center, waveViewer.Value);
                    intensity *= 1f - Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(WaveFadeNear, WaveFadeFar, distance));
                }
                // Nearly invisible sections are switched off instead of drawn.
                renderer.enabled = intensity > 0.015f;
                if (!renderer.enabled)
                    continue;
                var color = assets.Wave.color;
                color.a *= intensity;
                light.Clear();
                light.SetColor("_UnlitColor", color);
                light.SetColor("_Color", color);
                renderer.SetPropertyBlock(light);
            }
        }

        /// <summary>
        /// Switches the lamp off below 0.005 and swaps material only when it differs. Full
        /// intensity clears the block so the material's own colours show.
        /// </summary>
        private void SetGlow(MeshRenderer renderer, float intensity, Material material)
        {
            renderer.enabled = intensity > 0.005f;
            if (!renderer.enabled)
                return;
            if (renderer.sharedMaterial != material)
                renderer.sharedMaterial = material;
            if (intensity >= 0.999f) {
                renderer.SetPropertyBlock(null);
                return;
            }
            light.Clear();
            var color = material.color;
            light.SetColor("_BaseColor", color * intensity);
            light.SetColor("_Color", color * intensity);
            if (material.HasProperty("_UnlitColor"))
                light.SetColor("_UnlitColor", color * intensity);
            // When a material has no emission colour, its base colour scaled by intensity is used
            // instead.
            light.SetColor("_EmissiveColor", material.HasProperty("_EmissiveColor")
                ? material.GetColor("_EmissiveColor") * intensity : color * intensity);
            light.SetColor("_EmissionColor", material.HasProperty("_EmissionColor")
                ? material.GetColor("_EmissionColor") * intensity : color * intensity);
            renderer.SetPropertyBlock(light);
        }

        /// <summary>
        /// A single-material renderer that never casts shadows.
        /// </summary>
        private static MeshRenderer Render(Transform parent, string name, Mesh mesh, Material material)
        {
            var renderer = Render(parent, name, mesh, false);
            renderer.sharedMaterial = material;
            return renderer;
        }

        /// <summary>
        /// The multi-material variant, with a shadow flag, used for the stone anchors.
        /// </summary>
        private static void Render(Transform parent, string name, Mesh mesh, Material[] materials, bool shadows) =>
            Render(parent, name, mesh, shadows).sharedMaterials = materials;
    }
}
