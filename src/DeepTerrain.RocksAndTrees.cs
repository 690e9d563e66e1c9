// 深海巨脊岛 · 地形
// 生成真实三维地形面片，而不是平铺厚板。
using System;
using UnityEngine;

namespace GiantsDeep {
sealed partial class DeepTerrain {
    /// <summary>
    /// Builds a layered rock around a stack of scaffold rings in four steps. It resamples each pair
    /// of adjacent rings into three tiers, pushes the tiers in and out to form shelves and clefts,
    /// and seats the bottom ring on the ground. It then adds the foot strata and floor fan, and
    /// finally skins the walls and caps the summit. It needs at least two rings, and every ring
    /// must have as many points as scaffold[0].
    /// </summary>
    static void LayeredStone(Facets mesh, Island island,
        Vector2 center, Vector3[][] scaffold, Vector3 peak, float radius, float phase) {
        // Radius above 2.25 splits each scaffold segment in two. For example, a ring of 8 points
        // gives 16 columns at radius 3 but only 8 at radius 2.
        const int tiers = 3; int divisions = radius > 2.25f ? 2 : 1;
        int columns = scaffold[0].Length * divisions;
        // Accepts fractional columns so that the wall loop can sample a face centre; with 16
        // columns, column 4 gives π/2.
        float Bearing(float column) => column * Mathf.PI * 2f / columns;
        // Two waves per angle and per scaffold block are summed, which keeps the field roughly
        // between -0.09 and 1.07 before Ramp maps it with edges .28 and .82.
        float Shelf(float angle, int level) {
            float shelfField = 0.49f + 0.36f * Mathf.Sin(angle + phase + level * .56f)
                + 0.22f * Mathf.Cos(angle * 2f - phase * .54f - level * .37f);
            return Ramp(.28f, .82f, shelfField);
        }
        // A single cosine in [-1, 1] is passed to Ramp with edges .74 and 1, at the very top of
        // its range.
        float Cleft(float angle, int level) {
            float cleftField = Mathf.Cos(angle - phase * 1.88f + level * .22f);
            return Ramp(.74f, 1f, cleftField);
        }
        // For example, 4 scaffold rings make 3 blocks × 3 tiers = 9 rows, so there are 10
        // perimeters.
        int rows = (scaffold.Length - 1) * tiers;
        var perimeters = new Vector3[rows + 1][];
        for (int row = 0; row <= rows; row++) {
            // Clamping sends the final row to the last block with along = 3. With rows = 9, row 9
            // gives 9 / 3 = 3, which is clamped to 2, so along is 3 and alongTier is 1, landing
            // exactly on the top scaffold ring.
            int block = Mathf.Min(row / tiers, scaffold.Length - 2);
            int along = row - block * tiers;
            var circumference = new Vector3[columns];
            perimeters[row] = circumference;
            for (int column = 0; column < columns; column++) {
                // With divisions = 2, column 5 maps to part 2 with inset .5, the midpoint of
                // segment 2. The modulo wraps the last segment back to point 0.
                int part = column / divisions;
                int nextPart = (part + 1) % scaffold[0].Length;
                float inset = (float)(column % divisions) / divisions;
                Vector3 lowerLip = Vector3.Lerp(scaffold[block][part], scaffold[block][nextPart], inset);
                Vector3 upperLip = Vector3.Lerp(scaffold[block + 1][part], scaffold[block + 1][nextPart], inset);
                float angle = Bearing(column);
                float course = .54f * Mathf.Sin(column * 1.39f + phase + block * .72f)
                    + .46f * Mathf.Cos(column * .83f + phase * 2.3f);
                float outward = Mathf.Sin(angle + phase * .76f + block * .64f);
                // Tiers 0 and 3 sit exactly on the lower and upper scaffold rings. Tiers 1 and 2
                // float near .37 and .65 of the band, jittered by outward and course.
                float alongTier = along switch {
                    2 => .65f + .15f * outward + .07f * course,
                    1 => .37f + .16f * outward + .08f * course,
                    _ => along / 3f,
                };
                Vector3 lipPoint = Vector3.Lerp(lowerLip, upperLip, alongTier);
                // Horizontal unit vector pointing away from the peak's vertical axis. Unity's
                // normalized gives zero when the lip point lies on that axis, and then no push
                // happens.
                Vector3 direction = new Vector3(lipPoint.x - peak.x, 0f, lipPoint.z - peak.z).normalized;
                float shelfAllowance = Shelf(angle, block);
                float cleftAllowance = Cleft(angle, block);
                // Push scale is capped at .38. For example, radius 3 gives .273.
                float projection = Mathf.Min(.38f, radius * .091f);
                // Tier 2 is pulled inward into an undercut, tier 1 is pushed out as a shelf lip,
                // and ring tiers get only a small course wobble.
                float reach = along == 2 ? -.15f - shelfAllowance * (.45f - .28f * course)
                    : along == 1 ? .07f + shelfAllowance * (.49f + .42f * course)
                    : .21f * course;
                // Row 0 gets zero depth so the base ring keeps its scaffold shape. Every other row
                // also loses .65 of the cleft value, which cuts a groove through all tiers.
                float depth = row == 0 ? 0f : reach - .65f * cleftAllowance;
                circumference[column] = lipPoint + direction * projection * depth;
            }
        }
        // The toe is a copy: SeatRockFoot moves it onto the ground while perimeters[0] keeps its
        // shaped heights. The strata step then needs both rings and the returned support point, so
        // these three calls must stay in this order.
        var toe = (Vector3[])perimeters[0].Clone();
        Vector3 footSupport = SeatRockFoot(island, center, toe);
        AddRockFootStrata(mesh, perimeters[0], toe, footSupport, phase);
        // The horizontal texture step per column, so one full turn spans radius × 1.6 in u.
        float stoneRun = radius * 1.6f / columns;

        for (int column = 0; column < columns; column++) {
            int nextColumn = (column + 1) % columns;
            // Closes the underside with a fan from the seated floor point to each toe edge, using
            // material 3.
            mesh.Triangle(footSupport, toe[column], toe[nextColumn], 3);
            for (int level = 1; level <= rows; level++) {
                float centerAngle = Bearing(column + .5f);
                // The row index is converted back to its scaffold block so the wall colours follow
                // the same shelf and cleft fields that shaped the geometry.
                float shelf = Shelf(centerAngle, (level - 1) / tiers);
                float cleft = Cleft(centerAngle, (level - 1) / tiers);
                float band = Mathf.Sin(column * .93f + phase + level * .47f)
                    + .31f * Mathf.Sin(column * 2.8f);
                // The checks run in priority order. Clefts take material 3. Shelf rows (level % 3
                // == 2) take 5. Strong ring rows take 4. Dark streaks take 0, but only in the
                // lowest block. Everything else gets 2.
                int tone = cleft > 0.68f && band < .42f ? 3
                    : level % 3 == 2 && shelf > .46f && band > -.32f ? 5
                    : level % 3 == 0 && shelf > .51f && band > .52f ? 4
                    : level <= tiers && band < -.46f ? 0 : 2;
                Vector3 upNear = perimeters[level][column], upFar = perimeters[level][nextColumn];
                Vector3 lowFar = perimeters[level - 1][nextColumn], lowNear = perimeters[level - 1][column];
                // Here u follows the column and v follows world height × .54, so the texture runs
                // continuously across rows. On the last column, u reaches columns × stoneRun
                // rather than returning to 0.
                Vector2 stoneUpNear = new Vector2(column * stoneRun, upNear.y * .54f);
                Vector2 stoneUpFar = new Vector2((column + 1) * stoneRun, upFar.y * .54f);
                Vector2 stoneLowFar = new Vector2((column + 1) * stoneRun, lowFar.y * .54f);
                Vector2 stoneLowNear = new Vector2(column * stoneRun, lowNear.y * .54f);
                mesh.Triangle(upNear, upFar, lowNear, tone, stoneUpNear, stoneUpFar, stoneLowNear);
                mesh.Triangle(upFar, lowFar, lowNear, tone, stoneUpFar, stoneLowFar, stoneLowNear);
            }
            Vector3 summitNear = perimeters[rows][column], summitFar = perimeters[rows][nextColumn];
            // The cap ring sits 42% of the way from the peak to the summit edge, and its heights
            // wave by at most .21, or radius × .044 when that is smaller.
            Vector3 cupNear = Vector3.Lerp(peak, summitNear, .42f), cupFar = Vector3.Lerp(peak, summitFar, .42f);
            cupNear.y += Mathf.Sin(column * 1.19f + phase) * Mathf.Min(.21f, radius * .044f);
            cupFar.y += Mathf.Sin(nextColumn * 1.19f + phase) * Mathf.Min(.21f, radius * .044f);
            mesh.Triangle(peak, cupFar, cupNear, 4);
            // Columns where column % 5 is 0 or 1 give the rim band material 0; all other columns
            // use 4.
            mesh.Quad(cupNear, cupFar, summitFar, summitNear, column % 5 < 2 ? 0 : 4);
        }
    }

