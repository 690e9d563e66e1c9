/*
 * Builds the decorative rock, tree, scrub and trail-side geometry for the islands and sets each
 * piece on terrain found by downward raycasts. MakeNaturalLandmarks reads per-island tables and
 * tries to anchor each basalt stone to ground. It then adds trees and scrub, drawing from one
 * seeded Random per island so placement repeats exactly between builds. MakeRepairApproach lays a
 * stone-lined trail from a door to a bridge pad on island 2. Geometry collects in Facets buffers
 * and goes to AddMesh once per group, and stones, ridges and trail pieces also record footprints
 * in island.Ground.
 */
using System;
using Object = UnityEngine.Object;

namespace GiantsDeep;

internal sealed partial class DeepTerrain : IDisposable
{
    /// <summary>
    /// The four tables below are indexed by island id, so more than four islands would make the
    /// lookups throw. Stones come first, then the island 1 extras, trees and scrub. The order
    /// matters because all of them share one Random and each reads the values left after earlier
    /// draws.
    /// </summary>
    void MakeNaturalLandmarks()
    {
        // Raycasts query the physics scene, which can lag behind Transform changes. Syncing first
        // makes TryTerrainHeight and GroundAt hit the islands where their transforms now place
        // them.
        UnityEngine.Physics.SyncTransforms();
        // Each Vector4 is a stone in island-local space. x and y give the horizontal position (y
        // maps to local z), z is the footprint radius used for anchoring and BasaltStack, and w is
        // the stack's rise.
        UnityEngine.Vector4[][] stones = new[]
        {
            new[] { new UnityEngine.Vector4(-22f, -6f, 3.3f, 3.0f), new UnityEngine.Vector4(-19f, -3f, 2.2f, 4.3f),
                new UnityEngine.Vector4(-20f, 18f, 3.3f, 2.2f), new UnityEngine.Vector4(20, -15, 3.8f, 4.1f), new UnityEngine.Vector4(22, -19, 2, 5.3f) },
            new[] { new UnityEngine.Vector4(-31, -9, 5.8f, 3.5f), new UnityEngine.Vector4(-28, -16, 3.4f, 6.7f), new UnityEngine.Vector4(-30, 4, 3.2f, 5.0f), new UnityEngine.Vector4(-27, 14, 3.9f, 5.2f),
                new UnityEngine.Vector4(24, 15, 4.6f, 5.8f), new UnityEngine.Vector4(28, 13, 2.4f, 7.4f), new UnityEngine.Vector4(11, 28, 4.4f, 4.4f), new UnityEngine.Vector4(6, 32, 3.2f, 5.6f),
                new UnityEngine.Vector4(34, -24, 2.9f, 4.7f), new UnityEngine.Vector4(-43, 1, 4.3f, 5.1f), new UnityEngine.Vector4(-42, 26, 5.5f, 6.0f), new UnityEngine.Vector4(39, 16, 5.3f, 5.6f), new UnityEngine.Vector4(18, 37, 4.8f, 5.1f) },
            new[] { new UnityEngine.Vector4(14, -6, 3.7f, 3.7f), new UnityEngine.Vector4(16, -9, 2.1f, 5.2f),
                new UnityEngine.Vector4(11, 13, 3.4f, 2.6f), new UnityEngine.Vector4(-7, -13, 3.3f, 1.7f) },
            new[] { new UnityEngine.Vector4(-17, 6, 3.7f, 5.9f), new UnityEngine.Vector4(-20, 8, 2, 7.1f),
                new UnityEngine.Vector4(-7, 18, 4.1f, 3.5f), new UnityEngine.Vector4(15, 13, 3.4f, 3.8f), new UnityEngine.Vector4(-10, -15, 2.8f, 3.7f) }
        };
        // Tree roots as local (x, z); the height comes from GroundAt at build time.
        UnityEngine.Vector2[][] flatTrees = new[]
        {
            new[] { new UnityEngine.Vector2(-21, 7), new UnityEngine.Vector2(-17, 14), new UnityEngine.Vector2(17, -17), new UnityEngine.Vector2(-12, -22) },
            new[] { new UnityEngine.Vector2(-27, -4), new UnityEngine.Vector2(-26, 9), new UnityEngine.Vector2(-13, 22), new UnityEngine.Vector2(20, 15), new UnityEngine.Vector2(24, 10), new UnityEngine.Vector2(27, 19), new UnityEngine.Vector2(11, 31), new UnityEngine.Vector2(30, -16), new UnityEngine.Vector2(-12, -27), new UnityEngine.Vector2(-24, -24), new UnityEngine.Vector2(-39, 10), new UnityEngine.Vector2(-30, 28), new UnityEngine.Vector2(19, 39), new UnityEngine.Vector2(38, 22) },
            new[] { new UnityEngine.Vector2(13, -4), new UnityEngine.Vector2(11, 14), new UnityEngine.Vector2(15, -11), new UnityEngine.Vector2(-5, -12) },
            new[] { new UnityEngine.Vector2(-15, 7), new UnityEngine.Vector2(-7, 16), new UnityEngine.Vector2(12, 12), new UnityEngine.Vector2(-11, -12), new UnityEngine.Vector2(8, 16) }
        };
        // Scrub patch centres as local (x, z); a centre is dropped when RouteWeight there is below
        // 0.55.
        UnityEngine.Vector2[][] flatScrub = new[]
        {
            new[] {
                new UnityEngine.Vector2(-17, 11), new UnityEngine.Vector2(-19, 3), new UnityEngine.Vector2(-17, -9),
                new UnityEngine.Vector2(15, -13), new UnityEngine.Vector2(19, -10), new UnityEngine.Vector2(-14, -24)
            },
            new[] {
                new UnityEngine.Vector2(-15, -13), new UnityEngine.Vector2(-17, -11), new UnityEngine.Vector2(-32, -10),
                new UnityEngine.Vector2(-34, -20), new UnityEngine.Vector2(-38, -7), new UnityEngine.Vector2(19, 20),
                new UnityEngine.Vector2(26, 23), new UnityEngine.Vector2(35, 9), new UnityEngine.Vector2(24, 35),
                new UnityEngine.Vector2(7, 39), new UnityEngine.Vector2(14, 29), new UnityEngine.Vector2(-14, 31)
            },
            new[] { new UnityEngine.Vector2(9, -7), new UnityEngine.Vector2(14, -9), new UnityEngine.Vector2(12, 8), new UnityEngine.Vector2(13, 12), new UnityEngine.Vector2(-8, -10), new UnityEngine.Vector2(2, -12) },
            new[] { new UnityEngine.Vector2(-10, -12), new UnityEngine.Vector2(-15, -9), new UnityEngine.Vector2(-14, 8), new UnityEngine.Vector2(-9, 16), new UnityEngine.Vector2(10, 14), new UnityEngine.Vector2(13, 10) }
        };
        for (int id = 0; id < islands.Length; id++)
        {
            // Rocks use only the geology materials, so their submesh indices match geology
            // directly.
            var rock = new Facets(geology.Length);
            // Bark and canopy slots follow the geology entries. Without windCanopy there is no
            // leaf slot, and -1 is passed to WindTree as the leaf slot.
            int barkSlot = geology.Length, leafSlot = windCanopy != null ? barkSlot + 1 : -1;
            // For example, 8 geology entries plus a canopy give 10 slots: 0–7 geology, 8 bark, 9
            // leaves. Scrub faces index this same list.
            var trunkMaterials = new UnityEngine.Material[geology.Length + (leafSlot >= 0 ? 2 : 1)];
            Array.Copy(geology, trunkMaterials, geology.Length);
            trunkMaterials[barkSlot] = treeBark;
            if (leafSlot >= 0) trunkMaterials[leafSlot] = windCanopy;
            var scrub = new Facets(trunkMaterials.Length);
            var landscape = Landscape.For(id);
            var island = islands[id];
            // The seed depends only on the island id (island 1 gets 6510), so an island gets the
            // same jitter on every build.
            var random = new Random(6401 + id * 109);
            int anchoredStones = 0, correctedAnchors = 0;
            foreach (var stone in stones[id])
            {
                // The authored base sits 1.35 below the landscape height function so the stack
                // starts buried. Anchoring may lower it further but never raises it.
                var point = new UnityEngine.Vector2(stone.x, stone.y); float authoredBase = landscape.Height(point) - 1.35f;
                // A stone with no terrain at, near or inboard of its point is dropped, with no
                // geometry and no ground mark.
                if (TryAnchorBasalt(island, point, stone.z, authoredBase, out UnityEngine.Vector3 center))
                {
                    anchoredStones++;
                    // A nonzero difference means the stone was moved inboard or lowered to reach
                    // terrain.
                    var correction = center - new UnityEngine.Vector3(point.x, authoredBase, point.y);
                    // On the squared length, 0.0001 is a 1 cm threshold; the per-stone trace is
                    // printed only in the editor.
                    if (correction.sqrMagnitude > 0.0001f) { correctedAnchors++; if (UnityEngine.Application.isEditor) UnityEngine.Debug.Log($"GIANTS_DEEP_ROCK_FOOT · {island.Root.name} · ({point.x:F2}, {authoredBase:F2}, {point.y:F2}) → {center:F2}"); }
                    BasaltStack(rock, island, center, stone.z, stone.w, random);
                    // The ground footprint comes from the stone radius: radius 3.3 gives 3.3 ×
                    // 0.93 + 0.65 = 3.719.
                    island.Ground.MarkStone(new UnityEngine.Vector2(center.x, center.z), stone.z * 0.93f + 0.65f);
                }
            }
            // In the editor this is always logged; elsewhere it is logged only when some stone
            // failed to anchor.
            if (UnityEngine.Application.isEditor || anchoredStones != stones[id].Length) UnityEngine.Debug.Log($"GIANTS_DEEP_ROCK_ANCHORS · {island.Root.name} · {anchoredStones}/{stones[id].Length} anchored · {correctedAnchors} corrected");
            // Only island 1 gets the arch, the back ridge and the copses. The ridge and copses
            // draw from the island's Random before the flat trees, so tree sizes depend on them.
            if (id == 1) { StoneArch(rock, new UnityEngine.Vector3(-17, -0.55f, 13));
                    AddBackRidge(rock, island, landscape, random);
                   AddMainCopses(scrub, island, landscape, random, barkSlot, leafSlot); }
            foreach (var tree in flatTrees[id])
            {
                // Roots are sunk 0.24 below the sampled ground.
                var root = new UnityEngine.Vector3(tree.x, GroundAt(island, landscape, tree) - 0.24f, tree.y);
                // Three fixed trees on island 1 are built as mature. The exact float comparisons
                // hold because the table values are whole numbers.
                bool mature = id == 1 && ((tree.x == -27 && tree.y == -4) || (tree.x == -12 && tree.y == -27) || (tree.x == 30 && tree.y == -16));
                // Tree heights fall between 2.3 and 4.2.
                WindTree(scrub, island, landscape, root, 2.3f + (float)random.NextDouble() * 1.9f, random, barkSlot, leafSlot, mature);
            }
            // The saplings seed their own Random, so they do not shift this island's sequence.
            if (id == 1) AddApproachSaplings(scrub, island, landscape, barkSlot, leafSlot);
            foreach (var cap in flatScrub[id])
            {
                // A skipped patch draws nothing from random, so a change in RouteWeight also
                // shifts the jitter of every later patch.
                if (landscape.RouteWeight(cap) < 0.55f) continue;
                AddScrub(scrub, new UnityEngine.Vector3(cap.x, GroundAt(island, landscape, cap), cap.y), random);
            }
            AddMesh(island.Root, "玄武岩崖肩与风蚀石脊", rock, geology, true, null, -1, false);
            // The vegetation mesh gets the extended material list and the bark slot index.
            AddMesh(island.Root, "海岸灌木和浪打裸石", scrub, trunkMaterials, false, null, barkSlot, true);
        }
    }

