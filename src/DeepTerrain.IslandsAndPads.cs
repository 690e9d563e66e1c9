/*
 * Builds the procedural islands of the deep terrain and the fixed pads and fittings placed on
 * them. MakeIsland samples 88 angles around an ellipse and shapes the coastline with CoastRadius
 * and the profile's approach points. It stacks 16 height rings plus shelf, underwater and optional
 * underside rings, then stitches them into two Facets sets: a collision mesh over the ground
 * palette and a visual skin over a wider palette. Flying islands take their underwater skin from
 * AddFlightBedrock instead of the skirt bands. MakeBridge places two facing ring pads with hidden
 * gates, and the remaining methods lay out landing, delivery, brace and pole boxes.
 */
using BepInEx.Configuration;
using DunGen;
using LethalLevelLoader;
using System;
using System.Collections.Generic;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Pool;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Random = System.Random;

namespace GiantsDeep;

internal sealed partial class DeepTerrain : IDisposable {
    /// <summary>
    /// Works in the island root's local space. Every ring holds one vertex per angle sample, so
    /// index point in any ring lies on the same ray, and the stitching loop relies on all rings
    /// having 88 entries. The result pairs the mesh from AddMesh with the shelf and mid rings and a
    /// GroundSurface built from the same profile, extents and seed.
    /// </summary>
    Island MakeIsland(string title, int index, Vector3 position, float radiusX, float radiusZ, int seed) {
        Transform root = Child(surface, title, position);
        var profile = Landscape.For(index);
        var contourRings = new Vector3[17][];
        for (int ring = 0; ring < contourRings.Length; ring++) contourRings[ring] = new Vector3[88];
        var shelf = new Vector3[88]; var mid = new Vector3[88]; var low = new Vector3[88];
        // The underside ring exists only for island 2. Its empty array on other islands is the
        // flag tested later to choose between a pointed bottom and an underside skirt.
        var skirt = new Vector3[88]; var floor = new Vector3[88]; var underside = index == 2 ? new Vector3[88] : Array.Empty<Vector3>();
        // Converts sea level into the island's local height, so the underwater rings sit at fixed
        // depths below the water whatever the island's own height.
        float drainLevel = SeaLevel - position.y;
        // phase shifts every sine term by the seed, so different seeds give different wiggles from
        // the same formulas.
        float phase = seed * 0.013f;
        for (int point = 0; point < 88; point++) {
            float angle = point * Mathf.PI * 2f / 88f;
            float outline = CoastRadius(index, angle, phase);
            // An approach point can only push the coast outward (Max), never pull it in. Its
            // direction is taken after dividing by the radii, so it is compared with the sample
            // angle in the same elliptical frame the edge uses. The gate is 1 minus Ramp over the
            // angular gap in degrees with bounds 4 and 15, so only samples aimed near the approach
            // are widened.
            foreach (var approach in profile.Approaches) {
                Vector2 angular = new Vector2(approach.x / radiusX, approach.y / radiusZ);
                float approachDelta = Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(angular.y, angular.x) * Mathf.Rad2Deg, angle * Mathf.Rad2Deg));
                float angularGate = 1 - Ramp(4, 15, approachDelta);
                // Dividing by .92 cancels the .92 scale of the outermost ring, so ring 16 ends
                // .045 beyond the approach point in radius units. For example, an approach at
                // normalized distance .9 gives rendered ≈ 1.027, and ring 16 lands at 1.027 × .92
                // ≈ .945.
                float rendered = (angular.magnitude + .045f) / .92f;
                outline = Mathf.Max(outline, Mathf.Lerp(.78f, rendered, angularGate));
            }
            // rise stays between 0 and 1, with eight cycles around the island, and modulates shelf
            // width and depth.
            float rise = .5f + .5f * Mathf.Sin(8 * angle - phase);
            Vector3 edge = new Vector3(Mathf.Cos(angle) * radiusX * outline, 0f, Mathf.Sin(angle) * radiusZ * outline);
            for (int ring = 1; ring <= 16; ring++) {
                // The rings reach only 92% of the way to the coast edge; the band from ring 16 to
                // the shelf covers the rest.
                float distance = ring / 16f, encircling = distance * .92f;
                Vector3 contour = edge * encircling;
                float top = profile.Height(new Vector2(contour.x, contour.z));
                // Height is damped by Ramp for ring fractions above .82. That affects rings 14, 15
                // and 16 (13/16 = .8125 is below the bound), so the profile lowers toward the
                // coast.
                contour.y = top * (1 - Ramp(.82f, 1, distance));
                contourRings[ring][point] = contour;
            }
            // The bands below run from just inside the edge at shore level (shelf), to just
            // outside it under water (mid), then inward and downward through low, skirt and floor.
            // Each band has its own noise, so their outlines do not line up.
            shelf[point] = ShelfPoint(edge, .982f + .013f * rise, -.25f - .2f * rise);
            mid[point] = ShelfPoint(edge, 1.013f + .014f * rise, drainLevel - .12f);
            float breakup = .5f + .5f * Mathf.Sin(4 * angle + phase * 1.4f);
            low[point] = ShelfPoint(edge, .935f + .059f * rise - .038f * breakup, drainLevel - 1.77f - .57f * rise - .65f * breakup);
            skirt[point] = ShelfPoint(edge, .72f + .13f * rise, drainLevel - 4.83f - 1.06f * breakup);
            floor[point] = ShelfPoint(edge, .42f + .11f * rise, drainLevel - 11.1f - 1.9f * rise);
            // The underside is a small, offset ellipse at about 30% of the radius, deeper than the
            // floor ring, which closes island 2's bottom in place of a single apex.
            if (underside.Length != 0) {
                float bend = .306f + .023f * Mathf.Sin(3 * angle + phase) + .013f * Mathf.Sin(5 * angle);
                float direction = angle + .038f * Mathf.Sin(3 * angle + phase);
                underside[point] = new Vector3(
                    Mathf.Cos(direction) * radiusX * bend - .41f,
                    drainLevel - 13.18f - .46f * Mathf.Sin(3 * angle - phase) - .33f * Mathf.Cos(2 * angle),
                    Mathf.Sin(direction) * radiusZ * bend + .58f);
            }
        }
        // Palette layout, with G ground materials and S shore rocks: slots 0 to G-1 are ground,
        // slot G is the wet surface material, slots G+1 to G+S are shore rocks, and for flying
        // islands slot G+S+1 is the flight bedrock. The collision Facets is sized for the G ground
        // slots only.
        var ground = index == 2 ? IslandUndersidePalette() : geology;
        // For island 2 the two rock materials are the submerged entries appended by
        // IslandUndersidePalette; other islands use geology entries 3 and 5.
        int rockUpper = index == 2 ? geology.Length : 3;
        int rockLower = index == 2 ? geology.Length + 1 : 5;
        int wetIndex = ground.Length;
        int shoreOffset = wetIndex + 1;
        // Every island except index 1 counts as flying. Its underwater bands go to collision only,
        // and its visible underside comes from AddFlightBedrock.
        bool flying = index != 1;
        int bedrockIndex = shoreOffset + shoreRock.Length;
        var skinPalette = new Material[bedrockIndex + (flying ? 1 : 0)];
        Array.Copy(ground, skinPalette, wetIndex);
        Array.Copy(shoreRock, 0, skinPalette, shoreOffset, shoreRock.Length);
        if (flying) skinPalette[bedrockIndex] = flightBedrock;
        // groundHalf is the half-extent grown to cover every shelf vertex plus a .75 margin.
        // ApplyGroundDetail, GroundTriangle and GroundSurface all receive this same extent.
        Vector2 groundHalf = new Vector2(radiusX, radiusZ);
        foreach (var shelfEdge in shelf) {
            groundHalf.x = Mathf.Max(groundHalf.x, Mathf.Abs(shelfEdge.x) + .75f);
            groundHalf.y = Mathf.Max(groundHalf.y, Mathf.Abs(shelfEdge.z) + .75f);
        }
        var wetMaterial = skinPalette[wetIndex] = Paint(title + " · 海岸苔原与泥径", Color.white, .035f);
        ApplyGroundDetail(wetMaterial, groundHalf);
        var collision = new Facets(ground.Length);
        var skin = new Facets(skinPalette.Length);
        // Underwater bands always enter collision, but they enter the skin only on the non-flying
        // island.
        void Skirt(Vector3[] a, Vector3[] b, int i, int next, int material) {
            collision.Between(a, b, i, next, material);
            if (!flying) skin.Between(a, b, i, next, material);
        }
        Vector2 halfSpan = new Vector2(radiusX, radiusZ);
        // The crown is the profile height at the island centre and is the hub of the fan to ring
        // 1.
        Vector3 crown = Vector3.up * profile.Height(Vector2.zero);
        for (int point = 0; point < 88; point++) {
            int next = (point + 1) % 88;
            float edgeAngle = point * Mathf.PI * 2f / 88f;
            // edgeNoise mixes two sines with weights .64 and .36, so it stays within ±1. It picks
            // the material of each coastal band per angle sample.
            float edgeNoise = .64f * Mathf.Sin(5 * edgeAngle + phase) + .36f * Mathf.Sin(13 * edgeAngle - phase * .63f);
            collision.Triangle(crown, contourRings[1][next], contourRings[1][point], 0);
            // The visible top surface uses the single wet material throughout; per-facet material
            // variety exists only in the collision mesh.
            skin.GroundTriangle(crown, contourRings[1][next], contourRings[1][point], wetIndex, groundHalf);
            for (int ring = 1; ring < 16; ring++) {
                Vector3 a = contourRings[ring][point], aNext = contourRings[ring][next], bPrevious = contourRings[ring + 1][point], b = contourRings[ring + 1][next];
                Vector3 center = (a + b) * .5f;
                Vector2 centerPosition = new Vector2(center.x, center.z);
                // Collision material per cell: near a route (RouteWeight below .09) it is 1 or 6
                // by noise. Otherwise, cells above height 3.6 with noise under .24 get 4, noise
                // under .38 gives 1, and the rest get 0. The TileNoise inputs wrap every 31 by 37
                // units.
                bool nearRoute = profile.RouteWeight(centerPosition) < .09f;
                float noise = TileNoise(Mathf.Repeat(centerPosition.x / 31f, 1f), Mathf.Repeat(centerPosition.y / 37f, 1f), 6, 7, seed);
                int facetMaterial = nearRoute ? noise < .49f ? 1 : 6 : center.y > 3.6f && noise < .24f ? 4 : noise < .38f ? 1 : 0;
                collision.Between(contourRings[ring], contourRings[ring + 1], point, next, facetMaterial);
                // Each skin cell is split into two triangles sharing the diagonal aNext–bPrevious,
                // where bPrevious is the outer ring at the same angle and b the outer ring at the
                // next angle.
                skin.GroundTriangle(a, aNext, bPrevious, wetIndex, groundHalf);
                skin.GroundTriangle(aNext, b, bPrevious, wetIndex, groundHalf);
            }
            // The bands from ring 16 down to low go into collision only; AddShoreSkin builds their
            // visible surface later from the same rings.
            collision.Between(contourRings[16], shelf, point, next, edgeNoise > .53f ? 4 : edgeNoise < -.54f ? 0 : 2);
            collision.Between(shelf, mid, point, next, edgeNoise > .43f ? 2 : 5);
            collision.Between(mid, low, point, next, edgeNoise > .32f ? 5 : 2);
            // For island 2 the low-to-skirt band picks between the two submerged materials by
            // edgeNoise; other islands use geology 2 or 3.
            int rock = index == 2 ? edgeNoise > -.24f ? rockUpper : rockLower : edgeNoise > .47f ? 2 : 3;
            Skirt(low, skirt, point, next, rock);
            // Material alternates in runs of five samples: samples 10–14, 25–29 and so on (point/5
            // % 3 == 2) take rockLower, and the rest take rockUpper.
            Skirt(skirt, floor, point, next, point / 5 % 3 == 2 ? rockLower : rockUpper);
            // Without an underside ring, the bottom closes as a cone to one apex 15 below sea
            // level. With one, the floor joins the underside ring and CloseRockFoot caps it after
            // the loop, in collision only.
            if (underside.Length == 0) {
                int bed = 3;
                Vector3 apex = Vector3.up * (drainLevel - 15f);
                collision.Triangle(apex, floor[point], floor[next], bed);
                if (!flying) skin.Triangle(apex, floor[point], floor[next], bed);
            } else Skirt(floor, underside, point, next, edgeNoise > .58f ? rockLower : rockUpper);
        }
        if (underside.Length != 0) CloseRockFoot(collision, underside, rockUpper, rockLower);
        // Cumulative arc length along the shelf: entry k is the distance from sample 0 to sample
        // k. The extra last entry adds the closing segment back to sample 0, so it holds the full
        // perimeter. This serves as the along-coast texture coordinate.
        float[] shoreDistance = new float[shelf.Length + 1];
        for (int point = 0; point < shelf.Length; point++) shoreDistance[point + 1] = shoreDistance[point] + Vector3.Distance(shelf[point], shelf[(point + 1) % shelf.Length]);
        if (flying) AddFlightBedrock(skin, low, shoreDistance, drainLevel, index, seed, bedrockIndex);
        // AddShoreSkin receives the bedrock slot for flying islands and -1 for the other island.
        AddShoreSkin(skin, contourRings[16], shelf, mid, low, profile, halfSpan, groundHalf, wetIndex, shoreOffset, index, seed, shoreDistance, drainLevel, flying ? bedrockIndex : -1);
        var terrain = AddMesh(root, title + " · 天然侵蚀地形", skin, skinPalette, true, collision, wetIndex, false);
        // Shore gravel gets its own Facets over the shore-rock palette and is meshed separately,
        // with no collision source.
        var gravel = new Facets(shoreRock.Length);
        AddShoreRibs(root, gravel, shelf, profile, index, halfSpan, drainLevel, seed);
        _ = AddMesh(root, title + " · 近水裂岩与碎石", gravel, shoreRock, false, null, -1, true);
        var groundSurface = new GroundSurface(wetMaterial, profile, groundHalf, halfSpan, shelf, seed, index == 1 ? 768 : GroundDetailSize);
        return new Island(root, shelf, mid, groundSurface, terrain);
    }

    // 飞场床体不属于 Mesh Colliders 源 mesh：只写入表层，不参与碰撞接触。
    static void AddFlightBedrock(Facets mesh, Vector3[] ledge, float[] shoreDistance, float water, int island, int seed, int material) {
        // Each entry of FlightRockBlocks[island] is a (width, depth) block that claims width
        // consecutive ledge samples, starting at firstLedge. Each block yields several columns of
        // four points, and consecutive columns are stitched into rock faces below the low ring.
        var block = FlightRockBlocks[island];
        // The tuple names differ from the locals in AddColumn: crown holds shelfOuter, fracture
        // holds shelfInner, low holds fractureInner, and bottom holds the deepest point.
        var columns = new List<(int ledge, Vector3 crown, Vector3 fracture, Vector3 low, Vector3 bottom)>();
        int firstLedge = island switch { 0 => 4, 2 => 9, _ => 2 };

        // Arc length that keeps growing past a full turn. With 88 samples, sample 90 maps to
        // shoreDistance[2] plus one perimeter, so U never jumps back at the wrap.
        float Distance(int sample) => shoreDistance[sample % ledge.Length] + (sample / ledge.Length) * shoreDistance[ledge.Length];

        // Fills the quad liftedA, liftedB, bottomB, bottomA. Spans shorter than 3.8 in U become
        // two flat triangles. Longer spans are folded around points offset along the quad normal,
        // with the lip positions seeded from u0 so neighbouring strips break differently.
        void Strip(Vector3 liftedA, Vector3 liftedB, Vector3 bottomB, Vector3 bottomA, float u0, float u1, float relief) {
            Vector3 lowB = liftedB, bottomOuter = bottomA, bottomInner = bottomB;
            if (u1 - u0 < 3.8f) { Wall(liftedA, lowB, bottomOuter, u0, u1, u0); Wall(lowB, bottomInner, bottomOuter, u1, u1, u0); return; }
            Vector3 outward = Vector3.Cross(lowB - liftedA, bottomOuter - liftedA).normalized;
            float U(float down) => Mathf.Lerp(u0, u1, down);
            // Blends bilinearly, across between the two sides and down from the top edge to the
            // bottom edge, then moves the point along the normal by offset.
            Vector3 Point(float across, float down, float offset) => Vector3.Lerp(Vector3.Lerp(liftedA, lowB, across), Vector3.Lerp(bottomOuter, bottomInner, across), down) + outward * offset;
            void Face(Vector3 a, Vector3 b, Vector3 c, float aU, float bU, float cDown) => Wall(a, b, c, aU, bU, U(cDown));
            // lipA stays within .15–.59 and lipB within .26–.74, so both lips lie inside the quad.
            float lipA = .37f + .22f * Mathf.Sin(u0 * .41f + seed);
            float lipB = .5f + .24f * Mathf.Sin(u0 * .53f - seed);
            // Only relief above .5 with a span over 5.2 gets the twelve-face bulge; of the two
            // calls below, only the lower strip (relief .66) can reach it.
            if (relief > .5f && u1 - u0 > 5.2f) {
                float across = Mathf.Lerp(lipA, lipB, .57f) + .09f;
                Vector3 bowLip = Point(across - .075f, .57f, .46f), deepLip = Point(across, .61f, -.32f), planeLip = Point(across + .07f, .55f, .11f);
                Vector3 bottomLip = Point(lipA, .25f, .31f), planeBottom = Point(lipB, .83f, -.04f);
                Face(liftedA, lowB, bottomLip, u0, u1, lipA); Face(liftedA, bottomLip, bowLip, u0, U(lipA), across - .075f);
                Face(liftedA, bowLip, bottomOuter, u0, U(across - .075f), 0); Face(lowB, planeLip, bottomLip, u1, U(across + .07f), lipA);
                Face(lowB, bottomInner, planeLip, u1, u1, across + .07f); Face(bottomInner, planeBottom, planeLip, u1, U(lipB), across + .07f);
                Face(bottomInner, bottomOuter, planeBottom, u1, u0, lipB); Face(bottomOuter, bowLip, planeBottom, u0, U(across - .075f), lipB);
                Face(bottomLip, planeLip, deepLip, U(lipA), U(across + .07f), across); Face(bottomLip, deepLip, bowLip, U(lipA), U(across), across - .075f);
                Face(planeLip, planeBottom, deepLip, U(across + .07f), U(lipB), across); Face(deepLip, planeBottom, bowLip, U(across), U(lipB), across - .075f);
                return;
            }
            // Simple fold: a is pushed out by relief a third of the way down, middleLip is pulled
            // in by half that at three quarters, and six triangles join them to the four corners.
            Vector3 a = Vector3.Lerp(Vector3.Lerp(liftedA, lowB, lipA), Vector3.Lerp(bottomOuter, bottomInner, lipB), .34f) + outward * relief;
            Vector3 middleLip = Vector3.Lerp(Vector3.Lerp(liftedA, lowB, lipA), Vector3.Lerp(bottomOuter, bottomInner, lipB), .75f) - outward * (relief * .5f);
            float middleU = Mathf.Lerp(u0, u1, Mathf.Lerp(lipA, lipB, .34f)), bottomU = Mathf.Lerp(u0, u1, Mathf.Lerp(lipA, lipB, .75f));
            Wall(liftedA, lowB, a, u0, u1, middleU);
            Wall(lowB, middleLip, a, u1, bottomU, middleU);
            Wall(lowB, bottomInner, middleLip, u1, u1, bottomU);
            Wall(bottomInner, bottomOuter, middleLip, u1, u0, bottomU);
            Wall(bottomOuter, a, middleLip, u0, middleU, bottomU);
            Wall(bottomOuter, liftedA, a, u0, u0, middleU);
        }

        // Wall takes U from the caller, and FlightRockUv derives V from each vertex height and the
        // water level. Floor instead maps x and z on a skewed plane, with V scaled by the
        // perimeter.
        void Wall(Vector3 a, Vector3 b, Vector3 c, float au, float bu, float cu) => mesh.Triangle(a, b, c, material, FlightRockUv(au, a.y, water), FlightRockUv(bu, b.y, water), FlightRockUv(cu, c.y, water));
        void Floor(Vector3 a, Vector3 b, Vector3 c) => mesh.Triangle(a, b, c, material, BottomUv(a), BottomUv(b), BottomUv(c));
        Vector2 BottomUv(Vector3 p) => new Vector2((p.x + .31f * p.z) / 6.3f, .22f + (p.z - .31f * p.x) * .65f / shoreDistance[ledge.Length]);
        // islandStart advances by each block's width, so block i starts at firstLedge plus the
        // widths of the blocks before it.
        int islandStart = firstLedge;
        for (int i = 0; i < block.Length; i++) {
            var (width, depth) = block[i];
            void AddColumn(int offset, bool seam) {
                int step = islandStart + offset;
                Vector3 edge = ledge[step % ledge.Length];
                // across is the edge direction turned 90 degrees about the vertical; it is used to
                // shear the column sideways.
                Vector3 across = new Vector3(-edge.z, 0, edge.x).normalized;
                // u runs from -1 at the block's first sample to 1 at its last and tilts depths
                // across the block.
                float u = 2 * offset / (float)width - 1;
                float cut = Hash(step, 73, seed) - .5f, blockDepth = Hash(i, 74, seed) - .5f;
                float shear = (Hash(i, 75, seed) - .5f) * 3.7f;
                float bevel = .1f + .095f * Hash(i, 76, seed);
                // The seam column at offset 0 uses its own depth ranges and bevelled radii, so
                // each block boundary reads as a deeper cut. Other columns take the block depth
                // adjusted by u and cut.
                float topDepth = seam ? 8.15f + 2.5f * Hash(i, 77, seed) : depth + u * 1.2f + cut * 1.1f;
                float shelfDepth = 3.72f + blockDepth * .85f + u * .44f + cut * .45f;
                float lowerDepth = seam ? 6.1f + blockDepth : Mathf.Lerp(shelfDepth, topDepth, .38f + .14f * cut);
                Vector3 shelfOuter = ShelfPoint(edge, seam ? .94f - bevel * .51f : .97f + .055f * cut, water - shelfDepth) + across * (seam ? shear * -.1f : shear * .16f);
                Vector3 shelfInner = ShelfPoint(edge, seam ? .87f - bevel : .925f + .14f * cut + .041f * u, water - lowerDepth) + across * (seam ? shear * .15f : shear * .42f);
                Vector3 fractureInner = ShelfPoint(edge, seam ? .56f - .35f * bevel : .735f + .13f * cut - .074f * u, water - topDepth) + across * shear;
                Vector3 bottom = ShelfPoint(edge, .335f + .12f * cut + .07f * blockDepth, water - Mathf.Lerp(topDepth, 11.2f, .4f)) + across * (.9f * blockDepth);
                columns.Add((step, shelfOuter, shelfInner, fractureInner, bottom));
            }
            // Column offsets per block are 0, interiorOffset, the midpoint, last-2 when width is
            // at least 10, and last. For width 13 that gives 0, 2, 7, 10, 12; for width 9 it gives
            // 0, 1, 4, 8.
            int interiorOffset = 1 + (width >= 13 ? 1 : 0);
            int last = width - 1;
            AddColumn(0, true); AddColumn(interiorOffset, false); AddColumn((interiorOffset + last) / 2, false);
            if (width >= 10) AddColumn(last - 2, false);
            AddColumn(last, false);
            islandStart += width;
        }
        // A shared hub 11.6 below water, with an island-dependent horizontal offset, where every
        // column's bottom fan meets.
        Vector3 under = new Vector3(island == 2 ? 1.8f : -2.4f, water - 11.6f, island == 3 ? -2.7f : .86f);
        for (int i = 0; i < columns.Count; i++) {
            var a = columns[i]; var b = columns[(i + 1) % columns.Count];
            int start = a.ledge;
            // The last column pairs with the first. Its end is firstLedge plus the ring length, so
            // Distance keeps rising: with 88 samples and firstLedge 4, end is 92, read as ledge[4]
            // and Distance(92).
            int end = i + 1 < columns.Count ? b.ledge : firstLedge + ledge.Length;
            float uA = Distance(start), uB = Distance(end);
            // Fans each ledge sample between the two columns to a's top point, then adds one
            // triangle to b's top, closing the face between the low ring and the column tops.
            for (int step = start; step < end; step++) Wall(ledge[step % ledge.Length], ledge[(step + 1) % ledge.Length], a.crown, Distance(step), Distance(step + 1), uA);
            Wall(ledge[end % ledge.Length], b.crown, a.crown, uB, uB, uA);
            // The upper strip uses relief .24 and so always takes the simple fold; the lower strip
            // may take the bulge.
            Strip(a.crown, b.crown, b.fracture, a.fracture, uA, uB, .24f);
            Strip(a.fracture, b.fracture, b.low, a.low, uA, uB, .66f);
            // Two triangles close the gap between the column bottoms, and a third fans it to the
            // shared hub.
            Floor(a.low, b.low, a.bottom);
            Floor(b.low, b.bottom, a.bottom);
            Floor(under, a.bottom, b.bottom);
        }
    }

    /// <summary>
    /// Geology followed by two dark emissive rock variants, which MakeIsland uses as rockUpper and
    /// rockLower for island 2.
    /// </summary>
    Material[] IslandUndersidePalette() {
        var palette = new Material[geology.Length + 2];
        Array.Copy(geology, palette, geology.Length);
        palette[geology.Length] = SubmergedRock("水底微光", new Color(.007f, .018f, .02f));
        palette[geology.Length + 1] = SubmergedRock("水底裂层", new Color(.004f, .011f, .013f));
        return palette;
    }

    /// <summary>
    /// Clones geology[3] and writes the fill as emission under whichever of the common property
    /// names the shader has. The copy is added to materials with the class's other generated
    /// materials.
    /// </summary>
    Material SubmergedRock(string title, Color fill) {
        var material = new Material(geology[3]) { name = "Giant's Deep · 岛 1 · " + title };
        if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", fill);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", fill);
        if (material.HasProperty("_EmissiveExposureWeight")) material.SetFloat("_EmissiveExposureWeight", .82f);
        material.EnableKeyword("_EMISSION");
        materials.Add(material);
        return material;
    }

    /// <summary>
    /// Caps the heel ring by zigzagging inward from both ends, alternately advancing first and
    /// retreating last until they are adjacent. A ring of n points yields n-2 triangles (86 for
    /// 88). Triangles 7, 8 and 9 of every 19 use shade; the rest use light.
    /// </summary>
    static void CloseRockFoot(Facets mesh, Vector3[] heel, int light, int shade) {
        int first = 0, last = heel.Length - 1; int pattern = 0;
        while (last - first > 1) {
            int material = pattern % 19 is 7 or 8 or 9 ? shade : light;
            if ((pattern & 1) == 0) { mesh.Triangle(heel[first], heel[first + 1], heel[last], material); first++; }
            else { mesh.Triangle(heel[first], heel[last - 1], heel[last], material); last--; }
            pattern++;
        }
    }

    /// <summary>
    /// Returns the coast radius as a multiple of the ellipse. A shared sine breakup (within 1 ±
    /// .189) is added to signed lobes chosen by island index, with index 3 and any other value
    /// taking the default case, and the sum is clamped to .79–1.26.
    /// </summary>
    static float CoastRadius(int index, float angle, float phase) {
        float breakup = 1 + .092f * Mathf.Sin(angle * 3 + phase) + .056f * Mathf.Cos(angle * 5 - phase) + .041f * Mathf.Sin(angle * 9 + phase * .7f);
        float landmass = index switch {
            0 => .19f * CoastLobe(angle, -2.10f, 1.09f) - .17f * CoastLobe(angle, .43f, .56f),
            1 => .21f * CoastLobe(angle, 2.82f, .86f) + .16f * CoastLobe(angle, .73f, .76f) - .20f * CoastLobe(angle, -1.42f, 1.09f)
                - .14f * CoastLobe(angle, .16f, .42f) - .07f * CoastLobe(angle, 2.24f, .39f),
            2 => .23f * CoastLobe(angle, -.62f, .91f) - .16f * CoastLobe(angle, 1.91f, .51f) - .12f * CoastLobe(angle, -2.53f, .50f),
            _ => .21f * CoastLobe(angle, 1.85f, 1.08f) + .11f * CoastLobe(angle, 2.86f, .61f) - .22f * CoastLobe(angle, -.06f, .54f) - .16f * CoastLobe(angle, -.84f, .67f)
        };
        return Mathf.Clamp(breakup + landmass, .79f, 1.26f);
    }

    /// <summary>
    /// Angles pass through degrees because Mathf.DeltaAngle works in degrees and wraps the gap to
    /// at most 180. The lobe is 1 minus Ramp over that gap, with bounds 0 and halfWidth.
    /// </summary>
    static float CoastLobe(float angle, float center, float halfWidth) => 1 - Ramp(0, halfWidth * Mathf.Rad2Deg,
        Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, center * Mathf.Rad2Deg)));

    /// <summary>
    /// Scales only the horizontal position and replaces the height outright.
    /// </summary>
    static Vector3 ShelfPoint(Vector3 edge, float scale, float y) => new Vector3(edge.x * scale, y, edge.z * scale);

    /// <summary>
    /// Both endpoints are set to height .06 in their island spaces, then mapped into surface space
    /// to get a horizontal heading and the span length. The two pads face each other, each gets a
    /// hidden gate, and two ring visuals of the same length are built, one per direction.
    /// </summary>
    Bridge MakeBridge(string title, Island first, Vector3 from, Island last, Vector3 to, Func<string, Texture2D> textureSource) {
        from.y = to.y = .06f;
        Vector3 start = surface.InverseTransformPoint(first.Root.TransformPoint(from));
        Vector3 end = surface.InverseTransformPoint(last.Root.TransformPoint(to));
        Vector3 heading = Vector3.ProjectOnPlane(end - start, Vector3.up).normalized;
        var departure = MakeRingPad(first.Root, from, heading, out var departureGate);
        var arrival = MakeRingPad(last.Root, to, -heading, out var arrivalGate);
        // The repair footing goes only under the arrival pad of the bridge from the landing island
        // to Island1, not the reverse.
        if (first.Root == LandingIsland && last.Root == Island1) MakeRepairPadFooting(arrival);
        float length = Vector3.Distance(start, end);
        var departureRing = new DeepRingVisual(this, surface, title + " · 去程", length, textureSource);
        var returnRing = new DeepRingVisual(this, surface, title + " · 回程", length, textureSource);
        return new Bridge(surface, departure, arrival, departureGate, arrivalGate, departureRing, returnRing);
    }

    /// <summary>
    /// The pad's local forward follows heading. The lane at positive x is the departure lane, with
    /// two chevrons; the lane at negative x is the arrival lane, with one.
    /// </summary>
    Transform MakeRingPad(Transform parent, Vector3 position, Vector3 heading, out GameObject gate) {
        var pad = Child(parent, "牵引环岸台", position);
        pad.localRotation = Quaternion.LookRotation(heading, Vector3.up);
        for (int lane = -1; lane <= 1; lane += 2) {
            float across = lane * RingLaneOffset;
            Box(pad, "防滑落脚台", new Vector3(across, -.14f, -1.925f), new Vector3(4.9f, .28f, 4.95f), ringPad, true);
            Box(pad, "岸台嵌线", new Vector3(lane * 4.64f, .006f, -1.78f), new Vector3(.075f, .012f, 3.8f), wornPaint, false);
            Box(pad, "岸台侧石", new Vector3(lane * 4.79f, .16f, -1.38f), new Vector3(.16f, .32f, 2.7f), geology[3], true);
            bool departure = lane > 0;
            var direction = departure ? ringDepartureMark : ringArrivalMark;
            int chevrons = departure ? 2 : 1;
            for (int chevron = 0; chevron < chevrons; chevron++) {
                for (int side = -1; side <= 1; side += 2)
                    Box(pad, departure ? "去程方向嵌纹" : "到达方向嵌纹", new Vector3(across + side * .31f, .014f, -2.8f + chevron * .72f), new Vector3(.13f, .02f, .84f), direction, false).localRotation = Quaternion.Euler(0, -side * lane * 50, 0);
            }
        }
        gate = MakeRingGate(pad);
        return pad;
    }

    /// <summary>
    /// Builds the gate .4 forward of the pad origin: one box collider spanning RingPadWidth and 1.1
    /// high, centred at .55 so its base sits on the pad, plus three posts and two bars. It starts
    /// inactive and is returned for the caller to enable.
    /// </summary>
    GameObject MakeRingGate(Transform mouth) {
        var gate = Child(mouth, "停运挡杆", Vector3.forward * .4f);
        gate.gameObject.layer = GroundLayer;
        var body = gate.gameObject.AddComponent<BoxCollider>(); body.center = Vector3.up * .55f; body.size = new Vector3(RingPadWidth, 1.1f, .16f);
        for (int index = -1; index <= 1; index++) Box(gate, "挡杆立石", new Vector3(index * 4.81f, .53f, 0), new Vector3(.19f, 1.06f, .19f), geology[3], false);
        Box(gate, "铜质停运横条", Vector3.up * .98f, new Vector3(RingPadWidth, .1f, .12f), rail, false);
        Box(gate, "停运副横条", Vector3.up * .49f, new Vector3(RingPadWidth, .055f, .09f), frame, false);
        gate.gameObject.SetActive(false);
        return gate.gameObject;
    }

    /// <summary>
    /// Lays out the landing site on islands[0]: a 22 by 28 deck centred at z = 4, and per side an
    /// edge line and five lamps from z = -8 to 16, every 6 units. A service block, a marker tower
    /// and a top lamp stand at x = -14.
    /// </summary>
    void MakeLandingSite() {
        var root = islands[0].Root;
        Box(root, "停机坪地面", new Vector3(0, .016f, 4), new Vector3(22, .1f, 28), deck, true);
        for (int side = -1; side <= 1; side += 2) {
            float x = side * 10.7f;
            Box(root, "跑道外线", new Vector3(x, .07f, 4), new Vector3(.18f, .015f, 26), wornPaint, false);
            for (int lamp = 0; lamp < 5; lamp++) Box(root, "停泊边灯", new Vector3(x, .14f, -8 + lamp * 6), new Vector3(.32f, .18f, .43f), warmLamp, false);
        }
        Box(root, "泊位检修台", new Vector3(-14, .4f, 11), new Vector3(3.5f, .8f, 6), frame, true);
        Box(root, "泊位标塔", new Vector3(-14, 3.5f, 12), new Vector3(1, 6.5f, 1.2f), wall, true);
        // The tower spans heights .25 to 6.75; this lamp, centred at 6.9 and .5 tall, overlaps the
        // tower's top.
        Box(root, "泊位顶灯", new Vector3(-14, 6.9f, 12), new Vector3(1.1f, .5f, 1.3f), warmLamp, false);
    }

    /// <summary>
    /// Centres the pad on the dropship point's local x and z in MainIsland. The corner lamps at
    /// ±3.9 and ±4.15 and the side lines at ±3.7 all fall inside the 8.5 by 9 footprint.
    /// </summary>
    void MakeDeliveryPad() {
        var root = MainIsland;
        Vector3 mark = DropshipPoint.localPosition;
        Box(root, "送货坪", new Vector3(mark.x, .03f, mark.z), new Vector3(8.5f, .17f, 9), deck, true);
        for (int x = -1; x <= 1; x += 2) {
            for (int z = -1; z <= 1; z += 2)
                Box(root, "送货坪角灯", new Vector3(mark.x + x * 3.9f, .23f, mark.z + z * 4.15f), new Vector3(.36f, .19f, .36f), coldLamp, false);
            Box(root, "送货区边线", new Vector3(mark.x + x * 3.7f, .125f, mark.z), new Vector3(.15f, .02f, 8), wornPaint, false);
        }
    }

    /// <summary>
    /// Makes a box of the given width whose length equals the start–end distance, centred at the
    /// midpoint and rotated so its local up axis follows the segment.
    /// </summary>
    void Brace(Transform anchor, string name, Vector3 start, Vector3 end, float width) {
        Vector3 direction = end - start;
        Box(anchor, name, (start + end) * .5f, new Vector3(width, direction.magnitude, width), frame, false).localRotation = Quaternion.FromToRotation(Vector3.up, direction);
    }

    /// <summary>
    /// The pole box is centred at half height so it stands on p, and the lamp is centred .08 above
    /// the pole top.
    /// </summary>
    void MakeUtilityPole(Transform root, Vector3 p, float height, Material light) {
        Box(root, "雨雾灯杆", p + Vector3.up * height * .5f, new Vector3(.3f, height, .3f), frame, true);
        Box(root, "雨雾灯", p + Vector3.up * (height + .08f), new Vector3(.68f, .28f, .41f), light, false);
    }
}
