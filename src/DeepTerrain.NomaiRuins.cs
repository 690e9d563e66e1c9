/*
 * Builds three Nomai ruin sites as procedural meshes with matching collision: a workshop portal
 * cut into rock, a broken-ring observatory, and weathered boundary stones. Each Make method
 * creates an anchor under a scene transform and collects faces into Facets buffers, either a shell
 * and a marks buffer built with palette.Length or a two-slot rock buffer. It then hands each
 * buffer to AddRuinMesh or AddMesh, so every primitive call must come before the mesh call that
 * uses its buffer. Collision comes from separate RuinCollision and OutdoorBox boxes placed by
 * hand, so moving geometry does not move its collider. The static helpers only append faces and
 * share no state, and Masonry draws from a seeded generator so one seed always gives the same
 * wall.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace GiantsDeep;

internal sealed partial class DeepTerrain : IDisposable
{
    /// <summary>
    /// Shell and marks fill in parallel and become meshes near the end. The rock shoulders use
    /// their own two-slot buffer because they are drawn with geology[2] and geology[3] rather than
    /// the ruin palette, so every face written to it must use slot 0 or 1.
    /// </summary>
    private void MakeNomaiWorkshop(Material[] palette)
    {
        var anchor = Child(FireDoor1, "挪麦工坊 · 岩缝石门",
            Vector3.zero);
        Facets shell = new(palette.Length);
        Facets marks = new(palette.Length);
        WorkshopPortal(shell);
        // These three blocks near y 3.3 sit at about the mouth crown height of 3.36 and step back
        // in z (.30, -.72, -1.27), forming the stacked mass over the portal.
        TaperBlock(shell, new Vector3(-0.13f, 3.27f, .30f), 1.62f, 1.38f, .29f, 1.02f, Ruin.Limestone);
        TaperBlock(shell, new Vector3(.06f, 3.31f, -.72f), 1.74f, 1.48f, .31f, .97f, Ruin.Weathered);
        TaperBlock(shell, new Vector3(-.30f, 3.33f, -1.27f), 1.50f, 1.27f, .29f, .52f, Ruin.Limestone);
        Facets rock = new(2);
        // Each outline is an XY polygon in anchor space that WorkshopRock closes from its last
        // point back to its first. The trailing numbers are front depth, back depth and relief
        // amplitude. The third outline is a thin shelf at y 3.1 to 3.6.
        WorkshopRock(rock,
#pragma warning disable S125
            [
                new(-4.98f, -0.28f), new(-2.10f, -0.26f), new(-1.84f, 1.67f), new(-1.74f, 2.73f),
                new(-0.40f, 3.37f), new(-0.72f, 3.67f), new(-1.87f, 3.88f), new(-2.99f, 4.21f),
                new(-3.69f, 3.98f), new(-4.37f, 2.93f), new(-4.57f, 1.59f)],
#pragma warning restore S125
            -0.43f, -2.82f, .39f);
        WorkshopRock(rock,
#pragma warning disable S125
            [
                new(1.92f, -0.26f), new(4.77f, -0.28f), new(4.64f, .89f), new(4.15f, 1.41f),
                new(3.76f, 2.22f), new(2.71f, 3.01f), new(2.07f, 2.51f), new(1.78f, 1.51f)],
#pragma warning restore S125
            -0.61f, -2.61f, .36f);
        WorkshopRock(rock,
#pragma warning disable S125
            [
                new(-2.63f, 3.23f), new(-1.64f, 3.12f), new(-.63f, 3.24f), new(-.26f, 3.46f), new(-.96f, 3.55f),
                new(-1.97f, 3.6f), new(-2.65f, 3.51f)],
#pragma warning restore S125
            .24f, -1.96f, .10f);
        // Slot 0 of rock maps to geology[2] and slot 1 to geology[3].
        AddMesh(anchor, "工坊 · 岩肩与叠压岩片", rock, new[] { geology[2], geology[3] }, false, null, -1, true);
        WorkshopWall(shell, marks);
        // Mirrored jamb marks at x ±1.98: the two vertical strokes leave a gap from -0.28 to 0.28
        // around p, where the gold diamond sits.
        foreach (int side in new[] { -1, 1 })
        {
            Vector3 p = new(side * 1.98f, 1.26f, .958f);
            Stroke(marks, p, new Vector2(0, -0.57f), new Vector2(0, -.28f), .042f, Ruin.Oxide);
            Stroke(marks, p, new Vector2(0, .28f), new Vector2(0, .57f), .042f, Ruin.Oxide);
            Diamond(marks, p, .122f, .031f, Ruin.Gold);
        }
        // An extra amber diamond on the right jamb only, at z .96, which is .002 in front of the
        // gold diamond at the same point so it lies over it.
        Vector3 mechanism = new(1.98f, 1.26f, .96f);
        Diamond(marks, mechanism, .06f, .034f, Ruin.Amber);
        ThresholdInlay(marks, 1.88f, 1.14f, Ruin.Bedstone);
        AddRuinMesh(anchor, "工坊 · 厚铜门框与低残墙", shell, palette, true);
        AddRuinMesh(anchor, "工坊 · 刻板与嵌线", marks, palette, false);
        // Colliders are separate boxes sized by hand to the shoulders, crown and outer rock feet.
        // They do not follow the Facets geometry, so a change to the meshes above needs a matching
        // change here.
        RuinCollision(anchor, "工坊左岩肩及内墙", new(-2.63f, 1.19f, -1.01f), new(2.44f, 2.88f, 2.84f));
        RuinCollision(anchor, "工坊右岩肩及内墙", new(2.51f, 0.91f, -1.00f), new(2.20f, 2.36f, 2.70f));
        RuinCollision(anchor, "工坊门冠", new(0.00f, 3.03f, -0.36f), new(1.72f, .24f, 1.53f));
        OutdoorBox(anchor, "工坊外侧左岩脚", new(-4.23f, .54f, -1.20f), new(.76f, 1.48f, 1.63f));
        OutdoorBox(anchor, "工坊外侧右岩脚", new(4.17f, .34f, -1.24f), new(.76f, 1.08f, 1.44f));
    }

    /// <summary>
    /// Sweeps four nested arch profiles into a thick portal frame: mouth is the rock cut, outer and
    /// inner step the bronze-lined jamb inward, and ring is the tunnel bore. Every profile has the
    /// same 21 points, so index i on one matches index i on another. That lets the code join
    /// profiles with quads and lerp between them to get intermediate bands.
    /// </summary>
    private static void WorkshopPortal(Facets shell)
    {
        // Point 0 is the left foot at y -0.29. Points 1 to 19 trace a half-ellipse from angle π to
        // 0, with horizontal radius width and a rise from spring to crown. Point 20 is the right
        // foot. For the mouth (2.05, 1.71, 3.36), step 0 gives (-2.05, 1.71), step 9 gives (0,
        // 3.36) and step 18 gives (2.05, 1.71), so the foot-to-spring segments are straight jambs.
        Vector2[] Opening(float width, float spring, float crown)
        {
#pragma warning disable S109
            // The 21 points are two feet plus 19 arch samples for steps 0 through 18.
            Vector2[] result = new Vector2[21];
#pragma warning restore S109
            result[0] = new(-width, -0.29f);
            for (int step = 0; step <= 18; step++)
            {
                float angle = Mathf.PI * (1f - step / 18f);
                result[step + 1] = new(width * Mathf.Cos(angle),
                    spring + (crown - spring) * Mathf.Sin(angle));
            }
            result[^1] = new(width, -0.29f);
            return result;
        }

        static Vector3 At(Vector2 point, float depth) => new(point.x, point.y, depth);
        Vector2[] mouth = Opening(2.05f, 1.71f, 3.36f);
        Vector2[] outer = Opening(1.52f, 1.67f, 2.78f);
        Vector2[] inner = Opening(1.45f, 1.65f, 2.72f);
        Vector2[] ring = Opening(1.30f, 1.61f, 2.64f);
        // Runs over the 20 segments between consecutive points, so each foot joins its spring
        // point and the frame is never closed across the bottom.
        for (int i = 0; i + 1 < outer.Length; i++)
        {
            int next = i + 1;
            // These lerps place intermediate profiles between outer (fraction 0) and mouth
            // (fraction 1): cornice at .51, chamfer at .43, inner cornice front at .34 and inner
            // cornice at .11, going from the rock face inward.
            Vector2 mouthOuterCornice = Vector2.Lerp(outer[i], mouth[i], .51f);
            Vector2 mouthOuterCorniceNext = Vector2.Lerp(outer[next], mouth[next], .51f);

            Vector2 mouthOuterChamfer = Vector2.Lerp(outer[i], mouth[i], .43f);
            Vector2 mouthOuterChamferNext = Vector2.Lerp(outer[next], mouth[next], .43f);

            Vector2 mouthInnerCorniceFront = Vector2.Lerp(outer[i], mouth[i], .34f);
            Vector2 mouthInnerCorniceFrontNext = Vector2.Lerp(outer[next], mouth[next], .34f);

            Vector2 mouthInnerCornice = Vector2.Lerp(outer[i], mouth[i], .11f);
            Vector2 mouthInnerCorniceNext = Vector2.Lerp(outer[next], mouth[next], .11f);
            // Each quad runs from the mouth edge inward between fixed z depths. The face is flat
            // limestone at .952, mortar sinking to .918, a bronze riser out to 1.045, bronze bands
            // to 1.092, then a drop to the outer profile at 1.032.
            Quad(shell, At(mouth[i], 0.952f), At(mouthOuterCornice, 0.952f),
                At(mouthOuterCorniceNext, 0.952f), At(mouth[next], 0.952f), Ruin.Limestone);
            Quad(shell, At(mouthOuterCornice, 0.952f), At(mouthOuterChamfer, 0.918f),
                At(mouthOuterChamferNext, 0.918f), At(mouthOuterCorniceNext, 0.952f), Ruin.Mortar);
            Quad(shell, At(mouthOuterChamfer, 0.918f), At(mouthOuterChamfer, 1.045f),
                At(mouthOuterChamferNext, 1.045f), At(mouthOuterChamferNext, 0.918f), Ruin.Bronze);
            Quad(shell, At(mouthOuterChamfer, 1.045f), At(mouthInnerCorniceFront, 1.092f),
                At(mouthInnerCorniceFrontNext, 1.092f), At(mouthOuterChamferNext, 1.045f), Ruin.BronzeEdge);
            Quad(shell, At(mouthInnerCorniceFront, 1.092f), At(mouthInnerCornice, 1.092f),
                At(mouthInnerCorniceNext, 1.092f), At(mouthInnerCorniceFrontNext, 1.092f), Ruin.Bronze);
            Quad(shell, At(mouthInnerCornice, 1.092f), At(outer[i], 1.032f), At(outer[next], 1.032f),
                At(mouthInnerCorniceNext, 1.092f), Ruin.BronzeEdge);
            // From the outer profile inward the frame keeps stepping back: outer wall from 1.032
            // to .84, limestone bevel to inner at .76, inner wall to .57, and bedstone bevel to
            // ring at .44.
            Quad(shell, At(outer[i], 1.032f), At(outer[i], 0.84f), At(outer[next], 0.84f),
                At(outer[next], 1.032f), Ruin.Bronze);
            Quad(shell, At(outer[i], 0.84f), At(inner[i], 0.76f), At(inner[next], 0.76f), At(outer[next], 0.84f), Ruin.Limestone);
            Quad(shell, At(inner[i], 0.76f), At(inner[i], 0.57f), At(inner[next], 0.57f), At(inner[next], 0.76f), Ruin.Bronze);
            Quad(shell, At(inner[i], 0.57f), At(ring[i], 0.44f), At(ring[next], 0.44f), At(inner[next], 0.57f), Ruin.Bedstone);
            // The ring wall runs from .44 back to -1.45 to form the bore. The next quad is the
            // outside of the mouth over the same depths, and the last caps the space between mouth
            // and ring at -1.45.
            Quad(shell, At(ring[i], 0.44f), At(ring[i], -1.45f), At(ring[next], -1.45f),
                At(ring[next], 0.44f), Ruin.Weathered);
            Quad(shell, At(mouth[i], -1.45f), At(mouth[i], 0.952f), At(mouth[next], 0.952f),
                At(mouth[next], -1.45f), Ruin.Weathered);
            Quad(shell, At(mouth[i], -1.45f), At(mouth[next], -1.45f), At(ring[next], -1.45f),
                At(ring[i], -1.45f), Ruin.Bedstone);
        }
    }

    /// <summary>
    /// Turns a 2D outline into a closed faceted slab: a domed front, a sunken bevelled rim, sloped
    /// sides and a back fan. The centre is the plain average of the outline points. The back ring,
    /// the rim and both pole vertices are pulled toward it.
    /// </summary>
    private static void WorkshopRock(Facets rock, Vector2[] outline, float frontDepth,
        float backDepth, float relief)
    {
        Vector2 center = Vector2.zero;
        foreach (Vector2 point in outline) center += point;
        center /= outline.Length;
        Vector3[] front = new Vector3[outline.Length];
        Vector3[] back = new Vector3[outline.Length];
        for (int i = 0; i < outline.Length; i++)
        {
            Vector2 point = outline[i];
            // Front z varies by relief·sin(2.27i + .3). For the first outline at i = 0, sin .3 ≈
            // .296, so z = -0.43 + .39·.296 ≈ -0.315.
            front[i] = new(point.x, point.y,
                frontDepth + relief * Mathf.Sin(i * 2.27f + .3f));
            // Back points move 13% toward the centre in x. They drop .06 when y is below 0 and .23
            // otherwise, so points at ground level stay near the floor: (-4.98, -0.28) goes to y
            // -0.34 and (-1.84, 1.67) to 1.44. Back relief uses cos at about half the amplitude.
            back[i] = new(Mathf.Lerp(point.x, center.x, .13f),
                point.y - (point.y < 0 ? .06f : .23f),
                backDepth + relief * .51f * Mathf.Cos(i * 1.51f));
        }

        Vector3[] recessedFront = new Vector3[outline.Length];
        for (int i = 0; i < outline.Length; i++)
        {
            // The rim ring moves 10% in x and 12% in y toward the centre, and 40% of the way to
            // the flat front depth. It then sits .14 further toward the front, since front depths
            // are greater than back depths here. The front ring itself moves 9% toward the back to
            // bevel the edge.
            Vector3 point = front[i];
            recessedFront[i] = new(Mathf.Lerp(point.x, center.x, .10f),
                Mathf.Lerp(point.y, center.y, .12f),
                Mathf.Lerp(point.z, frontDepth, .40f) + .14f);
            front[i] = Vector3.Lerp(point, back[i], .09f);
        }

        // The pole vertices close the two fans: the front pole is offset up and left and half the
        // relief forward, and the back pole sits on backDepth.
        Vector3 frontPole = new(center.x - .14f, center.y + .18f, frontDepth + relief * .48f);
        Vector3 backPole = new(center.x, center.y - .08f, backDepth);
        for (int i = 0; i < outline.Length; i++)
        {
            // The modulo wraps the last point to the first, closing the outline.
            int next = (i + 1) % outline.Length;
            // The back fan lists its vertices in the opposite order to the front fan, so the two
            // fans face opposite ways. Front slivers with i % 4 == 1 and the whole back fan use
            // slot 1, and the sides alternate by i % 2, mixing the two geology materials.
            rock.Triangle(frontPole, recessedFront[i], recessedFront[next], i % 4 == 1 ? 1 : 0);
            rock.Quad(recessedFront[i], front[i], front[next], recessedFront[next], 0);
            rock.Triangle(backPole, back[next], back[i], 1);
            rock.Quad(front[i], back[i], back[next], front[next], i % 2);
        }
    }

    /// <summary>
    /// Builds the low walls left and right of the portal from stacked taper blocks with thin bronze
    /// bands. It then adds a carved tablet on the left wall with mirrored engraving, and moss at
    /// the foot of both walls. Seeds 758 and 759 fix each moss pattern.
    /// </summary>
    private static void WorkshopWall(Facets shell, Facets marks)
    {
        // Left wall: bedstone base, weathered middle, limestone top, plus thin bronze strips at y
        // 1.56 and .015.
        TaperBlock(shell, new Vector3(-3.19f, 0.19f, .035f), 2.84f, 2.55f, .89f, .98f, Ruin.Bedstone);
        TaperBlock(shell, new Vector3(-3.18f, .98f, .092f), 2.54f, 2.34f, 1.08f, 1.02f, Ruin.Weathered);
        TaperBlock(shell, new Vector3(-3.31f, 1.77f, .052f), 2.25f, 2.10f, .49f, 1.08f, Ruin.Limestone);
        TaperBlock(shell, new Vector3(-3.28f, 1.56f, .054f), 2.36f, 2.29f, .105f, 1.19f,
            Ruin.Bronze);
        TaperBlock(shell, new Vector3(-3.19f, .015f, .039f), 2.79f, 2.76f, .092f, 1.03f,
            Ruin.Bronze);

        // The right wall follows the same layout with lower, narrower courses.
        TaperBlock(shell, new Vector3(3.05f, .22f, -.047f), 2.51f, 2.37f, .89f, 1.04f, Ruin.Bedstone);
        TaperBlock(shell, new Vector3(2.96f, .81f, .005f), 2.27f, 2.08f, .66f, .99f, Ruin.Weathered);
        TaperBlock(shell, new Vector3(2.69f, 1.33f, -.069f), 1.56f, 1.42f, .43f, .94f,
            Ruin.Limestone);
        TaperBlock(shell, new Vector3(2.72f, 1.15f, -.038f), 1.70f, 1.61f, .087f, 1.10f,
            Ruin.Bronze);
        TaperBlock(shell, new Vector3(3.05f, .015f, -.043f), 2.46f, 2.43f, .089f, 1.09f,
            Ruin.Bronze);

        // Vector3.forward is +z, so these subtractions put the bedstone slab .108 and the inlay
        // .052 behind the tablet point. The inlay stands .056 in front of the slab, and the
        // engravings lie on the tablet plane.
        Vector3 tablet = new(-3.10f, 1.13f, .722f);
        TaperBlock(shell, tablet - Vector3.forward * .108f, 1.80f, 1.72f, 1.19f, .145f,
            Ruin.Bedstone);
        TaperBlock(shell, tablet - Vector3.forward * .052f, 1.58f, 1.53f, .97f, .091f,
            Ruin.Inlay);
        // Each side draws a stepped bracket as four joined strokes a→b→c→d→e, mirrored by the sign
        // of side, plus a small diamond inside it.
        foreach (float side in new[] { -1f, 1f })
        {
            Vector2 a = new(side * .62f, -.26f), b = new(side * .62f, .16f);
            Vector2 c = new(side * .46f, .16f), d = new(side * .46f, .29f);
            Vector2 e = new(side * .24f, .29f);
            Stroke(marks, tablet, a, b, .044f, Ruin.Engraving);
            Stroke(marks, tablet, b, c, .044f, Ruin.Engraving);
            Stroke(marks, tablet, c, d, .044f, Ruin.Engraving);
            Stroke(marks, tablet, d, e, .044f, Ruin.Engraving);
            Diamond(marks, tablet + new Vector3(side * .43f, -.15f, .002f), .085f,
                .033f, Ruin.Engraving);
        }
        Diamond(marks, tablet + Vector3.up * .015f, .30f, .042f, Ruin.Engraving);
        Spiral(marks, tablet + new Vector3(-.035f, .015f, .003f), .167f, .170f, .210f);
        RainMoss(marks, new(-3.65f, -.035f, .53f), 1.06f, .19f, 758);
        RainMoss(marks, new(3.44f, -.035f, .477f), 1.01f, .22f, 759);
    }

    /// <summary>
    /// Builds a gateway of two jambs under a layered lintel, flanked by two tall posts that carry a
    /// tilted, broken stone ring. The ring geometry and its colliders share yoke and tilt, so
    /// changing either moves both together. The wall and lintel colliders are fixed boxes that must
    /// be updated by hand.
    /// </summary>
    private void MakeNomaiObservatory(Material[] palette)
    {
        var anchor = Child(FireDoor2, "挪麦观测遗迹 · 断环", Vector3.zero);
        Facets shell = new(palette.Length);
        Facets marks = new(palette.Length);
        NomaiBox(shell, new Vector3(-2.32f, 1.50f, -0.63f), new Vector3(2.08f, 3.50f, 2.22f), Ruin.Mortar);
        NomaiBox(shell, new Vector3(2.17f, 1.45f, -0.60f), new Vector3(1.73f, 3.37f, 2.08f), Ruin.Mortar);
        // Each tuple gives the centre x and z, face width, thickness and the z of its moss strip.
        // Carved courses stack at y .205, 1.138 and 2.343 over a bedstone plinth just below
        // ground.
        foreach (var jamb in new[]
        {
            (x: -2.32f, z: -0.63f, width: 2.18f, thick: 2.33f, depth: .58f), (x: 2.17f, z: -0.60f, width: 1.81f,
                thick: 2.19f, depth: .54f)
        })
        {
            Vector3 center = new(jamb.x, 0, jamb.z);
            CarvedStone(shell, center, .005f, .010f, .205f, jamb.width + .014f, .89f, jamb.thick,
                .15f, Ruin.Weathered, Quaternion.identity);
            CarvedStone(shell, center, -.012f, 0, 1.138f, jamb.width, .95f, jamb.thick,
                .083f, Ruin.Limestone, Quaternion.identity);
            CarvedStone(shell, center, .001f, -.011f, 2.343f, jamb.width, 1.43f, jamb.thick,
                .12f, Ruin.Limestone, Quaternion.identity);
            TaperBlock(shell, new(jamb.x, -.139f, jamb.z), jamb.width + .05f, jamb.width + .01f, .092f, jamb.thick + .045f, Ruin.Bedstone);
            // The moss seed is 882 for the left jamb (x < 0) and 884 for the right, so the two
            // patterns differ.
            RainMoss(marks, new(jamb.x + .18f, -.06f, jamb.depth),
                jamb.width * .6f, .27f, 883 + (jamb.x > 0 ? 1 : -1));
        }
        // The lintel is layered from bottom to top: bronze slab, thin bronze edge, limestone,
        // weathered top, then the extruded corbel.
        TaperBlock(shell, new Vector3(-.10f, 3.125f, -.43f), 6.04f, 6.10f, .20f, 2.48f,
            Ruin.Bronze);
        TaperBlock(shell, new Vector3(-.10f, 3.235f, -.425f), 6.10f, 6.10f, .028f, 2.47f,
            Ruin.BronzeEdge);
        foreach (float side in new[] { -1.329f, 1.360f })
        {
            NomaiBox(shell, new(side, 1.426f, -.28f), new(.192f, 3.29f, 2.12f), Ruin.Bronze);
            NomaiBox(shell, new(side * 1.04f, 1.42f, .777f), new(.03f, 3.25f, .038f), Ruin.BronzeEdge);
        }
        TaperBlock(shell, new Vector3(-.10f, 3.356f, -.43f), 6.17f, 6.02f, .23f, 2.38f,
            Ruin.Limestone);
        TaperBlock(shell, new Vector3(-.10f, 3.537f, -.51f), 5.89f, 5.69f, .15f, 2.24f,
            Ruin.Weathered);
        ExtrudeXY(shell, new Vector3(-0.75f, 3.59f, -.52f),
#pragma warning disable S125 // These are ordered XY outline coordinates for a carved corbel.
            [
                new(-1.30f, -.026f), new(1.15f, -.029f), new(1.09f, .071f), new(.94f, .135f),
                new(-.88f, .216f), new(-1.18f, .155f)], 1.86f, Ruin.Limestone, Quaternion.identity, .046f);
#pragma warning restore S125
        TaperBlock(shell, new Vector3(-.11f, 3.375f, .767f), .69f, .67f, .142f, .073f, Ruin.Oxide);
        ThresholdInlay(marks, 2.07f, .99f, Ruin.Oxide);
        // Posts at x ±4.25, z -3.63 stack four carved courses under a limestone cap at y 3.97.
        // Each carries an oxide plaque on its +z face with a gold diamond and an engraved diamond
        // .004 in front of it.
        foreach (int side in new[] { -1, 1 })
        {
            var post = new Vector3(side * 4.25f, 0f, -3.63f);
            NomaiBox(shell, post + Vector3.up * 1.80f, new(1.52f, 4.09f, 1.43f), Ruin.Mortar);
            CarvedStone(shell, post, 0f, .005f, .240f, 1.63f, .95f, 1.52f, .132f,
                Ruin.Weathered, Quaternion.identity);
            CarvedStone(shell, post, .004f, 0f, 1.190f, 1.62f, .91f, 1.52f, .069f,
                Ruin.Limestone, Quaternion.identity);
            CarvedStone(shell, post, -.006f, -.008f, 2.240f, 1.63f, 1.16f, 1.52f, .095f,
                Ruin.Limestone, Quaternion.identity);
            CarvedStone(shell, post, 0f, .011f, 3.330f, 1.59f, .99f, 1.52f, .083f,
                Ruin.Weathered, Quaternion.identity);
            TaperBlock(shell, post + Vector3.up * 3.97f, 1.80f, 1.54f, .31f, 1.79f, Ruin.Limestone);
            TaperBlock(shell, post + Vector3.up * 3.75f, 1.66f, 1.61f, .14f, 1.66f,
                Ruin.Bronze);
            TaperBlock(shell, new(side * 4.25f, 2.22f, -2.858f), .66f, .55f, .88f, .13f, Ruin.Oxide);
            Diamond(marks, new(side * 4.25f, 2.26f, -2.778f), .24f, .031f, Ruin.Gold);
            Diamond(marks, new(side * 4.25f, 2.26f, -2.774f), .13f, .025f, Ruin.Engraving);
            RuinCollision(anchor, "观测台立柱", new(side * 4.25f, 1.65f, -3.63f), new(1.18f, 3.78f, 1.26f));
        }

        // The ring lies in the XY plane of its own frame, with yoke as its centre and tilt =
        // Euler(54, 0, -12). A ring angle θ at radius r maps to yoke + tilt·(r cos θ, r sin θ, 0).
        var yoke = new Vector3(0f, 4.83f, -2.87f);
        var tilt = Quaternion.Euler(54f, 0f, -12f);
        for (int side = -1; side <= 1; side += 2)
        {
            var post = new Vector3(side * 4.25f, 4.09f, -3.63f);
            // The left beam meets the ring at 177° and the right at 22°, both inside the 16° to
            // 214° arc, at radius 4.02, which lies between the arc radii 3.51 and 4.37.
            float angle = (side < 0 ? 177f : 22f) * Mathf.Deg2Rad;
            var end = yoke + tilt * new Vector3(Mathf.Cos(angle) * 4.02f,
                Mathf.Sin(angle) * 4.02f, 0f);
            Vector3 beam = end - post;
            // FromToRotation maps local up onto the beam, so the stone's height runs along it. Its
            // height is the post-to-end distance plus .14, centred on the midpoint, so it reaches
            // .07 past each end.
            Quaternion axis = Quaternion.FromToRotation(Vector3.up, beam.normalized);
            CarvedStone(shell, (end + post) * .5f, 0, 0, 0, .55f,
                beam.magnitude + .14f, .58f, .075f, Ruin.Bedstone, axis);
            CarvedStone(shell, end, 0, 0, 0, .72f, .30f, .66f, .044f,
                Ruin.Limestone, axis);
        }
        // Two arcs, 16° to 214° in 15 stones and 234° to 319° in 7, leave gaps at 214° to 234° and
        // 319° to 16°, so the ring reads as broken.
        MasonryArc(shell, yoke, 3.51f, 4.37f, 16f, 214f, .52f, 15, tilt);
        MasonryArc(shell, yoke, 3.51f, 4.37f, 234f, 319f, .52f, 7, tilt);
        // Scale bands sit at .271, .289 and .295 along the ring's local z, so the oxide, gold and
        // blue layers sit at different depths. The last two are a full inner circle and a short
        // blue arc near radius 1.2.
        BandXY(marks, yoke + tilt * new Vector3(0, 0, .271f), 3.80f, 4.07f, 19f, 207f, .023f, 17,
            Ruin.Oxide, tilt);
        BandXY(marks, yoke + tilt * new Vector3(0, 0, .289f), 3.83f, 3.89f, 20f, 201f, .020f, 17,
            Ruin.Gold, tilt);
        BandXY(marks, yoke + tilt * new Vector3(0, 0, .295f), 3.94f, 3.99f, 71f, 142f, .017f, 8,
            Ruin.Blue, tilt);
        BandXY(marks, yoke, 1.18f, 1.24f, 0, 360, 0.052f, 24, Ruin.Oxide,
            tilt);
        BandXY(marks, yoke, 1.25f, 1.31f, 28f, 132f, .046f, 10, Ruin.Blue,
            tilt);
        AddRuinMesh(anchor, "观测站 · 断裂天仪与石柱", shell, palette, true);
        AddRuinMesh(anchor, "观测站 · 冷色刻度", marks, palette, false);
        RuinCollision(anchor, "观测站左壁", new(-2.32f - .04f, 1.48f, -.63f), new(1.92f, 3.40f, 2.20f));
        RuinCollision(anchor, "观测站右壁", new(2.17f, 1.38f, -0.60f), new(1.63f, 3.17f, 2.08f));
        OutdoorBox(anchor, "观测站门楣", new(-0.10f, 3.34f, -0.46f), new(5.78f, .44f, 2.03f));
        // Colliders follow the lower arc at 252°, 268° and 284°, all inside 234° to 319°. Each box
        // sits at radius 3.94, and LookRotation turns it so its forward axis is the ring normal
        // and its up axis points out along the radius.
        foreach (float stone in new[] { 252f, 268f, 284f })
        {
            float slotAngle = stone * Mathf.Deg2Rad;
            Vector3 radial = new(Mathf.Cos(slotAngle), Mathf.Sin(slotAngle), 0);
            OutdoorBox(anchor, "观测站低断环", yoke + tilt * radial * 3.94f,
                new(1.02f, .63f, .41f),
                Quaternion.LookRotation(tilt * Vector3.forward, tilt * radial));
        }
    }

    /// <summary>
    /// Places boundary stones on the landing island. The anchor is offset (-18.3, 0, 3.5) and
    /// turned 39° about y, so every coordinate below, colliders included, is in that rotated frame.
    /// One buffer holds all stones and the diamond, so they form one mesh.
    /// </summary>
    private void MakeNomaiLandingRelics(Material[] palette)
    {
        var anchor = Child(LandingIsland, "降落岛 · 半埋界石",
            new Vector3(-18.3f, 0f, 3.50f));
        anchor.localRotation = Quaternion.Euler(0f, 39f, 0f);

        Facets rock = new(palette.Length);
        TaperBlock(rock, new Vector3(-.90f, .66f, -.27f), 1.00f, .62f, 1.85f,
            0.68f, Ruin.Weathered);
        TaperBlock(rock, new Vector3(1.52f, .34f, -.67f), .87f, .76f, 1.12f, .74f, Ruin.Limestone);
        TaperBlock(rock, new Vector3(-1.48f, .16f, .87f), 1.77f, 1.52f, .53f, .91f, Ruin.Bedstone);
        TaperBlock(rock, new Vector3(.62f, .06f, .76f), 1.34f, 1.22f, .31f, .72f, Ruin.Inlay);
        Diamond(rock, new Vector3(-.91f, .88f, .10f), .16f, .035f, Ruin.Engraving);
        AddRuinMesh(anchor, "降落岛 · 雨蚀界碑", rock, palette, true);
        // Boxes cover the three stones at (-.90, -.27), (1.52, -.67) and (-1.48, .87). The slab at
        // (.62, .06, .76) has no box.
        OutdoorBox(anchor, "降落岛西界石", new(-.90f, .63f, -.27f), new(.59f, 1.78f, .57f));
        OutdoorBox(anchor, "降落岛东界石", new(1.52f, .31f, -.67f), new(.67f, 1.05f, .62f));
        OutdoorBox(anchor, "降落岛卧石", new(-1.48f, .13f, .87f), new(1.43f, .48f, .77f));
    }

    /// <summary>
    /// Lays a staggered stone wall onto facets: a recessed mortar core, then courses of
    /// individually sized stones, all local to center and turned by facing (identity when null).
    /// The Random is seeded, so one seed always gives the same wall.
    /// </summary>
    private static void Masonry(Facets facets, Vector3 center, float width, float height,
        float depth, int courses, int stonesPerCourse, int seed, Quaternion? facing = null)
    {
        Quaternion orientation = facing ?? Quaternion.identity;
        System.Random random = new(seed);
        // With courses 0 the row loop does not run and only the mortar core is drawn.
        float course = height / courses;
        // The mortar core is .115 narrower, .05 lower and .105 shallower, and pushed back .028, so
        // it shows mainly through the joints.
        CarvedStone(facets, center, -0.028f, 0, 0, width - 0.115f, height - 0.050f,
            depth - 0.105f, 0.038f, Ruin.Mortar, orientation);
        for (int row = 0; row < courses; row++)
        {
            // y is the centre of each course, counted from the bottom. Height 2 with 4 courses
            // gives course .5 and rows at -0.75, -0.25, .25 and .75.
            float y = -height * .5f + (row + .5f) * course;
            // Courses narrow linearly by up to .046 from bottom to top. Max(1, courses - 1) keeps
            // a single course from dividing by zero.
            float courseWidth = width - .046f * row / Mathf.Max(1, courses - 1);
            float left = -courseWidth * .5f;
            float pitch = courseWidth / stonesPerCourse;
            for (int stone = 0; stone < stonesPerCourse; stone++)
            {
                bool last = stone == stonesPerCourse - 1;
                // Even rows shift joints right by .17 of a pitch and odd rows left by .22, plus
                // random jitter within ±.125, so vertical joints stagger between courses. With
                // courseWidth 2, 4 stones (pitch .5), row 0 and no random part, the first right
                // edge is -1 + 1.17·.5 = -0.415.
                float offset = ((row & 1) == 0 ? .17f : -.22f);
                float jitter = (float)(random.NextDouble() - .5) * .25f + offset;
                // The last stone snaps to the right edge, so every course spans its full width
                // whatever the jitter.
                float right = last
                    ? courseWidth * .5f
                    : -courseWidth * .5f + (stone + 1 + jitter) * pitch;
                float projection = (float)random.NextDouble() * .046f;
                float thickness = .028f + (float)random.NextDouble() * .076f;
                // On the bottom row of walls with more than two courses, stones whose index is not
                // 1 mod 3 are Inlay; otherwise one stone in five is BronzeEdge. random.Next(5)
                // runs only when the first test fails, so changing that test shifts every later
                // random value and the whole wall.
                Ruin ruin = row == 0 && courses > 2 && stone % 3 != 1
                    ? Ruin.Inlay : (random.Next(5) == 0 ? Ruin.BronzeEdge : Ruin.Limestone);
                // Each stone leaves a .020 horizontal and a .023 vertical joint. Projection,
                // horizontal centre and course centre are passed in that order.
                CarvedStone(facets, center, -projection, (left + right) * .5f, y,
                    right - left - .020f, course - .023f, depth, thickness, ruin, orientation);
                left = right;
            }
        }
    }
}
