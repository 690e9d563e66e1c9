/*
 * Builds procedural scenery for the terrain: materials with optional generated grain textures,
 * primitive and mesh parts under transforms, merged cladding meshes, shoreline cross-sections,
 * hammock rope geometry, and an animated campfire. Paint records every material in materials, and
 * each textured one also in texturedCladding. Primitive adds renderers to cladding while
 * collectCladding is set. MergeCladding later groups those renderers by material, combines each
 * group, and gives textured groups planar UVs through SurfaceUv. Generated meshes and textures are
 * added to the meshes and textures lists. DeepCampfire builds its fuel, a flame material and
 * sprite mesh, and a point light; Tick rewrites the sprite vertices on every call made near a
 * viewer.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace GiantsDeep
{
    internal sealed partial class DeepTerrain : IDisposable
    {
        /// <summary>
        /// Creates a material from the shared shader field. Each property is written only if that
        /// shader has it, so one call works with both HDRP and built-in property names. Passing
        /// grain marks the material as textured, and MergeCladding then gives merged meshes that
        /// use it generated UVs.
        /// </summary>
        private Material Paint(string name, Color tint, float smoothness, float metal = 0f, float glow = 0f,
            Texture2D grain = null)
        {
            var material = new Material(shader) { name = "Giant's Deep · " + name, color = tint };
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal);
            if (grain != null)
            {
                // _BaseColorMap is tried first, and _MainTex is used only when the shader lacks
                // it.
                if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", grain);
                else if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", grain);
                texturedCladding.Add(material);
            }
            if (glow > 0f)
            {
                // Emission is the tint scaled per channel by glow. With glow 2, a tint of (0.4,
                // 0.3, 0.2) emits (0.8, 0.6, 0.4). Both the HDRP and built-in emission names are
                // set.
                if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", tint * glow);
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", tint * glow);
                material.EnableKeyword("_EMISSION");
            }
            materials.Add(material);
            return material;
        }

        /// <summary>
        /// Fills a 64×64 tiling texture pixel by pixel. Each pixel mixes two TileNoise layers (5×4
        /// broad cells, 19×17 seam cells) with a per-pixel Hash, and then applies a slate, deck or
        /// brass pattern. Shades are built as linear values, clamped to [0,1], and stored
        /// gamma-encoded.
        /// </summary>
        private Texture2D MakeGrain(Grain kind)
        {
            const int size = 64;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    // Samples pixel centres, so x = 0 gives u = 0.5/64 ≈ 0.0078. u and v therefore
                    // stay inside [0,1), which TileNoise needs in order to wrap.
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    // Integer cell counts make both noise layers repeat exactly once across the
                    // texture, so the Repeat wrap mode shows no seam.
                    float broad = TileNoise(u, v, 5, 4, 5), seam = TileNoise(u, v, 19, 17, 11);
                    float fine = Hash(x, y, 17);
                    Color linear;
                    if (kind == Grain.Slate)
                    {
                        // Six sine stripes run along v, tilted by one extra period across u, so
                        // the stripes also wrap. Broad noise bends them.
                        float vein = 0.5f + 0.5f * Mathf.Sin((v * 6f + u + broad * 0.22f) * 2f * Mathf.PI);
                        // The base 0.56 plus the maximum noise terms can reach 1.07, and the clamp
                        // at the end caps it. Ramp(0.8, 1, vein) darkens only the top fifth of
                        // each vein crest, by up to 0.09.
                        float value = 0.56f + 0.22f * broad + 0.19f * seam + 0.1f * fine - 0.09f * Ramp(0.8f, 1f, vein);
                        linear = new Color(value, value * 0.99f, value * 0.97f);
                    }
                    else if (kind == Grain.Deck)
                    {
                        // Splits the tile into 8×8 cells. su and sv are offsets from each cell
                        // centre in [-0.5, 0.5).
                        float du = u * 8f, dv = v * 8f;
                        float su = du - Mathf.Floor(du) - 0.5f, sv = dv - Mathf.Floor(dv) - 0.5f;
                        // Negates su in alternate cells of a checkerboard, so the diagonal stroke
                        // flips direction between neighbours. Cell (0,0) keeps su and cell (1,0)
                        // flips it.
                        if ((Mathf.FloorToInt(du) + Mathf.FloorToInt(dv)) % 2 != 0) su = -su;
                        // The stroke is near 1 only where su ≈ sv, inside 0.11, and close to the
                        // cell centre, so each cell gets one short diagonal highlight.
                        float seam8 = (1f - Ramp(0.11f, 0.23f, Mathf.Abs(su - sv))) *
                            (1f - Ramp(0.38f, 0.67f, Mathf.Abs(su + sv)));
                        float board = 0.62f + 0.16f * broad + 0.14f * seam + 0.08f * fine + 0.21f * seam8;
                        linear = new Color(board, board, board * 0.97f);
                    }
                    else // 黄铜：擦亮面只在噪声较强处出现
                    {
                        // A third noise layer with 18 cells across u but only 3 across v. Its
                        // features are therefore long along v, which gives streaky wear.
                        float wear = TileNoise(u, v, 18, 3, 29);
                        // The weights sum to 1.15. Gloss starts once the weighted sum passes 0.53
                        // and is full at 0.86.
                        float gloss = Ramp(0.53f, 0.86f, broad * 0.53f + seam * 0.19f + wear * 0.43f);
                        float value = 0.61f + 0.2f * broad + 0.14f * wear + 0.08f * fine;
                        // Gloss warms the colour: red rises by up to 0.13 while green and blue
                        // lose up to 28% and 46%. With value 0.7 and gloss 1, the colour is (0.83,
                        // 0.504, 0.378).
                        linear = new Color(value + 0.13f * gloss, value * (1f - 0.28f * gloss), value * (1f - 0.46f * gloss));
                    }
                    // Row-major indexing matches SetPixels32, whose first row is the bottom of the
                    // texture.
                    pixels[y * size + x] = new Color(Mathf.LinearToGammaSpace(Mathf.Clamp01(linear.r)),
                        Mathf.LinearToGammaSpace(Mathf.Clamp01(linear.g)), Mathf.LinearToGammaSpace(Mathf.Clamp01(linear.b)), 1f);
                }
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Giant's Deep · " + kind.ToString() };
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 2;
            texture.SetPixels32(pixels);
            // Rebuilds the mipmaps and then drops the CPU copy. After this call the pixels can no
            // longer be read back from the texture.
            texture.Apply(true, true);
            textures.Add(texture);
            return texture;
        }

        // 单元网格噪声循环相接且没有梯度奇异点：方向锯齿不会变成顶点一样的星形光斑。
        private static float TileNoise(float u, float v, int cellsX, int cellsY, int seed)
        {
            // Value noise: hashed values at the four cell corners are blended with smoothstep
            // weights. Example with cellsX 5 and u 0.95: x = 4.75, x0 = 4, x1 = 0, and tx =
            // Ramp(0, 1, 0.75) = 0.84375.
            float x = u * cellsX, y = v * cellsY;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            // The modulo sends the corner past the last cell back to column 0, which is the value
            // used at u = 0. This is what makes the noise tile. The wrap holds only for u and v in
            // [0,1).
            int x1 = (x0 + 1) % cellsX, y1 = (y0 + 1) % cellsY;
            float tx = Ramp(0f, 1f, x - x0), ty = Ramp(0f, 1f, y - y0);
            return Mathf.Lerp(Mathf.Lerp(Hash(x0, y0, seed), Hash(x1, y0, seed), tx),
                Mathf.Lerp(Hash(x0, y1, seed), Hash(x1, y1, seed), tx), ty);
        }

        /// <summary>
        /// Smoothstep. t is clamped to [0,1] and then 3t² − 2t³ is applied, so the slope is zero at
        /// both ends. Ramp(0.8, 1, 0.9) gives t = 0.5, which returns 0.5.
        /// </summary>
        private static float Ramp(float start, float end, float value)
        {
            float t = Mathf.Clamp01((value - start) / (end - start));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Integer hash that maps a lattice point and seed to [0,1]. The products wrap in unchecked
        /// uint arithmetic, so negative coordinates work too. The low 16 bits are divided by 65535,
        /// so both 0 and 1 can be returned.
        /// </summary>
        private static float Hash(int x, int y, int seed)
        {
            uint h = unchecked((uint)x * 374761393u + (uint)y * 668265263u + (uint)seed * 2246822519u);
            h = (h ^ (h >> 13)) * 1274126177u;
            return (float)((h ^ (h >> 16)) & 65535) / 65535f;
        }

        // 随顶点取主导平面做物体空间的平面贴图：柱子端面与侧面不会互相拉伸。
        private static Vector2 SurfaceUv(Vector3 position, Vector3 normal)
        {
            // Scale 0.34 means one texture repeat every ≈2.94 units of position.
            const float scale = 0.34f;
            var n = new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
            // A normal that is mainly vertical projects onto xz. Ties go to y first and then to x.
            // For example, normal (0.6, 0.2, 0.77) falls through to the xy plane.
            if (n.y >= n.x && n.y >= n.z) return new Vector2(position.x, position.z) * scale;
            return (n.x >= n.z ? new Vector2(position.z, position.y) : new Vector2(position.x, position.y)) * scale;
        }

        /// <summary>
        /// Builds a child with the faceted mesh as its renderer. It returns a MeshCollider only
        /// when collision is true, and otherwise null. When colliderSource is given, the collider
        /// gets its own mesh, and the renderer mesh is left unchanged. Every mesh built here is
        /// added to meshes.
        /// </summary>
        private MeshCollider AddMesh(Transform parent, string title, DeepTerrain.Facets source, Material[] palette, bool collision,
            DeepTerrain.Facets colliderSource = null, int smoothSlot = -1, bool castShadows = false)
        {
            var child = Child(parent, title, Vector3.zero);
            var mesh = source.Build(title, palette, out var materialsForRenderer, smoothSlot, true);
            meshes.Add(mesh);
            var filter = child.gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var renderer = child.gameObject.AddComponent<MeshRenderer>();
            // 不参与碰撞又未要求投影的部件关闭阴影。
            renderer.sharedMaterials = materialsForRenderer;
            // Shadows are turned off only for parts that neither collide nor ask for shadows.
            // Colliding parts keep the renderer's default shadow casting.
            if (!collision && !castShadows) renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (!collision) return null;
            var collisionMesh = mesh;
            if (colliderSource != null)
            {
                // The collider mesh is built with smoothSlot −1 and the last flag false. Its
                // material array is discarded because a collider doesn't need one.
                collisionMesh = colliderSource.Build(title + " · 碰撞", palette, out _, -1, false);
                meshes.Add(collisionMesh);
            }
            var collider = child.gameObject.AddComponent<MeshCollider>();
            collider.sharedMesh = collisionMesh;
            return collider;
        }

        /// <summary>
        /// Merges the collected cladding renderers that share a material into one combined mesh
        /// under anchor. The originals are disabled rather than destroyed, so their colliders stay
        /// active. A group whose merge fails or ends up empty keeps its original renderers visible.
        /// </summary>
        private void MergeCladding(Transform anchor)
        {
            var groups = new Dictionary<Material, List<MeshRenderer>>();
            foreach (var renderer in cladding)
            {
                var mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                // CombineMeshes needs readable vertex data and a single submesh per source.
                // Renderers that fail this check stay drawn on their own.
                if (mesh == null || !mesh.isReadable || mesh.subMeshCount != 1) continue;
                if (!groups.TryGetValue(renderer.sharedMaterial, out var list))
                {
                    list = new List<MeshRenderer>();
                    groups.Add(renderer.sharedMaterial, list);
                }
                list.Add(renderer);
            }
            // Cleared before merging, including any skipped renderers, so a later call only sees
            // renderers collected after this one.
            cladding.Clear();
            foreach (var group in groups)
            {
                // A single renderer gains nothing from merging, so it is left as it is.
                if (group.Value.Count < 2) continue;
                var combines = new CombineInstance[group.Value.Count];
                for (var i = 0; i < combines.Length; i++)
                {
                    var renderer = group.Value[i];
                    combines[i].mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                    // Maps each part's local space into the anchor's local space. The merged child
                    // sits at the anchor's origin, so the result lands in the same world place.
                    combines[i].transform = anchor.worldToLocalMatrix * renderer.localToWorldMatrix;
                }
                var merged = new Mesh { name = "Giant's Deep · " + anchor.name + " · " + group.Key.name };
                try { merged.CombineMeshes(combines, true, true); }
                catch (Exception exception)
                {
                    UnityEngine.Object.Destroy(merged);
                    Debug.LogWarning("深巨星外观合批失败，沿用原有部件：" + exception.Message);
                    continue;
                }
                if (merged.vertexCount == 0) { UnityEngine.Object.Destroy(merged); continue; }
                // Primitive UVs stretch with scale. Textured groups therefore get fresh planar UVs
                // from anchor-space positions, which keeps texel size the same across parts of
                // different size.
                if (texturedCladding.Contains(group.Key))
                {
                    Vector3[] positions = merged.vertices, normals = merged.normals;
                    // Guards against merged meshes without per-vertex normals, which would leave
                    // the normals array shorter than the positions.
                    if (positions.Length == normals.Length)
                    {
                        var uv = new Vector2[positions.Length];
                        for (var i = 0; i < uv.Length; i++) uv[i] = SurfaceUv(positions[i], normals[i]);
                        merged.uv = uv;
                        // Tangents depend on UVs, so they are rebuilt after the UVs change.
                        merged.RecalculateTangents();
                    }
                }
                var child = Child(anchor, "共材质外观", Vector3.zero);
                child.gameObject.AddComponent<MeshFilter>().sharedMesh = merged;
                child.gameObject.AddComponent<MeshRenderer>().sharedMaterial = group.Key;
                meshes.Add(merged);
                foreach (var renderer in group.Value) renderer.enabled = false;
            }
        }

        /// <summary>
        /// The collider is kept by default. Cylinder has no default, so callers must choose.
        /// </summary>
        private Transform Box(Transform parent, string title, Vector3 center, Vector3 size, Material material, bool collide = true)
        {
            return Primitive(parent, PrimitiveType.Cube, title, center, size, material, collide);
        }

        private Transform Cylinder(Transform parent, string title, Vector3 center, Vector3 size, Material material, bool collide)
        {
            return Primitive(parent, PrimitiveType.Cylinder, title, center, size, material, collide);
        }

        /// <summary>
        /// Creates a built-in primitive scaled directly by size. For a cube this is the full
        /// extents, while Unity's cylinder is 2 units tall, so its y scale is half the height.
        /// </summary>
        private Transform Primitive(Transform parent, PrimitiveType type, string title, Vector3 center, Vector3 size, Material material, bool collide)
        {
            var primitive = GameObject.CreatePrimitive(type);
            primitive.name = title;
            primitive.layer = GroundLayer; // Room
            var transform = primitive.transform;
            transform.SetParent(parent, false);
            transform.localPosition = center;
            transform.localScale = size;
            var renderer = primitive.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Renderers are registered for MergeCladding only while collectCladding is set.
            if (collectCladding) cladding.Add(renderer);
            if (!collide)
            {
                var collider = primitive.GetComponent<Collider>();
                collider.enabled = false;
                // Destroy is deferred until the end of the frame in play mode, so the collider is
                // also disabled first to stop it acting before then. In edit mode DestroyImmediate
                // is used instead.
                if (Application.isPlaying) UnityEngine.Object.Destroy(collider);
                else UnityEngine.Object.DestroyImmediate(collider);
            }
            return transform;
        }

        /// <summary>
        /// Places a child at position with a yaw of angle degrees about the island's up axis.
        /// </summary>
        private static Transform DoorAnchor(Transform island, string title, Vector3 position, float angle)
        {
            var anchor = Child(island, title, position);
            anchor.localRotation = Quaternion.Euler(0f, angle, 0f);
            return anchor;
        }

        private static Transform Child(Transform parent, string title, Vector3 position)
        {
            // Because SetParent is called with worldPositionStays false, position is interpreted
            // in the parent's local space.
            var child = new GameObject(title) { layer = GroundLayer };
            child.transform.SetParent(parent, false);
            child.transform.localPosition = position;
            return child.transform;
        }

        /// <summary>
        /// Cove centres as bearings in radians, one array per island index. ShoreSection converts
        /// them to degrees and compares them with each sample's bearing.
        /// </summary>
        private static readonly float[][] ShoreCoves =
        {
            new float[] { -2.12f, -0.89f, 0.89f, 2.68f },
            new float[] { -2.74f, -2.04f, 0.12f, 0.8f, 1.83f, 2.77f },
            new float[] { -1.42f, -0.4f, 0.35f, 1.22f },
            new float[] { -2.42f, -0.31f, 0.53f, 1.73f, 2.81f }
        };

        /// <summary>
        /// Six planar points with each coordinate within [-1, 1].
        /// </summary>
        private static readonly Vector2[] ShoreBlockPlan =
        {
            new Vector2(-1f, -0.38f), new Vector2(-0.73f, 0.64f), new Vector2(0.04f, 1f),
            new Vector2(0.91f, 0.59f), new Vector2(0.82f, -0.67f), new Vector2(-0.26f, -1f)
        };

        /// <summary>
        /// One array of (int, float) pairs per index. The entry at index 1 is empty, so a loop over
        /// it yields no pairs.
        /// </summary>
        private static readonly ValueTuple<int, float>[][] FlightRockBlocks =
        {
            new ValueTuple<int, float>[] { (13, 15.3f), (6, 11.6f), (18, 16f), (10, 12.2f), (12, 14.8f), (5, 10.4f), (16, 15.4f), (8, 12.7f) },
            Array.Empty<ValueTuple<int, float>>(),
            new ValueTuple<int, float>[] { (8, 11.6f), (17, 16f), (6, 10.6f), (11, 14.1f), (16, 15.8f), (8, 11.2f), (15, 15.2f), (7, 12.4f) },
            new ValueTuple<int, float>[] { (12, 13.2f), (7, 10.9f), (17, 14.7f), (8, 11.1f), (14, 15f), (13, 12.8f), (6, 10.7f), (11, 14f) }
        };

        // The spotting scope's axis, handed by reference to AlongTube.
        private struct ScopeAxis
        {
            internal Vector3 tubeOrigin, directionToSky;
        }

        /// <summary>
        /// Returns the point length units along the axis from its origin. The distance is in world
        /// units only if directionToSky has unit length.
        /// </summary>
        private static Vector3 AlongTube(float length, ref ScopeAxis tube)
        {
            return tube.tubeOrigin + tube.directionToSky * length;
        }

        /// <summary>
        /// Point on the hammock cloth, with t running from rig.start to rig.end and cross across
        /// the width, −1 to 1 in LashCloth. fade = sin(πt) is zero at both ends, so t = 0 or 1
        /// returns exactly rig.start or rig.end. At the midpoint with cross 0, the cloth hangs
        /// about 0.67 down and 0.036 sideways.
        /// </summary>
        private static Vector3 ClothPoint(float t, float cross, ref HammockRig rig)
        {
            float fade = Mathf.Sin(Mathf.PI * t), belly = Mathf.Lerp(0.19f, 0.58f, Mathf.Pow(fade, 0.66f));
            float cloth = 0.016f * Mathf.Sin(t * 24f + cross * 7f) * fade;
            // Edges curl up by 0.12·cross², and a small ripple is added, both scaled by fade.
            float sag = 0.12f * cross * cross * fade + cloth;
            return Vector3.Lerp(rig.start, rig.end, t) + rig.side * (belly * cross + 0.036f * fade) +
                Vector3.up * (sag - 0.66f * fade);
        }

        /// <summary>
        /// Wraps rope twice around a trunk whose centre and radius are in trunk. A stay then runs
        /// outward and down to a brace with a brass sleeve. From the brace, three ropes go to the
        /// cloth's edge, centre and other edge at endOfCloth. The wrap is circular only if toward
        /// and rig.side are perpendicular unit vectors.
        /// </summary>
        private static void LashCloth(ValueTuple<Vector3, float> trunk, Vector3 toward, float endOfCloth, ref HammockRig rig)
        {
            var fiber = new Vector3[23];
            var radius = new float[23];
            for (var i = 0; i <= 22; i++)
            {
                // At i = 22 the angle is 4π, so the wrap ends on the toward side. The stay then
                // leaves from that point.
                float along = i / 22f, angle = along * 4f * Mathf.PI;
                var around = toward * Mathf.Cos(angle) + rig.side * Mathf.Sin(angle);
                // The wrap sits 3% outside the trunk radius and climbs 0.057 across its length,
                // from −0.028 to +0.029.
                fiber[i] = trunk.Item1 + around * (trunk.Item2 * 1.03f) + Vector3.up * (0.057f * along - 0.028f);
                radius[i] = 0.019f;
            }
            rig.mesh.Wood(fiber, radius, rig.rope, 0.4f, 5);
            var stayFoot = fiber[22] + toward * 0.025f;
            var brace = stayFoot + toward * 0.3f - Vector3.up * 0.08f;
            rig.mesh.Tube(stayFoot, brace, 0.023f, rig.rope, 6);
            rig.mesh.Tube(brace - toward * 0.026f, brace + toward * 0.04f, 0.032f, rig.brass, 7);
            for (var ray = -1; ray <= 1; ray++) rig.mesh.Tube(brace, ClothPoint(endOfCloth, ray, ref rig), 0.012f, rig.rope, 5);
        }

        // The shore builder's state, handed by reference from AddShoreSkin to ShoreSection and
        // ShoreSegment.
        private struct ShoreState
        {
            internal int seed, island, ground, first, bedrock;
            internal Vector3[] beach;
            internal Landscape shape;
            internal Vector2 radius, bounds;
            internal bool liftable;
            internal Facets mesh;
            internal float water;
        }

        /// <summary>
        /// Builds one shoreline cross-section. It returns land, the moved step point, the profile
        /// [crest, rockBase, waterBase, baseRock], and whether the bearing is protected. land and
        /// baseRock pass through unchanged. Sample indices map evenly to bearings: sample × 360 /
        /// beach.Length degrees.
        /// </summary>
        private static ValueTuple<Vector3, Vector3, Vector3[], bool> ShoreSection(int index, bool recess, float sample,
            Vector3 land, Vector3 crest, Vector3 low, Vector3 baseRock, ref ShoreState shore)
        {
            const float reach = 22f;
            var outward = new Vector3(crest.x, 0f, crest.z).normalized;
            // Different salts for recessed and other samples give the two kinds different cliff
            // values at the same index.
            float cliff = Hash(index, recess ? 18 : 32, shore.seed), bearing = sample * 360f / shore.beach.Length;
            float coveDepth = 0f;
            // Cove depth is 1 within 5° of any cove centre and falls to 0 at 22°, taking the
            // strongest cove. Example: at a bearing of 50° the 0.89 rad cove sits at ≈51°, so
            // coveDepth is 1.
            foreach (var center in ShoreCoves[shore.island])
                coveDepth = Mathf.Max(coveDepth, 1f - Ramp(5f, reach, Mathf.Abs(Mathf.DeltaAngle(bearing,
                    center * Mathf.Rad2Deg))));
            // Protected bearings skip the crest reshaping, the step and the liftable profile. Only
            // stepLand moves, to 95% of the way toward the crest.
            bool protectHook = ProtectedShoreBearing(crest, shore.shape, shore.radius);
            float bearingRadians = bearing * Mathf.Deg2Rad;
            float broad = 0.53f * Mathf.Sin(11f * bearingRadians + shore.seed * 0.011f) +
                0.47f * Mathf.Sin(21f * bearingRadians - shore.seed * 0.031f);
            // Coves pull stepLand back from the crest. With coveDepth 1, broad 0 and cliff 0.5,
            // inset ≈ 0.243, so stepLand lies at 0.727 of the way from land to crest.
            float inset = (0.1f + 0.22f * coveDepth) * (0.62f + 0.35f * broad + 0.28f * cliff);
            var stepLand = Vector3.Lerp(land, crest, protectHook ? 0.95f : 0.97f - inset);
            if (!protectHook)
            {
                // Keeps the crest at least 0.22 above the low point.
                crest.y = Mathf.Max(low.y + 0.22f, crest.y + 0.21f * broad + (recess ? -0.085f : 0.13f) * cliff);
                stepLand.y += 0.085f * broad;
            }
            // Recessed samples push the rock base inward by up to 0.2, and the others push it
            // outward by 0.09 to 0.35. The water base moves 1.34 times as far.
            float step = protectHook ? 0f : recess ? -0.04f - 0.16f * cliff : 0.09f + 0.26f * cliff;
            var rockBase = Vector3.Lerp(crest, low, 0.38f + 0.18f * cliff - 0.12f * broad) + outward * step;
            var waterBase = low + outward * (step * 1.34f);
            // Liftable shores replace the whole profile. The crest moves inward and drops a third
            // of the way to low.y, and stepLand moves near the land side.
            if (shore.liftable && !protectHook)
            {
                float split = 0.18f + 0.12f * broad + 0.08f * cliff;
                stepLand = Vector3.Lerp(land, crest, split);
                stepLand.y += 0.1f * broad;
                crest += outward * (recess ? -0.31f - 0.25f * cliff : -0.12f + 0.21f * broad);
                crest.y = Mathf.Lerp(crest.y, low.y, 0.33f) + (recess ? -0.13f : 0.13f) * cliff;
                rockBase = Vector3.Lerp(crest, low, 0.5f + 0.14f * cliff) + outward *
                    (recess ? -0.18f : 0.14f + 0.13f * broad);
                waterBase = low + outward * (recess ? -0.24f - 0.16f * cliff : -0.09f + 0.18f * broad);
            }
            return ValueTuple.Create(land, stepLand, new[] { crest, rockBase, waterBase, baseRock }, protectHook);
        }

        /// <summary>
        /// Stitches two adjacent sections into geometry. Two ground triangles span land to
        /// stepLand, and two rock triangles span stepLand to the crest. ShoreColumn then builds the
        /// lower profile between them.
        /// </summary>
        private static void ShoreSegment(ValueTuple<Vector3, Vector3, Vector3[], bool> left,
            ValueTuple<Vector3, Vector3, Vector3[], bool> right, float u0, float u1, int face, ref ShoreState shore)
        {
            shore.mesh.GroundTriangle(left.Item1, right.Item1, left.Item2, shore.ground, shore.bounds);
            shore.mesh.GroundTriangle(right.Item1, right.Item2, left.Item2, shore.ground, shore.bounds);
            // A segment counts as lifted only when the shore is liftable and neither side is
            // protected.
            bool lifted = shore.liftable && !left.Item4 && !right.Item4;
            // The standard rock material, slot first + 0, goes on face 1 for lifted segments and
            // on face 3 otherwise. All other faces use first + 2.
            bool standard = lifted ? face == 1 : face == 3;
            int rock = shore.first + (standard ? 0 : 2);
            // Rock UVs use v = 2.35 at the top edge. The lower edge uses the crest height when
            // lifted and a fixed 1.3 otherwise.
            var topLeft = ShoreRockUv(u0, 2.35f);
            var topRight = ShoreRockUv(u1, 2.35f);
            var lowRight = lifted ? ShoreRockUv(u1, right.Item3[0].y) : ShoreRockUv(u1, 1.3f);
            var lowLeft = lifted ? ShoreRockUv(u0, left.Item3[0].y) : ShoreRockUv(u0, 1.3f);
            shore.mesh.Triangle(left.Item2, right.Item2, left.Item3[0], rock, topLeft, topRight, lowLeft);
            shore.mesh.Triangle(right.Item2, right.Item3[0], left.Item3[0], rock, topRight, lowRight, lowLeft);
            // The left column uses bedrock whenever the shore is liftable, even if the segment
            // isn't lifted. The right column uses bedrock only when the segment is lifted.
            int leftMaterial = shore.liftable ? shore.bedrock : shore.first + (face == 3 ? 3 : 0);
            int rightMaterial = lifted ? shore.bedrock : shore.first + face;
            ShoreColumn(shore.mesh, left.Item3, right.Item3, u0, u1, rightMaterial, leftMaterial,
                0f, shore.liftable ? shore.water : (float?)null);
        }

        private sealed partial class DeepCampfire : IDisposable
        {
            internal Transform Root { get; }
            private const int Flames = 5;
            private const int Puffs = 3;
            private const int Sparks = 8;
            /// <summary>
            /// 5 flames, 3 puffs and 8 sparks make 16 sprites. At 16 vertices each, the shared
            /// vertex array holds 256 entries.
            /// </summary>
            private const int SpriteCount = Flames + Puffs + Sparks;
            private const int Rows = 4;
            private const int VerticesPerSprite = Rows * 4;
            private const int TileSize = 64;
            private readonly Mesh effects;
            private readonly MeshRenderer effectsRenderer;
            private readonly Light firelight;
            private readonly HDAdditionalLightData hdFirelight;
            private readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
            private readonly Vector3[] vertices = new Vector3[SpriteCount * VerticesPerSprite];

            /// <summary>
            /// If no unlit shader is found, the constructor returns before the mesh, renderer and
            /// light are created. Tick's null check on effects then makes every later call a no-op.
            /// </summary>
            internal DeepCampfire(Transform parent, Vector3 localPosition)
            {
                Root = new GameObject("深巨星 · 主岛篝火").transform;
                Root.SetParent(parent, false);
                Root.localPosition = localPosition;

                var hdrp = GraphicsSettings.currentRenderPipeline is HDRenderPipelineAsset;
                var lit = Shader.Find(hdrp ? "HDRP/Lit" : "Standard");
                if (lit != null) BuildFuel(lit);
                var unlit = Shader.Find(hdrp ? "HDRP/Unlit" : "Unlit/Transparent");
                if (unlit == null) return;
                var template = hdrp ? DeepAtmosphere.FindTransparentTemplate(unlit) : null;
                var material = template != null ? new Material(template) : new Material(unlit);
                material.name = "Deep.CampfireFlames";
                assets.Add(material);
                var atlas = BuildAtlas();
                // Whichever atlas property exists gets the texture with its scale and offset
                // reset, so sprite UVs address the atlas directly.
                foreach (var property in new[] { "_UnlitColorMap", "_MainTex" })
                {
                    if (!material.HasProperty(property)) continue;
                    material.SetTexture(property, atlas);
                    material.SetTextureScale(property, Vector2.one);
                    material.SetTextureOffset(property, Vector2.zero);
                }
                Set(material, "_UnlitColor", new Color(1.75f, 1.59f, 1.32f));
                Set(material, "_Color", Color.white);
                Set(material, "_EmissiveColor", Color.black);
                // Culling is off so the flat sprites show from both sides.
                Set(material, "_CullMode", (float)CullMode.Off);
                Set(material, "_CullModeForward", (float)CullMode.Off);
                Set(material, "_AlphaRemapMin", 0f);
                Set(material, "_AlphaRemapMax", 1f);
                material.DisableKeyword("_EMISSIVE_COLOR_MAP");
                DeepAtmosphere.ConfigureOverlay(material);
                // Queue 3005 is just after the default transparent queue of 3000, so the flames
                // draw after ordinary transparent objects.
                material.renderQueue = 3005;

                effects = BuildEffectMesh();
                effectsRenderer = Render("火焰、烟和余烬", effects, new[] { material }, false);

                var lightRoot = new GameObject("篝火 · 暖光");
                lightRoot.transform.SetParent(Root, false);
                lightRoot.transform.localPosition = new Vector3(0.035f, 0.57f, 0.018f);
                firelight = lightRoot.AddComponent<Light>();
                firelight.type = LightType.Point;
                firelight.color = new Color(1f, 0.43f, 0.16f);
                firelight.range = 4.8f;
                firelight.shadows = LightShadows.None;
                // HDRP light data is added only under HDRP. Tick uses it to set the intensity in
                // lumens instead of through Light.intensity.
                if (hdrp) hdFirelight = lightRoot.AddComponent<HDAdditionalLightData>();
                // Using Root.position as the viewer makes the first tick count as near, so the
                // vertex buffer is filled at once.
                Tick(0f, Root.position, true);
            }

            internal void Tick(float time, Vector3 viewer, bool outdoors = true)
            {
                if (effects == null) return;
                // Comparing squared distance against 52² avoids a square root. Effects and light
                // show only outdoors and within 52 units.
                bool near = outdoors && (Root.position - viewer).sqrMagnitude < 52f * 52f;
                if (effectsRenderer.enabled != near) effectsRenderer.enabled = near;
                if (firelight.enabled != near) firelight.enabled = near;
                if (!near) return;
                // Flicker ranges from 0.03 to 0.97. This gives an intensity of about 153 to 237
                // lumens, or about 1.07 to 1.66 without HDRP.
                var flicker = 0.5f + 0.31f * Mathf.Sin(time * 7.3f) + 0.16f * Mathf.Sin(time * 13.7f);

                for (var i = 0; i < Flames; i++)
                {
                    var phase = time * (6.4f + i * 0.73f) + i * 1.81f;
                    var pulse = 1f + 0.14f * Mathf.Sin(phase) + 0.077f * Mathf.Cos(phase * 1.78f + i);
                    // Flames 0 and 1 sit near the centre, and flames 2 to 4 sit on a 0.26 ring,
                    // spread by 2.39 rad steps. Flame 0 is the widest and tallest. Flame 1 starts
                    // higher, at 0.30. The ring flames stand 0.67, 0.78 and 0.89 tall.
                    var angle = i * 2.39f;
                    var radius = i < 2 ? 0.045f : 0.26f;
                    var origin = new Vector3(Mathf.Cos(angle) * radius, i == 1 ? 0.30f : 0.19f,
                        Mathf.Sin(angle) * radius);
                    origin.x += 0.045f * Mathf.Sin(phase * 0.65f);
                    var width = (i == 1 ? 0.54f : i == 0 ? 0.86f : 0.38f) * pulse;
                    var height = (i == 1 ? 0.94f : i == 0 ? 1.08f : 0.67f + 0.11f * (i - 2)) * pulse;
                    DrawSprite(i, origin, width, height, angle + 0.14f * Mathf.Sin(phase * 0.47f),
                        0.24f + 0.08f * Mathf.Sin(phase * 0.83f));
                }

                for (var i = 0; i < Puffs; i++)
                {
                    // Each puff repeats every 3.45 s, offset by a third of a cycle, so the three
                    // are evenly staggered. sin(life·π) makes each puff zero-sized at birth and
                    // death.
                    var life = Mathf.Repeat(time / 3.45f + 0.33f * i, 1f);
                    var fade = Mathf.Sin(life * Mathf.PI);
                    var size = Mathf.Lerp(0.28f, 1.02f, life) * fade;
                    var origin = new Vector3(0.11f + life * life * 0.92f, 0.88f + life * 1.36f,
                        -0.12f * Mathf.Sin(life * 3.6f + i));
                    DrawSprite(Flames + i, origin, size, size * 1.15f, 1.8f * i + life, 0.22f);
                }

                for (var i = 0; i < Sparks; i++)
                {
                    // Spark periods are 1.15, 1.33 and 1.51 s, depending on i % 3.
                    var life = Mathf.Repeat(time / (1.15f + 0.18f * (i % 3)) + i * 0.217f, 1f);
                    // The size is positive only while life × 1.46 < 1, so each spark shows for
                    // about the first 68% of its cycle. At life 0.8 the sine is negative, which
                    // clamps the size to 0.
                    var size = 0.040f * Mathf.Clamp01(Mathf.Sin(life * Mathf.PI * 1.46f));
                    var angle = i * 2.39f + life;
                    var origin = new Vector3(0.13f * Mathf.Cos(angle) + life * life * 0.67f,
                        0.48f + life * (1.38f + 0.12f * (i % 3)), 0.20f * Mathf.Sin(angle) * (life + .35f));
                    DrawSprite(Flames + Puffs + i, origin, size, size * 1.95f, angle, 0.02f);
                }

                // Bounds are not recalculated, so culling uses whatever bounds the effect mesh
                // already has.
                effects.SetVertices(vertices, 0, vertices.Length, MeshUpdateFlags.DontRecalculateBounds);
                var amount = 150f + flicker * 90f;
                if (hdFirelight != null)
                    hdFirelight.SetIntensity(amount, LightUnit.Lumen);
                else
                    firelight.intensity = amount * 0.007f;
            }
        }
    }
}