    /// <summary>
    /// Fills the gap between the wall's bottom ring and the seated toe with four rings: lip, two
    /// intermediate rings, and ground. It writes into lip in place, which is perimeters[0] of the
    /// caller, so the lowest wall row takes on the toe's XZ positions.
    /// </summary>
    static void AddRockFootStrata(Facets mesh, Vector3[] lip,
        Vector3[] rockGround, Vector3 seatedFloor, float phase) {
        int sample = rockGround.Length;
        var rings = new[] { lip, new Vector3[sample], new Vector3[sample], rockGround };
        for (int column = 0; column < sample; column++) {
            // 唇线的水平位置贴回落脚线；中间两环向内收并错开高度，
            // 相邻两环之间都生成三角面。
            lip[column].x = rockGround[column].x;
            lip[column].z = rockGround[column].z;
            Vector3 inward = new Vector3(seatedFloor.x - rockGround[column].x, 0f,
                seatedFloor.z - rockGround[column].z).normalized;
            // The inset is capped at .27. For example, a rise of 1 gives .16.
            float rise = lip[column].y - rockGround[column].y;
            float inset = Mathf.Min(.27f, rise * .16f);
            float lowerWave = Mathf.Sin(column * 1.73f + phase);
            float upperWave = Mathf.Cos(column * 1.14f - phase);
            // The first intermediate ring sits about 18–40% of the way down from lip to ground,
            // and the second about 53–77%. Both are drawn toward the seated floor by a wave-scaled
            // share of the inset.
            rings[1][column] = Vector3.Lerp(lip[column],
                rockGround[column], .29f + .11f * lowerWave) + inward * inset * (.27f + .19f * upperWave);
            rings[2][column] = Vector3.Lerp(lip[column],
                rockGround[column], .65f + .12f * upperWave) + inward * inset * (.7f + .28f * lowerWave);
        }

        for (int level = 1; level < rings.Length; level++) {
            Vector3[] outer = rings[level - 1], inner = rings[level];
            for (int column = 0; column < sample; column++) {
                int next = (column + 1) % sample;
                float stratum = Mathf.Sin(column * 1.49f + phase + level * .81f);
                // Material 4 where the stratum wave exceeds .45. Material 3 appears only on the
                // middle band, for strong negative waves. Otherwise the material is 2.
                int tone = stratum > .45f ? 4
                    : level == 2 && stratum < -.66f ? 3 : 2;
                // When rise is zero, the inset is zero and all four rings collapse to one point.
                // These checks drop the resulting zero-area triangles.
                if (outer[column] != inner[column])
                    mesh.Triangle(outer[column], outer[next], inner[column], tone);
                if (outer[next] != inner[next])
                    mesh.Triangle(outer[next], inner[next], inner[column], tone);
            }
        }
    }

