/*
 * Builds and animates the shoreline splash geometry. `ConfigureCoast` turns coastline points into
 * one `Bank` per point plus a closing duplicate. It allocates the vertex and UV buffers, builds
 * the fixed triangle indices and attaches two renderers under `container`. `Play` moves the
 * container to the contact point, resets `age` and shows it. `Tick` advances `age` and calls
 * `Animate` until `Duration`, then `Clear` hides the container. `Animate` rewrites every vertex
 * position and UV from each bank's parameters and the current age, and fades both material tints.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace GiantsDeep
{
    internal sealed partial class DeepLandingSplash : IDisposable
    {
        /// <summary>按海岸线点建立浪裙与飞沫带网格；只配置一次。</summary>
        internal void ConfigureCoast(Vector3[] coast)
        {
            // Needs a container from the constructor, at least 8 points because tangents look two
            // points either way, and `shore` still null, so setup happens only once.
            if (container == null || coast == null || coast.Length < 8 || shore != null) return;
            int count = coast.Length;
            // The extra bank copies bank 0 but carries the full perimeter distance, so the strip
            // closes the loop and the U coordinate keeps rising up to the end.
            shore = new Bank[count + 1];
            // Vertex layout is `(strip * banks + bank) * rows + row`. The apron is one strip of 4
            // rows per bank; the ribbons are two strips of 3 rows, with the second starting at
            // `shore.Length * 3`.
            apron = new Vector3[shore.Length * ApronRows];
            ribbons = new Vector3[shore.Length * RibbonRows * 2];
            apronUv = new Vector2[apron.Length];
            ribbonUv = new Vector2[ribbons.Length];

            float distance = 0f;
            Bounds bounds = new Bounds(Flat(coast[0]), Vector3.zero);
            for (int i = 0; i < count; i++)
            {
                Vector3 point = Flat(coast[i]);
                // Central difference across points two steps away, wrapping around the loop. At i
                // = 0 it uses points 2 and count - 2.
                Vector3 tangent = (Flat(coast[(i + 2) % count]) - Flat(coast[(i + count - 2) % count])).normalized;
                // Horizontal perpendicular to the tangent, nudged by 0.42 toward the point's
                // direction from the local origin.
                Vector3 outward = (Vector3.Cross(Vector3.up, tangent) + point.normalized * 0.42f).normalized;
                float angle = Mathf.Atan2(point.z, point.x);
                // Stored as `Left`. It peaks where `cos(angle + 2.6)` nears 1, and `Ramp` turns
                // the 0.35 to 0.98 range into a smooth 0 to 1 weight; `shelterFacing` becomes
                // `Right` in the same way, around angle 0.38.
                float seaFacing = Ramp(0.35f, 0.98f, Mathf.Cos(angle + 2.6f));
                float shelterFacing = Ramp(0.22f, 0.96f, Mathf.Cos(angle - 0.38f));
                // The amplitudes add up to 1, so `scallop` stays within [-1, 1]. Whole-number
                // frequencies make it match at both ends of the loop.
                float scallop = 0.53f * Mathf.Sin(angle * 7f + 0.84f) +
                              0.29f * Mathf.Sin(angle * 13f - 0.40f) +
                              0.18f * Mathf.Sin(angle * 23f + 0.30f);
                shore[i] = new Bank(point, outward, tangent, distance, seaFacing, shelterFacing, scallop);
                // Running arc length along the flattened coast; the last step adds the closing
                // segment, so the final value is the full perimeter.
                distance += Vector3.Distance(point, Flat(coast[(i + 1) % count]));
                bounds.Encapsulate(point);
            }
            Bank first = shore[0];
            shore[count] = new Bank(first.Point, first.Outward, first.Tangent,
                distance, first.Left, first.Right, first.Scallop);
            // Texture repeats around the perimeter, about one per 47 units and at least one. A
            // whole number lets U wrap without a seam at the closing bank; for example, a
            // perimeter of 300 gives round(6.38) = 6.
            tiles = Mathf.Max(1f, Mathf.Round(distance / 47f));

            apronMesh = BuildStrips("Deep.ImpactApron", apron, apronUv, ApronRows, 1, count);
            ribbonMesh = BuildStrips("Deep.ImpactRibbon", ribbons, ribbonUv, RibbonRows, 2, count);
            // Bounds are set once with room for the clamped horizontal offset and the splash
            // height, because `Animate` updates meshes with `DontRecalculateBounds`.
            bounds.Expand(new Vector3(17f, 16f, 17f));
            apronMesh.bounds = ribbonMesh.bounds = bounds;
            AddRenderer(apronMesh, apronMaterial);
            AddRenderer(ribbonMesh, ribbonMaterial);
        }

        /// <summary>
        /// Does nothing until the coast is configured. `Animate` runs before `SetActive`, so the
        /// first visible frame already shows age 0.
        /// </summary>
        internal void Play(Vector3 worldContact, int island)
        {
            if (shore == null) return;
            container.transform.position = worldContact;
            age = 0f;
            Animate();
            container.SetActive(true);
        }

        internal void Tick(float deltaTime)
        {
            // An age at or past `Duration` means idle; `Clear` sets it there.
            if (age >= Duration || shore == null) return;
            // A negative delta is treated as zero, so age never runs backward.
            age += Mathf.Max(0f, deltaTime);
            if (age >= Duration) { Clear(); return; }
            Animate();
        }

        internal void Clear()
        {
            age = Duration;
            if (container != null && container.activeSelf) container.SetActive(false);
        }

        private void Animate()
        {
            // The apron fades out between 0.87 s and `Duration`.
            float decay = 1f - Ramp(0.87f, Duration, age);
            float release = Ramp(0f, 0.36f, age);
            float total = shore[shore.Length - 1].Distance;
            int perLayer = shore.Length * RibbonRows;
            for (int index = 0; index < shore.Length; index++)
            {
                Bank b = shore[index];
                float facing = Mathf.Max(b.Left, b.Right);
                // Shifting time by up to ±0.17 s with `Scallop` makes different stretches of coast
                // peak at different moments.
                float progress = Ramp(0.27f, 0.93f, age + 0.17f * b.Scallop);
                // Per-bank start delay. With Right = 1, Left = 0 and Scallop = 0 it is 0.27 s, and
                // `own` stays 0 until then.
                float offset = 0.09f + 0.18f * b.Right - 0.06f * b.Left + 0.045f * b.Scallop;
                float own = Mathf.Max(0f, age - offset);
                float build = Ramp(0f, 0.30f, own), recede = Ramp(0.49f, 1.05f, own);
                // `pulse` rises over 0.3 s of own time and falls between 0.49 and 1.05. For facing
                // 1, Scallop 0 and full pulse, height is 0.19 + 5.19 = 5.38.
                float pulse = build * (1f - recede), height = 0.19f + (0.94f + 4.25f * facing + (1.05f + 0.80f * facing) * b.Scallop) * pulse;
                float radius = 0.75f + (2.00f + 1.25f * facing + 0.60f * b.Scallop) * release;
                // Signed drift along the tangent: positive where `Right` outweighs `Left`,
                // negative where it doesn't.
                float east = (b.Right - b.Left) * (0.45f + 0.70f * progress);
                // At the closing bank u equals `tiles`, a whole number, so under repeat wrapping
                // it meets bank 0's u of 0, apart from the small age-based drift.
                float u = b.Distance / total * tiles + 0.09f * age * (b.Scallop + east), edge = 0.42f * Ramp(0.67f, 1.32f, own + 0.18f * b.Scallop);
                int i = index * ApronRows;
                // Row 0 sits slightly inland and below the bank as an anchor; the later rows reach
                // out to `radius` and up to `height`.
                apron[i] = At(b, -0.55f, -0.06f); apron[i + 1] = At(b, 0.29f * radius, 0.39f * height);
                apron[i + 2] = At(b, (0.59f + 0.14f * recede) * radius, height, east * pulse);
                apron[i + 3] = At(b, radius, 0.09f + height * (0.64f - 0.43f * recede), east * pulse * 1.33f);
                apronUv[i] = new Vector2(u, 0.02f); apronUv[i + 1] = new Vector2(u, 0.28f + 0.11f * progress + edge);
                apronUv[i + 2] = new Vector2(u + 0.042f * east, 0.57f + 0.32f * progress);
                apronUv[i + 3] = new Vector2(u + 0.081f * east, 0.85f + 0.14f * progress);

                for (int ribbon = 0; ribbon < 2; ribbon++)
                {
                    // The second ribbon detaches and disappears later than the first because its
                    // ramps are offset.
                    float detach = Ramp(0.19f + ribbon * 0.14f, 0.48f + ribbon * 0.16f, own);
                    float vanish = Ramp(0.60f + ribbon * 0.10f, 1.16f + ribbon * 0.13f, own);
                    float lift = Mathf.Lerp(height * 0.90f, 1.05f + 3.70f * facing, detach) * (1f - vanish);
                    float scroll = detach * (1f - vanish) * (0.27f + 0.92f * facing) * (1f + b.Scallop * 0.58f);
                    float reach = radius * (0.55f + 0.18f * ribbon) + detach * (0.65f + 0.41f * ribbon);
                    float along = east * (pulse + detach * (1.45f + ribbon * 0.90f));
                    // Uses the same layout as `BuildStrips`, with the ribbon index as the strip.
                    int ri = ribbon * perLayer + index * RibbonRows;
                    ribbons[ri] = At(b, reach, lift - scroll * 0.69f, along - 0.26f * detach);
                    ribbons[ri + 1] = At(b, reach + scroll * 0.73f, lift + scroll * 0.26f, along);
                    ribbons[ri + 2] = At(b, reach + scroll * 1.55f, lift - scroll * 0.37f, along + 0.37f * detach);
                    float ru = u + ribbon * 0.39f + 0.11f * age * b.Scallop + 0.29f * east * detach;
                    // `rv` moves the ribbon's V upward as own time passes and on low-facing banks.
                    // The texture is clamped in V, so this slides it toward its faded top.
                    float rv = 0.36f * Ramp(0.51f, 1.15f, own + 0.15f * b.Scallop) + 0.45f * (1f - Ramp(0.05f, 0.69f, facing + 0.27f * b.Scallop));
                    ribbonUv[ri] = new Vector2(ru, 0.065f + rv);
                    ribbonUv[ri + 1] = new Vector2(ru + 0.032f * detach, 0.47f + rv);
                    ribbonUv[ri + 2] = new Vector2(ru + 0.090f * detach, 0.89f + rv);
                }
            }
            // Skipping bounds recalculation keeps the fixed bounds set in `ConfigureCoast`.
            apronMesh.SetVertices(apron, 0, apron.Length, MeshUpdateFlags.DontRecalculateBounds);
            apronMesh.SetUVs(0, apronUv, 0, apronUv.Length, MeshUpdateFlags.DontRecalculateBounds);
            ribbonMesh.SetVertices(ribbons, 0, ribbons.Length, MeshUpdateFlags.DontRecalculateBounds);
            ribbonMesh.SetUVs(0, ribbonUv, 0, ribbonUv.Length, MeshUpdateFlags.DontRecalculateBounds);
            // Apron alpha starts at 0.51, reaches 1 within 0.17 s, and then follows `decay`.
            // Ribbon alpha fades in from 0.22 to 0.49 s and out from 0.99 to 1.53 s.
            SetTint(apronMaterial, apronTint, (0.51f + 0.49f * Ramp(0f, 0.17f, age)) * decay);
            SetTint(ribbonMaterial, ribbonTint, 0.95f * Ramp(0.22f, 0.49f, age) * (1f - Ramp(0.99f, 1.53f, age)));
        }

        /// <summary>
        /// Turns bank-local outward, height and along amounts into a container-space point. Outward
        /// is scaled by 0.72, horizontal offset is capped at 5.35 units, and height is not limited.
        /// </summary>
        private static Vector3 At(in Bank bank, float outward, float height, float along = 0f)
        {
            const float scale = 0.72f;
            Vector3 offset = bank.Outward * (outward * scale) + bank.Tangent * along;
            return bank.Point + Vector3.ClampMagnitude(offset, 5.35f) + Vector3.up * height;
        }

        /// <summary>
        /// Builds two triangles per quad between bank `bank` and `bank + 1`, so passing `count` as
        /// banks includes the closing duplicate; the `banks + 1` stride matches `shore.Length`.
        /// </summary>
        private static Mesh BuildStrips(string name, Vector3[] vertices, Vector2[] uv, int rows, int strips, int banks)
        {
            int quads = banks * (rows - 1) * strips;
            int[] indices = new int[quads * 6];
            int cursor = 0;
            // 每条带各自成网格，带与带之间不用退化三角形连结。
            for (int strip = 0; strip < strips; strip++)
            {
                for (int bank = 0; bank < banks; bank++)
                {
                    for (int row = 0; row < rows - 1; row++)
                    {
                        int a = (strip * (banks + 1) + bank) * rows + row;
                        int b = a + rows;
                        indices[cursor++] = a; indices[cursor++] = a + 1; indices[cursor++] = b;
                        indices[cursor++] = b; indices[cursor++] = a + 1; indices[cursor++] = b + 1;
                    }
                }
            }

            var mesh = new Mesh { name = name };
            // Marked dynamic because `Animate` overwrites vertices and UVs every frame.
            mesh.MarkDynamic();
            mesh.vertices = vertices;
            mesh.uv = uv;
            // Bounds are not computed here; the caller assigns them.
            mesh.SetTriangles(indices, 0, false);
            return mesh;
        }

        private void AddRenderer(Mesh mesh, Material material)
        {
            var surface = new GameObject(mesh.name);
            surface.transform.SetParent(container.transform, false);
            surface.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = surface.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Shadows, probes and motion vectors are all turned off.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }
    }
}