    /// <summary>
    /// Lays the repair-station trail on island 2 from the front of FireDoor1 to the landing pad at
    /// the second end of bridges[1]. It stamps the path and stone contacts into island.Ground and
    /// scatters half-buried stones and grass tufts beside the trail, keeping them off the pad.
    /// </summary>
    void MakeRepairApproach()
    {
        var island = islands[2]; var bridge = bridges[1];
        // mouth is where the bridge end meets the island, in island-local x/z.
        var mouth = LocalPoint(bridge.Ends.Item2);
        // Flattens a world point to island-local x and z and drops the local height.
        UnityEngine.Vector2 LocalPoint(UnityEngine.Vector3 world) { var local = island.Root.InverseTransformPoint(world); return new UnityEngine.Vector2(local.x, local.z); }
        // inward points from the bridge end toward its landing; mouth, inward and the
        // perpendicular padAcross form the pad's frame.
        var inward = (LocalPoint(bridge.Landings.Item2) - mouth).normalized;
        var padAcross = new UnityEngine.Vector2(-inward.y, inward.x);
        bool OverlapsRingPad(UnityEngine.Vector2 point, float radius)
        {
            var along = point - mouth;
            var depth = UnityEngine.Vector2.Dot(along, inward);
            // The pad is a rectangle from 0.55 before the mouth to 4.4 inward and 4.9 to either
            // side, enlarged by the tested radius. A point 5 inward with radius 0.7 overlaps
            // because 5 < 5.1.
            return depth < 4.4f + radius && depth > -0.55f - radius && UnityEngine.Mathf.Abs(UnityEngine.Vector2.Dot(along, padAcross)) < 4.9f + radius;
        }
        // Five points make four segments. The trail runs from 1.5 in front of the door through
        // three fixed bends to the pad's inner edge at 4.4 along inward.
        var trailPoints = new[]
        {
            LocalPoint(FireDoor1.TransformPoint(0, 0, 1.5f)),
            new UnityEngine.Vector2(-6.8f, 0.55f), new UnityEngine.Vector2(-9.1f, -1.42f), new UnityEngine.Vector2(-11.1f, -3.4f),
            mouth + inward * 4.4f,
        };
        // There is one width per segment, so this array must stay one shorter than trailPoints.
        var trailWidths = new[] { 1.56f, 1.74f, 1.37f, 1.93f };
        for (int i = 1; i < trailPoints.Length; i++) island.Ground.RepairTrail.Add(new GroundStamp(trailPoints[i - 1], trailPoints[i], trailWidths[i - 1]));
        // Adds one contact stamp on each side of the door, running from just outside it to a point
        // further toward the pad.
        foreach (float side in new[] { -1f, 1f })
        {
            var outside = LocalPoint(FireDoor1.TransformPoint(side * 2.72f, 0, 0.77f));
            var pad = LocalPoint(FireDoor1.TransformPoint(side * 2.81f, 0, 1.55f));
            island.Ground.RepairContacts.Add(new GroundStamp(outside, pad, 1.02f));
        }
        // There are three submeshes: 0 for the stone skirt and some sides, 1 for the upper faces
        // and 2 for grass. The AddMesh call maps them to geology[2], [4] and [7].
        var props = new Facets(3);
        // Five stones along the trail segments, each with smaller neighbours and optional growth.
        var random = new Random(4138);
        // stamp picks the segment from trailPoints[stamp] to trailPoints[stamp + 1], so it must
        // stay within 0–3. along is the fraction along that segment, side is the signed offset
        // across it, radius and rise size the stone, growth counts pebbles and seed adds tufts.
        var items = new (int stamp, float along, float side, float radius, float rise, int growth, bool seed)[]
        {
            (1, 0.22f, -2.65f, 0.79f, 0.36f, 5, true),
            (1, 0.76f, 2.85f, 0.56f, 0.26f, 4, false),
            (2, 0.52f, -3.05f, 1.11f, 0.46f, 7, true),
            (3, 0.31f, 2.72f, 0.91f, 0.31f, 6, true),
            (3, 0.82f, -2.59f, 0.53f, 0.24f, 3, false)
        };
        foreach (var item in items)
        {
            var start = trailPoints[item.stamp]; var end = trailPoints[item.stamp + 1];
            var segment = end - start; var flow = segment.normalized;
            // across is the left-hand normal of the segment; side points whichever way the item's
            // offset goes.
            var across = new UnityEngine.Vector2(-flow.y, flow.x); var side = across * UnityEngine.Mathf.Sign(item.side);
            var center = UnityEngine.Vector2.Lerp(start, end, item.along) + across * item.side;
            // An item skipped here draws nothing from random, so one skip changes the shape of
            // every later stone.
            if (OverlapsRingPad(center, item.radius * 1.12f) || !TryTerrainHeight(island, center, out float height)) continue;
            // The contact stamp spans the stone along the flow. The verge stamp reaches 0.58
            // radius out toward the item's side and is wider, at 1.32 radius.
            island.Ground.RepairContacts.Add(new GroundStamp(center - flow * item.radius * 0.44f, center + flow * item.radius * 0.41f, item.radius * 0.93f));
            island.Ground.RepairVerge.Add(new GroundStamp(center - flow * item.radius * 0.45f, center + side * item.radius * 0.58f, item.radius * 1.32f));
            AddRepairStone(props, island, new UnityEngine.Vector3(center.x, height, center.y), flow, item.radius, item.rise, random);
            // Each pebble lies within ±(1.2 + radius/2) along the flow and 0.18 ± 0.725 toward the
            // item's side. Its radius is 0.09 to 0.37 and its rise is 24 % to 48 % of that radius.
            for (int nearby = 0; nearby < item.growth; nearby++)
            {
                var toward = (float)random.NextDouble() - 0.5f;
                var stone = center + flow * toward * (2.4f + item.radius) + side * (0.18f + (((float)random.NextDouble() - 0.5f) * 1.45f));
                var smallRadius = 0.09f + (float)random.NextDouble() * 0.28f;
                if (!OverlapsRingPad(stone, smallRadius * 1.12f) && TryTerrainHeight(island, stone, out float stoneHeight)) AddRepairStone(props, island, new UnityEngine.Vector3(stone.x, stoneHeight, stone.y), flow, smallRadius, smallRadius * (0.24f + (float)random.NextDouble() * 0.24f), random);
            }
                // Five tufts step 0.17 along the flow from −0.3 to 0.38 and drift 0.035 further
                // out each step, starting 0.55 radius from the centre on the stone's side.
                if (item.seed) for (int tuft = 0; tuft < 5; tuft++)
                {
                    var sprout = center + flow * (tuft * 0.17f - 0.3f) + side * (item.radius * 0.55f + tuft * 0.035f);
                    if (!OverlapsRingPad(sprout, 0.24f) && TryTerrainHeight(island, sprout, out float sproutHeight)) AddRepairGrowth(props, new UnityEngine.Vector3(sprout.x, sproutHeight, sprout.y), random);
                }
        }
        AddMesh(island.Root, "维修站小径 · 半埋岩片与石脚苔草", props, new[] { geology[2], geology[4], geology[7] }, false, null, -1, false);
    }