    /// <summary>
    /// Seats a rock perimeter on the island's ground and returns the support point for its floor
    /// fan. It throws if no ground is found near the centre. Otherwise each point is moved to the
    /// anchor XZ returned by FindRockGround, with the retreat point passed in. Each point is also
    /// lowered to at least RockGroundOverlap below the ground, but is never raised.
    /// </summary>
    static Vector3 SeatRockFoot(Island island, Vector2 center, Vector3[] perimeter) {
        if (!FindRockGround(island, center, Vector2.zero,
            out Vector2 retreat, out float ground)) {
            throw new InvalidOperationException($"岩脚未找到地形支撑 · {island.Root.name} · {center}");
        }
        // The floor starts just below the ground at the centre and only moves downward. The
        // returned support point is therefore at or below every seated perimeter point.
        float floor = ground - RockGroundOverlap;
        float maximumExtension = 0f;
        int searched = 0;
        for (int column = 0; column < perimeter.Length; column++) {
            Vector3 requested = perimeter[column];
            // This call's bool result is not checked. The anchor and ground values it writes are
            // used either way.
            FindRockGround(island, new Vector2(requested.x, requested.z),
                retreat, out Vector2 anchor, out ground);
            perimeter[column] = new Vector3(anchor.x,
                Mathf.Min(requested.y, ground - RockGroundOverlap), anchor.y);
            maximumExtension = Mathf.Max(maximumExtension, requested.y - perimeter[column].y);
            // Counts perimeter points whose XZ had to move, for the editor log below.
            if (anchor != new Vector2(requested.x, requested.z)) searched++;
            floor = Mathf.Min(floor, perimeter[column].y);
        }
        // 相邻两个落脚点的中点再对地形校验一次，
        // 不让地面从两点之间穿出岩脚。
        for (int column = 0; column < perimeter.Length; column++) {
            int next = (column + 1) % perimeter.Length;
            Vector3 midpoint = (perimeter[column] + perimeter[next]) * .5f;
            // Midpoints where TryTerrainHeight reports no height are left as they are.
            if (!TryTerrainHeight(island, new Vector2(midpoint.x, midpoint.z), out ground))
                continue;
            // For example, a midpoint at y 2.0 over ground 1.8 with an overlap of .1 gives 2.0 −
            // 1.7 = .3, so both ends drop .3. Because points only ever move down, pairs already
            // checked stay at or below their limit, including the wrap back to index 0.
            float correction = midpoint.y - (ground - RockGroundOverlap);
            if (correction <= 0f) continue;
            perimeter[column].y -= correction;
            perimeter[next].y -= correction;
            floor = Mathf.Min(floor, perimeter[column].y, perimeter[next].y);
        }
        if (Application.isEditor && (searched > 0 || maximumExtension > .1f))
            Debug.Log($"GIANTS_DEEP_ROCK_PERIMETER · {island.Root.name} · {center:F1} · " +
                $"最大延伸 {maximumExtension:F2} m · 岸外收脚 {searched}");
        // The XZ comes from the centre lookup's retreat point, not from the perimeter.
        return new Vector3(retreat.x, floor, retreat.y);
    }

