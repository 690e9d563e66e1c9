/*
 * Builds procedural geometry for carved ruins and sea-cliff shore rock, plus the outdoor colliders
 * placed around them. Most ruin pieces are 2D outlines in the XY plane that ExtrudeXY turns into
 * bevelled prisms, with Stroke, Quad and Facets.Triangle as the lower layers, and the helpers
 * above them only pick outlines, offsets and Ruin material indices. OutdoorBox and OutdoorTrunk
 * queue colliders in outdoorSolids, and BuildOutdoorSolids turns them into components in one pass
 * and then drops the list. Shore surfaces are stitched from vertical point profiles by
 * ShoreColumn, with U running along the shore and V taken from height by ShoreRockUv.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using DunGen;

namespace GiantsDeep
{
    internal sealed partial class DeepTerrain : IDisposable
    {
        /// <summary>
        /// Makes an eight-sided slab: a rectangle whose four corners are cut by different fractions
        /// of one corner size, so the stones do not look stamped. x, y and inset are offsets in the
        /// rotated frame, so the stone stays on a rotated wall.
        /// </summary>
        static void CarvedStone(Facets facets, Vector3 origin, float inset, float x, float y, float width, float height,
            float depth, float chip, Ruin material, Quaternion rotation)
        {
            float half = width * 0.5f, rise = height * 0.5f;
            // The corner cut is limited to 30% of the half width and 48% of the half height so the
            // cuts never cross. Example: width 2, height 1, chip 0.5 gives half 1, rise 0.5 and
            // corner min(0.5, 0.3, 0.24) = 0.24.
            float corner = Mathf.Min(new[] { chip, half * 0.30f, rise * 0.48f });
            var points = new[]
            {
                new Vector2(-half + corner, -rise),
                new Vector2(half - corner * 0.4f, -rise),
                new Vector2(half, -rise + corner * 0.62f),
                new Vector2(half, rise - corner * 1.14f),
                new Vector2(half - corner * 1.32f, rise),
                new Vector2(-half + corner * 0.68f, rise),
                new Vector2(-half, rise - corner * 0.55f),
                new Vector2(-half, -rise + corner * 0.71f),
            };
            // The outline is centred on its own origin, which ExtrudeXY needs for its bevel inset.
            // The bevel of corner * 0.56 is clamped again there to 27% of depth.
            ExtrudeXY(facets, origin + rotation * new Vector3(x, y, inset), points, depth, material, rotation,
                corner * 0.56f);
        }

        /// <summary>
        /// Lays a mortar backing, limestone rails above and below it, and then a row of tiles. Each
        /// tile carries a stepped gold line and a small engraved diamond, which go into the
        /// separate marks mesh.
        /// </summary>
        static void RecessedFrieze(Facets shell, Facets marks, Vector3 center, float width, float height, int tiles)
        {
            // The backing sits 0.017 behind center and is 0.08 narrower at the top, so the rails
            // and tiles in front of it hide its edges.
            TaperBlock(shell, center - Vector3.forward * 0.017f, width, width - 0.08f, height, 0.102f, Ruin.Mortar);
            foreach (int side in new[] { -1, 1 })
                TaperBlock(shell, center + new Vector3(0f, side * height * 0.51f, 0.037f),
                    width + 0.08f, width + 0.05f, 0.082f, 0.160f, Ruin.Limestone);
            // With tiles = 0 the pitch becomes infinite and the loop draws no tiles, leaving only
            // the backing and the rails.
            float pitch = width / tiles;
            for (int i = 0; i < tiles; i++)
            {
                // Centres the row on center. Example: tiles 4 and width 2 give pitch 0.5 and x =
                // -0.75, -0.25, 0.25, 0.75.
                float x = (i - (tiles - 1) * 0.5f) * pitch;
                var at = center + new Vector3(x, 0f, 0.037f);
                // Every fourth tile (i % 4 == 3) uses Bedstone instead of Inlay, which breaks up
                // the repeat.
                TaperBlock(shell, at - Vector3.forward * 0.022f, pitch - 0.022f, pitch - 0.037f, height * 0.79f,
                    0.064f, i % 4 == 3 ? Ruin.Bedstone : Ruin.Inlay);
                var h = height * 0.24f;
                float lean = pitch * 0.34f;
                // The three strokes run along the bottom from from to turn, up from turn to top,
                // then along the top to end, making a stepped hook. Every fifth tile (i % 5 == 4)
                // skips the bottom stroke.
                var from = new Vector2(-lean, -h);
                var end = new Vector2(lean, h);
                var turn = new Vector2(-lean * 0.28f, -h);
                var top = new Vector2(-lean * 0.28f, h);
                // The marks sit 0.018 in front of the tile centre so they draw over the tile face.
                var inlay = at + Vector3.forward * 0.018f;
                if (i % 5 != 4) Stroke(marks, inlay, from, turn, 0.025f, Ruin.Gold);
                Stroke(marks, inlay, turn, top, 0.026f, Ruin.Gold);
                Stroke(marks, inlay, top, end, 0.025f, Ruin.Gold);
                Diamond(marks, inlay + Vector3.right * (lean * 0.59f) + Vector3.down * (h * 0.75f),
                    height * 0.125f, 0.018f, Ruin.Engraving);
            }
        }

        /// <summary>
        /// Splits an arc from start to end degrees into parts voussoirs, each a four-point ring
        /// section extruded with a small bevel.
        /// </summary>
        static void MasonryArc(Facets shell, Vector3 center, float inner, float outer, float start, float end,
            float depth, int parts, Quaternion rotation)
        {
            float step = (end - start) / parts;
            for (int i = 0; i < parts; i++)
            {
                // Trimming about 0.38 degrees from each end of a block leaves a visible joint
                // between neighbours.
                var a = (start + step * i + 0.38f) * Mathf.Deg2Rad;
                var b = (start + step * (i + 1) - 0.39f) * Mathf.Deg2Rad;
                // Every fifth block is set 0.14 in from the outer radius, not 0.027, which gives a
                // broken outer edge.
                float edge = outer - (i % 5 == 4 ? 0.14f : 0.027f);
                var outA = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                var outB = new Vector2(Mathf.Cos(b), Mathf.Sin(b));
                // cut is the mean of the two unit directions times the mean radius, close to the
                // block's centre. Shifting the outline by -cut and the position by +cut keeps the
                // block in place, and ExtrudeXY's inset then bevels it around its own centre
                // instead of around the arc centre.
                var cut = (outA + outB) * (inner + outer) * 0.25f;
                var points = new[] { outA * inner - cut, outA * edge - cut, outB * edge - cut, outB * inner - cut };
                // Depth drops by 0.013 per step of i % 4 (0, 0.013, 0.026, 0.039), and the block
                // with i % 4 == 1 is Weathered.
                ExtrudeXY(shell, center + rotation * (Vector3)cut, points, depth - i % 4 * 0.013f,
                    i % 4 == 1 ? Ruin.Weathered : Ruin.Limestone, rotation, 0.032f);
            }
        }

        /// <summary>
        /// Scatters nine flat triangles in the XY plane at center's depth, all with material index
        /// 10. A seeded System.Random means the same seed always gives the same pattern.
        /// </summary>
        static void RainMoss(Facets facets, Vector3 center, float span, float rise, int seed)
        {
            var random = new System.Random(seed);
            for (int i = 0; i < 9; i++)
            {
                // across falls in [-span/2, span/2), width is 8% to 26% of span, and the base
                // height is below 42% of rise.
                float across = ((float)random.NextDouble() - 0.5f) * span;
                float width = span * (0.08f + (float)random.NextDouble() * 0.18f);
                float height = rise * (float)random.NextDouble() * 0.42f;
                var base0 = center + new Vector3(across - width * 0.5f, height, 0f);
                var base1 = center + new Vector3(across + width * 0.5f, height + 0.023f, 0f);
                // The apex leans toward the right side of the base and rises a further 11% to 65%
                // of rise above it.
                var apex = center + new Vector3(across + width * 0.15f, height + rise * (0.11f + (float)random.NextDouble() * 0.54f), 0f);
                facets.Triangle(base0, base1, apex, 10);
            }
        }

        /// <summary>
        /// Mirrors a long strip and a short gold crossbar to both sides (side -1 and 1) of a
        /// doorway centred on x = 0.
        /// </summary>
        static void ThresholdInlay(Facets facets, float firstZ, float width, Ruin material)
        {
            foreach (int side in new[] { -1, 1 })
            {
                // The strip is 1.82 long in z and centred 0.48 before firstZ. The gold bar sits
                // 0.17 further out in x, at firstZ + 0.38.
                NomaiBox(facets, new Vector3(side * width, -0.115f, firstZ - 0.48f),
                    new Vector3(0.22f, 0.026f, 1.82f), material);
                NomaiBox(facets, new Vector3(side * (width + 0.17f), -0.113f, firstZ + 0.38f),
                    new Vector3(0.48f, 0.025f, 0.17f), Ruin.Gold);
            }
        }

        void AddRuinMesh(Transform root, string name, Facets facets, Material[] palette, bool shadows = false)
        {
            // The shadow switch below takes root's last child as the mesh just added. It reaches
            // the new renderer only if AddMesh attaches its object as the last child of root.
            AddMesh(root, name, facets, palette, false);
            if (shadows)
                root.GetChild(root.childCount - 1).GetComponent<MeshRenderer>().shadowCastingMode =
                    ShadowCastingMode.On;
        }

        /// <summary>
        /// Adds a BoxCollider of the given size on a new child at center, named after name plus a
        /// fixed suffix.
        /// </summary>
        static void RuinCollision(Transform root, string name, Vector3 center, Vector3 size) =>
            Child(root, name + " · 碰撞", center).gameObject.AddComponent<BoxCollider>().size = size;

        /// <summary>
        /// A box is a TaperBlock whose base and top widths are equal: size.x is the width, size.y
        /// the height and size.z the depth.
        /// </summary>
        static void NomaiBox(Facets facets, Vector3 center, Vector3 size, Ruin material) =>
            TaperBlock(facets, center, size.x, size.x, size.y, size.z, material);

        /// <summary>
        /// Extrudes a trapezoid with bevelled corners, centred on center and not rotated. Base and
        /// top widths can differ, so it can taper.
        /// </summary>
        static void TaperBlock(Facets facets, Vector3 center, float baseWidth, float topWidth, float height, float depth,
            Ruin material)
        {
            // The bevel is capped at 0.115, at 19% of the height and at 14% of the narrower width.
            // Example: base 1, top 0.8, height 0.5 gives min(0.115, 0.095, 0.112) = 0.095.
            float bevel = Mathf.Min(0.115f, height * 0.19f, Mathf.Min(baseWidth, topWidth) * 0.14f);
            float low = -height * 0.5f, tall = height * 0.5f;
            var points = new[]
            {
                new Vector2(-baseWidth * 0.5f + bevel, low),
                new Vector2(baseWidth * 0.5f - bevel, low),
                new Vector2(baseWidth * 0.5f, low + bevel),
                new Vector2(topWidth * 0.5f, tall - bevel),
                new Vector2(topWidth * 0.5f - bevel, tall),
                new Vector2(-topWidth * 0.5f + bevel, tall),
                new Vector2(-topWidth * 0.5f, tall - bevel),
                new Vector2(-baseWidth * 0.5f, low + bevel),
            };
            ExtrudeXY(facets, center, points, depth, material, Quaternion.identity, bevel * 0.64f);
        }

        /// <summary>
        /// Draws only the outline of a square turned 45 degrees, as four strokes between the points
        /// on the axes. The inside stays empty.
        /// </summary>
        static void Diamond(Facets facets, Vector3 center, float radius, float width, Ruin material)
        {
            var p = new[]
            {
                Vector2.right * radius, Vector2.up * radius, Vector2.left * radius, Vector2.down * radius,
            };
            for (int i = 0; i < 4; i++) Stroke(facets, center, p[i], p[(i + 1) % 4], width, material);
        }

        /// <summary>
        /// Draws an engraved spiral from 38 strokes, turning 1.26 times from an angle of twist
        /// turns while the radius grows from 7% to 100%.
        /// </summary>
        static void Spiral(Facets facets, Vector3 center, float radius, float twist, float fade)
        {
            Vector2 Point(int i)
            {
                float t = i / 38f;
                float angle = (t * 1.26f + twist) * Mathf.PI * 2f;
                return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius * (0.07f + 0.93f * t);
            }
            // The first 22 strokes are always drawn. After that a stroke is dropped when the sine
            // test passes 0.91, which breaks up the outer tail, and fade shifts which strokes
            // drop.
            for (int i = 1; i <= 38; i++)
                if (i <= 22 || !(Mathf.Sin(i * 24.3f + fade * 17f) > 0.91f))
                    Stroke(facets, center, Point(i - 1), Point(i), 0.017f + radius * 0.011f, Ruin.Engraving);
        }

        /// <summary>
        /// Builds a flat rectangle of the given width along first to last in the XY plane at
        /// center, with no rotation. If first equals last, Unity normalises the zero vector to zero
        /// and the quad collapses to a line.
        /// </summary>
        static void Stroke(Facets facets, Vector3 center, Vector2 first, Vector2 last, float width,
            Ruin material)
        {
            var side = Vector2.Perpendicular(last - first).normalized * width * 0.5f;
            var a = center + (Vector3)(first - side);
            var b = center + (Vector3)(last - side);
            var c = center + (Vector3)(last + side);
            var d = center + (Vector3)(first + side);
            Quad(facets, a, b, c, d, material);
        }

        /// <summary>
        /// Builds segments annulus sectors between radii inner and outer, each extruded with no
        /// bevel.
        /// </summary>
        static void BandXY(Facets facets, Vector3 center, float inner, float outer, float start, float end, float depth,
            int segments, Ruin material, Quaternion? rotation = null)
        {
            var q = rotation ?? Quaternion.identity;
            var points = new Vector2[4];
            for (int i = 0; i < segments; i++)
            {
                float step = (end - start) / segments;
                var a0 = (start + step * i) * Mathf.Deg2Rad;
                var a1 = (start + step * (i + 1)) * Mathf.Deg2Rad;
                var c0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
                var c1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));
                points[0] = c0 * inner;
                points[1] = c0 * outer;
                points[2] = c1 * outer;
                points[3] = c1 * inner;
                // When end < start the step is negative and the outline would wind the other way.
                // Reversing it keeps caps and walls facing outward. All four slots are rewritten
                // each pass, so the in-place reverse does not carry over.
                if (step < 0f) Array.Reverse(points);
                ExtrudeXY(facets, center, points, depth, material, q);
            }
        }

        /// <summary>
        /// Builds a prism from a 2D outline: front and back caps at z = +/-depth/2 and side walls
        /// around the outline. With edge &gt; 0 the caps are shrunk and joined to the walls by
        /// chamfer strips.
        /// </summary>
        static void ExtrudeXY(Facets facets, Vector3 center, Vector2[] points, float depth, Ruin material,
            Quaternion rotation, float edge = 0f)
        {
            Vector3 Vertex(int t, float z, bool inset)
            {
                var p = points[t];
                // The inset moves each point toward the local origin along its own direction, so
                // the bevel is even only for outlines centred on that origin. A point at the
                // origin does not move.
                if (inset) p -= p.normalized * edge;
                return center + rotation * new Vector3(p.x, p.y, z);
            }
            // Clamping edge to 27% of depth keeps the straight wall at least 46% of depth.
            // Example: depth 0.2 gives back 0.1 and edge at most 0.054, so walls run from z =
            // 0.046 to -0.046.
            edge = Mathf.Min(edge, depth * 0.27f);
            float back = depth * 0.5f;
            // Both caps are fans from point 0, and the back cap has reversed winding so it faces
            // the other way.
            for (int i = 1; i + 1 < points.Length; i++)
            {
                facets.Triangle(Vertex(0, back, true), Vertex(i, back, true), Vertex(i + 1, back, true), (int)material);
                facets.Triangle(Vertex(0, -back, true), Vertex(i + 1, -back, true), Vertex(i, -back, true), (int)material);
            }
            for (int i = 0; i < points.Length; i++)
            {
                int next = (i + 1) % points.Length;
                var a = Vertex(i, back - edge, false);
                var b = Vertex(i, edge - back, false);
                var c = Vertex(next, back - edge, false);
                var d = Vertex(next, edge - back, false);
                // Each wall quad joins point i to next between the two wall depths. Without a
                // bevel the loop stops here, since the caps already meet the walls.
                Quad(facets, a, b, d, c, material);
                if (edge <= 0f) continue;
                Quad(facets, Vertex(i, back, true), a, c, Vertex(next, back, true), material);
                Quad(facets, b, Vertex(i, -back, true), Vertex(next, -back, true), d, material);
            }
        }

        /// <summary>
        /// Splits a quad along the diagonal a to c. The order of a, b, c, d sets which way both
        /// triangles face.
        /// </summary>
        static void Quad(Facets facets, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Ruin material)
        {
            facets.Triangle(a, b, c, (int)material);
            facets.Triangle(a, c, d, (int)material);
        }

        /// <summary>
        /// Queues a box collider with radius 0, which BuildOutdoorSolids reads as a box. Calls must
        /// come before BuildOutdoorSolids, since it sets outdoorSolids to null.
        /// </summary>
        void OutdoorBox(Transform parent, string name, Vector3 center, Vector3 size, Quaternion? rotation = null)
        {
            outdoorSolids.Add(new OutdoorSolid(parent, name, center, size, rotation ?? Quaternion.identity, 0f));
        }

        void OutdoorTrunk(Transform parent, Vector3 start, Vector3 top, float radius)
        {
            var direction = top - start;
            float length = direction.magnitude;
            // The trunk collider is limited to 2.05 units from start. Example: start at the
            // origin, top (0, 4, 0) and radius 0.3 give direction (0, 2.05, 0), centre (0, 1.025,
            // 0) and height 2.65.
            if (length > 2.05f) direction *= 2.05f / length;
            // The height adds 2 * radius because a capsule's height includes both end caps. The
            // rotation turns local up onto the trunk, which a Unity capsule's default Y axis
            // follows.
            outdoorSolids.Add(new OutdoorSolid(parent, "树干", start + direction * 0.5f,
                new Vector3(0f, direction.magnitude + 2f * radius, 0f),
                Quaternion.FromToRotation(Vector3.up, direction), radius));
        }

        /// <summary>
        /// Creates one child per queued solid under its own parent, with a capsule when Radius &gt;
        /// 0 and otherwise a box.
        /// </summary>
        void BuildOutdoorSolids()
        {
            int capsules = 0;
            foreach (var solid in outdoorSolids)
            {
                var part = Child(solid.Parent, OutdoorSolidPrefix + solid.Name, solid.Center);
                // Rotation is set on the child, so the collider's own axis and size stay in local
                // space.
                part.localRotation = solid.Rotation;
                if (solid.Radius > 0f)
                {
                    var collider = part.gameObject.AddComponent<CapsuleCollider>();
                    collider.radius = solid.Radius;
                    collider.height = solid.Size.y;
                    capsules++;
                }
                else
                    part.gameObject.AddComponent<BoxCollider>().size = solid.Size;
            }
            Debug.Log($"深巨星 · 户外实体碰撞 · {capsules} 个树干胶囊 · {outdoorSolids.Count - capsules} 个岩石、遗迹和柴堆盒");
            // Dropping the list makes this a single pass: a second call, or a later OutdoorBox or
            // OutdoorTrunk, would hit a null list.
            outdoorSolids = null;
        }

        void MakeRepairPadFooting(Transform mouth)
        {
            // Each entry is a vertical profile of three points, top to bottom, and the seven
            // profiles go around the footing in order.
            var inner = new Vector3[][]
            {
                new[] { new Vector3(3.55f, -0.269f, -1.39f), new Vector3(3.61f, -0.61f, -1.51f), new Vector3(3.55f, -0.88f, -1.59f) },
                new[] { new Vector3(4.32f, -0.254f, -1.58f), new Vector3(4.48f, -0.58f, -1.49f), new Vector3(4.27f, -0.97f, -1.52f) },
                new[] { new Vector3(4.82f, -0.253f, -0.85f), new Vector3(4.895f, -0.51f, -0.72f), new Vector3(4.72f, -0.98f, -0.97f) },
                new[] { new Vector3(4.86f, -0.254f, 0.39f), new Vector3(4.88f, -0.53f, 0.15f), new Vector3(4.64f, -1.02f, -0.43f) },
                new[] { new Vector3(4.49f, -0.267f, 0.50f), new Vector3(4.55f, -0.69f, 0.36f), new Vector3(4.28f, -0.99f, -0.21f) },
                new[] { new Vector3(3.84f, -0.258f, 0.06f), new Vector3(3.79f, -0.65f, -0.07f), new Vector3(3.63f, -0.92f, -0.40f) },
                new[] { new Vector3(3.43f, -0.285f, -0.83f), new Vector3(3.46f, -0.62f, -0.86f), new Vector3(3.42f, -0.91f, -0.96f) },
            };
            var foot = new Facets(2);
            var left = new Vector3(4.19f, -0.252f, -0.67f);
            var right = new Vector3(4.02f, -1.02f, -0.85f);
            // U starts at 2.35 and grows by the distance between middle points, so the texture
            // runs on along the rock without stretching.
            float previous = 2.35f;
            for (int i = 0; i < inner.Length; i++)
            {
                // The modulo closes the loop by joining the last profile back to the first.
                Vector3[] a = inner[i], b = inner[(i + 1) % inner.Length];
                float next = previous + Vector3.Distance(a[1], b[1]);
                // With three-point profiles ShoreColumn makes two rows: the upper uses material 0
                // and the lower, the last row, uses material 1.
                ShoreColumn(foot, a, b, previous, next, 0, 1);
                // Fans the top edge to left and the bottom edge to right to close the footing. The
                // two fans wind in opposite directions so they face away from each other.
                foot.Triangle(left, b[0], a[0], 0); foot.Triangle(right, a[2], b[2], 1);
                previous = next;
            }
            // Material slots 0 and 1 map to shoreRock[2] and shoreRock[3].
            AddMesh(mouth, "维修岛南西岸台 · 湿岩收脚", foot, new[] { shoreRock[2], shoreRock[3] }, false);
        }

        /// <summary>
        /// U repeats every 3.8 units along the shore. V maps elevation -4 to 0 and 3 to 1 and
        /// clamps outside that range. Example: elevation -0.5 gives V 0.5.
        /// </summary>
        static Vector2 ShoreRockUv(float along, float elevation) =>
            new Vector2(along / 3.8f, Mathf.Clamp01((elevation + 4f) / 7f));

        static Vector2 FlightRockUv(float along, float elevation, float water)
        {
            var uv = ShoreRockUv(along, elevation);
            // above is positive when the point lies below the water level.
            float above = water - elevation;
            // The first blend pulls V toward 0.72 over water depths of 0.10 to 1.65
            // above the point. The second pulls toward 0.19 over depths of 2.5 to 14.7.
            float lift = Mathf.Lerp(uv.y, 0.72f, Ramp(0.10f, 1.65f, above));
            uv.y = Mathf.Lerp(lift, 0.19f, Ramp(2.5f, 14.7f, above));
            return uv;
        }

        /// <summary>
        /// Copies the shore material under a new name. The emissive settings change only when the
        /// shader has _AlbedoAffectEmissive, so other shaders get a plain copy.
        /// </summary>
        Material MakeFlightBedrock(Material shore)
        {
            var material = new Material(shore) { name = "Giant's Deep · 连续海蚀岩壁" };
            if (material.HasProperty("_AlbedoAffectEmissive"))
            {
                material.SetFloat("_AlbedoAffectEmissive", 0.88f);
                material.SetColor("_EmissiveColor", new Color(0.17f, 0.17f, 0.14f));
                material.SetFloat("_EmissiveExposureWeight", 0.9f);
            }
            // The new material is kept in materials along with the class's other created
            // materials.
            materials.Add(material);
            return material;
        }

        /// <summary>
        /// Builds four tints of one rock texture. A null textureSource, or a lookup that returns
        /// null, falls back to the given textures.
        /// </summary>
        Material[] MakeShorePalette(Func<string, Texture2D> textureSource, Texture2D fallbackAlbedo,
            Texture2D fallbackNormal)
        {
            var albedo = textureSource?.Invoke("ShoreStone");
            var normal = textureSource?.Invoke("ShoreStoneNormal");
            // Mirror wrap on V is set only on the loaded textures, and the fallbacks are left as
            // they are.
            if (albedo != null) albedo.wrapModeV = TextureWrapMode.Mirror;
            if (normal != null) normal.wrapModeV = TextureWrapMode.Mirror;
            // The order sets material slots 0 to 3, which meshes built with this palette refer to
            // by index.
            var palette = new[]
            {
                Paint("海蚀岩 · 橄榄灰露面", new Color(0.90f, 0.91f, 0.83f), 0.16f, 0f, 0f,
                    albedo ?? fallbackAlbedo),
                Paint("海蚀岩 · 淡色裂面", new Color(0.985f, 0.976f, 0.90f), 0.14f, 0f, 0f,
                    albedo ?? fallbackAlbedo),
                Paint("海蚀岩 · 上沿苔衣", new Color(0.70f, 0.75f, 0.65f), 0.12f, 0f, 0f,
                    albedo ?? fallbackAlbedo),
                Paint("海蚀岩 · 潮湿暗缝", new Color(0.55f, 0.59f, 0.49f), 0.21f, 0f, 0f,
                    albedo ?? fallbackAlbedo),
            };
            // Each tint gets the same detail normal at strength 0.43.
            foreach (var face in palette) ApplyDetailNormal(face, normal ?? fallbackNormal, 0.43f);
            return palette;
        }

        static void AddShoreSkin(Facets mesh, Vector3[] inner, Vector3[] beach, Vector3[] tide, Vector3[] ledge,
            Landscape shape, Vector2 radius, Vector2 bounds, int ground, int first, int island, int seed,
            float[] distance, float water, int bedrock)
        {
            // A negative bedrock turns the lift off.
            bool liftable = bedrock >= 0;
            // ShoreState is passed by ref to every section and segment call below, so any change
            // one call makes carries into the next, in this order.
            var shore = new ShoreState { seed = seed, beach = beach, island = island, shape = shape, radius = radius,
                liftable = liftable, mesh = mesh, ground = ground, bounds = bounds, first = first, bedrock = bedrock, water = water };
            // The first pass builds a section at every beach point. The second adds one randomised
            // section inside each span and joins both halves. distance must have beach.Length + 1
            // entries, because distance[point + 1] is read for the last point.
            var sides = new ValueTuple<Vector3, Vector3, Vector3[], bool>[beach.Length];
            for (int point = 0; point < sides.Length; point++)
                sides[point] = ShoreSection(point, false, point, inner[point], beach[point], tide[point], ledge[point], ref shore);
            for (int point = 0; point < sides.Length; point++)
            {
                int next = (point + 1) % sides.Length;
                // The extra section sits 35% to 79% of the way to the next point, and mid
                // interpolates the U coordinate to match. ShoreSection reads point + unit only as
                // a beach position for its bearing, so every span gets the same rules.
                float unit = 0.35f + 0.44f * Hash(point, 31, seed);
                float mid = Mathf.Lerp(distance[point], distance[point + 1], unit);
                var center = ShoreSection(point, true, point + unit, Vector3.Lerp(inner[point], inner[next], unit),
                    Vector3.Lerp(beach[point], beach[next], unit), Vector3.Lerp(tide[point], tide[next], unit),
                    Vector3.Lerp(ledge[point], ledge[next], unit), ref shore);
                // Hashing point / 2 gives points 0 and 1, 2 and 3, and so on the same seam draw,
                // so seams come in pairs of spans.
                int seam = Hash(point / 2, 14, seed) < 0.12f ? 1 : 0;
                ShoreSegment(sides[point], center, distance[point], mid, seam, ref shore);
                // The second half of a span can instead get seam 3, when its own draw falls below
                // 0.17.
                ShoreSegment(center, sides[next], mid, distance[point + 1],
                    Hash(point, 22, seed) < 0.17f ? 3 : seam, ref shore);
            }
        }

        /// <summary>
        /// Stitches two vertical profiles of equal length into a strip of quads, one row per pair
        /// of neighbouring points. The last row uses foot, and the others use face.
        /// </summary>
        static void ShoreColumn(Facets mesh, Vector3[] left, Vector3[] right, float u0, float u1, int face, int foot,
            float seam = 0f, float? flightWater = null)
        {
            for (int row = 1; row < left.Length; row++)
            {
                var a = left[row - 1]; var b = right[row - 1]; var c = right[row]; var d = left[row];
                int material = row == left.Length - 1 ? foot : face;
                var aUv = ShoreRockUv(u0, a.y); var bUv = ShoreRockUv(u1, b.y);
                var cUv = ShoreRockUv(u1, c.y); var dUv = ShoreRockUv(u0, d.y);
                // With flightWater set, only the last row takes the water-shaped V from
                // FlightRockUv, and the other rows keep plain height V.
                if (row == left.Length - 1 && flightWater.HasValue)
                {
                    var water = flightWater.Value;
                    aUv = FlightRockUv(u0, a.y, water); bUv = FlightRockUv(u1, b.y, water);
                    cUv = FlightRockUv(u1, c.y, water); dUv = FlightRockUv(u0, d.y, water);
                }
                // A nonzero seam splits the first row into six triangles around a point pushed out
                // along the face normal and a point pushed in, forming a crease. a0 stays in
                // [0.29, 0.63], a1 in [0.41, 0.73] and lift in [0.09, 0.25]. Example: seam 1 gives
                // a0 0.628, a1 0.569 and lift 0.188.
                if (row == 1 && seam != 0f)
                {
                    // The normal comes from the row's first edge and its left side, so its
                    // direction follows the order of the profiles passed in.
                    var normal = Vector3.Cross(b - a, d - a).normalized;
                    float a0 = 0.46f + 0.17f * Mathf.Sin(seam * 1.71f);
                    float a1 = 0.57f + 0.16f * Mathf.Cos(seam * 1.58f);
                    float lift = 0.17f + 0.08f * Mathf.Sin(seam * 2.91f);
                    var top = Vector3.Lerp(Vector3.Lerp(a, b, a0), Vector3.Lerp(d, c, a0), 0.31f) + normal * lift;
                    var lower = Vector3.Lerp(Vector3.Lerp(a, b, a1), Vector3.Lerp(d, c, a1), 0.74f) - normal * (lift * 0.64f);
                    var topUv = ShoreRockUv(Mathf.Lerp(u0, u1, a0), top.y);
                    var lowerUv = ShoreRockUv(Mathf.Lerp(u0, u1, a1), lower.y);
                    mesh.Triangle(a, b, top, material, aUv, bUv, topUv);
                    mesh.Triangle(b, lower, top, material, bUv, lowerUv, topUv);
                    mesh.Triangle(b, c, lower, material, bUv, cUv, lowerUv);
                    mesh.Triangle(c, d, lower, material, cUv, dUv, lowerUv);
                    mesh.Triangle(d, top, lower, material, dUv, topUv, lowerUv);
                    mesh.Triangle(d, a, top, material, dUv, aUv, topUv);
                }
                else
                {
                    // A plain quad is split along the diagonal b to d.
                    mesh.Triangle(a, b, d, material, aUv, bUv, dUv);
                    mesh.Triangle(b, c, d, material, bUv, cUv, dUv);
                }
            }
        }
    }
}