    /// <summary>
    /// Builds a low stone from three six-point rings (bury, ground and crown) closed by a peak. The
    /// ellipse's long axis follows the trail heading turned by up to ±0.75 rad, and its short axis
    /// is 0.62 of the long one.
    /// </summary>
    static void AddRepairStone(Facets mesh, Island island, UnityEngine.Vector3 center, UnityEngine.Vector2 trailHeading, float radius, float rise, Random random)
    {
        const int vertices = 6;
        var angle = UnityEngine.Mathf.Atan2(trailHeading.y, trailHeading.x) + (((float)random.NextDouble() - 0.5f) * 1.5f);
        var along = new UnityEngine.Vector2(UnityEngine.Mathf.Cos(angle), UnityEngine.Mathf.Sin(angle)); var across = new UnityEngine.Vector2(-along.y, along.x);
        var bury = new UnityEngine.Vector3[vertices]; var ground = new UnityEngine.Vector3[vertices]; var crown = new UnityEngine.Vector3[vertices];
        for (int index = 0; index < vertices; index++)
        {
            // Each spoke's angle jitters by ±0.155 rad, and its reach is 0.79 to 1.09 of the
            // radius.
            float spoke = UnityEngine.Mathf.PI * 2f * index / vertices + (((float)random.NextDouble() - 0.5f) * 0.31f); float size = 0.79f + (float)random.NextDouble() * 0.3f;
            UnityEngine.Vector2 offset = radius * size * (UnityEngine.Mathf.Cos(spoke) * along + 0.62f * UnityEngine.Mathf.Sin(spoke) * across);
            var point = new UnityEngine.Vector2(center.x + offset.x, center.z + offset.y);
            // Where no terrain lies under a vertex, the stone's centre height is used instead.
            // Around the ring, lift ranges from 0.41 to 0.89 of rise.
            float surface = TryTerrainHeight(island, point, out float terrain) ? terrain : center.y; float lift = rise * (0.65f + 0.24f * UnityEngine.Mathf.Cos(spoke + 0.61f));
            // The bury ring sits 0.06 + rise/4 below the lower of terrain and centre, so the skirt
            // goes into the ground even on a slope.
            bury[index] = new UnityEngine.Vector3(point.x, UnityEngine.Mathf.Min(surface, center.y) - 0.06f - rise * 0.25f, point.y);
            // The ground ring follows the surface just beneath it, but never drops below 23 % of
            // the local lift above the centre.
            ground[index] = new UnityEngine.Vector3(point.x, UnityEngine.Mathf.Max(surface - 0.015f, center.y + lift * 0.23f), point.y);
            crown[index] = center + new UnityEngine.Vector3(offset.x * 0.79f + along.x * radius * 0.12f, lift, offset.y * 0.79f + along.y * radius * 0.12f);
        }
        // The peak is offset 0.21 radius along the heading, so the top leans forward.
        var peak = center + new UnityEngine.Vector3(along.x * radius * 0.21f, rise * 0.95f, along.y * radius * 0.21f);
        for (int index = 0; index < vertices; index++)
        {
            int after = (index + 1) % vertices;
            mesh.Quad(bury[index], ground[index], ground[after], bury[after], 0);
            // Sides at vertices 0 and 3 use material 0 like the skirt; the other sides and the top
            // use material 1.
            mesh.Quad(ground[index], crown[index], crown[after], ground[after], index % 3 == 0 ? 0 : 1);
            mesh.Triangle(peak, crown[after], crown[index], 1);
        }
    }