    /// <summary>
    /// Builds a free-standing arch from 16 cross-sections spread over a half-turn from phase 0 to
    /// π. Each section has four corners: two curves called outside and inside, each split front and
    /// back along Z. The outside curve uses an x radius near 3.82 and a height of 4.5; the inside
    /// curve uses about 6.28 and 6.48, both jittered.
    /// </summary>
    static void StoneArch(Facets mesh, Vector3 center) {
        // Splits the quad a, b, c, inside into four triangles around a central point. That point
        // is blended between a spot on a–b and a spot on inside–c, then lifted along the face
        // normal. The mark varies the blend, the lift, and two of the four materials.
        void ArchFace(Vector3 a, Vector3 b, Vector3 c, Vector3 inside, int material, int mark) {
            var cross = UnityEngine.Vector3.Lerp(
                UnityEngine.Vector3.Lerp(a, b, .34f + .17f * Mathf.Sin(mark * .79f)),
                UnityEngine.Vector3.Lerp(inside, c, 0.68f + .12f * Mathf.Cos(mark)), .46f);
            // The lift is .13 ± .12, so between .01 and .25 along the normal of the a–b–c plane.
            cross += UnityEngine.Vector3.Cross(b - a, c - a).normalized * (.13f + .12f * Mathf.Sin(mark * 2.21f));
            mesh.Triangle(a, b, cross, material);
            mesh.Triangle(b, c, cross, mark % 4 == 0 ? 5 : material);
            mesh.Triangle(c, inside, cross, material);
            mesh.Triangle(inside, a, cross, mark % 5 == 2 ? 0 : material);
        }
        var outsideTop = new UnityEngine.Vector3[16];
        var outsideBottom = new UnityEngine.Vector3[16];
        var insideTop = new UnityEngine.Vector3[16];
        var insideBottom = new UnityEngine.Vector3[16];
        for (int sample = 0; sample <= 15; sample++) {
            // Samples 0 and 15 sit at phase 0 and π, the arch's two feet.
            float phase = sample * Mathf.PI / 15f;
            float roll = .12f * Mathf.Cos(sample * 2.64f);
            float wobble = .33f * Mathf.Cos(sample * 1.71f) + .17f * Mathf.Sin(sample * 4.38f);
            // 十六个截面不再共享完美半圆；空腔高度、厚度与侧向错缝各自起伏。
            float splay = .72f * Mathf.Sin(phase) - .31f * Mathf.Sin(phase * 2f);
            float thickness = 1.16f + .27f * Mathf.Cos(phase * 2.4f) + .77f * roll + .19f * Mathf.Sin(sample * 2.2f);
            var outsideCenter = center + new UnityEngine.Vector3(
                Mathf.Cos(phase) * (3.82f + roll) + splay,
                Mathf.Sin(phase) * 4.5f,
                0f);
            var insideCenter = center + new UnityEngine.Vector3(
                Mathf.Cos(phase) * (6.28f + wobble) + splay,
                Mathf.Sin(phase) * (6.48f + wobble),
                .35f * Mathf.Sin(sample * 1.43f));
            // Top and bottom are offset along forward by the section's thickness. The inside curve
            // and the bottom faces get extra depth of .38, .18 and .52, so the sections are not
            // symmetric front to back.
            outsideTop[sample] = outsideCenter + UnityEngine.Vector3.forward * thickness;
            insideTop[sample] = insideCenter + UnityEngine.Vector3.forward * (thickness + .38f);
            outsideBottom[sample] = outsideCenter - UnityEngine.Vector3.forward * (thickness + .18f);
            insideBottom[sample] = insideCenter - UnityEngine.Vector3.forward * (thickness + .52f);
        }
        // Each of the 15 segments gets four faces: the forward face, the back face, and the two
        // curved bands. Mark offsets 0, 5, 11 and 15 keep their jitter and material swaps out of
        // step.
        for (int sample = 0; sample < 15; sample++) {
            int next = sample + 1;
            int zone = sample % 7; int material = zone is 2 or 6 ? 5 : sample % 5 == 3 ? 4 : 2;
            ArchFace(outsideTop[sample], insideTop[sample], insideTop[next],
                outsideTop[next], material, sample);
            ArchFace(outsideBottom[sample], outsideBottom[next], insideBottom[next],
                insideBottom[sample], sample % 4 == 1 ? 4 : 2, sample + 5);
            zone = sample % 7;
            ArchFace(insideTop[sample], insideBottom[sample], insideBottom[next], insideTop[next], zone is 2 or 5 ? 0 : 4, sample + 11);
            ArchFace(outsideBottom[sample], outsideTop[sample], outsideTop[next],
                outsideBottom[next], sample % 4 == 2 ? 5 : 3, sample + 15);
        }
        // End caps at the two feet use opposite corner order so each faces outward from its end.
        mesh.Quad(outsideTop[0], outsideBottom[0], insideBottom[0], insideTop[0], 3);
        mesh.Quad(outsideTop[15], insideTop[15], insideBottom[15], outsideBottom[15], 3);
    }

