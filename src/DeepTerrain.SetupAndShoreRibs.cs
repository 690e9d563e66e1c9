/*
 * Builds the island terrain at runtime and exposes it to the rest of the game. The constructor
 * resolves optional named textures with generated fallbacks, builds the material palettes, then
 * the four islands, their door anchors, the four bridges, the props and the outdoor solids, in an
 * order where later steps read earlier fields. The accessors map "flight" island numbers onto the
 * island array and keep bridges in step when an island moves. The shore-rib code places seeded,
 * irregular prism blocks along each beach outline. Dispose tears down the surface hierarchy and
 * the meshes, materials and textures held in the tracking lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GiantsDeep;

/// <summary>
/// Four irregular grassy islands: a low landing bay, a larger walkable main island, a repair station and an elevated
/// observation island. Runtime-generated so no asset bundle or editor-only steps are needed.
/// </summary>
internal sealed partial class DeepTerrain : IDisposable
{
    internal DeepTerrain(Transform root, Func<string, Texture2D> textureSource = null)
    {
        surface = Child(root, "Giant's Deep · terrain", Vector3.zero);
        // HDRP/Lit is tried first and Standard second; if neither resolves, construction stops
        // here before any material is made.
        shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
        if (shader == null) throw new InvalidOperationException("深巨星地表找不到可用的 Lit 材质。");
        // Every texture is requested by name from the optional source. A null source, or a null
        // result for that name, falls through to a generated grain or to an earlier texture, so
        // the rock, deck and steel grains are never null here.
        var rockGrain = textureSource?.Invoke("Slate") ?? MakeGrain(Grain.Slate);
        var basaltGrain = textureSource?.Invoke("RainBasalt") ?? rockGrain;
        var reliefGrain = textureSource?.Invoke("RainRelief") ?? basaltGrain ?? rockGrain;
        // Both normal maps may stay null; each later use is either guarded or passes the null
        // through.
        var reliefNormal = textureSource?.Invoke("RainReliefNormal");
        // "BridgeDeck" is preferred, then "Deck", then a generated deck grain.
        var deckGrain = textureSource?.Invoke("BridgeDeck") ?? textureSource?.Invoke("Deck") ?? MakeGrain(Grain.Deck);
        var deckNormal = textureSource?.Invoke("BridgeDeckNormal");
        var steelGrain = textureSource?.Invoke("Steel") ?? MakeGrain(Grain.Steel);
        var soilDetail = textureSource?.Invoke("GroundSoilDetail") ?? textureSource?.Invoke("GroundMoss");
        groundDetail = CreateGroundDetail(soilDetail);
        var canopy = textureSource?.Invoke("WindCanopy");
        // Without a "WindCanopy" texture, windCanopy keeps its default value.
        if (canopy != null) windCanopy = MakeCanopyMaterial(canopy);
        treeBark = Paint("海风松 · 湿树皮", new Color(0.81f, 0.72f, 0.6f), 0.18f, grain: textureSource?.Invoke("TreeBark")
                                                                                          ?? rockGrain);
        ApplyDetailNormal(treeBark, textureSource?.Invoke("TreeBarkNormal"), 0.49f);
        // Slot order matters: index 2 is the ring-pad fallback, index 3 joins detailPalette, and
        // the relief-normal loop below targets slots by number.
        geology =
        [
            Paint("苔覆岩面", new Color(0.296f, 0.348f, 0.232f), 0.2f, grain: reliefGrain),
            Paint("草根与潮湿表土", new Color(0.252f, 0.302f, 0.177f), 0.15f, grain: rockGrain),
            Paint("灰绿层叠玄武岩", new Color(0.383f, 0.437f, 0.412f), 0.24f, grain: reliefGrain),
            Paint("深层片岩", new Color(0.27f, 0.31f, 0.302f), 0.26f, grain: reliefGrain),
            Paint("裸露断层", new Color(0.429f, 0.448f, 0.378f), 0.21f, grain: reliefGrain),
            Paint("雨湿节理", new Color(0.247f, 0.294f, 0.295f), 0.25f, grain: reliefGrain),
            Paint("海岸裸土", new Color(0.288f, 0.292f, 0.223f), 0.17f, grain: rockGrain),
            Paint("风压灌木冠", new Color(0.13f, 0.202f, 0.088f), 0.14f, grain: rockGrain)
        ];
        if (reliefNormal != null)
            foreach (var index in new[] { 0, 2, 3, 4, 5 }) ApplyDetailNormal(geology[index], reliefNormal, 0.66f);
        shoreRock = MakeShorePalette(textureSource, reliefGrain, reliefNormal);
        // Reads shoreRock[0], so the shore palette must be built first.
        flightBedrock = MakeFlightBedrock(shoreRock[0]);
        frame = Paint("深灰钢结构", new Color(0.222f, 0.258f, 0.248f), 0.29f, 0.22f, grain: steelGrain);
        deck = Paint("防滑格纹钢板", new Color(0.316f, 0.349f, 0.321f), 0.27f, 0.18f, grain: deckGrain);
        if (deckNormal != null) ApplyDetailNormal(deck, deckNormal, 0.42f);
        rail = Paint("老黄护栏", new Color(0.585f, 0.429f, 0.208f), 0.26f, 0.16f, grain: steelGrain);
        var rockPad = textureSource?.Invoke("RingPadStone");
        // Without a "RingPadStone" texture the pad reuses the geology[2] material, and the detail
        // normal below is only applied when the pad has its own material.
        ringPad = rockPad == null
            ? geology[2] : Paint("牵引环 · 雨湿岸台石板", new Color(0.85f, 0.87f, 0.86f), 0.32f, grain: rockPad);
        if (rockPad != null) ApplyDetailNormal(ringPad, reliefNormal, 0.24f);
        ringDepartureMark = Paint("牵引环 · 去程蓝箭头", new Color(0.21f, 0.62f, 0.98f), 0.27f, glow: 0.31f);
        ringArrivalMark = Paint("牵引环 · 到达蓝箭头", new Color(0.31f, 0.39f, 0.70f), 0.27f, glow: 0.15f);
        wall = Paint("海蚀防水板", new Color(0.355f, 0.403f, 0.37f), 0.24f, 0.06f, grain: steelGrain);
        wornPaint = Paint("褪色黄铜标线", new Color(0.67f, 0.509f, 0.257f), 0.24f);
        warmLamp = Paint("暖黄运行灯", new Color(0.96f, 0.65f, 0.24f), 0.3f, glow: 2.5f);
        coldLamp = Paint("蓝白引导灯", new Color(0.32f, 0.79f, 0.78f), 0.3f, glow: 2.5f);
        detailPalette = [frame, deck, rail, wall, wornPaint, warmLamp, coldLamp, geology[3]];
        // Array order fixes the indices used everywhere else: 0 landing bay, 1 main island, 2
        // Island 1, 3 observation island. The second argument matches each slot.
        islands =
        [
            MakeIsland("降落岛", 0, new(0f, 0f, -9f), 27f, 33f, 1009),
            MakeIsland("主岛", 1, new(0f, .1f, 90f), 57f, 51f, 1297),
            MakeIsland("岛 1 · 近岸维修站", 2, new(46f, .04f, 17f), 22f, 20f, 1907),
            MakeIsland("岛 2 · 高处观测站", 3, new(-60f, .16f, 149f), 25f, 27f, 2591)
        ];
        MainDoor = DoorAnchor(islands[1].Root, "正门", new(5f, .14f, -5f), 180f);
        // Island1 reads islands[2], so this line depends on the islands array being assigned
        // above.
        FireDoor1 = DoorAnchor(Island1, "消防门 A", new(-3f, .14f, 3f), -125f);
        FireDoor2 = DoorAnchor(islands[3].Root, "消防门 B", new(1f, .14f, 0f), 138f);
        DropshipPoint = Child(islands[1].Root, "送货舱落点", new(17.5f, .26f, -5f));
        // Each bridge joins two islands at local offsets on each. Array order defines the bridge
        // index taken by BridgeEnds, BridgeLane, SetBridgeSignal and the others.
        bridges =
        [
            MakeBridge("降落岛－主岛牵引环", islands[0], new(0f, 0f, 26f), islands[1], new(0f, 0f, -34f),
                       textureSource),
            MakeBridge("降落岛－岛 1 牵引环", islands[0], new(21.5f, 0f, 11f), islands[2],
                       new(-17f, 0f, -8f), textureSource),
            MakeBridge("主岛－岛 1 牵引环", islands[1], new(28f, 0f, -25f), islands[2], new(-8f, 0f, 14f),
                       textureSource),
            MakeBridge("主岛－岛 2 牵引环", islands[1], new(-30f, 0f, 25f), islands[3], new(16f, 0f, -15f),
                       textureSource)
        ];
        // collectCladding is on only while the landing site and delivery pad are built, and each
        // of those is followed by MergeCladding on its own island.
        collectCladding = true;
        MakeLandingSite();
        MergeCladding(LandingIsland);
        MakeDeliveryPad();
        MergeCladding(MainIsland);
        collectCladding = false;
        MakeNaturalLandmarks();
        MakeGabbroCamp(islands[1]);
        MakeRepairApproach();
        foreach (var island in islands) BakeGround(island.Ground);
        MakeNomaiStructures(textureSource);
        var fireSite = new Vector2(-5f, -12f);
        // The boolean result is not checked; the campfire uses whatever elevation comes back and
        // sits 0.012 above it.
        TryTerrainHeight(islands[1], fireSite, out var fireElevation);
        campfire = new(MainIsland,
                       new(fireSite.x, fireElevation + 0.012f, fireSite.y));
        // A low solid around the woodpile.
        if (campfire.Root.Find("石圈、柴堆和炭床") != null)
            OutdoorBox(campfire.Root, "篝火柴堆", Vector3.up * .19f, new(.6f, .4f, .6f));
        // Runs after every OutdoorBox call made during construction, including the shore plinths
        // and the woodpile solid.
        BuildOutdoorSolids();
    }

    internal Transform MainDoor { get; }
    internal Transform FireDoor1 { get; }
    internal Transform FireDoor2 { get; }
    internal Transform DropshipPoint { get; }
    internal Transform LandingIsland => islands[0].Root;
    internal Transform MainIsland => islands[1].Root;
    internal Transform Island1 => islands[2].Root;
    internal Transform ObservationIsland => islands[3].Root;
    internal Transform Campfire => campfire.Root;
    /// <summary>
    /// Flight island 1 maps to islands[2], so this is Island 1's home position.
    /// </summary>
    internal Vector3 Island1Home => FlightIslandHome(1);
    List<OutdoorSolid> outdoorSolids = new();
    internal (Vector3 Start, Vector3 End) BridgeEnds(int index) => bridges[index].Ends;
    internal (Vector3 Start, Vector3 End) BridgeLandings(int index) => bridges[index].Landings;
    internal (Vector3 StartCenter, Vector3 EndCenter, Vector3 Up, Vector3 Side) BridgeLane(int index, bool reverse)
        => bridges[index].Lane(reverse);
    internal int BridgeCount => bridges.Length;
    internal bool BridgeOpen(int index) => bridges[index].Open;
    /// <summary>Body-centre island, or <c>-1</c> for water.</summary>
    internal int DogIslandAt(Vector3 point)
    {
        for (var index = 0; index < islands.Length; index++)
            if (islands[index].Contains(point, 4f)) return index;
        return -1;
    }
    internal (int start, int end) DogBridgeIslands(int index)
    {
        var bridge = bridges[index];
        return (Array.FindIndex(islands, island => island.Root == bridge.StartIsland),
                Array.FindIndex(islands, island => island.Root == bridge.EndIsland));
    }
    internal void SetBridgeSignal(int index, float power, bool warning, bool dim)
        { bridges[index].SetPower(power); bridges[index].SetWarning(warning, dim); }
    /// <summary>Flight accessors keep the old Island 1 API while the fourth island drifts as well.</summary>
    Island GetFlightIsland(int island) => islands[island == 0 ? 0 : island + 1];
    internal Transform FlightIsland(int island) => GetFlightIsland(island).Root;
    internal Vector3 FlightIslandHome(int island) => GetFlightIsland(island).Home;
    internal Vector3[] FlightIslandWaterline(int island) => GetFlightIsland(island).Waterline;
    internal bool BridgeTouchesIsland(int bridge, int island) => bridges[bridge].Touches(FlightIsland(island));
    internal void SetRingViewer(Vector3 position) { foreach (var bridge in bridges) bridge.SetViewer(position); }
    internal void TickCampfire(float time, Vector3 viewer, bool outdoors = true)
        => campfire.Tick(time, viewer, outdoors);
    internal void SetIsland1BridgeExtension(float extent) => SetIslandBridgeExtension(1, extent);
    internal void SetIsland1BridgeWarning(bool warning, bool dim = false)
        => SetIslandBridgeWarning(1, warning, dim);
    internal void SetIsland1Height(float elevation) => SetIslandHeight(1, elevation);
    /// <summary>
    /// Powers every bridge that touches the island, so on Island 1 both the landing-bay ring and
    /// the main-island ring extend together.
    /// </summary>
    internal void SetIslandBridgeExtension(int island, float extent)
    {
        extent = Mathf.Clamp01(extent);
        var islandRoot = FlightIsland(island);
        foreach (var bridge in bridges) if (bridge.Touches(islandRoot)) bridge.SetPower(extent);
    }
    internal void SetIslandBridgeWarning(int island, bool warning, bool dim = false)
    {
        var islandRoot = FlightIsland(island);
        foreach (var bridge in bridges) if (bridge.Touches(islandRoot)) bridge.SetWarning(warning, dim);
    }
    internal void SetIslandHeight(int island, float elevation)
    {
        var islandRoot = FlightIsland(island);
        islandRoot.localPosition = FlightIslandHome(island) + Vector3.up * elevation;
        foreach (var bridge in bridges)
        {
            if (!bridge.Touches(islandRoot)) continue;
            var atHome = true;
            foreach (var other in islands)
                if (bridge.Touches(other.Root)
                    && Mathf.Abs(other.Root.localPosition.y - other.Home.y) >= .005f) atHome = false;
            bridge.SetAlignment(atHome);
        }
    }
    internal bool ContainsIsland1(Vector3 worldPosition, float above)
        => ContainsIsland(1, worldPosition, above);
    internal bool ContainsIsland(int island, Vector3 worldPosition, float above)
        => GetFlightIsland(island).Contains(worldPosition, Mathf.Max(above, .25f));
    internal bool HasIslandBelow(int island, Vector3 foot)
        => Physics.Raycast(foot + Vector3.up * .35f, Vector3.down, out var hit, 4f,
               256, QueryTriggerInteraction.Ignore)
           && hit.collider.transform.IsChildOf(FlightIsland(island));
    internal bool ContainsGround(Vector3 worldPosition)
        => Array.Exists(islands, island => island.Contains(worldPosition, 1.75f));
    internal bool InMovingRingSpan(int island, Vector3 worldPosition)
    {
        if (ContainsGround(worldPosition)) return false;
        var islandRoot = FlightIsland(island);
        return Array.Exists(bridges, bridge => bridge.Touches(islandRoot) && bridge.ContainsSpan(worldPosition));
    }
    /// <summary>
    /// The lists Dispose walks to destroy runtime assets; anything created outside them is not
    /// freed there.
    /// </summary>
    readonly List<Mesh> meshes = new();
    readonly List<Material> materials = new();
    readonly List<Texture2D> textures = new();
    readonly List<MeshRenderer> cladding = new();
    readonly HashSet<Material> texturedCladding = new();

    void AddShoreRibs(Transform root, Facets mesh, Vector3[] beach, Landscape shape, int index, Vector2 radius,
                      float water, int seed)
    {
        // Cove bearings are in radians, because ShoreFrame maps a full 2π onto the beach loop.
        var coves = ShoreCoves[index];
        // The layout is fully determined by the seed and the order of Sample calls. Adding or
        // removing a call anywhere below shifts every later rib.
        var random = new System.Random(seed + 3081);
        float Sample() => (float)random.NextDouble();
        for (var cove = 0; cove < coves.Length; cove++)
        {
            var mainHeadland = index == 1 && cove == 1;
            // The largest cove is a six-run arc; normal coves use 4-5 staggered ribs.
            var runs = mainHeadland ? 6 : 4 + random.Next(2);
            // The main bank packs its ribs tighter than the smaller banks.
            var spacing = index == 1 ? .062f : .092f;
            for (var run = 0; run < runs; run++)
            {
                // Centres the runs on the cove: 5 runs give -2…2, and 6 runs give -2.5…2.5.
                var centered = run - .5f * (runs - 1);
                // Each rib is offset by spacing per step plus up to ±0.24 steps of jitter. The
                // main headland's outer run with centered = 2.5 lands about 0.155 radians from the
                // cove bearing.
                var bearing = coves[cove] + spacing * (centered + .48f * (Sample() - .5f));
                var (edge, along, outwards) = ShoreFrame(beach, bearing);
                // Ribs facing an approach are skipped after one sample has been drawn, so later
                // samples still advance.
                if (ProtectedShoreBearing(edge, shape, radius)) continue;
                // Falls from 1 at the cove centre to 1 - 2/2.7 ≈ 0.26 at the outer run of a 5-run
                // cove, so the middle ribs are the widest.
                var near = 1f - Mathf.Abs(centered) / (runs * .54f);
                // Mix short seams and broader pillars so the shore reads as ribs, not a field of identical boxes.
                var width = (mainHeadland ? .8f + 2.7f * near : .43f + 1.26f * near) * (.82f + .38f * Sample());
                var depth = (index == 1 ? 1.84f : 1.17f) * (.74f + .72f * Sample());
                var height = depth * (.86f + .62f * Sample());
                var sink = .22f + .32f * Sample();
                // Off the main island, each rib sinks by an extra 0.84 of its height and is made
                // lower and narrower.
                if (index != 1)
                {
                    sink += height * .84f;  // smaller banks sink their ribs deeper
                    height *= .81f;
                    width *= 0.68f;
                }
                // Shifted against the outwards vector by the sink distance.
                var center = edge - outwards * sink;
                // Yaws the rib up to ±21.5° from the shore tangent.
                var slant = Quaternion.AngleAxis((Sample() - .5f) * 43f, Vector3.up) * along;
                var hollowClearance = index == 1 ? 0f : .49f;
                var bottom = water - 1.42f - .51f * Sample() - hollowClearance;  // submerged roots
                // The top rises above the beach edge by the rib's width, so wider ribs stand
                // taller.
                var top = edge.y + width;
                var phase = Sample() * 64f;  // fixed per rib but distinct across the ring
                var side = Vector3.Cross(Vector3.up, slant);
                // The rib's depth becomes the block's extent along the slant and its height the
                // extent along side; the vertical extent comes from bottom and top. The main
                // headland's ribs use tone 1, and the others cycle by cove.
                AddShoreBlock(mesh, center, slant, side, depth, height, bottom, top, phase,
                              mainHeadland ? 1 : cove % 3);
                // Each big rib carries one small plinth that reaches the land, capped just below the rib's own top.
                var plinthTop = Mathf.Max(edge.y - .13f, water + .03f);
                // Continuing the example, top = 3 gives a gap of 2.13, so a plinth is built when
                // depth and height also qualify.
                if (top - plinthTop >= .88f && depth >= .85f && height >= .82f)
                {
                    // That gives 2.0 here, so the box spans 0.87 to 2.87, finishing 0.13 under the
                    // rib top.
                    var plinthHeight = top - plinthTop - .13f;
                    // Matches AddShoreBlock's own roll and its 0.68 cap offset, so the plinth sits
                    // under the rib cap's apex horizontally.
                    var roll = .32f * Mathf.Sin(phase * 1.19f) * depth;
                    var plinth = center + slant * (roll * 0.68f) - side * (height * .12f);
                    plinth.y = plinthTop + plinthHeight * .5f;
                    OutdoorBox(root, "岸石", plinth, new(depth * .94f, plinthHeight, height * .82f),
                               Quaternion.LookRotation(side, Vector3.up));
                }
                // A lower bracket shoulder between neighbouring ribs.
                if (run < runs - 1 && (mainHeadland || (cove + run) % 3 == 0))
                {
                    var verticalRelief = index == 1 ? .4f : 1.02f;
                    var link = edge + along * (depth * .76f) - outwards * (height * verticalRelief);
                    AddShoreBlock(mesh, link, along, outwards, depth * .89f, height * .8f, water - 1.16f,
                                  edge.y + .27f + (mainHeadland ? .63f : .24f) * near, Sample() * 64f,
                                  2, broad: true);
                }
                // Low stepped fins at the ends of each cove and between some ribs.
                var lowerStepCount = run == 0 || run == runs - 1 ? 2 : (run + cove) % 3 != 1 ? 1 : 0;
                for (var step = 0; step < lowerStepCount; step++)
                {
                    // Fins extend toward whichever end of the cove this run lies on; the centre
                    // run of an odd count counts as positive.
                    var inland = centered < 0f ? -1f : 1f;
                    // Main-island fins sit outward along the outwards vector, while smaller banks
                    // start slightly behind the edge.
                    var outset = index == 1 ? .65f + .18f * step : -.16f + .11f * step;
                    var lower = edge + outwards * (height * outset + .23f) + along * (inland * depth * (.59f + .6f * step));
                    AddShoreBlock(mesh, lower, slant, Vector3.Cross(Vector3.up, slant),
                                  depth * (.23f + .24f * Sample()), height * .55f, water - .76f - hollowClearance,
                                  water + .12f + .41f * Sample() - hollowClearance * .62f, Sample() * 64f, 0,
                                  step == 1);
                }
            }
        }
        // The layered buttresses are added only on the main island, after its cove loop.
        if (index != 1) return;
        // three broader, short buttresses make the sea edge read layered.
        for (var band = 0; band < 3; band++)
        {
            // Bearings step back from the main headland cove by 0.207, 0.253 and 0.299 radians.
            var (edge, along, outwards) = ShoreFrame(beach, coves[1] - .207f - band * .046f);
            // Scales the three bands to 1, 0.78 and 0.56.
            var softness = 1f - band * .22f;
            AddShoreBlock(mesh, edge + outwards * (.25f + band * .21f), along, outwards,
                          1.02f * softness, .93f * softness, water - .89f,
                          water + .73f * softness, Sample() * 64f, 2, band != 1);
        }
    }
    static (Vector3 Edge, Vector3 Along, Vector3 Outwards) ShoreFrame(Vector3[] beach, float angle)
    {
        // Maps the angle onto a fractional vertex index and wraps negatives. With 64 beach points,
        // π/2 becomes 16.0.
        var place = Mathf.Repeat(angle * beach.Length / (2 * MathF.PI), beach.Length);
        var i = Mathf.FloorToInt(place);
        // Wraps the last vertex back to the first, so the outline is treated as closed.
        var j = (i + 1) % beach.Length;
        var edge = Vector3.Lerp(beach[i], beach[j], place - i);
        // The tangent is flattened to the horizontal before normalising, so the frame stays level
        // on sloped beaches.
        var along = beach[j] - beach[i]; along.y = 0; along.Normalize();
        return (edge, along, Vector3.Cross(Vector3.up, along));
    }
    /// <summary>True where the shore faces one of the island's approaches.</summary>
    static bool ProtectedShoreBearing(Vector3 edge, Landscape shape, Vector2 radius)
    {
        // Bearings are compared in radius-normalised space, so an elliptical island's approaches
        // line up with its outline.
        var unit = new Vector2(edge.x / radius.x, edge.z / radius.y);
        var bearing = Mathf.Atan2(unit.y, unit.x) * Mathf.Rad2Deg;
        // Half-angle subtended by 5.64 units at this edge's actual distance; at 20 units it is
        // about 15.8°, and it narrows on larger islands.
        var portalArc = Mathf.Atan2(5.64f, new Vector2(edge.x, edge.z).magnitude) * Mathf.Rad2Deg;
        foreach (var approach in shape.Approaches)
        {
            var route = Mathf.Atan2(approach.y / radius.y, approach.x / radius.x) * Mathf.Rad2Deg;
            if (Mathf.Abs(Mathf.DeltaAngle(bearing, route)) < portalArc) return true;
        }
        return false;
    }

    /// <summary>
    /// Builds one irregular six-sided prism. Each plan station gets three points: the bevelled top,
    /// a mid-height bulge and the base. Side columns run between neighbouring stations, a cap fan
    /// rises to an apex and a floor fan closes the base.
    /// </summary>
    static void AddShoreBlock(Facets mesh, Vector3 center, Vector3 along, Vector3 outwards,
                              float width, float depth, float bottom, float top, float mark, int tone,
                              bool broad = false)
    {
        // Cap UVs use position along the block, offset by mark, plus a level term that separates
        // the cap and floor fans.
        Vector2 Cap(Vector3 vertex, float level)
            => ShoreRockUv(Vector3.Dot(vertex - center, along) + mark,
                           level + Vector3.Dot(vertex - center, outwards) * .51f);
        // Here "outward" runs along the along axis and "lateral" along the outwards axis; the
        // height is set directly.
        Vector3 P(float outward, float lateral, float level)
            => new(center.x + along.x * outward + outwards.x * lateral,
                   level,
                   center.z + along.z * outward + outwards.z * lateral);
        var height = top - bottom;
        var roll = .32f * Mathf.Sin(mark * 1.19f);
        var bevelDepth = broad ? .86f : .61f + .2f * (.5f + .5f * Mathf.Cos(mark * 2.1f));
        var bevelHeight = broad ? .045f : .07f + .07f * (.5f + .5f * Mathf.Sin(mark * 1.18f));
        var ring = new Vector3[6][];
        for (var station = 0; station < 6; station++)
        {
            var plan = ShoreBlockPlan[station];
            // A deterministic perturbation makes each rib a little irregular without random winding.
            var cut = 1f + .19f * Mathf.Sin(mark + station * 2.39f);
            ring[station] = new[]
            {
                P(plan.x * width * bevelDepth * cut + roll * width,
                  plan.y * depth * (bevelDepth - .1f),
                  top - bevelHeight * height * (1f + .82f * Mathf.Cos(mark + station * 1.6f))),
                P(plan.x * width * cut + roll * width * .71f, plan.y * depth * (.74f + .18f * cut),
                  bottom + height * (.49f + .12f * Mathf.Sin(mark + station * 1.6f))),
                P(plan.x * width * cut - roll * width * .34f, plan.y * depth * 1.17f, bottom)
            };
        }
        // The cap apex is pushed along by the roll and set back along outwards; broad blocks lower
        // it slightly.
        var inwardCenter = center + along * (roll * width * 0.68f) - outwards * (depth * .12f);
        inwardCenter.y = top - (broad ? .03f * height : 0f);
        var seam = new Vector3(center.x, bottom, center.z);
        // The U coordinate accumulates perimeter length from mark, so texture runs continuously
        // around the sides.
        var outward = mark;
        for (var side = 0; side < 6; side++)
        {
            var next = (side + 1) % 6;
            var sideWidth = Vector3.Distance(ring[side][2], ring[next][2]);
            // Offsetting by floor(mark) rotates which faces get notched from block to block.
            var verticalStation = (side + Mathf.FloorToInt(mark)) % 6;
            // Alternate the tallest ribs lower, so a steep headland has broken risers rather than its cliff facing.
            var notched = verticalStation == 0 || verticalStation == 2;
            // Stations 0 and 2 are broken style 1; station 5 of tone-2 blocks gets style 3; all
            // others get 0.
            var broken = notched ? 1 : tone == 2 && verticalStation == 5 ? 3 : 0;
            // Collapse applies only to faces taller than 2.35 and wider than 0.94, and never to
            // stations 1 or 4. A nonzero value carries a per-face phase.
            var collapse = height > 2.35f && sideWidth > .94f && verticalStation is not (1 or 4)
                ? mark + side * 1.59f : 0f;
            ShoreColumn(mesh, ring[side], ring[next], outward, outward + sideWidth,
                        broken, broken, collapse);
            // Cap material: sides 3–5 use 2 unless the tone is 1; otherwise the broken style is
            // used, with 3 mapped to 0.
            var rockSide = side > 2 && tone != 1 ? 2 : broken == 3 ? 0 : broken;
            mesh.Triangle(inwardCenter, ring[next][0], ring[side][0], rockSide,
                          Cap(inwardCenter, 1.37f), Cap(ring[next][0], 1.37f), Cap(ring[side][0], 1.37f));
            // The floor fan always uses material 3 and lists its base points in the opposite order
            // from the cap fan.
            mesh.Triangle(seam, ring[side][2], ring[next][2], 3, Cap(seam, -3.1f),
                          Cap(ring[side][2], -3.1f), Cap(ring[next][2], -3.1f));
            outward += sideWidth;
        }
    }

    public void Dispose()
    {
        // The flag makes repeated calls no-ops.
        if (disposed) return;
        disposed = true;
        campfire?.Dispose();
        // Deactivated first because Unity's Destroy only takes effect at the end of the frame, so
        // the terrain disappears at once.
        if (surface != null) { surface.gameObject.SetActive(false); UnityEngine.Object.Destroy(surface.gameObject); }
        foreach (var mesh in meshes) UnityEngine.Object.Destroy(mesh);
        foreach (var material in materials) UnityEngine.Object.Destroy(material);
        foreach (var texture in textures) UnityEngine.Object.Destroy(texture);
    }
}