    // Four tilted little blades around a short stem.
    static void AddRepairGrowth(Facets mesh, UnityEngine.Vector3 root, Random random)
    {
        for (int index = 0; index < 4; index++)
        {
            // Each blade picks its own direction and a height from 0.048 to 0.143.
            var spoke = (float)random.NextDouble() * UnityEngine.Mathf.PI * 2f; float height = 0.048f + (float)random.NextDouble() * 0.095f;
            var toward = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(spoke), 0, UnityEngine.Mathf.Sin(spoke));
            // The stem starts 0.043 out from the root and 0.021 below it.
            var across = new UnityEngine.Vector3(-toward.z, 0, toward.x) * (height * 0.12f); var stem = root + toward * 0.043f - UnityEngine.Vector3.up * 0.021f;
            // The tip bends toward the blade's direction plus a fixed pull along local +x, so
            // every tuft leans the same way.
            var middle = stem + UnityEngine.Vector3.up * (height * 0.72f) + toward * (0.37f * height); var peak = stem + UnityEngine.Vector3.up * height + (toward + UnityEngine.Vector3.right * 0.58f) * (0.8f * height);
            // Each face is emitted twice with opposite winding, so the blades show from both
            // sides.
            mesh.Quad(stem - across, stem + across, middle + across * 0.62f, middle - across * 0.62f, 2);
            mesh.Triangle(middle - across * 0.62f, middle + across * 0.62f, peak, 2);
            mesh.Quad(middle - across * 0.62f, middle + across * 0.62f, stem + across, stem - across, 2);
            mesh.Triangle(peak, middle + across * 0.62f, middle - across * 0.62f, 2);
        }
    }

    /// <summary>
    /// Makes three attempts: the authored point, a point 0.35 radius toward the island origin, then
    /// a walk all the way to the origin. The first two keep the authored x/z; only the walk moves
    /// the stone. The height is the lower of the authored base and terrain minus RockGroundOverlap,
    /// so a stone can only sink. With no terrain found, it returns false and a default centre.
    /// </summary>
    static bool TryAnchorBasalt(Island island, UnityEngine.Vector2 point, float radius, float authoredBase, out UnityEngine.Vector3 center)
    {
        // At the origin, normalized gives zero, so the second attempt samples the same point
        // again.
        UnityEngine.Vector2 inboard = -point.normalized;
        if (TryTerrainHeight(island, point, out float height) || TryTerrainHeight(island, point + inboard * (radius * 0.35f), out height))
        { center = new UnityEngine.Vector3(point.x, UnityEngine.Mathf.Min(authoredBase, height - RockGroundOverlap), point.y); return true; }
        if (FindRockGround(island, point, UnityEngine.Vector2.zero, out UnityEngine.Vector2 supported, out height))
        { center = new UnityEngine.Vector3(supported.x, UnityEngine.Mathf.Min(authoredBase, height - RockGroundOverlap), supported.y); return true; }
        center = default; return false;
    }

    // Walks from the point toward the inboard target in half-metre steps until terrain is found.
    static bool FindRockGround(Island island, UnityEngine.Vector2 point, UnityEngine.Vector2 inboard, out UnityEngine.Vector2 supported, out float height)
    {
        // A distance of 22.4 gives ceil(44.8) = 45 steps and 46 samples with both ends included.
        // Equal points still give one step. The first hit, nearest the start point, wins.
        int steps = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(UnityEngine.Vector2.Distance(point, inboard) * 2f));
        for (int step = 0; step <= steps; step++)
        {
            supported = UnityEngine.Vector2.Lerp(point, inboard, (float)step / steps);
            if (TryTerrainHeight(island, supported, out height)) return true;
        }
        supported = default; height = 0; return false;
    }

    /// <summary>
    /// Casts only against the island's TerrainCollider, so other colliders cannot block it. The ray
    /// starts 36 above the point, runs 56 world units along the island's down axis, and the hit
    /// height is returned in island-local space.
    /// </summary>
    static bool TryTerrainHeight(Island island, UnityEngine.Vector2 point, out float height)
    {
        var start = new UnityEngine.Ray(island.Root.TransformPoint(point.x, 36f, point.y), -island.Root.up);
        if (island.TerrainCollider.Raycast(start, out UnityEngine.RaycastHit hit, 56f))
        { height = island.Root.InverseTransformPoint(hit.point).y; return true; }
        height = 0; return false;
    }

    /// <summary>
    /// Unlike TryTerrainHeight, this casts through the whole physics scene, straight down in world
    /// space from 26 local units up, with layer mask 256 and triggers ignored. A hit counts only if
    /// it belongs to this island's hierarchy. Without one it falls back to the landscape height
    /// minus 0.45, so it always returns a value.
    /// </summary>
    static float GroundAt(Island island, Landscape shape, UnityEngine.Vector2 point)
    {
        var start = island.Root.TransformPoint(point.x, 26f, point.y);
        if (UnityEngine.Physics.Raycast(start, UnityEngine.Vector3.down, out var hit, 32f, 256, UnityEngine.QueryTriggerInteraction.Ignore) &&
            hit.collider.transform.IsChildOf(island.Root))
            return island.Root.InverseTransformPoint(hit.point).y;
        return shape.Height(point) - 0.45f;
    }

    /// <summary>
    /// Eighteen fixed points form two clusters of nine, one at negative x and one at positive x. A
    /// point is skipped when ground is below −0.16 or RouteWeight is below 0.68, and a skipped
    /// point draws nothing from random. Tree heights range from 2.1 to 5.0.
    /// </summary>
    void AddMainCopses(Facets mesh, Island island, Landscape shape, Random random, int barkSlot, int leafSlot)
    {
        var copses = new UnityEngine.Vector2[]
        {
            new(-34, -21), new(-38, -18), new(-39, -14), new(-33, -15), new(-35, -11), new(-30, -18), new(-43, -12), new(-44, -8), new(-41, -6),
            new(21, 22), new(25, 25), new(28, 22), new(32, 21), new(35, 24), new(31, 28), new(25, 30), new(38, 27), new(34, 31)
        };
        foreach (var tree in copses)
        {
            float ground = GroundAt(island, shape, tree); if (ground < -0.16f || shape.RouteWeight(tree) < 0.68f) continue;
            WindTree(mesh, island, shape, new UnityEngine.Vector3(tree.x, ground - 0.24f, tree.y),
                2.1f + (float)random.NextDouble() * 2.9f, random, barkSlot, leafSlot, false);
        }
    }

    /// <summary>
    /// Places two small trees, 1.8 to 2.3 tall, using their own seed 8163. RouteWeight is checked
    /// before ground, and a point whose ground is below −0.25 is skipped.
    /// </summary>
    void AddApproachSaplings(Facets mesh, Island island, Landscape shape, int barkSlot, int leafSlot)
    {
        var random = new Random(8163);
        foreach (var tree in new[] { new UnityEngine.Vector2(-16, -29), new UnityEngine.Vector2(34, -14) })
        {
            if (shape.RouteWeight(tree) < 0.62f) continue; float ground = GroundAt(island, shape, tree); if (ground < -0.25f) continue;
            WindTree(mesh, island, shape, new UnityEngine.Vector3(tree.x, ground - 0.24f, tree.y), 1.8f + (float)random.NextDouble() * 0.5f, random, barkSlot, leafSlot, false);
        }
    }

    // Low scrub caps: three intersecting slabs per cap, four caps per patch.
    static void AddScrub(Facets mesh, UnityEngine.Vector3 root, Random random)
    {
        for (int cap = 0; cap < 4; cap++)
        {
            // Caps scatter ±1.15 in x and ±0.91 in z around the root and sink 0.06; their heights
            // run from 0.23 to 0.61.
            var jitter = new UnityEngine.Vector3(((float)random.NextDouble() - 0.5f) * 2.3f, -0.06f,
                ((float)random.NextDouble() - 0.5f) * 1.82f);
            var centre = root + jitter; float height = 0.23f + (float)random.NextDouble() * 0.38f;
            for (int slab = 0; slab < 3; slab++)
            {
                // 2.09 is close to a third of a turn, so the three slabs fan out evenly, and
                // jitter.z rotates the fan for each cap.
                float heading = slab * 2.09f + jitter.z;
                var side = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(heading), 0, UnityEngine.Mathf.Sin(heading)) * 0.077f;
                // Both the mid point and the tip shift toward +x, so all caps lean the same way.
                var lower = centre + UnityEngine.Vector3.up * (height * 0.49f) + new UnityEngine.Vector3(0.14f, 0, jitter.x * 0.1f);
                var peak = centre + UnityEngine.Vector3.up * height + new UnityEngine.Vector3(0.41f, 0, jitter.z * 0.18f);
                // Indices refer to the vegetation material list, whose first entries are geology.
                // The front triangle uses 0 on every third slab and 7 otherwise, and the reversed
                // back triangle always uses 7.
                int material = ((cap + slab) % 3 == 0) ? 0 : 7;
                mesh.Triangle(centre - side, lower + side, peak, material); mesh.Triangle(peak, lower + side, centre - side, 7);
            }
        }
    }

    /// <summary>
    /// Three overlapping blocks step along the back of island 1; they share the island's Random and
    /// draw eleven values each.
    /// </summary>
    static void AddBackRidge(Facets mesh, Island island, Landscape shape, Random random)
    {
        RidgeBlock(mesh, island, shape, new UnityEngine.Vector2(2.7f, 24), new UnityEngine.Vector2(5.25f, 4.42f), 2.88f, -0.13f, random);
        RidgeBlock(mesh, island, shape, new UnityEngine.Vector2(7.5f, 26), new UnityEngine.Vector2(5.15f, 3.91f), 4.19f, 0.16f, random);
        RidgeBlock(mesh, island, shape, new UnityEngine.Vector2(12.9f, 27.4f), new UnityEngine.Vector2(4.87f, 3.47f), 2.76f, -0.24f, random);
    }

    /// <summary>
    /// Builds a ridge block from four rings of eleven points around an ellipse plus a peak, and
    /// passes them to LayeredStone. Heights come from the landscape function, except that the
    /// buried ring is pushed down to meet the terrain collider.
    /// </summary>
    static void RidgeBlock(Facets mesh, Island island, Landscape shape, UnityEngine.Vector2 center,
        UnityEngine.Vector2 radius, float rise, float shift, Random random)
    {
        const int count = 11;
        var under = new UnityEngine.Vector3[count]; var ledge = new UnityEngine.Vector3[count];
        var shoulder = new UnityEngine.Vector3[count]; var crest = new UnityEngine.Vector3[count];
        for (int index = 0; index < count; index++)
        {
            // shift both rotates the ring and sets the phase of the span and heave terms.
            float a = index * UnityEngine.Mathf.PI * 2f / count + shift;
            float wobble = 0.79f + (float)random.NextDouble() * 0.25f;
            // wobble scales the x half-axis by 0.79 to 1.04, and span scales the z half-axis by
            // 0.77 to 0.99.
            float span = 0.88f + 0.11f * UnityEngine.Mathf.Sin(a * 2f + shift);
            UnityEngine.Vector2 edge = new UnityEngine.Vector2(UnityEngine.Mathf.Cos(a) * radius.x * wobble,
                UnityEngine.Mathf.Sin(a) * radius.y * span);
            // Offsets a ring point by width × edge plus a drift, and places its height above the
            // landscape function at that spot.
            UnityEngine.Vector3 Point(float width, float riseOverGround, float xDrift, float zDrift)
            {
                var point = center + edge * width + new UnityEngine.Vector2(xDrift, zDrift);
                return new UnityEngine.Vector3(point.x, shape.Height(point) + riseOverGround, point.y);
            }
            // heaveAngle stays within about ±0.51, which raises and lowers the upper rings around
            // the block.
            float heaveAngle = 0.38f * UnityEngine.Mathf.Sin(a + shift) +
                0.13f * UnityEngine.Mathf.Cos(3f * a);
            // The buried ring lies 2.77 to 2.88 below the landscape height.
            under[index] = Point(1.08f, -2.45f - 0.41f * wobble, -0.28f, 0f);
            // When terrain is found, the ring drops to at least RockGroundOverlap below it, so the
            // base stays under the real ground where that ground is lower than the landscape
            // function.
            if (TryTerrainHeight(island, new UnityEngine.Vector2(under[index].x, under[index].z), out float interlockBase))
                under[index].y = UnityEngine.Mathf.Min(under[index].y, interlockBase - RockGroundOverlap);
            // The rings narrow upward (0.93, 0.78, then about 0.46 to 0.66 of the edge) and drift
            // further toward +x and +z, so the crest leans.
            ledge[index] = Point(0.93f, 0.18f + 0.38f * heaveAngle, 0.03f, -0.09f);
            shoulder[index] = Point(0.78f, rise * 0.57f + 0.68f * heaveAngle, 0.45f, 0.16f);
            crest[index] = Point(0.56f + 0.1f * UnityEngine.Mathf.Cos(2f * a),
                rise * 0.88f + 1.03f * heaveAngle, 0.79f, 0.46f);
        }
        var highCrest = center + new UnityEngine.Vector2(0.74f, 0.39f);
        // The peak stands 0.93 rise above the landscape at an offset of (0.74, 0.39) from the
        // centre.
        var peak = new UnityEngine.Vector3(highCrest.x, shape.Height(highCrest) + rise * 0.93f, highCrest.y);
        LayeredStone(mesh, island, center, new[] { under, ledge, shoulder, crest }, peak, radius.x, shift + 0.81f);
        // The ground mark uses the smaller half-axis: the first block, (5.25, 4.42), marks a
        // radius of 5.04.
        island.Ground.MarkStone(center, UnityEngine.Mathf.Min(radius.x, radius.y) + 0.62f);
    }

    /// <summary>
    /// Builds a nine-sided basalt pillar from five rings that narrow from 1.12 to 0.52 of radius
    /// and rise from 0 to 1 of rise, topped by one cap point, and hands it to LayeredStone. Each
    /// stack draws 19 values from random: one for the rotation and two per side.
    /// </summary>
    static void BasaltStack(Facets mesh, Island island, UnityEngine.Vector3 center, float radius,
        float rise, Random random)
    {
        float shift = (float)random.NextDouble() * UnityEngine.Mathf.PI * 2f;
        const int sides = 9;
        var ring = new UnityEngine.Vector3[5][];
        for (int row = 0; row < 5; row++) ring[row] = new UnityEngine.Vector3[sides];
        float[] scale = { 1.12f, 1f, 0.88f, 0.69f, 0.52f };
        float[] level = { 0, 0.23f, 0.47f, 0.74f, 1 };
        for (int side = 0; side < sides; side++)
        {
            float angle = side * UnityEngine.Mathf.PI * 2f / sides + shift;
            // wobble (0.75 to 1.14) is shared by every row on a side, and rakeScale (0.74 to 0.97)
            // scales that side's heights.
            float wobble = 0.75f + (float)random.NextDouble() * 0.39f;
            float rakeScale = 0.74f + (float)random.NextDouble() * 0.23f;
            for (int row = 0; row < 5; row++)
            {
                // A fixed lean and nested layers make it read as a basalt pillar rather than a plain cone.
                float col = scale[row] * wobble * radius;
                // The lean grows with level to (0.21, −0.14) × radius at the top, and z is scaled
                // by 0.77, so the footprint is an ellipse.
                var lean = new UnityEngine.Vector3(0.21f * radius * level[row], 0, -0.14f * radius * level[row]);
                ring[row][side] = center + lean + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle) * col,
                    rise * level[row] * rakeScale, UnityEngine.Mathf.Sin(angle) * col * 0.77f);
            }
        }
        // The cap shares the top ring's lean and sits at 0.85 rise: radius 3.3 and rise 3.0 put it
        // 0.69 along x, −0.46 along z and 2.55 up.
        var cap = center + new UnityEngine.Vector3(0.21f * radius, rise * 0.85f, -0.14f * radius);
        LayeredStone(mesh, island, new UnityEngine.Vector2(center.x, center.z), ring, cap, radius, shift);
    }
}