    (Vector3 top, float topReach) WindTree(Facets mesh, Island island, Landscape landscape,
        Vector3 center, float height, System.Random random, int barkSlot, int leafSlot,
        bool mature = false) {
        // Draws one value from 0–8. For young trees, 0–3 lean, 4–6 are battered, and 7–8 are
        // neither. Mature trees are always battered and never lean. Canopy also draws from the
        // same random, so the number and order of Canopy calls below change every later value.
        int form = random.Next(9); bool lean = !mature && form < 4;
        bool battered = mature || form is >= 4 and <= 6;
        float gust = 2f * Mathf.PI * (float)random.NextDouble();
        // For mature trees, input heights 2.3–4.2 are clamped and mapped to 6.1–7.45; for example,
        // 3.25 gives 6.775. For other trees, 3 becomes 3.9.
        height = mature ? Mathf.Lerp(6.1f, 7.45f, Mathf.InverseLerp(2.3f, 4.2f, height))
            : height * 1.2f + .3f;
        // The bearing in radians is .37 ± .47, plus another ± .43 for leaning trees.
        float bearing = .37f + .47f * Mathf.Sin(gust) + (lean ? .43f * Mathf.Cos(gust) : 0f);
        var wind = new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing));
        var crosswind = new Vector3(-wind.z, 0f, wind.x);
        float turn = .28f * Mathf.Sin(gust * 1.43f);
        float drift = height * (lean ? .22f : battered ? .31f : .5f);
        // The float parameter lean here is a fraction of drift, not the bool. Side offsets scale
        // with height × turn along the crosswind.
        Vector3 Spine(float rise, float lean, float side) =>
            center + Vector3.up * (height * rise)
            + wind * (drift * lean)
            + crosswind * (height * side * turn);
        // For example, height 3.9 on a leaning tree gives .1365. Mature trees are multiplied by
        // 1.19 after the clamp, so they can reach about .339.
        float trunkRadius = Mathf.Clamp(height * (lean ? .035f : .04f), .075f, mature ? .285f : .218f);
        if (mature) trunkRadius *= 1.19f;
        Vector3[] trunk = {
            center - Vector3.up * .11f, Spine(.15f, -.06f, .07f),
            Spine(.37f, .08f, .23f), Spine(.6f, .35f, -.32f),
            Spine(.81f, .67f, -.1f), Spine(1f, 1f, .23f) };
        // Six spine points with six radii, tapering from a flared base to .016 at the top.
        mesh.Wood(trunk, new[] {
            trunkRadius * (mature ? 1.58f : 1.31f), trunkRadius,
            trunkRadius * .8f, trunkRadius * .62f, trunkRadius * .4f, .016f },
            barkSlot, gust, 7);
        var trunkFoot = new Vector2(center.x, center.z);
        // OutdoorTrunk covers only the lower trunk, from trunk[0] to trunk[2], and only where the
        // route weight exceeds .12.
        if (landscape.RouteWeight(trunkFoot) > .12f) {
            OutdoorTrunk(island.Root, trunk[0], trunk[2], trunkRadius * .96f);
        }
        island.Ground.MarkTree(center, wind, height);
        SurfaceRoots(mesh, island, landscape, center, trunk[1], wind, crosswind,
            trunkRadius, height, gust, barkSlot, mature);
        float bough = Mathf.Clamp(height * (lean ? .24f : .28f), .58f, mature ? 1.86f : 1.53f);
        if (mature) bough *= 1.25f;
        float veilSize = lean ? 1.14f : battered ? 1f : .73f;
        // Angles in radians around the wind direction, one for each limb. Mature trees get five
        // limbs, all other trees four.
        float[] braceWarps = mature
            ? new[] { -1.44f, 1.56f, .64f, -.61f, 2.65f }
            : lean
            ? new[] { -1.28f, 2.56f, 1.13f, -.42f }
            : battered ? new[] { -1.61f, 1.46f, .69f, -.62f }
            : new[] { -1.05f, 1.3f, -.55f, .46f };
        for (int brace = 0; brace < braceWarps.Length; brace++) {
            float warp = braceWarps[brace] + .31f * Mathf.Sin(brace * 3.13f + gust);
            var outward = Mathf.Cos(warp) * wind + Mathf.Sin(warp) * crosswind;
            // Braces 0 and 1 grow from trunk segment 2–3, and later braces from segment 3–4, at
            // 67% or 91% along it.
            int joint = brace < 2 ? 2 : 3;
            var origin = Vector3.Lerp(trunk[joint], trunk[joint + 1], brace % 2 == 0 ? .67f : .91f);
            float reach = height * (.33f + .1f * Mathf.Cos(brace * 2.52f + gust)
                + (battered && brace == 0 ? .14f : 0f));
            if (mature) reach += height * (brace < 2 ? .13f : .09f);
            float fall = height * (brace < 2 ? .13f : .12f);
            if (battered && brace == 0) fall *= 1.48f;
            var knuckle = origin + outward * (reach * .32f) + Vector3.up * (fall * .54f);
            var forkTip = knuckle + outward * (reach * .35f) + wind * (reach * .08f) + Vector3.up * (fall * .34f);
            var tip = forkTip + outward * (reach * .26f) + wind * (reach * .12f) + Vector3.up * (fall * .19f);
            float limbRadius = trunkRadius * (battered && brace == 0 ? .54f : .4f - brace * .032f);
            mesh.Wood(new[] { origin, knuckle, forkTip, tip }, new[] {
                limbRadius, limbRadius * .68f, limbRadius * .41f, .007f },
                barkSlot, gust + brace, 7);
            var sway = (outward * (lean | battered ? .87f : .68f)
                + wind * (lean | battered ? .23f : .52f)).normalized;
            var lift = (sway + Vector3.up * (.08f + .14f * Mathf.Sin(gust + brace))).normalized;
            // On young trees, brace 3 loses its canopy when sin(gust × 1.13) is −.45 or below.
            if (mature || brace != 3 || Mathf.Sin(gust * 1.13f) > -.45f) {
                Canopy(mesh, Vector3.Lerp(forkTip, tip, .9f), lift,
                    bough * (.72f + .15f * Mathf.Cos(gust + brace * 2.7f)), random, leafSlot, veilSize);
            }
            float side = brace % 2 == 0 ? -.54f : .49f;
            var slitOrigin = Vector3.Lerp(knuckle, forkTip, .55f);
            var slitOut = slitOrigin + (sway + side * crosswind) * (reach * .22f)
                + Vector3.up * (fall * .39f);
            var slitTip = slitOut + (sway + side * crosswind) * (reach * .27f)
                + Vector3.up * (fall * .31f);
            mesh.Wood(new[] { slitOrigin, slitOut, slitTip }, new[] {
                limbRadius * .42f, limbRadius * .28f, .005f }, barkSlot, gust + brace * .63f, 7);
            // Because & binds tighter than &&, this reads as (brace 0 and battered) and not
            // mature. Brace 2 always gets the small side canopy.
            if ((brace == 0 & battered && !mature) || brace == 2) {
                Canopy(mesh, slitTip, (sway + side * crosswind + Vector3.up * .09f).normalized,
                    bough * .48f, random, leafSlot, veilSize);
            }
        }
        Canopy(mesh, Vector3.Lerp(trunk[4], trunk[5], .92f),
            (wind + Vector3.up * .12f).normalized, bough * (lean ? .97f : 1.08f),
            random, leafSlot, veilSize);
        // InverseLerp clamps, so if 1.65 above the base lies beyond trunk[2], the returned point
        // is trunk[2] with radius trunkRadius × .8.
        float hitY = Mathf.InverseLerp(trunk[1].y, trunk[2].y, center.y + 1.65f);
        return (Vector3.Lerp(trunk[1], trunk[2], hitY), Mathf.Lerp(trunkRadius, trunkRadius * .8f, hitY));
    }

    // 地表根系：每棵树三到五支主根，沿地面起伏向外伸展，根梢略微潜入地面。
    static void SurfaceRoots(Facets mesh, Island island, Landscape landscape, Vector3 center,
        Vector3 shoulder, Vector3 wind, Vector3 crosswind, float radius, float height,
        float phase, int barkSlot, bool mature) {
        // The count is keyed to the integer cell of the centre, so trees in the same unit cell get
        // the same number of roots.
        int bearings = 3 + Mathf.FloorToInt(3f * Hash(Mathf.FloorToInt(center.x),
            Mathf.FloorToInt(center.z), 4721));
        float reach = Mathf.Clamp(height * .33f, .66f, mature ? 2.12f : 1.7f);
        for (int limb = 0; limb < bearings; limb++) {
            // Roots start at phase and are spaced evenly around the trunk, each nudged by at most
            // .19 rad.
            float arc = limb * Mathf.PI * 2f / bearings + phase + .19f * Mathf.Sin(limb * 2.31f + phase);
            // Because wind and crosswind are perpendicular horizontal unit vectors from WindTree,
            // bend is always horizontal and at right angles to direction.
            var direction = wind * Mathf.Cos(arc) + crosswind * Mathf.Sin(arc);
            var bend = wind * Mathf.Sin(arc) - crosswind * Mathf.Cos(arc);
            // Each root reaches .64–1.11 of reach.
            float sweep = reach * (.64f + .47f * (.5f + .5f * Mathf.Sin(limb * 1.67f + phase)));
            // Places a point at a fraction along the root with a sideways turn, then sets its
            // height from GroundAt plus the given clearance.
            Vector3 At(float along, float turn, float clearance) {
                var point = center + direction * (along * sweep) + bend * (turn * sweep);
                point.y = GroundAt(island, landscape, new Vector2(point.x, point.z)) + clearance;
                return point;
            }
            // Clearance shrinks from .43 × offset to .05 × offset, and the tip sits .054 below
            // ground, so each root sinks as it runs out.
            float offset = radius * (.52f + .23f * Mathf.Cos(limb * 2.13f + phase));
            var start = Vector3.Lerp(center, shoulder, .53f);
            var firstBend = At(.21f, .048f, offset * .43f);
            var loftOutward = At(.38f, .062f, offset * .27f);
            var paddedDescent = At(.59f, -.058f, offset * .16f);
            var nearGround = At(.8f, -.033f, offset * .05f);
            var rootTip = At(1f, .04f, -.054f);
            mesh.Wood(new[] { start, firstBend, loftOutward,
                paddedDescent, nearGround, rootTip }, new[] {
                offset, offset * .89f, offset * .72f, offset * .49f, offset * .3f, .008f },
                barkSlot, phase + limb, 5);
            // MarkRoot receives the span from the first bend to the tip, not from the trunk
            // shoulder.
            island.Ground.MarkRoot(firstBend, rootTip, offset);
            // 成树在第二支主根上再分出一条支根。
            if (mature && limb == 1) {
                var forkBend = At(.56f, .18f, offset * .09f);
                var forkTip = At(.81f, .25f, -.042f);
                // The fork leaves from the main root's loftOutward point, so the two roots share a
                // vertex.
                mesh.Wood(new[] { loftOutward, forkBend, forkTip },
                    new[] { offset * .42f, offset * .25f, .006f }, barkSlot, phase + limb + .78f, 5);
                island.Ground.MarkRoot(forkBend, forkTip, offset * .42f);
            }
        }
    }

    /// <summary>
    /// Places foliage at a point facing wind. A negative leafSlot builds three solid lobes;
    /// otherwise it builds four or five crossed leaf cards, five when radius exceeds .75. Each call
    /// draws one random value, twist.
    /// </summary>
    static void Canopy(Facets mesh, Vector3 center, Vector3 wind,
        float radius, System.Random random, int leafSlot, float spread) {
        float twist = (float)random.NextDouble() * Mathf.PI * 2f;
        // Cross(wind, up) is zero when wind is vertical. Callers pass wind directions with only a
        // small upward part.
        var across = UnityEngine.Vector3.Cross(wind, UnityEngine.Vector3.up).normalized;
        var height = UnityEngine.Vector3.Cross(across, wind);
        if (leafSlot < 0) {
            // 低模树冠：三堆交搭的「绒团」。
            for (int lobe = 0; lobe < 3; lobe++) {
                float outward = lobe == 0 ? -.38f : lobe == 1 ? .26f : -.04f;
                float sideways = lobe == 0 ? -.23f : lobe == 1 ? .17f : .61f;
                float up = lobe == 0 ? -.1f : lobe == 1 ? .19f : .06f;
                var c = center + radius * (sideways * wind + outward * across + up * height);
                float lobeRadius = radius * .62f * (.87f + .19f * Mathf.Cos(twist + lobe * 1.7f));
                FoliageLobe(mesh, c, wind, across, height, lobeRadius, twist + lobe * 1.71f);
            }
            return;
        }
        int branches = radius > .75f ? 5 : 4;
        for (int cluster = 0; cluster < branches; cluster++) {
            float sideways = cluster switch { 0 => -.66f, 1 => .71f, 2 => -.19f, 3 => .3f, _ => .03f };
            // Values in degrees, used as rotations of each card about its own normal.
            float outward = cluster switch { 0 => 37f, 1 => -48f, 2 => 65f, 3 => -28f, _ => -58f };
            float bearing = sideways * spread + .18f * Mathf.Sin(twist + cluster * 2.03f);
            var normal = (wind * Mathf.Cos(bearing) + across * Mathf.Sin(bearing)
                + height * (.13f * Mathf.Sin(twist + cluster * 1.89f))).normalized;
            var lateral = UnityEngine.Vector3.Cross(
                UnityEngine.Vector3.Cross(normal, UnityEngine.Vector3.up).normalized, normal);
            lateral = UnityEngine.Quaternion.AngleAxis(outward + 11f * Mathf.Cos(twist + cluster), normal) * lateral;
            float cardLength = radius * (1.55f + .31f * Mathf.Cos(twist + cluster * 2.12f));
            // The card is 1.55 ± .31 × radius long and about 2.03–2.37 times as long as it is
            // wide.
            float cardWidth = cardLength / (2.2f + .17f * Mathf.Cos(cluster * 2.37f));
            // The corner is set back half a length along the normal, so the card is centred on the
            // branch tip.
            var corner = center + across * (sideways * radius * .23f)
                + height * (radius * .065f * Mathf.Sin(twist + cluster))
                - normal * (cardLength * .5f) - lateral * (cardWidth * .062f);
            var far = corner + normal * cardLength;
            var narrow = far + lateral * cardWidth;
            var wide = corner + lateral * cardWidth;
            // Picks one of three texture columns. twist is non-negative, so the index stays in
            // 0–2.
            int column = (UnityEngine.Mathf.FloorToInt(twist * 7f) + cluster) % 3;
            // An inset of .015 at each side keeps samples inside the chosen column.
            var uFrom = (column + .015f) / 3f; var uTo = (column + .985f) / 3f;
            // Since + binds tighter than &, this tests the parity of floor(twist × 3.2) + cluster
            // and mirrors the card for odd sums.
            if ((UnityEngine.Mathf.FloorToInt(twist * 3.2f) + cluster & 1) != 0)
                (uFrom, uTo) = (uTo, uFrom);
            mesh.Triangle(corner, far, narrow, leafSlot,
                new Vector2(uFrom, 0f), new Vector2(uTo, 0f), new Vector2(uTo, 1f));
            mesh.Triangle(corner, narrow, wide, leafSlot,
                new Vector2(uFrom, 0f), new Vector2(uTo, 1f), new Vector2(uFrom, 1f));
        }
    }

    // 单个“绒团”：六个方位 × 上、中、下三环，顶点与底点封口。
    static void FoliageLobe(Facets mesh, Vector3 center, Vector3 wind,
        Vector3 across, Vector3 upscale, float radius, float phase) {
        const int sections = 6;
        var a = new Vector3[sections]; var b = new Vector3[sections];
        var c = new Vector3[sections];
        for (int section = 0; section < sections; section++) {
            // With six sections, the angles step by 60°, offset by phase.
            float turn = section * Mathf.PI * 2f / sections + phase;
            float lift = .8f + .19f * Mathf.Sin(section * 2.38f + phase);
            // The middle ring is stretched 1.25 × along wind, and lift varies its size between .61
            // and .99 of radius.
            var circle = radius * lift * (Mathf.Cos(turn) * wind * 1.25f + Mathf.Sin(turn) * across);
            b[section] = center + circle + upscale * (radius * .11f * Mathf.Sin(turn * 2f));
            // The upper ring is shrunk to .64, raised, and shifted back against wind. The lower
            // ring is shrunk to .61 and dropped, so the lobe tapers toward both caps.
            a[section] = center + circle * .64f + upscale * (radius * (.23f + .11f * Mathf.Cos(turn * 2f)))
                - wind * (radius * .18f);
            c[section] = center + circle * .61f - upscale * (radius * (.15f + .075f * Mathf.Cos(turn * 3f)));
        }
        var apex = center + radius * (.34f * upscale - .22f * wind);
        var nadir = center - radius * (.23f * upscale + .09f * wind);
        for (int section = 0; section < sections; section++) {
            int next = (section + 1) % sections;
            // Apex and nadir fans close the top and bottom. Between stitches a–b and b–c. Every
            // face uses material 7.
            mesh.Triangle(apex, a[next], a[section], 7);
            mesh.Between(a, b, section, next, 7);
            mesh.Between(b, c, section, next, 7);
            mesh.Triangle(nadir, c[section], c[next], 7);
        }
    }
}
}
