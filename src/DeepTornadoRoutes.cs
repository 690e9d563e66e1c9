/*
 * Keeps a fixed table of 146 routes and answers three questions about it: which preset a one-based
 * route id names, which ids form the short-and-medium or the long automatic pool, and whether two
 * routes may run at the same time. Each route is a named waypoint path with a lifetime in seconds
 * and a list of timed island contacts. The table is built once, during static initialization, by
 * four builders whose arrays are copied back to back, so each id range matches the constants at
 * the top. Every Preset turns its waypoints into a dense curve with cumulative lengths and a
 * distance-over-time schedule pinned to its contacts. Sample reads that schedule, and
 * CanRunTogether calls Sample to keep two routes apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace GiantsDeep;

/// <summary>
/// Static lookup over the route table. Ids run from 1 to Count and map to array slot id − 1,
/// grouped as short (1–46), long (47–96), medium (97–121) and extra long (122–146).
/// </summary>
internal static class DeepTornadoRoutes
{
    /// <summary>
    /// Short routes take ids 1 to 46, the first block of the table and the first part of the
    /// short-and-medium pool.
    /// </summary>
    internal const int ShortRouteCount = 46;
    /// <summary>
    /// Long routes start right after the short block: 46 + 1 = 47, so they occupy ids 47 to 96.
    /// </summary>
    internal const int FirstLongRoute = 47;
    /// <summary>
    /// Length of the long block. BuildLongPresets has to return exactly this many entries, because
    /// the medium block is copied in at a fixed slot after it.
    /// </summary>
    internal const int LongRouteCount = 50;
    /// <summary>
    /// 47 + 50 = 97, so the medium block occupies ids 97 to 121 and joins the short routes in the
    /// same automatic pool.
    /// </summary>
    internal const int FirstMediumRoute = 97;
    /// <summary>
    /// Length of the medium block; the short-and-medium pool takes this many ids starting at
    /// FirstMediumRoute.
    /// </summary>
    internal const int MediumRouteCount = 25;
    /// <summary>
    /// 97 + 25 = 122, so the extra-long block occupies ids 122 to 146 and joins the long routes in
    /// the long pool.
    /// </summary>
    internal const int FirstExtraLongRoute = 122;
    /// <summary>
    /// Length of the extra-long block, the last block in the table.
    /// </summary>
    internal const int ExtraLongRouteCount = 25;
    /// <summary>
    /// Total table size, 46 + 50 + 25 + 25 = 146. It is also the highest id Get accepts.
    /// </summary>
    internal const int Count = 146;
    /// <summary>
    /// Id of the first short route that touches the landing island. Short ids 33 to 46 each include
    /// a contact with island 3, and short ids 1 to 32 include none.
    /// </summary>
    internal const int FirstLandingRoute = 33;
    /// <summary>
    /// Island number of the landing island in Visit.Island. CanRunTogether treats it as clashing
    /// with itself and also with island 1.
    /// </summary>
    internal const int LandingIsland = 3;

    /// <summary>
    /// Number of curve samples produced per waypoint segment. A path with n waypoints yields (n −
    /// 1) × 32 + 1 samples, so raising it costs memory for all 146 presets at start-up and adds a
    /// step or two to Sample's binary search.
    /// </summary>
    private const int Subdivisions = 32;
    /// <summary>
    /// Smallest allowed distance, in map units, between two routes' positions at the same age.
    /// CanRunTogether compares squared distances against 160 × 160 = 25600.
    /// </summary>
    private const float MinimumPairSeparation = 160f;
    /// <summary>
    /// Upper bound, in seconds, on the gap between ages at which CanRunTogether compares two
    /// routes. The real gap is the shared lifetime cut into whole steps, so it is never larger than
    /// 0.1.
    /// </summary>
    private const double PairSampleStep = 0.1d;

    /// <summary>
    /// Built eagerly the first time the class is touched, before the pool fields below; slot i
    /// holds route id i + 1. The pools only read constants, so this field order creates no
    /// dependency between them.
    /// </summary>
    private static readonly Preset[] Presets = BuildPresets();

    /// <summary>
    /// Ids 1–46 followed by 97–121: the 71 short and medium routes, in id order.
    /// </summary>
    private static readonly int[] ShortAndMediumRoutes = Enumerable.Range(1, ShortRouteCount)
        .Concat(Enumerable.Range(FirstMediumRoute, MediumRouteCount)).ToArray();

    /// <summary>
    /// Ids 47–96 followed by 122–146: the 75 long and extra-long routes. Together with the array
    /// above, every id from 1 to 146 appears in exactly one pool.
    /// </summary>
    private static readonly int[] LongRoutes = Enumerable.Range(FirstLongRoute, LongRouteCount)
        .Concat(Enumerable.Range(FirstExtraLongRoute, ExtraLongRouteCount)).ToArray();

    /// <summary>
    /// One scheduled contact between a route and an island: which island, and at what route age.
    /// The fields are read-only, so the read-only Visits list cannot be changed through its
    /// elements either.
    /// </summary>
    internal readonly struct Visit
    {
        /// <summary>
        /// Island number as used in the contact tuples: 0 to 3 in the tables here, with 3 being
        /// LandingIsland.
        /// </summary>
        internal readonly int Island;
        /// <summary>
        /// Seconds since the route started, on the same clock as Sample's age and LifeSeconds. It
        /// is also the knot time at which the route's distance schedule passes the contact's
        /// distance.
        /// </summary>
        internal readonly double ContactAt;

        internal Visit(int island, double contactAt)
        {
            Island = island;
            ContactAt = contactAt;
        }
    }

    /// <summary>
    /// Maps a one-based route id to its preset. Ids outside 1 to 146 index outside the array and
    /// throw IndexOutOfRangeException. Every call for the same id returns the same Preset instance.
    /// </summary>
    internal static Preset Get(int routeId) => Presets[routeId - 1];

    /// <summary>
    /// Hands out one of the two shared pool arrays itself, not a copy, so every caller sees the
    /// same instance. True selects the long and extra-long ids, false the short and medium ids.
    /// </summary>
    internal static IReadOnlyList<int> AutomaticPool(bool longRoute) =>
        longRoute ? LongRoutes : ShortAndMediumRoutes;

    /// <summary>
    /// Decides whether two routes may be active together. They must be different routes, must not
    /// contact the same island or the island-3/island-1 pair, and must stay at least
    /// MinimumPairSeparation apart at every sampled age while both are alive. Ages are compared one
    /// to one, so the check assumes both routes start at the same moment.
    /// </summary>
    internal static bool CanRunTogether(int firstRoute, int secondRoute)
    {
        // A route paired with itself would also fail every later test, since it shares its islands
        // and sits at distance zero from itself; returning here skips the sampling.
        if (firstRoute == secondRoute)
        {
            return false;
        }

        // Both ids go through Get, so an id outside 1 to 146 throws here instead of producing
        // false.
        var first = Get(firstRoute);
        var second = Get(secondRoute);
        // && binds tighter than ||, so this matches a shared island, or island 3 on one side with
        // island 1 on the other, in either order. Every pair of visits is compared. Routes with no
        // visits pass this test untouched and are judged by distance alone.
        if (first.Visits.Any(a => second.Visits.Any(b =>
                a.Island == b.Island || a.Island == LandingIsland && b.Island == 1 ||
                b.Island == LandingIsland && a.Island == 1)))
        {
            return false;
        }

        // Only the overlap in lifetimes is checked: after the shorter route reaches its
        // LifeSeconds the pair no longer coexists, so later ages are not compared.
        var end = Math.Min(first.LifeSeconds, second.LifeSeconds);
        // Whole steps covering the overlap at no more than 0.1 s each. An overlap of 26.25 s gives
        // ceil(262.5) = 263 steps, so 264 ages are sampled about 0.0998 s apart.
        var steps = (int)Math.Ceiling(end / PairSampleStep);
        // The bound is inclusive, so both age 0 and the final age of the overlap are tested; the
        // start points alone can reject a pair.
        for (var step = 0; step <= steps; step++)
        {
            // Each age comes from the step index rather than from adding 0.1 repeatedly, so
            // rounding does not build up and the last sample falls on end.
            var age = end * step / steps;
            // Squared distances avoid a square root per sample. Item1 is the Position half of
            // Sample's tuple; headings play no part in the check.
            if (Vector2.DistanceSquared(first.Sample(age).Item1, second.Sample(age).Item1) <
                MinimumPairSeparation * MinimumPairSeparation)
            {
                // One sample closer than 160 units is enough to reject the pair, so the loop stops
                // at the first conflict.
                return false;
            }
        }

        // Reached only when no island conflict was found and every sampled age kept the two
        // positions at least 160 apart.
        return true;
    }

    /// <summary>
    /// Returns the waypoints in the opposite order, for a route that runs the same path backwards.
    /// Tangent gives each point the negated direction when the list is reversed, so the reversed
    /// list yields the same sampled curve, up to float rounding, traced from the other end.
    /// </summary>
    private static Vector2[] Reverse(Vector2[] original)
    {
        // Clone first so the local array passed unreversed to the neighbouring preset keeps its
        // forward order.
        var result = (Vector2[])original.Clone();
        Array.Reverse(result);
        return result;
    }

    /// <summary>
    /// Assembles the id-ordered table. Each block is copied to slot (first id − 1): short at 0,
    /// long at 46, medium at 96 and extra long at 121. The builders return 46, 50, 25 and 25
    /// presets, so the four blocks fill all 146 slots with no gap and no overlap.
    /// </summary>
    private static Preset[] BuildPresets()
    {
        // Sized by Count. A block larger than the space left would make CopyTo throw, and a block
        // larger than its own range would overwrite the start of the next block.
        var presets = new Preset[Count];
        BuildShortPresets().CopyTo(presets, 0);
        // ShortRouteCount doubles as the first long slot because long ids begin right after the
        // short ones.
        BuildLongPresets().CopyTo(presets, ShortRouteCount);
        // 96 and 121 are FirstMediumRoute − 1 and FirstExtraLongRoute − 1 written as literals;
        // they have to change together with those constants.
        BuildMediumPresets().CopyTo(presets, 96);
        BuildExtraLongPresets().CopyTo(presets, 121);
        return presets;
    }

    /// <summary>
    /// Builds ids 1 to 46 with the constructor that takes a first and last contact time and lets
    /// Schedule spread the contacts between them. Single-island routes come first, then routes
    /// linking islands 0, 1 and 2, then repeated sweeps over one island, and from id 33 the routes
    /// that touch the landing island.
    /// </summary>
    private static Preset[] BuildShortPresets()
    {
        // Shared waypoint lists: each local below feeds one preset as given and the next preset
        // through Reverse, so the pair runs one path in both directions. Contact distances are
        // listed separately for each direction, measured along that direction's own curve. This
        // one has nine waypoints, giving 8 × 32 + 1 = 257 samples.
        var mainEastShore = new[]
        {
            new Vector2(88f, 108f), new Vector2(67f, 97f), new Vector2(47f, 86f),
            new Vector2(33f, 68f), new Vector2(35f, 47f), new Vector2(44f, 29f),
            new Vector2(52f, 10f), new Vector2(62f, -12f), new Vector2(76f, -34f)
        };
        // Nine waypoints and 257 samples; the forward preset contacts island 0 then island 2, the
        // reversed one island 2 then island 0.
        var mainNorthHeadland = new[]
        {
            new Vector2(63f, 152f), new Vector2(40f, 138f), new Vector2(14f, 126f),
            new Vector2(-10f, 123f), new Vector2(-32f, 126f), new Vector2(-48f, 139f),
            new Vector2(-64f, 157f), new Vector2(-78f, 181f), new Vector2(-93f, 207f)
        };
        // Ten waypoints, so 9 × 32 + 1 = 289 samples; it links islands 0 and 1 in both directions.
        var mainSouthBaySweep = new[]
        {
            new Vector2(-70f, 18f), new Vector2(-51f, 29f), new Vector2(-34f, 49f),
            new Vector2(-16f, 61f), new Vector2(7f, 64f), new Vector2(29f, 55f),
            new Vector2(42f, 38f), new Vector2(51f, 17f), new Vector2(71f, 5f),
            new Vector2(96f, 3f)
        };
        // Thirteen waypoints and 385 samples; the forward preset visits islands 1, 0 and 2, and
        // its middle contact time comes from Schedule's distance interpolation.
        var mainEastLine = new[]
        {
            new Vector2(84f, 60f), new Vector2(72f, 53f), new Vector2(59f, 44f),
            new Vector2(52f, 33f), new Vector2(45f, 34f), new Vector2(32f, 49f),
            new Vector2(15f, 67f), new Vector2(-2f, 87f), new Vector2(-22f, 108f),
            new Vector2(-46f, 132f), new Vector2(-65f, 148f), new Vector2(-87f, 167f),
            new Vector2(-107f, 184f)
        };
        // Twelve waypoints and 353 samples, another path through islands 1, 0 and 2 run in both
        // directions.
        var mainWestLine = new[]
        {
            new Vector2(81f, -16f), new Vector2(63f, -5f), new Vector2(49f, 12f), new Vector2(36f, 31f),
            new Vector2(25f, 53f), new Vector2(4f, 77f), new Vector2(-18f, 98f), new Vector2(-37f, 116f),
            new Vector2(-52f, 133f), new Vector2(-66f, 152f), new Vector2(-86f, 173f), new Vector2(-111f, 185f)
        };
        // Twelve waypoints and 353 samples; the third island 1–0–2 path, again used forward and
        // reversed.
        var mainMiddleLine = new[]
        {
            new Vector2(83f, 48f), new Vector2(66f, 40f), new Vector2(55f, 31f), new Vector2(45f, 31f),
            new Vector2(35f, 47f), new Vector2(16f, 67f), new Vector2(-4f, 91f), new Vector2(-27f, 112f),
            new Vector2(-44f, 127f), new Vector2(-58f, 142f), new Vector2(-76f, 158f), new Vector2(-100f, 164f)
        };
        // Eleven waypoints and 321 samples, linking the landing island and island 0.
        var landingAtollHopper = new[]
        {
            new Vector2(-26f, -67f), new Vector2(-17f, -50f), new Vector2(-7f, -32f),
            new Vector2(1f, -10f), new Vector2(7f, 12f), new Vector2(9f, 36f),
            new Vector2(13f, 60f), new Vector2(19f, 82f), new Vector2(27f, 109f),
            new Vector2(40f, 133f), new Vector2(61f, 150f)
        };
        // Nine waypoints and 257 samples, linking the landing island and island 1.
        var landingAtollSweep = new[]
        {
            new Vector2(-61f, -39f), new Vector2(-41f, -32f), new Vector2(-21f, -22f),
            new Vector2(-1f, -12f), new Vector2(18f, -6f), new Vector2(33f, 3f),
            new Vector2(50f, 17f), new Vector2(68f, 29f), new Vector2(92f, 35f)
        };
        // Nine waypoints and 257 samples, a second path between the landing island and island 1.
        var landingNorthHopper = new[]
        {
            new Vector2(-53f, 26f), new Vector2(-34f, 24f), new Vector2(-19f, 16f), new Vector2(-6f, 6f),
            new Vector2(12f, 7f), new Vector2(31f, 12f), new Vector2(47f, 19f), new Vector2(69f, 19f), new Vector2(94f, 12f)
        };
        // Thirteen waypoints and 385 samples; the forward preset visits islands 3, 0 and 2 in that
        // order.
        var landingMainHopper = new[]
        {
            new Vector2(-12f, -82f), new Vector2(-5f, -61f), new Vector2(2f, -40f),
            new Vector2(7f, -16f), new Vector2(10f, 8f), new Vector2(10f, 32f),
            new Vector2(6f, 57f), new Vector2(-4f, 78f), new Vector2(-20f, 106f),
            new Vector2(-40f, 127f), new Vector2(-57f, 147f), new Vector2(-74f, 165f),
            new Vector2(-96f, 183f)
        };
        // Fourteen waypoints and 417 samples; the forward preset visits islands 1, 3 and 0.
        var islandOneEastHook = new[]
        {
            new Vector2(88f, 45f), new Vector2(68f, 35f), new Vector2(51f, 23f),
            new Vector2(38f, 13f), new Vector2(24f, 8f), new Vector2(8f, 4f),
            new Vector2(-7f, 5f), new Vector2(-17f, 23f), new Vector2(-20f, 46f),
            new Vector2(-19f, 70f), new Vector2(-14f, 94f), new Vector2(-6f, 119f),
            new Vector2(7f, 148f), new Vector2(18f, 168f)
        };

        // Each entry gives name, waypoints, LifeSeconds, first contact time, last contact time,
        // then (island, distance along the curve) contacts in travel order. The first entry lives
        // 32 s and touches island 0 once, 48.502 units along its curve, at 7.75 s; with a single
        // contact Schedule ignores the last time.
        return new[]
        {
            new Preset("主岛 · 东岸过滩", new[]
            {
                new Vector2(103f, 78f), new Vector2(76f, 77f), new Vector2(51f, 80f),
                new Vector2(27f, 86f), new Vector2(2f, 98f), new Vector2(-28f, 111f),
                new Vector2(-59f, 119f), new Vector2(-92f, 124f)
            }, 32, 7.75, 7.75, (0, 48.502f)),
            new Preset("主岛 · 西湾斜扫", new[]
            {
                new Vector2(-113f, 91f), new Vector2(-88f, 90f), new Vector2(-60f, 92f),
                new Vector2(-38f, 103f), new Vector2(-9f, 121f), new Vector2(17f, 147f),
                new Vector2(25f, 181f)
            }, 26.75, 6.75, 6.75, (0, 39.841f)),
            new Preset("主岛 · 南湾上行", new[]
            {
                new Vector2(-40f, 20f), new Vector2(-27f, 35f), new Vector2(-14f, 54f),
                new Vector2(-7f, 77f), new Vector2(-2f, 107f), new Vector2(4f, 141f),
                new Vector2(13f, 166f)
            }, 27.75, 6.75, 6.75, (0, 37.714f)),
            new Preset("主岛 · 北岸直下", new[]
            {
                new Vector2(30f, 196f), new Vector2(26f, 172f), new Vector2(22f, 145f),
                new Vector2(20f, 110f), new Vector2(14f, 79f), new Vector2(6f, 52f), new Vector2(-15f, 35f)
            }, 26.75, 8.25, 8.25, (0, 53.627f)),
            new Preset("岛 1 · 北侧水道", new[]
            {
                new Vector2(85f, 57f), new Vector2(69f, 51f), new Vector2(55f, 41f), new Vector2(46f, 26f),
                new Vector2(39f, 12f), new Vector2(31f, -9f), new Vector2(35f, -34f)
            }, 25.75, 9.00, 9.00, (1, 40.643f)),
            new Preset("岛 1 · 东岸横扫", new[]
            {
                new Vector2(111f, 26f), new Vector2(91f, 24f), new Vector2(67f, 22f), new Vector2(51f, 20f),
                new Vector2(42f, 15f), new Vector2(35f, 3f), new Vector2(33f, -20f)
            }, 24.00, 9.25, 9.25, (1, 42.094f)),
            new Preset("岛 1 · 南湾北上", new[]
            {
                new Vector2(57f, -55f), new Vector2(52f, -31f), new Vector2(51f, -12f), new Vector2(53f, 11f),
                new Vector2(54f, 28f), new Vector2(64f, 40f), new Vector2(90f, 50f)
            }, 25.25, 10.00, 10.00, (1, 50.137f)),
            new Preset("岛 1 · 西北斜入", new[]
            {
                new Vector2(-34f, 37f), new Vector2(-13f, 40f), new Vector2(10f, 40f), new Vector2(28f, 37f),
                new Vector2(38f, 28f), new Vector2(51f, 19f), new Vector2(72f, 11f), new Vector2(97f, 10f)
            }, 28.25, 13.00, 13.00, (1, 69.891f)),
            new Preset("岛 2 · 北岸直下", new[]
            {
                new Vector2(-68f, 224f), new Vector2(-66f, 204f), new Vector2(-62f, 178f),
                new Vector2(-62f, 153f), new Vector2(-69f, 130f), new Vector2(-87f, 111f), new Vector2(-110f, 104f)
            }, 25.75, 7.25, 7.25, (2, 41.202f)),
            new Preset("岛 2 · 东北斜入", new[]
            {
                new Vector2(-10f, 201f), new Vector2(-30f, 188f), new Vector2(-46f, 177f),
                new Vector2(-57f, 160f), new Vector2(-71f, 146f), new Vector2(-89f, 141f), new Vector2(-113f, 143f)
            }, 27.00, 10.25, 10.25, (2, 48.486f)),
            new Preset("岛 2 · 西南斜入", new[]
            {
                new Vector2(-115f, 90f), new Vector2(-103f, 106f), new Vector2(-88f, 124f), new Vector2(-71f, 141f), new Vector2(-58f, 158f),
                new Vector2(-52f, 178f), new Vector2(-56f, 205f)
            }, 24.50, 9.25, 9.25, (2, 52.319f)),
            new Preset("岛 2 · 西岸横扫", new[]
            {
                new Vector2(-124f, 156f), new Vector2(-102f, 156f), new Vector2(-84f, 158f), new Vector2(-66f, 159f),
                new Vector2(-46f, 164f), new Vector2(-27f, 174f), new Vector2(-12f, 191f)
            }, 27.25, 8.75, 8.75, (2, 39.205f)),
            new Preset("主岛东岸 → 岛 1", mainEastShore, 27.50, 7.0, 16.25,
                (0, 45.424f), (1, 106.909f)),
            new Preset("岛 1 → 主岛东岸", Reverse(mainEastShore), 28.50, 6.75, 16.0,
                (1, 34.295f), (0, 97.024f)),
            new Preset("主岛北岬 → 岛 2", mainNorthHeadland, 32.00, 6.75, 19.5,
                (0, 20.760f), (2, 113.287f)),
            new Preset("岛 2 → 主岛北岬", Reverse(mainNorthHeadland), 30.75, 6.75, 15.5,
                (2, 34.885f), (0, 97.461f)),
            new Preset("主岛南湾 → 岛 1", mainSouthBaySweep, 30.00, 8.5, 20.5,
                (0, 59.470f), (1, 143.982f)),
            new Preset("岛 1 → 主岛南湾", Reverse(mainSouthBaySweep), 31.50, 6.75, 15.0,
                (1, 28.571f), (0, 88.896f)),
            new Preset("岛 1 → 主岛 → 岛 2 · 东线", mainEastLine, 28.50, 6.75, 16.75,
                (1, 37.933f), (0, 72.947f), (2, 181.519f)),
            new Preset("岛 2 → 主岛 → 岛 1 · 东线", Reverse(mainEastLine), 32.00, 6.75, 26.5,
                (2, 31.695f), (0, 86.894f), (1, 214.195f)),
            new Preset("岛 1 → 主岛 → 岛 2 · 西线", mainWestLine, 32.00, 6.75, 23.5,
                (1, 24.350f), (0, 86.890f), (2, 196.422f)),
            new Preset("岛 2 → 主岛 → 岛 1 · 西线", Reverse(mainWestLine), 32.00, 6.75, 24.5,
                (2, 34.582f), (0, 90.591f), (1, 214.755f)),
            new Preset("岛 1 → 主岛 → 岛 2 · 中线", mainMiddleLine, 32.00, 6.75, 24.0,
                (1, 26.180f), (0, 68.375f), (2, 179.133f)),
            new Preset("岛 2 → 主岛 → 岛 1 · 中线", Reverse(mainMiddleLine), 32.00, 6.75, 26.75,
                (2, 16.618f), (0, 70.431f), (1, 198.407f)),
            new Preset("岛 1 双扫 · 北岬绕回", new[]
            {
                new Vector2(98f, 20f), new Vector2(77f, 20f), new Vector2(57f, 19f), new Vector2(38f, 23f),
                new Vector2(28f, 34f), new Vector2(38f, 44f), new Vector2(59f, 46f), new Vector2(75f, 38f),
                new Vector2(76f, 22f), new Vector2(63f, 10f), new Vector2(43f, 4f), new Vector2(34f, -18f)
            }, 31.75, 6.75, 24.00, (1, 28.907f), (1, 156.375f)),
            new Preset("岛 1 双扫 · 东湾折返", new[]
            {
                new Vector2(57f, -47f), new Vector2(56f, -25f), new Vector2(56f, -3f), new Vector2(58f, 15f),
                new Vector2(67f, 29f), new Vector2(82f, 30f), new Vector2(87f, 16f), new Vector2(77f, 6f),
                new Vector2(61f, 6f), new Vector2(43f, 11f), new Vector2(29f, 25f), new Vector2(14f, 36f)
            }, 32.00, 6.75, 22.25, (1, 41.620f), (1, 134.774f)),
            new Preset("岛 1 三扫 · 东湾双弯", new[]
            {
                new Vector2(101f, 28f), new Vector2(77f, 29f), new Vector2(59f, 28f), new Vector2(45f, 26f),
                new Vector2(34f, 30f), new Vector2(41f, 42f), new Vector2(59f, 43f), new Vector2(70f, 30f),
                new Vector2(63f, 19f), new Vector2(48f, 13f), new Vector2(41f, 1f), new Vector2(52f, -9f),
                new Vector2(66f, -4f), new Vector2(71f, 9f), new Vector2(61f, 16f), new Vector2(47f, 14f),
                new Vector2(32f, 12f), new Vector2(17f, 36f)
            }, 32.00, 6.75, 23.5, (1, 36.537f), (1, 124.126f), (1, 209.308f)),
            new Preset("岛 1 三扫 · 南北折返", new[]
            {
                new Vector2(54f, -47f), new Vector2(53f, -27f), new Vector2(53f, -8f), new Vector2(54f, 8f),
                new Vector2(62f, 22f), new Vector2(72f, 30f), new Vector2(69f, 42f), new Vector2(54f, 43f),
                new Vector2(43f, 34f), new Vector2(43f, 18f), new Vector2(49f, 5f), new Vector2(63f, 0f),
                new Vector2(71f, 8f), new Vector2(66f, 21f), new Vector2(54f, 26f), new Vector2(38f, 30f),
                new Vector2(23f, 40f)
            }, 31.25, 6.75, 23.5, (1, 41.494f), (1, 128.305f), (1, 192.745f)),
            new Preset("岛 2 双扫 · 北岬回卷", new[]
            {
                new Vector2(-120f, 148f), new Vector2(-100f, 149f), new Vector2(-78f, 153f), new Vector2(-57f, 160f),
                new Vector2(-41f, 176f), new Vector2(-49f, 190f), new Vector2(-67f, 193f), new Vector2(-82f, 182f),
                new Vector2(-81f, 165f), new Vector2(-69f, 149f), new Vector2(-63f, 128f), new Vector2(-76f, 117f),
                new Vector2(-95f, 108f)
            }, 32.00, 6.75, 22.25, (2, 32.926f), (2, 157.258f)),
            new Preset("岛 2 双扫 · 西湾折返", new[]
            {
                new Vector2(-71f, 222f), new Vector2(-72f, 202f), new Vector2(-70f, 183f), new Vector2(-68f, 166f),
                new Vector2(-74f, 150f), new Vector2(-89f, 139f), new Vector2(-103f, 145f), new Vector2(-103f, 159f),
                new Vector2(-91f, 167f), new Vector2(-74f, 166f), new Vector2(-59f, 161f), new Vector2(-39f, 163f),
                new Vector2(-19f, 177f)
            }, 31.50, 6.75, 22.25, (2, 40.307f), (2, 146.872f)),
            new Preset("岛 2 三扫 · 东西折返", new[]
            {
                new Vector2(-120f, 154f), new Vector2(-98f, 154f), new Vector2(-80f, 155f), new Vector2(-61f, 163f),
                new Vector2(-43f, 172f), new Vector2(-47f, 189f), new Vector2(-65f, 189f), new Vector2(-77f, 176f),
                new Vector2(-76f, 159f), new Vector2(-67f, 144f), new Vector2(-71f, 131f), new Vector2(-86f, 128f),
                new Vector2(-96f, 140f), new Vector2(-89f, 155f), new Vector2(-76f, 159f), new Vector2(-58f, 157f),
                new Vector2(-37f, 160f), new Vector2(-16f, 172f)
            }, 32.00, 6.75, 24.5, (2, 33.357f), (2, 138.419f), (2, 237.711f)),
            new Preset("岛 2 三扫 · 南北折返", new[]
            {
                new Vector2(-65f, 218f), new Vector2(-66f, 199f), new Vector2(-63f, 182f), new Vector2(-59f, 163f),
                new Vector2(-65f, 146f), new Vector2(-78f, 133f), new Vector2(-95f, 134f), new Vector2(-100f, 148f),
                new Vector2(-89f, 157f), new Vector2(-73f, 158f), new Vector2(-55f, 153f), new Vector2(-40f, 151f),
                new Vector2(-28f, 163f), new Vector2(-34f, 178f), new Vector2(-50f, 181f), new Vector2(-64f, 170f),
                new Vector2(-67f, 154f), new Vector2(-65f, 134f), new Vector2(-79f, 115f), new Vector2(-98f, 109f)
            }, 32.00, 6.75, 23.75, (2, 35.184f), (2, 144.276f), (2, 246.398f)),
            new Preset("降落岛 · 西岸横扫", new[]
            {
                new Vector2(-69f, -4f), new Vector2(-48f, -4f), new Vector2(-28f, -5f), new Vector2(-11f, -7f),
                new Vector2(5f, -14f), new Vector2(20f, -23f), new Vector2(39f, -26f), new Vector2(58f, -24f)
            }, 24.50, 8.25, 8.25, (3, 44.136f)),
            new Preset("降落岛 · 南岸上行", new[]
            {
                new Vector2(12f, -90f), new Vector2(9f, -70f), new Vector2(5f, -48f), new Vector2(2f, -27f),
                new Vector2(1f, -8f), new Vector2(-4f, 12f), new Vector2(-17f, 28f), new Vector2(-35f, 37f)
            }, 26.75, 8.25, 8.25, (3, 43.962f)),
            new Preset("降落岛 · 北湾斜入", new[]
            {
                new Vector2(-43f, 39f), new Vector2(-27f, 31f), new Vector2(-13f, 20f), new Vector2(-4f, 5f),
                new Vector2(2f, -13f), new Vector2(11f, -33f), new Vector2(30f, -52f), new Vector2(48f, -60f)
            }, 26.25, 6.75, 6.75, (3, 35.205f)),
            new Preset("降落岛 · 东岸横扫", new[]
            {
                new Vector2(70f, -20f), new Vector2(47f, -19f), new Vector2(25f, -16f), new Vector2(10f, -9f),
                new Vector2(-8f, -5f), new Vector2(-29f, -8f), new Vector2(-49f, -20f), new Vector2(-63f, -34f)
            }, 26.75, 8.0, 8.0, (3, 43.285f)),
            new Preset("降落岛 → 主岛南湾", landingAtollHopper, 32.00, 6.75, 18.25,
                (3, 24.158f), (0, 123.274f)),
            new Preset("主岛南湾 → 降落岛", Reverse(landingAtollHopper), 32.00, 6.75, 21.0,
                (0, 17.097f), (3, 142.867f)),
            new Preset("降落岛 → 岛 1 · 南线", landingAtollSweep, 26.25, 6.75, 16.25,
                (3, 40.104f), (1, 104.033f)),
            new Preset("岛 1 → 降落岛 · 南线", Reverse(landingAtollSweep), 27.25, 6.75, 13.75,
                (1, 27.728f), (3, 76.756f)),
            new Preset("降落岛 → 岛 1 · 北线", landingNorthHopper, 24.75, 6.75, 14.25,
                (3, 35.302f), (1, 85.366f)),
            new Preset("岛 1 → 降落岛 · 北线", Reverse(landingNorthHopper), 26.00, 6.75, 14.25,
                (1, 25.893f), (3, 76.622f)),
            new Preset("降落岛 → 主岛 → 岛 2", landingMainHopper, 32.00, 6.75, 24.00,
                (3, 35.355f), (0, 134.551f), (2, 231.344f)),
            new Preset("岛 2 → 主岛 → 降落岛", Reverse(landingMainHopper), 32.00, 6.75, 22.50,
                (2, 20.653f), (0, 78.711f), (3, 199.790f)),
            new Preset("岛 1 → 降落岛 → 主岛", islandOneEastHook, 32.00, 6.75, 19.5,
                (1, 28.946f), (3, 76.674f), (0, 157.008f)),
            new Preset("主岛 → 降落岛 → 岛 1", Reverse(islandOneEastHook), 32.00, 6.75, 24.5,
                (0, 29.351f), (3, 157.170f), (1, 207.403f))
        };
    }

    /// <summary>
    /// Builds ids 47 to 96 with the constructor that takes each contact's time directly as the
    /// third tuple element. The first entry lives 52 s and is scheduled to be 116.205 units along
    /// its path, touching island 0, 21 s after it starts.
    /// </summary>
    private static Preset[] BuildLongPresets()
    {
        return new[]
        {
            new Preset("主岛 · 东岸远海斜切", new[]
            {
                new Vector2(167f, 45f), new Vector2(147f, 60f), new Vector2(126f, 69f),
                new Vector2(103f, 71f), new Vector2(76f, 69f), new Vector2(50f, 72f),
                new Vector2(24f, 78f), new Vector2(-1f, 91f), new Vector2(-30f, 104f),
                new Vector2(-60f, 113f), new Vector2(-93f, 119f), new Vector2(-98f, 119f),
                new Vector2(-103f, 116f)
            }, 52.00, (0, 116.205f, 21.00d)),
            new Preset("主岛 · 西外海回扫", new[]
            {
                new Vector2(-191f, 162f), new Vector2(-168f, 128f), new Vector2(-142f, 108f),
                new Vector2(-113f, 100f), new Vector2(-88f, 99f), new Vector2(-62f, 101f),
                new Vector2(-42f, 111f), new Vector2(-14f, 127f), new Vector2(11f, 150f),
                new Vector2(19f, 182f), new Vector2(27f, 201f), new Vector2(39f, 216f)
            }, 56.00, (0, 144.990f, 24.00d)),
            new Preset("主岛 · 北岬长弧", new[]
            {
                new Vector2(71f, 253f), new Vector2(45f, 238f), new Vector2(28f, 220f),
                new Vector2(20f, 198f), new Vector2(17f, 173f), new Vector2(14f, 146f),
                new Vector2(13f, 111f), new Vector2(9f, 80f), new Vector2(2f, 55f),
                new Vector2(-18f, 39f), new Vector2(-39f, 31f), new Vector2(-68f, 37f)
            }, 52.00, (0, 135.399f, 23.00d)),
            new Preset("岛 1 · 东外海兜转", new[]
            {
                new Vector2(172f, 59f), new Vector2(154f, 40f), new Vector2(134f, 28f),
                new Vector2(111f, 22f), new Vector2(91f, 20f), new Vector2(68f, 17f),
                new Vector2(53f, 14f), new Vector2(47f, 10f), new Vector2(42f, 1f),
                new Vector2(40f, -21f), new Vector2(35f, -50f), new Vector2(24f, -76f), new Vector2(9f, -100f)
            }, 48.00, (1, 115.557f, 21.00d)),
            new Preset("岛 1 · 南湾长弧", new[]
            {
                new Vector2(110f, -124f), new Vector2(86f, -105f), new Vector2(70f, -81f), new Vector2(61f, -54f),
                new Vector2(57f, -30f), new Vector2(57f, -12f), new Vector2(60f, 10f), new Vector2(61f, 25f),
                new Vector2(68f, 33f), new Vector2(93f, 42f), new Vector2(118f, 49f), new Vector2(143f, 50f),
                new Vector2(167f, 46f)
            }, 52.00, (1, 137.622f, 25.00d)),
            new Preset("岛 1 · 北侧远扫", new[]
            {
                new Vector2(182f, 47f), new Vector2(149f, 58f), new Vector2(118f, 59f), new Vector2(88f, 50f),
                new Vector2(73f, 43f), new Vector2(62f, 35f), new Vector2(54f, 22f), new Vector2(47f, 8f),
                new Vector2(39f, -10f), new Vector2(42f, -33f), new Vector2(39f, -61f), new Vector2(24f, -89f), new Vector2(-3f, -116f)
            }, 52.00, (1, 128.764f, 23.00d)),
            new Preset("岛 2 · 北外海回卷", new[]
            {
                new Vector2(-107f, 294f), new Vector2(-92f, 273f), new Vector2(-81f, 250f), new Vector2(-75f, 223f),
                new Vector2(-72f, 203f), new Vector2(-67f, 178f), new Vector2(-66f, 154f), new Vector2(-73f, 132f),
                new Vector2(-89f, 115f), new Vector2(-111f, 109f), new Vector2(-141f, 111f), new Vector2(-173f, 133f)
            }, 52.00, (2, 120.305f, 23.00d)),
            new Preset("岛 2 · 西岸长扫", new[]
            {
                new Vector2(-201f, 124f), new Vector2(-178f, 138f), new Vector2(-152f, 146f), new Vector2(-124f, 150f),
                new Vector2(-102f, 151f), new Vector2(-84f, 154f), new Vector2(-65f, 156f), new Vector2(-45f, 161f),
                new Vector2(-25f, 172f), new Vector2(-9f, 189f), new Vector2(3f, 209f), new Vector2(7f, 234f), new Vector2(2f, 264f)
            }, 52.00, (2, 119.860f, 23.00d)),
            new Preset("岛 2 · 东北外海斜切", new[]
            {
                new Vector2(79f, 213f), new Vector2(46f, 220f), new Vector2(16f, 217f), new Vector2(-12f, 205f),
                new Vector2(-33f, 192f), new Vector2(-50f, 181f), new Vector2(-62f, 164f), new Vector2(-74f, 151f),
                new Vector2(-89f, 147f), new Vector2(-113f, 148f), new Vector2(-142f, 156f), new Vector2(-168f, 176f), new Vector2(-191f, 210f)
            }, 56.00, (2, 144.749f, 26.00d)),
            new Preset("降落岛 · 西南海长扫", new[]
            {
                new Vector2(-144f, -50f), new Vector2(-122f, -29f), new Vector2(-97f, -15f), new Vector2(-69f, -10f),
                new Vector2(-48f, -9f), new Vector2(-28f, -9f), new Vector2(-12f, -11f), new Vector2(3f, -17f),
                new Vector2(19f, -27f), new Vector2(39f, -31f), new Vector2(59f, -29f), new Vector2(79f, -22f),
                new Vector2(97f, -7f), new Vector2(113f, 17f)
            }, 52.00, (3, 132.293f, 24.00d)),
            new Preset("降落岛 · 南湾长弧", new[]
            {
                new Vector2(55f, -157f), new Vector2(39f, -137f), new Vector2(27f, -115f), new Vector2(20f, -89f),
                new Vector2(16f, -69f), new Vector2(11f, -47f), new Vector2(7f, -26f), new Vector2(5f, -7f),
                new Vector2(0f, 14f), new Vector2(-15f, 31f), new Vector2(-33f, 41f), new Vector2(-57f, 50f), new Vector2(-81f, 52f)
            }, 52.00, (3, 126.496f, 24.00d)),
            new Preset("降落岛 · 西外海折入北湾", new[]
            {
                new Vector2(-106f, 138f), new Vector2(-100f, 100f), new Vector2(-87f, 70f), new Vector2(-70f, 47f),
                new Vector2(-47f, 31f), new Vector2(-32f, 24f), new Vector2(-19f, 14f), new Vector2(-11f, 2f),
                new Vector2(-4f, -15f), new Vector2(6f, -36f), new Vector2(27f, -56f), new Vector2(46f, -64f), new Vector2(67f, -83f),
                new Vector2(78f, -116f)
            }, 56.00, (3, 158.221f, 26.00d)),
            new Preset("主岛 → 岛 1 · 东海长线", new[]
            {
                new Vector2(130f, 124f), new Vector2(107f, 123f), new Vector2(84f, 115f), new Vector2(63f, 104f),
                new Vector2(41f, 93f), new Vector2(25f, 71f), new Vector2(27f, 45f), new Vector2(37f, 26f),
                new Vector2(46f, 7f), new Vector2(57f, -15f), new Vector2(72f, -36f), new Vector2(84f, -64f), new Vector2(82f, -97f)
            }, 52.00, (0, 90.750f, 16.00d), (1, 163.904f, 28.00d)),
            new Preset("岛 1 → 主岛 · 东海回卷", new[]
            {
                new Vector2(123f, -58f), new Vector2(91f, -53f), new Vector2(71f, -37f), new Vector2(57f, -15f),
                new Vector2(47f, 8f), new Vector2(40f, 27f), new Vector2(31f, 46f), new Vector2(30f, 69f),
                new Vector2(45f, 88f), new Vector2(66f, 99f), new Vector2(87f, 111f), new Vector2(105f, 128f), new Vector2(115f, 152f)
            }, 52.00, (1, 94.900f, 15.00d), (0, 155.904f, 28.00d)),
            new Preset("主岛 → 岛 1 · 南岬长线", new[]
            {
                new Vector2(-99f, -5f), new Vector2(-88f, 11f), new Vector2(-73f, 23f), new Vector2(-55f, 34f),
                new Vector2(-38f, 53f), new Vector2(-18f, 66f), new Vector2(8f, 69f), new Vector2(32f, 58f),
                new Vector2(45f, 40f), new Vector2(53f, 19f), new Vector2(72f, 8f), new Vector2(96f, 6f), new Vector2(122f, -2f),
                new Vector2(145f, -22f), new Vector2(165f, -54f)
            }, 56.00, (0, 91.399f, 16.00d), (1, 190.320f, 31.00d)),
            new Preset("岛 1 → 主岛 · 南岬回卷", new[]
            {
                new Vector2(157f, 20f), new Vector2(138f, 13f), new Vector2(118f, 10f), new Vector2(97f, 11f),
                new Vector2(74f, 14f), new Vector2(58f, 23f), new Vector2(50f, 43f), new Vector2(35f, 62f),
                new Vector2(8f, 72f), new Vector2(-19f, 68f), new Vector2(-38f, 54f), new Vector2(-54f, 33f),
                new Vector2(-72f, 22f), new Vector2(-80f, 15f), new Vector2(-86f, 7f)
            }, 56.00, (1, 89.811f, 16.00d), (0, 140.526f, 29.00d)),
            new Preset("主岛 → 岛 2 · 北海长线", new[]
            {
                new Vector2(142f, 147f), new Vector2(115f, 154f), new Vector2(90f, 153f), new Vector2(67f, 145f),
                new Vector2(43f, 132f), new Vector2(16f, 120f), new Vector2(-10f, 118f), new Vector2(-34f, 122f),
                new Vector2(-51f, 135f), new Vector2(-68f, 154f), new Vector2(-84f, 178f), new Vector2(-100f, 203f),
                new Vector2(-112f, 217f), new Vector2(-126f, 226f)
            }, 56.00, (0, 95.959f, 16.00d), (2, 199.147f, 34.00d)),
            new Preset("岛 2 → 主岛 · 北海回卷", new[]
            {
                new Vector2(-140f, 248f), new Vector2(-117f, 240f), new Vector2(-99f, 228f), new Vector2(-86f, 211f),
                new Vector2(-71f, 185f), new Vector2(-57f, 162f), new Vector2(-42f, 145f), new Vector2(-29f, 133f),
                new Vector2(-10f, 130f), new Vector2(12f, 131f), new Vector2(38f, 142f), new Vector2(61f, 155f),
                new Vector2(81f, 173f), new Vector2(92f, 200f)
            }, 56.00, (2, 100.980f, 17.00d), (0, 169.847f, 31.00d)),
            new Preset("主岛 → 岛 2 · 西岬长线", new[]
            {
                new Vector2(118f, 200f), new Vector2(105f, 179f), new Vector2(88f, 161f), new Vector2(67f, 145f),
                new Vector2(44f, 131f), new Vector2(16f, 120f), new Vector2(-10f, 117f), new Vector2(-34f, 121f),
                new Vector2(-51f, 136f), new Vector2(-67f, 155f), new Vector2(-81f, 179f), new Vector2(-97f, 205f),
                new Vector2(-98f, 209f), new Vector2(-98f, 214f)
            }, 52.00, (0, 94.575f, 17.00d), (2, 198.373f, 35.00d)),
            new Preset("岛 2 → 主岛 · 东北长线", new[]
            {
                new Vector2(-147f, 231f), new Vector2(-120f, 221f), new Vector2(-102f, 202f), new Vector2(-86f, 176f),
                new Vector2(-71f, 152f), new Vector2(-53f, 134f), new Vector2(-34f, 120f), new Vector2(-10f, 118f),
                new Vector2(15f, 121f), new Vector2(42f, 134f), new Vector2(66f, 147f), new Vector2(71f, 149f), new Vector2(76f, 149f)
            }, 52.00, (2, 95.148f, 16.00d), (0, 151.622f, 30.00d)),
            new Preset("降落岛 → 主岛 · 南北长线", new[]
            {
                new Vector2(-13f, -123f), new Vector2(-24f, -94f), new Vector2(-20f, -70f), new Vector2(-11f, -53f),
                new Vector2(0f, -35f), new Vector2(8f, -12f), new Vector2(13f, 11f), new Vector2(15f, 35f), new Vector2(18f, 59f),
                new Vector2(23f, 81f), new Vector2(30f, 108f), new Vector2(43f, 131f), new Vector2(63f, 147f), new Vector2(69f, 156f),
                new Vector2(70f, 170f)
            }, 56.00, (3, 82.244f, 13.00d), (0, 181.168f, 33.00d)),
            new Preset("主岛 → 降落岛 · 南北回卷", new[]
            {
                new Vector2(100f, 194f), new Vector2(92f, 176f), new Vector2(80f, 160f), new Vector2(65f, 145f),
                new Vector2(45f, 129f), new Vector2(34f, 106f), new Vector2(28f, 80f), new Vector2(22f, 58f), new Vector2(18f, 35f),
                new Vector2(16f, 10f), new Vector2(8f, -12f), new Vector2(-1f, -35f), new Vector2(-12f, -53f), new Vector2(-22f, -69f),
                new Vector2(-32f, -77f), new Vector2(-49f, -80f)
            }, 56.00, (0, 78.012f, 14.00d), (3, 207.223f, 36.00d)),
            new Preset("降落岛 → 岛 1 · 双岛升空", new[]
            {
                new Vector2(-155f, -15f), new Vector2(-121f, -38f), new Vector2(-89f, -48f), new Vector2(-59f, -44f),
                new Vector2(-39f, -37f), new Vector2(-18f, -27f), new Vector2(1f, -17f), new Vector2(20f, -11f),
                new Vector2(36f, -1f), new Vector2(52f, 14f), new Vector2(69f, 26f), new Vector2(93f, 32f), new Vector2(117f, 47f),
                new Vector2(134f, 79f)
            }, 52.00, (3, 143.055f, 22.00d), (1, 211.834f, 31.00d)),
            new Preset("岛 1 → 降落岛 · 双岛升空", new[]
            {
                new Vector2(166f, 103f), new Vector2(151f, 81f), new Vector2(133f, 63f), new Vector2(113f, 50f),
                new Vector2(90f, 42f), new Vector2(65f, 36f), new Vector2(46f, 22f), new Vector2(30f, 7f), new Vector2(16f, -2f),
                new Vector2(-2f, -8f), new Vector2(-23f, -19f), new Vector2(-42f, -29f), new Vector2(-62f, -35f), new Vector2(-73f, -43f),
                new Vector2(-81f, -59f)
            }, 52.00, (1, 130.423f, 22.00d), (3, 177.851f, 31.00d)),
            new Preset("降落岛 → 岛 2 · 西外海", new[]
            {
                new Vector2(-56f, -98f), new Vector2(-34f, -87f), new Vector2(-24f, -71f), new Vector2(-18f, -46f),
                new Vector2(-16f, -27f), new Vector2(-18f, -8f), new Vector2(-33f, 12f), new Vector2(-60f, 36f), new Vector2(-81f, 58f),
                new Vector2(-96f, 78f), new Vector2(-110f, 99f), new Vector2(-113f, 127f), new Vector2(-95f, 144f), new Vector2(-76f, 159f),
                new Vector2(-61f, 174f), new Vector2(-41f, 195f), new Vector2(-20f, 214f)
            }, 64.00, (3, 70.522f, 11.00d), (2, 313.419f, 50.00d)),
            new Preset("岛 2 → 降落岛 · 西外海", new[]
            {
                new Vector2(-13f, 226f), new Vector2(-14f, 218f), new Vector2(-18f, 212f), new Vector2(-38f, 192f), new Vector2(-58f, 172f),
                new Vector2(-74f, 157f), new Vector2(-94f, 143f), new Vector2(-112f, 127f), new Vector2(-111f, 99f), new Vector2(-98f, 77f),
                new Vector2(-83f, 56f), new Vector2(-62f, 34f), new Vector2(-35f, 10f), new Vector2(-19f, -8f), new Vector2(-16f, -27f),
                new Vector2(-16f, -46f), new Vector2(-21f, -71f), new Vector2(-22f, -73f), new Vector2(-23f, -75f)
            }, 64.00, (2, 65.070f, 11.00d), (3, 298.826f, 50.00d)),
            new Preset("岛 1 → 主岛 → 岛 2 · 东岸长线", new[]
            {
                new Vector2(128f, 50f), new Vector2(106f, 58f), new Vector2(88f, 54f), new Vector2(76f, 47f), new Vector2(65f, 38f),
                new Vector2(56f, 27f), new Vector2(41f, 29f), new Vector2(28f, 45f), new Vector2(11f, 64f), new Vector2(-5f, 84f),
                new Vector2(-25f, 105f), new Vector2(-48f, 129f), new Vector2(-67f, 145f), new Vector2(-90f, 164f), new Vector2(-110f, 180f),
                new Vector2(-117f, 191f), new Vector2(-117f, 207f)
            }, 56.00, (1, 75.962f, 12.00d), (0, 125.766f, 21.00d), (2, 234.085f, 38.00d)),
            new Preset("岛 2 → 主岛 → 岛 1 · 东岸长线", new[]
            {
                new Vector2(-122f, 215f), new Vector2(-122f, 192f), new Vector2(-113f, 177f), new Vector2(-93f, 160f),
                new Vector2(-70f, 142f), new Vector2(-50f, 127f), new Vector2(-26f, 104f), new Vector2(-6f, 84f), new Vector2(12f, 64f),
                new Vector2(29f, 46f), new Vector2(42f, 30f), new Vector2(56f, 28f), new Vector2(64f, 39f), new Vector2(77f, 46f),
                new Vector2(89f, 52f), new Vector2(101f, 55f), new Vector2(115f, 52f)
            }, 56.00, (2, 75.384f, 12.00d), (0, 125.443f, 22.00d), (1, 249.605f, 41.00d)),
            new Preset("岛 1 → 主岛 → 岛 2 · 西岸长线", new[]
            {
                new Vector2(102f, -57f), new Vector2(94f, -35f), new Vector2(79f, -20f), new Vector2(60f, -8f),
                new Vector2(46f, 10f), new Vector2(33f, 29f), new Vector2(22f, 51f), new Vector2(1f, 74f), new Vector2(-22f, 94f),
                new Vector2(-42f, 111f), new Vector2(-58f, 128f), new Vector2(-72f, 147f), new Vector2(-90f, 167f), new Vector2(-114f, 179f),
                new Vector2(-122f, 187f), new Vector2(-125f, 200f)
            }, 60.00, (1, 71.271f, 12.00d), (0, 134.814f, 23.00d), (2, 247.725f, 43.00d)),
            new Preset("岛 2 → 主岛 → 岛 1 · 西岸长线", new[]
            {
                new Vector2(-133f, 222f), new Vector2(-124f, 203f), new Vector2(-109f, 190f), new Vector2(-83f, 177f),
                new Vector2(-63f, 155f), new Vector2(-49f, 135f), new Vector2(-35f, 118f), new Vector2(-16f, 101f), new Vector2(7f, 80f),
                new Vector2(29f, 56f), new Vector2(41f, 34f), new Vector2(54f, 16f), new Vector2(68f, 0f), new Vector2(85f, -10f),
                new Vector2(104f, -14f), new Vector2(126f, -7f)
            }, 60.00, (2, 76.653f, 13.00d), (0, 134.808f, 23.00d), (1, 262.142f, 43.00d)),
            new Preset("岛 1 → 主岛 → 岛 2 · 中海长线", new[]
            {
                new Vector2(112f, 83f), new Vector2(103f, 56f), new Vector2(86f, 42f), new Vector2(69f, 35f),
                new Vector2(57f, 26f), new Vector2(42f, 28f), new Vector2(32f, 45f), new Vector2(14f, 65f), new Vector2(-6f, 89f),
                new Vector2(-29f, 110f), new Vector2(-46f, 124f), new Vector2(-61f, 139f), new Vector2(-78f, 154f), new Vector2(-101f, 159f),
                new Vector2(-114f, 159f), new Vector2(-126f, 153f)
            }, 56.00, (1, 76.781f, 12.00d), (0, 126.018f, 23.00d), (2, 236.730f, 41.00d)),
            new Preset("岛 2 → 主岛 → 岛 1 · 中海长线", new[]
            {
                new Vector2(-145f, 182f), new Vector2(-126f, 166f), new Vector2(-102f, 155f), new Vector2(-81f, 149f),
                new Vector2(-65f, 135f), new Vector2(-51f, 120f), new Vector2(-33f, 105f), new Vector2(-10f, 85f), new Vector2(11f, 62f),
                new Vector2(30f, 43f), new Vector2(42f, 27f), new Vector2(57f, 27f), new Vector2(69f, 36f), new Vector2(85f, 43f),
                new Vector2(95f, 51f), new Vector2(102f, 62f)
            }, 56.00, (2, 66.519f, 12.00d), (0, 114.945f, 22.00d), (1, 238.843f, 42.00d)),
            new Preset("降落岛 → 岛 1 → 主岛 · 东岬长线", new[]
            {
                new Vector2(-69f, -79f), new Vector2(-58f, -75f), new Vector2(-48f, -67f), new Vector2(-29f, -47f),
                new Vector2(-17f, -26f), new Vector2(-6f, -13f), new Vector2(13f, -6f), new Vector2(29f, 3f), new Vector2(43f, 11f),
                new Vector2(56f, 19f), new Vector2(58f, 33f), new Vector2(49f, 47f), new Vector2(38f, 64f), new Vector2(23f, 83f),
                new Vector2(6f, 97f), new Vector2(11f, 114f), new Vector2(17f, 143f), new Vector2(27f, 168f), new Vector2(47f, 191f)
            }, 60.00, (3, 63.080f, 11.00d), (1, 135.428f, 23.00d), (0, 205.987f, 38.00d)),
            new Preset("岛 1 → 降落岛 → 主岛 · 南岬长线", new[]
            {
                new Vector2(116f, 65f), new Vector2(107f, 48f), new Vector2(92f, 37f), new Vector2(72f, 28f), new Vector2(55f, 17f),
                new Vector2(41f, 8f), new Vector2(25f, 3f), new Vector2(8f, -1f), new Vector2(-10f, 1f), new Vector2(-22f, 21f),
                new Vector2(-27f, 46f), new Vector2(-27f, 71f), new Vector2(-23f, 96f), new Vector2(-15f, 123f), new Vector2(-2f, 153f), new Vector2(9f, 173f)
            }, 60.00, (1, 64.878f, 11.00d), (3, 113.373f, 22.00d), (0, 209.182f, 39.00d)),
            new Preset("岛 2 → 主岛 → 降落岛 · 北岬长线", new[]
            {
                new Vector2(-110f, 219f), new Vector2(-103f, 203f), new Vector2(-91f, 189f), new Vector2(-69f, 170f), new Vector2(-52f, 151f),
                new Vector2(-36f, 131f), new Vector2(-16f, 109f), new Vector2(-1f, 80f), new Vector2(10f, 58f), new Vector2(14f, 32f),
                new Vector2(15f, 8f), new Vector2(12f, -17f), new Vector2(8f, -42f), new Vector2(2f, -63f), new Vector2(-5f, -84f)
            }, 60.00, (2, 55.753f, 10.00d), (0, 118.799f, 23.00d), (3, 246.623f, 44.00d)),
            new Preset("降落岛 → 主岛 → 岛 2 · 北岬长线", new[]
            {
                new Vector2(-16f, -97f), new Vector2(-11f, -91f), new Vector2(-7f, -84f), new Vector2(0f, -63f), new Vector2(8f, -42f),
                new Vector2(14f, -17f), new Vector2(19f, 7f), new Vector2(20f, 33f), new Vector2(16f, 60f), new Vector2(6f, 83f),
                new Vector2(-12f, 112f), new Vector2(-33f, 133f), new Vector2(-51f, 153f), new Vector2(-69f, 170f), new Vector2(-92f, 188f),
                new Vector2(-97f, 193f), new Vector2(-99f, 198f)
            }, 60.00, (3, 58.167f, 10.00d), (0, 151.853f, 27.00d), (2, 259.458f, 45.00d)),
            new Preset("降落岛 → 岛 1 → 主岛 → 岛 2", new[]
            {
                new Vector2(-59f, -60f), new Vector2(-57f, -60f), new Vector2(-56f, -59f), new Vector2(-38f, -40f),
                new Vector2(-25f, -20f), new Vector2(-11f, -4f), new Vector2(8f, 5f), new Vector2(23f, 13f), new Vector2(37f, 21f), new Vector2(46f, 26f),
                new Vector2(46f, 28f), new Vector2(38f, 40f), new Vector2(28f, 56f), new Vector2(14f, 74f), new Vector2(-5f, 91f),
                new Vector2(-24f, 112f), new Vector2(-46f, 129f), new Vector2(-64f, 148f), new Vector2(-84f, 168f), new Vector2(-110f, 187f)
            }, 64.00, (3, 54.013f, 9.00d), (1, 114.8f, 19.00d), (0, 169.43f, 33.00d), (2, 280.567f, 52.00d)),
            new Preset("岛 2 → 主岛 → 岛 1 → 降落岛", new[]
            {
                new Vector2(-121f, 201f), new Vector2(-112f, 199f), new Vector2(-104f, 194f), new Vector2(-79f, 175f),
                new Vector2(-58f, 154f), new Vector2(-40f, 136f), new Vector2(-19f, 119f), new Vector2(2f, 98f), new Vector2(21f, 80f),
                new Vector2(36f, 62f), new Vector2(46f, 45f), new Vector2(55f, 32f), new Vector2(54f, 20f), new Vector2(42f, 13f),
                new Vector2(28f, 4f), new Vector2(12f, -4f), new Vector2(-6f, -11f), new Vector2(-18f, -25f), new Vector2(-31f, -46f),
                new Vector2(-50f, -65f)
            }, 64.00, (2, 52.126f, 9.00d), (0, 115.623f, 22.00d), (1, 242.349f, 44.00d), (3, 293.189f, 54.00d)),
            new Preset("岛 1 双扫 · 北岬远绕", new[]
            {
                new Vector2(145f, -14f), new Vector2(123f, 11f), new Vector2(98f, 20f), new Vector2(77f, 20f),
                new Vector2(57f, 19f), new Vector2(38f, 23f), new Vector2(28f, 34f), new Vector2(38f, 44f), new Vector2(59f, 46f), new Vector2(75f, 38f),
                new Vector2(76f, 22f), new Vector2(63f, 10f), new Vector2(43f, 4f), new Vector2(34f, -18f), new Vector2(32f, -41f), new Vector2(45f, -68f)
            }, 52.00, (1, 89.091f, 14.00d), (1, 216.559f, 35.00d)),
            new Preset("岛 1 双扫 · 东湾回卷", new[]
            {
                new Vector2(38f, -89f), new Vector2(53f, -69f), new Vector2(57f, -47f), new Vector2(56f, -25f), new Vector2(56f, -3f), new Vector2(58f, 15f),
                new Vector2(67f, 29f), new Vector2(82f, 30f), new Vector2(87f, 16f), new Vector2(77f, 6f), new Vector2(61f, 6f), new Vector2(43f, 11f),
                new Vector2(29f, 25f), new Vector2(14f, 36f), new Vector2(3f, 42f), new Vector2(-8f, 44f)
            }, 52.00, (1, 89.162f, 15.00d), (1, 182.316f, 37.00d)),
            new Preset("岛 1 三扫 · 东湾长回旋", new[]
            {
                new Vector2(115f, 17f), new Vector2(109f, 25f), new Vector2(101f, 28f), new Vector2(77f, 29f), new Vector2(59f, 28f), new Vector2(45f, 26f), new Vector2(34f, 30f),
                new Vector2(41f, 42f), new Vector2(59f, 43f), new Vector2(70f, 30f), new Vector2(63f, 19f), new Vector2(48f, 13f), new Vector2(41f, 1f),
                new Vector2(52f, -9f), new Vector2(66f, -4f), new Vector2(71f, 9f), new Vector2(61f, 16f), new Vector2(47f, 14f), new Vector2(32f, 12f),
                new Vector2(17f, 36f), new Vector2(12f, 40f), new Vector2(3f, 42f)
            }, 64.00, (1, 55.219f, 9.00d), (1, 142.808f, 29.00d), (1, 227.990f, 50.00d)),
            new Preset("岛 1 三扫 · 南北长回旋", new[]
            {
                new Vector2(47f, -63f), new Vector2(52f, -55f), new Vector2(54f, -47f), new Vector2(53f, -27f), new Vector2(53f, -8f), new Vector2(54f, 8f), new Vector2(62f, 22f), new Vector2(72f, 30f), new Vector2(69f, 42f), new Vector2(54f, 43f),
                new Vector2(43f, 34f), new Vector2(43f, 18f), new Vector2(49f, 5f), new Vector2(60f, -6f), new Vector2(75f, -5f), new Vector2(87f, 7f), new Vector2(86f, 23f), new Vector2(67f, 25f),
                new Vector2(54f, 26f), new Vector2(38f, 30f), new Vector2(23f, 40f), new Vector2(13f, 44f), new Vector2(2f, 43f)
            }, 64.00, (1, 59.235f, 10.00d), (1, 146.046f, 31.00d), (1, 258.488f, 52.00d)),
            new Preset("岛 2 双扫 · 北岬远绕", new[]
            {
                new Vector2(-175f, 172f), new Vector2(-149f, 153f), new Vector2(-120f, 148f), new Vector2(-100f, 149f), new Vector2(-78f, 153f), new Vector2(-57f, 160f),
                new Vector2(-41f, 176f), new Vector2(-49f, 190f), new Vector2(-67f, 193f), new Vector2(-82f, 182f), new Vector2(-81f, 165f), new Vector2(-69f, 149f),
                new Vector2(-63f, 128f), new Vector2(-76f, 117f), new Vector2(-95f, 108f), new Vector2(-104f, 101f), new Vector2(-109f, 90f)
            }, 56.00, (2, 94.789f, 16.00d), (2, 219.120f, 38.00d)),
            new Preset("岛 2 双扫 · 西湾回卷", new[]
            {
                new Vector2(-91f, 271f), new Vector2(-75f, 248f), new Vector2(-71f, 222f), new Vector2(-72f, 202f), new Vector2(-70f, 183f), new Vector2(-68f, 166f),
                new Vector2(-74f, 150f), new Vector2(-89f, 139f), new Vector2(-103f, 145f), new Vector2(-103f, 159f), new Vector2(-91f, 167f), new Vector2(-74f, 166f),
                new Vector2(-59f, 161f), new Vector2(-39f, 163f), new Vector2(-19f, 177f), new Vector2(0f, 186f), new Vector2(19f, 190f)
            }, 56.00, (2, 94.820f, 16.00d), (2, 201.385f, 37.00d)),
            new Preset("岛 2 三扫 · 东西长回旋", new[]
            {
                new Vector2(-137f, 149f), new Vector2(-129f, 153f), new Vector2(-120f, 154f), new Vector2(-98f, 154f), new Vector2(-80f, 155f), new Vector2(-61f, 163f),
                new Vector2(-43f, 172f), new Vector2(-47f, 189f), new Vector2(-65f, 189f), new Vector2(-77f, 176f), new Vector2(-76f, 159f), new Vector2(-67f, 144f),
                new Vector2(-71f, 131f), new Vector2(-86f, 128f), new Vector2(-96f, 140f), new Vector2(-89f, 155f), new Vector2(-76f, 159f), new Vector2(-58f, 157f),
                new Vector2(-37f, 160f), new Vector2(-16f, 172f), new Vector2(-12f, 174f), new Vector2(-8f, 174f)
            }, 64.00, (2, 51.394f, 9.00d), (2, 156.456f, 29.00d), (2, 255.748f, 50.00d)),
            new Preset("岛 2 三扫 · 南北长回旋", new[]
            {
                new Vector2(-49f, 238f), new Vector2(-61f, 229f), new Vector2(-65f, 218f), new Vector2(-66f, 199f), new Vector2(-63f, 182f), new Vector2(-59f, 163f),
                new Vector2(-65f, 146f), new Vector2(-78f, 133f), new Vector2(-95f, 134f), new Vector2(-100f, 148f), new Vector2(-89f, 157f), new Vector2(-73f, 158f),
                new Vector2(-55f, 153f), new Vector2(-40f, 151f), new Vector2(-28f, 163f), new Vector2(-34f, 178f), new Vector2(-50f, 181f), new Vector2(-64f, 170f),
                new Vector2(-67f, 154f), new Vector2(-65f, 134f), new Vector2(-79f, 115f), new Vector2(-98f, 109f)
            }, 64.00, (2, 62.064f, 10.00d), (2, 171.155f, 31.00d), (2, 273.277f, 52.00d)),
            new Preset("降落岛 双扫 · 西岸绕南", new[]
            {
                new Vector2(-109f, 3f), new Vector2(-93f, -3f), new Vector2(-76f, -5f), new Vector2(-52f, -4f), new Vector2(-30f, -7f), new Vector2(-11f, -11f),
                new Vector2(8f, -17f), new Vector2(29f, -25f), new Vector2(48f, -46f), new Vector2(39f, -70f), new Vector2(16f, -77f), new Vector2(0f, -62f),
                new Vector2(-5f, -45f), new Vector2(-5f, -25f), new Vector2(-9f, -5f), new Vector2(-21f, 18f), new Vector2(-42f, 37f), new Vector2(-66f, 46f),
                new Vector2(-74f, 50f), new Vector2(-79f, 56f)
            }, 60.00, (3, 86.134f, 15.00d), (3, 259.708f, 36.00d)),
            new Preset("降落岛 双扫 · 东岸绕西", new[]
            {
                new Vector2(106f, -57f), new Vector2(90f, -33f), new Vector2(70f, -23f), new Vector2(47f, -20f), new Vector2(27f, -16f), new Vector2(8f, -13f),
                new Vector2(-10f, -12f), new Vector2(-31f, -13f), new Vector2(-57f, -8f), new Vector2(-74f, 13f), new Vector2(-62f, 38f), new Vector2(-39f, 39f),
                new Vector2(-23f, 26f), new Vector2(-12f, 11f), new Vector2(3f, -6f), new Vector2(17f, -27f), new Vector2(28f, -50f), new Vector2(46f, -59f),
                new Vector2(65f, -62f), new Vector2(88f, -53f)
            }, 60.00, (3, 94.736f, 15.00d), (3, 290.830f, 36.00d)),
            new Preset("降落岛 三扫 · 南西北大回旋", new[]
            {
                new Vector2(2f, -97f), new Vector2(4f, -94f), new Vector2(5f, -89f), new Vector2(6f, -65f), new Vector2(6f, -44f), new Vector2(10f, -26f), new Vector2(14f, -7f),
                new Vector2(19f, 11f), new Vector2(22f, 31f), new Vector2(3f, 45f), new Vector2(-22f, 43f), new Vector2(-43f, 33f), new Vector2(-49f, 10f), new Vector2(-46f, -7f),
                new Vector2(-24f, -15f), new Vector2(-15f, -6f), new Vector2(-12f, 11f), new Vector2(-14f, 25f), new Vector2(-20f, 34f), new Vector2(-28f, 38f),
                new Vector2(-23f, 38f), new Vector2(-10f, 34f), new Vector2(-2f, 30f), new Vector2(4f, 22f), new Vector2(0f, 2f), new Vector2(-12f, -19f),
                new Vector2(-28f, -47f), new Vector2(-38f, -64f)
            }, 64.00, (3, 52.078f, 9.00d), (3, 268.526f, 30.00d), (3, 371.264f, 51.00d)),
            new Preset("主岛 双扫 · 东北海大回旋", new[]
            {
                new Vector2(124f, 96f), new Vector2(98f, 101f), new Vector2(75f, 100f), new Vector2(51f, 100f), new Vector2(32f, 108f), new Vector2(32f, 132f), new Vector2(50f, 150f),
                new Vector2(69f, 157f), new Vector2(75f, 174f), new Vector2(52f, 191f), new Vector2(31f, 188f), new Vector2(21f, 173f), new Vector2(25f, 152f), new Vector2(28f, 126f),
                new Vector2(20f, 93f), new Vector2(5f, 65f), new Vector2(-7f, 42f), new Vector2(-33f, 32f), new Vector2(-54f, 21f), new Vector2(-70f, 4f)
            }, 64.00, (0, 78.439f, 10.00d), (0, 282.828f, 32.00d))
        };
    }

    /// <summary>
    /// Builds ids 97 to 121. The first five entries pass only a lifetime, so they have no visits.
    /// With no contacts the schedule has one segment whose end speeds equal its average speed, and
    /// Sample's cubic then reduces to travel at constant speed. The integer lifetimes convert to
    /// double.
    /// </summary>
    private static Preset[] BuildMediumPresets()
    {
        return new[]
        {
            new Preset("牵引环海峡 · 降落岛至主岛横穿", new[]
            {
                new Vector2(-83f, 26f), new Vector2(-66f, 31f), new Vector2(-44f, 34f), new Vector2(-21f, 33f), new Vector2(3f, 34f),
                new Vector2(27f, 39f), new Vector2(51f, 43f), new Vector2(74f, 45f), new Vector2(99f, 53f)
            }, 36),
            new Preset("牵引环海峡 · 降落岛至岛 1 纵穿", new[]
            {
                new Vector2(7f, -72f), new Vector2(25f, -53f), new Vector2(37f, -34f), new Vector2(35f, -19f),
                new Vector2(34f, -10f), new Vector2(29f, 2f), new Vector2(25f, 7f), new Vector2(22f, 12f), new Vector2(19f, 23f),
                new Vector2(17f, 34f), new Vector2(12f, 39f), new Vector2(-16f, 41f), new Vector2(-45f, 37f)
            }, 34),
            new Preset("牵引环海峡 · 主岛至岛 1 横穿", new[]
            {
                new Vector2(110f, 56f), new Vector2(89f, 52f), new Vector2(70f, 47f), new Vector2(50f, 41f), new Vector2(35f, 41f),
                new Vector2(16f, 40f), new Vector2(-5f, 38f), new Vector2(-30f, 33f), new Vector2(-55f, 27f), new Vector2(-77f, 20f)
            }, 37),
            new Preset("牵引环海峡 · 主岛至岛 2 斜穿", new[]
            {
                new Vector2(-96f, 103f), new Vector2(-77f, 108f), new Vector2(-63f, 116f), new Vector2(-54f, 122f),
                new Vector2(-48f, 126f), new Vector2(-43f, 128.5f), new Vector2(-38f, 132f), new Vector2(-32f, 143f),
                new Vector2(-25f, 166f), new Vector2(-15f, 188f), new Vector2(5f, 204f)
            }, 35),
            new Preset("西海回弧 · 不靠岸", new[]
            {
                new Vector2(-41f, -52f), new Vector2(-57f, -34f), new Vector2(-70f, -9f), new Vector2(-82f, 16f),
                new Vector2(-92f, 40f), new Vector2(-102f, 66f), new Vector2(-108f, 93f), new Vector2(-103f, 115f),
                new Vector2(-105f, 138f), new Vector2(-118f, 163f)
            }, 39),
            new Preset("降落岛 · 东南礁角斜扫", new[]
            {
                new Vector2(73f, -65f), new Vector2(56f, -57f), new Vector2(40f, -48f), new Vector2(26f, -40f),
                new Vector2(17f, -31f), new Vector2(6f, -26f), new Vector2(-8f, -28f), new Vector2(-22f, -34f),
                new Vector2(-42f, -44f), new Vector2(-67f, -56f)
            }, 35, (3, 65.082f, 12.00d)),
            new Preset("主岛 · 西岸 S 弯", new[]
            {
                new Vector2(-113f, 119f), new Vector2(-88f, 115f), new Vector2(-67f, 111f), new Vector2(-46f, 103f),
                new Vector2(-29f, 84f), new Vector2(-8f, 73f), new Vector2(8f, 81f), new Vector2(24f, 103f),
                new Vector2(35f, 108f), new Vector2(46f, 100f), new Vector2(55f, 86f), new Vector2(72f, 75f), new Vector2(91f, 72f)
            }, 37, (0, 51.892f, 12.00d)),
            new Preset("岛 1 · 西南短岬向东出海", new[]
            {
                new Vector2(12f, -75f), new Vector2(25f, -55f), new Vector2(35f, -35f), new Vector2(35f, -16f),
                new Vector2(38f, 1f), new Vector2(48f, 10f), new Vector2(64f, 12f), new Vector2(82f, 6f),
                new Vector2(106f, -1f)
            }, 34, (1, 81.706f, 13.00d)),
            new Preset("岛 2 · 东北转向南尖岬", new[]
            {
                new Vector2(-30f, 202f), new Vector2(-35f, 182f), new Vector2(-41f, 162f), new Vector2(-49f, 143f),
                new Vector2(-61f, 131f), new Vector2(-77f, 128f), new Vector2(-95f, 122f), new Vector2(-114f, 105f)
            }, 35, (2, 39.712f, 15.00d)),
            new Preset("岛 1 → 岛 2 · 绕东海北弧", new[]
            {
                new Vector2(96f, -3f), new Vector2(72f, 4f), new Vector2(52f, 14f), new Vector2(62f, 32f), new Vector2(78f, 52f),
                new Vector2(86f, 78f), new Vector2(81f, 104f), new Vector2(68f, 133f), new Vector2(47f, 155f), new Vector2(19f, 163f),
                new Vector2(-11f, 162f), new Vector2(-39f, 157f), new Vector2(-61f, 151f), new Vector2(-88f, 153f), new Vector2(-114f, 167f)
            }, 43, (1, 30.056f, 8.00d), (2, 294.992f, 34.00d)),
            new Preset("岛 2 → 岛 1 · 绕西海南弧", new[]
            {
                new Vector2(-57f, 208f), new Vector2(-61f, 184f), new Vector2(-69f, 160f), new Vector2(-86f, 139f),
                new Vector2(-94f, 114f), new Vector2(-94f, 88f), new Vector2(-82f, 65f), new Vector2(-62f, 44f), new Vector2(-37f, 38f),
                new Vector2(-13f, 38f), new Vector2(10f, 39f), new Vector2(29f, 38f), new Vector2(46f, 31f), new Vector2(61f, 18f),
                new Vector2(82f, 13f), new Vector2(106f, 16f)
            }, 43, (2, 25.080f, 8.00d), (1, 291.226f, 34.00d)),
            new Preset("降落岛 → 岛 2 · 西南外海直连", new[]
            {
                new Vector2(13f, -70f), new Vector2(6f, -47f), new Vector2(-9f, -27f), new Vector2(-24f, -12f),
                new Vector2(-46f, 4f), new Vector2(-67f, 20f), new Vector2(-85f, 42f), new Vector2(-91f, 68f), new Vector2(-91f, 94f),
                new Vector2(-89f, 119f), new Vector2(-80f, 140f), new Vector2(-65f, 159f), new Vector2(-58f, 181f), new Vector2(-61f, 209f)
            }, 42, (3, 25.196f, 8.00d), (2, 248.916f, 34.00d)),
            new Preset("岛 2 → 降落岛 · 西湾切入", new[]
            {
                new Vector2(-18f, 182f), new Vector2(-40f, 174f), new Vector2(-61f, 162f), new Vector2(-80f, 149f),
                new Vector2(-89f, 127f), new Vector2(-89f, 106f), new Vector2(-85f, 84f), new Vector2(-76f, 62f), new Vector2(-64f, 40f),
                new Vector2(-49f, 20f), new Vector2(-32f, 5f), new Vector2(-17f, -10f), new Vector2(0f, -26f), new Vector2(17f, -45f), new Vector2(33f, -64f)
            }, 42, (2, 31.508f, 8.00d), (3, 241.988f, 33.00d)),
            new Preset("降落岛 → 岛 1 → 岛 2 · 东侧绕行", new[]
            {
                new Vector2(-43f, -48f), new Vector2(-20f, -28f), new Vector2(-2f, -12f), new Vector2(19f, -1f),
                new Vector2(41f, 12f), new Vector2(57f, 20f), new Vector2(68f, 40f), new Vector2(72f, 63f), new Vector2(72f, 88f),
                new Vector2(72f, 111f), new Vector2(66f, 131f), new Vector2(45f, 146f), new Vector2(13f, 151f), new Vector2(-12f, 151f),
                new Vector2(-36f, 149f), new Vector2(-58f, 149f), new Vector2(-79f, 151f), new Vector2(-96f, 157f)
            }, 43, (3, 25.316f, 7.25d), (1, 91.769f, 13.50d), (2, 349.049f, 36.00d)),
            new Preset("岛 2 → 岛 1 → 降落岛 · 南侧绕行", new[]
            {
                new Vector2(-73f, 207f), new Vector2(-70f, 185f), new Vector2(-72f, 166f), new Vector2(-81f, 146f), new Vector2(-88f, 125f),
                new Vector2(-86f, 101f), new Vector2(-82f, 77f), new Vector2(-70f, 56f), new Vector2(-51f, 42f), new Vector2(-29f, 37f),
                new Vector2(-5f, 37f), new Vector2(18f, 39f), new Vector2(36f, 34f), new Vector2(43f, 18f), new Vector2(41f, 5f),
                new Vector2(28f, -5f), new Vector2(10f, -13f), new Vector2(-7f, -19f), new Vector2(-25f, -26f), new Vector2(-39f, -36f)
            }, 43, (2, 25.427f, 7.50d), (1, 271.902f, 30.00d), (3, 318.484f, 35.25d)),
            new Preset("降落岛 → 主岛 → 岛 1 · 西湾回环", new[]
            {
                new Vector2(4f, -71f), new Vector2(-6f, -48f), new Vector2(-17f, -24f), new Vector2(-17f, 1f), new Vector2(-19f, 26f), new Vector2(-23f, 52f),
                new Vector2(-22f, 69f), new Vector2(-12f, 85f), new Vector2(5f, 91f), new Vector2(23f, 83f), new Vector2(33f, 68f), new Vector2(38f, 51f),
                new Vector2(44f, 38f), new Vector2(49f, 21f), new Vector2(55f, 3f), new Vector2(67f, -15f), new Vector2(86f, -28f)
            }, 42, (3, 26.238f, 8.00d), (0, 130.907f, 19.00d), (1, 256.847f, 32.00d)),
            new Preset("岛 1 → 主岛 → 降落岛 · 南湾回环", new[]
            {
                new Vector2(100f, 8f), new Vector2(77f, 13f), new Vector2(57f, 18f), new Vector2(47f, 30f), new Vector2(37f, 53f),
                new Vector2(35f, 71f), new Vector2(22f, 87f), new Vector2(4f, 88f), new Vector2(-13f, 76f), new Vector2(-18f, 57f),
                new Vector2(-14f, 39f), new Vector2(-14f, 25f), new Vector2(-10f, 1f), new Vector2(-8f, -19f), new Vector2(0f, -41f), new Vector2(15f, -59f)
            }, 41, (1, 31.027f, 8.00d), (0, 86.403f, 17.00d), (3, 220.759f, 30.00d)),
            new Preset("岛 2 → 降落岛 → 岛 1 · 西岸折东", new[]
            {
                new Vector2(-55f, 211f), new Vector2(-60f, 185f), new Vector2(-72f, 160f), new Vector2(-89f, 138f),
                new Vector2(-101f, 114f), new Vector2(-101f, 87f), new Vector2(-89f, 64f), new Vector2(-75f, 42f), new Vector2(-55f, 24f),
                new Vector2(-34f, 10f), new Vector2(-14f, -2f), new Vector2(8f, -6f), new Vector2(26f, -1f), new Vector2(44f, 13f),
                new Vector2(62f, 20f), new Vector2(88f, 19f)
            }, 43, (2, 28.279f, 7.50d), (3, 247.148f, 28.00d), (1, 313.604f, 35.00d)),
            new Preset("岛 1 → 降落岛 → 岛 2 · 西岸折北", new[]
            {
                new Vector2(89f, 16f), new Vector2(68f, 16f), new Vector2(46f, 13f), new Vector2(28f, 5f), new Vector2(11f, -3f),
                new Vector2(-9f, -7f), new Vector2(-29f, 0f), new Vector2(-49f, 12f), new Vector2(-69f, 28f), new Vector2(-82f, 50f),
                new Vector2(-95f, 76f), new Vector2(-95f, 104f), new Vector2(-90f, 129f), new Vector2(-76f, 149f), new Vector2(-57f, 168f), new Vector2(-37f, 195f)
            }, 43, (1, 19.726f, 7.25d), (3, 66.260f, 13.50d), (2, 295.413f, 36.00d)),
            new Preset("降落岛双扫 · 北滩绕西", new[]
            {
                new Vector2(-60f, 9f), new Vector2(-37f, 10f), new Vector2(-17f, 12f), new Vector2(0f, 13f), new Vector2(16f, 16f), new Vector2(21f, 26f),
                new Vector2(18f, 36f), new Vector2(0f, 39f), new Vector2(-22f, 35f), new Vector2(-38f, 22f), new Vector2(-39f, 2f), new Vector2(-26f, -13f),
                new Vector2(-10f, -20f), new Vector2(9f, -24f), new Vector2(30f, -38f), new Vector2(50f, -55f)
            }, 41, (3, 32.339f, 8.00d), (3, 202.407f, 31.00d)),
            new Preset("主岛双扫 · 西湾绕南回摆", new[]
            {
                new Vector2(-111f, 110f), new Vector2(-84f, 109f), new Vector2(-66f, 105f), new Vector2(-47f, 96f), new Vector2(-32f, 82f),
                new Vector2(-25f, 63f), new Vector2(-19f, 48f), new Vector2(-4f, 38f), new Vector2(18f, 38f), new Vector2(40f, 44f),
                new Vector2(49f, 57f), new Vector2(45f, 76f), new Vector2(33f, 92f), new Vector2(38f, 106f), new Vector2(59f, 116f), new Vector2(87f, 123f)
            }, 41, (0, 44.097f, 8.00d), (0, 204.845f, 30.00d)),
            new Preset("主岛 → 岛 1 → 主岛 · 东海返湾", new[]
            {
                new Vector2(100f, 96f), new Vector2(78f, 91f), new Vector2(56f, 87f), new Vector2(39f, 89f), new Vector2(25f, 79f), new Vector2(26f, 65f),
                new Vector2(38f, 52f), new Vector2(47f, 37f), new Vector2(57f, 19f), new Vector2(75f, 24f), new Vector2(88f, 43f), new Vector2(82f, 67f),
                new Vector2(68f, 92f), new Vector2(52f, 106f), new Vector2(34f, 109f), new Vector2(22f, 119f), new Vector2(23f, 137f), new Vector2(34f, 156f),
                new Vector2(45f, 179f)
            }, 42, (0, 54.330f, 8.00d), (1, 131.598f, 19.00d), (0, 270.836f, 32.00d)),
            new Preset("岛 1 → 主岛 → 岛 1 · 南湾折返", new[]
            {
                new Vector2(85f, -9f), new Vector2(65f, 1f), new Vector2(50f, 17f), new Vector2(37f, 39f), new Vector2(24f, 60f), new Vector2(12f, 79f),
                new Vector2(-6f, 83f), new Vector2(-23f, 75f), new Vector2(-32f, 60f), new Vector2(-32f, 50f), new Vector2(-39f, 36f), new Vector2(-18f, 31f),
                new Vector2(6f, 35f), new Vector2(30f, 32f), new Vector2(46f, 20f), new Vector2(59f, 5f), new Vector2(78f, -14f), new Vector2(99f, -25f)
            }, 43, (1, 24.120f, 8.00d), (0, 83.877f, 16.00d), (1, 267.174f, 33.00d)),
            new Preset("岛 2 → 主岛 → 岛 2 · 西北海回摆", new[]
            {
                new Vector2(-110f, 167f), new Vector2(-89f, 165f), new Vector2(-69f, 156f), new Vector2(-50f, 145f), new Vector2(-31f, 128f),
                new Vector2(-12f, 120f), new Vector2(7f, 120f), new Vector2(19f, 132f), new Vector2(22f, 153f), new Vector2(4f, 172f),
                new Vector2(-20f, 183f), new Vector2(-43f, 179f), new Vector2(-60f, 163f), new Vector2(-77f, 148f), new Vector2(-103f, 138f)
            }, 43, (2, 27.453f, 8.00d), (0, 88.359f, 16.00d), (2, 254.823f, 32.00d)),
            new Preset("降落岛 → 岛 1 → 降落岛 · 南海回摆", new[]
            {
                new Vector2(-50f, 4f), new Vector2(-29f, 0f), new Vector2(-9f, -7f), new Vector2(12f, -9f), new Vector2(29f, -2f), new Vector2(47f, 12f),
                new Vector2(67f, 16f), new Vector2(79f, 6f), new Vector2(75f, -16f), new Vector2(51f, -28f), new Vector2(28f, -24f), new Vector2(5f, -20f),
                new Vector2(-14f, -23f), new Vector2(-34f, -33f), new Vector2(-55f, -46f)
            }, 43, (3, 23.941f, 8.00d), (1, 89.677f, 18.00d), (3, 223.770f, 32.00d))
        };
    }

    /// <summary>
    /// Builds ids 122 to 146 with explicit contact times. The last three entries have no contacts,
    /// so they move at constant speed and always pass CanRunTogether's island test.
    /// </summary>
    private static Preset[] BuildExtraLongPresets()
    {
        return new[]
        {
            new Preset("岛 1 → 岛 2 · 东外海绕北", new[]
            {
                new Vector2(59f, -66f), new Vector2(51f, -29f), new Vector2(49f, 4f), new Vector2(58f, 27f),
                new Vector2(75f, 50f), new Vector2(84f, 79f), new Vector2(86f, 111f), new Vector2(79f, 142f),
                new Vector2(61f, 163f), new Vector2(32f, 175f), new Vector2(2f, 181f), new Vector2(-23f, 178f),
                new Vector2(-47f, 162f), new Vector2(-68f, 151f), new Vector2(-94f, 146f), new Vector2(-120f, 150f)
            }, 60.00, (1, 61.666f, 10.00d), (2, 358.300f, 51.00d)),
            new Preset("岛 2 → 岛 1 · 东外海南下", new[]
            {
                new Vector2(-120f, 150f), new Vector2(-94f, 146f), new Vector2(-68f, 151f), new Vector2(-47f, 162f),
                new Vector2(-23f, 178f), new Vector2(2f, 181f), new Vector2(32f, 175f), new Vector2(61f, 163f),
                new Vector2(79f, 142f), new Vector2(86f, 111f), new Vector2(84f, 79f), new Vector2(75f, 50f),
                new Vector2(58f, 27f), new Vector2(49f, 4f), new Vector2(51f, -29f), new Vector2(59f, -66f)
            }, 60.00, (2, 34.500f, 8.00d), (1, 337.196f, 48.00d)),
            new Preset("岛 1 → 岛 2 · 西海峡北上", new[]
            {
                new Vector2(118f, 15f), new Vector2(82f, 16f), new Vector2(57f, 18f), new Vector2(35f, 25f),
                new Vector2(23f, 37f), new Vector2(0f, 36f), new Vector2(-24f, 34f), new Vector2(-47f, 40f),
                new Vector2(-69f, 54f), new Vector2(-84f, 73f), new Vector2(-94f, 99f), new Vector2(-97f, 126f),
                new Vector2(-82f, 145f), new Vector2(-63f, 158f), new Vector2(-51f, 181f), new Vector2(-54f, 219f)
            }, 60.00, (1, 48.834f, 10.00d), (2, 300.700f, 47.00d)),
            new Preset("岛 2 → 岛 1 · 西海峡南下", new[]
            {
                new Vector2(-54f, 219f), new Vector2(-51f, 181f), new Vector2(-63f, 158f), new Vector2(-82f, 145f),
                new Vector2(-97f, 126f), new Vector2(-94f, 99f), new Vector2(-84f, 73f), new Vector2(-69f, 54f),
                new Vector2(-47f, 40f), new Vector2(-24f, 34f), new Vector2(0f, 36f), new Vector2(23f, 37f),
                new Vector2(35f, 25f), new Vector2(57f, 18f), new Vector2(82f, 16f), new Vector2(118f, 15f)
            }, 60.00, (2, 43.385f, 9.00d), (1, 295.495f, 48.00d)),
            new Preset("岛 1 → 降落岛 → 主岛 → 岛 2 · 主岛西湾盘旋", new[]
            {
                new Vector2(112f, 50f), new Vector2(85f, 33f), new Vector2(58f, 24f), new Vector2(39f, 12f), new Vector2(22f, 1f),
                new Vector2(2f, -9f), new Vector2(-19f, -18f), new Vector2(-30f, -5f), new Vector2(-34f, 20f), new Vector2(-31f, 45f),
                new Vector2(-26f, 65f), new Vector2(-16f, 78f), new Vector2(-27f, 91f), new Vector2(-36f, 97f), new Vector2(-27f, 105f),
                new Vector2(-25f, 109f), new Vector2(-35f, 117f), new Vector2(-46f, 131f), new Vector2(-61f, 152f), new Vector2(-78f, 172f),
                new Vector2(-87f, 198f), new Vector2(-82f, 223f)
            }, 64.00, (1, 51.696f, 8.00d), (3, 99.364f, 17.00d), (0, 228.733f, 36.00d), (2, 329.091f, 53.00d)),
            new Preset("岛 2 → 主岛 → 降落岛 → 岛 1 · 主岛西岬折绕", new[]
            {
                new Vector2(-106f, 201f), new Vector2(-90f, 179f), new Vector2(-77f, 159f), new Vector2(-61f, 144f), new Vector2(-47f, 133f),
                new Vector2(-34f, 115f), new Vector2(-26f, 104f), new Vector2(-13f, 97f), new Vector2(-21f, 83f), new Vector2(-32f, 80f),
                new Vector2(-42f, 72f), new Vector2(-44f, 55f), new Vector2(-42f, 32f), new Vector2(-32f, 13f), new Vector2(-16f, -3f),
                new Vector2(6f, -10f), new Vector2(26f, -4f), new Vector2(46f, 12f), new Vector2(65f, 24f), new Vector2(90f, 34f),
                new Vector2(118f, 42f)
            }, 64.00, (2, 42.403f, 9.00d), (0, 98.607f, 21.00d), (3, 250.551f, 43.00d), (1, 322.913f, 52.00d)),
            new Preset("岛 2 · 东岸斜切西湾", new[]
            {
                new Vector2(58f, 170f), new Vector2(32f, 161f), new Vector2(10f, 155f), new Vector2(-14f, 153f), new Vector2(-35f, 153f),
                new Vector2(-54f, 147f), new Vector2(-74f, 138f), new Vector2(-98f, 132f), new Vector2(-121f, 129f), new Vector2(-143f, 140f)
            }, 52.00, (2, 98.579f, 24.00d)),
            new Preset("降落岛 · 东南浅滩长扫", new[]
            {
                new Vector2(77f, -92f), new Vector2(59f, -75f), new Vector2(42f, -58f), new Vector2(27f, -42f), new Vector2(13f, -27f),
                new Vector2(0f, -15f), new Vector2(-18f, -3f), new Vector2(-38f, 8f), new Vector2(-61f, 9f), new Vector2(-84f, -3f),
                new Vector2(-102f, -22f)
            }, 52.00, (3, 84.518f, 22.00d)),
            new Preset("岛 2 → 降落岛 → 岛 1 → 主岛 · 东湾回旋", new[]
            {
                new Vector2(-61f, 225f), new Vector2(-69f, 190f), new Vector2(-73f, 160f), new Vector2(-86f, 138f), new Vector2(-105f, 119f),
                new Vector2(-104f, 88f), new Vector2(-88f, 62f), new Vector2(-63f, 40f), new Vector2(-36f, 16f), new Vector2(-13f, -6f),
                new Vector2(12f, -15f), new Vector2(33f, -8f), new Vector2(50f, 11f), new Vector2(52f, 31f), new Vector2(42f, 48f),
                new Vector2(35f, 64f), new Vector2(29f, 76f), new Vector2(10f, 81f), new Vector2(-1f, 94f), new Vector2(12f, 106f),
                new Vector2(30f, 109f), new Vector2(35f, 128f), new Vector2(42f, 151f), new Vector2(55f, 177f)
            }, 64.00, (2, 44.158f, 7.00d), (3, 261.383f, 32.00d), (1, 340.373f, 42.00d), (0, 405.361f, 48.00d)),
            new Preset("主岛 → 岛 1 → 降落岛 → 岛 2 · 东北岬摆尾", new[]
            {
                new Vector2(57f, 173f), new Vector2(43f, 151f), new Vector2(28f, 130f), new Vector2(11f, 115f), new Vector2(3f, 98f),
                new Vector2(13f, 85f), new Vector2(30f, 84f), new Vector2(42f, 72f), new Vector2(44f, 48f), new Vector2(50f, 27f),
                new Vector2(52f, 9f), new Vector2(37f, -9f), new Vector2(12f, -16f), new Vector2(-13f, -9f), new Vector2(-40f, 15f),
                new Vector2(-65f, 42f), new Vector2(-89f, 68f), new Vector2(-102f, 97f), new Vector2(-99f, 120f), new Vector2(-80f, 138f),
                new Vector2(-64f, 157f), new Vector2(-47f, 178f), new Vector2(-32f, 202f)
            }, 64.00, (0, 33.634f, 7.00d), (1, 182.824f, 23.00d), (3, 241.755f, 31.00d), (2, 472.780f, 54.00d)),
            new Preset("降落岛 → 岛 1 → 岛 2 · 东外海", new[]
            {
                new Vector2(-75f, -36f), new Vector2(-46f, -27f), new Vector2(-20f, -15f), new Vector2(8f, -9f), new Vector2(31f, 0f),
                new Vector2(50f, 18f), new Vector2(63f, 41f), new Vector2(77f, 66f), new Vector2(79f, 93f), new Vector2(79f, 121f),
                new Vector2(65f, 151f), new Vector2(39f, 172f), new Vector2(10f, 180f), new Vector2(-19f, 176f), new Vector2(-43f, 165f),
                new Vector2(-66f, 153f), new Vector2(-94f, 144f), new Vector2(-115f, 141f)
            }, 64.00, (3, 53.652f, 9.00d), (1, 116.985f, 20.00d), (2, 402.319f, 52.00d)),
            new Preset("岛 2 → 岛 1 → 降落岛 · 东外海", new[]
            {
                new Vector2(-115f, 141f), new Vector2(-94f, 144f), new Vector2(-66f, 153f), new Vector2(-43f, 165f), new Vector2(-19f, 176f),
                new Vector2(10f, 180f), new Vector2(39f, 172f), new Vector2(65f, 151f), new Vector2(79f, 121f), new Vector2(79f, 93f),
                new Vector2(77f, 66f), new Vector2(63f, 41f), new Vector2(50f, 18f), new Vector2(31f, 0f), new Vector2(8f, -9f),
                new Vector2(-20f, -15f), new Vector2(-46f, -27f), new Vector2(-75f, -36f)
            }, 64.00, (2, 29.959f, 9.00d), (1, 319.829f, 41.00d), (3, 371.427f, 52.00d)),
            new Preset("岛 1 → 降落岛 → 岛 2 · 西外海", new[]
            {
                new Vector2(125f, 34f), new Vector2(96f, 31f), new Vector2(65f, 27f), new Vector2(45f, 15f), new Vector2(21f, 7f),
                new Vector2(0f, 0f), new Vector2(-21f, -9f), new Vector2(-42f, 2f), new Vector2(-57f, 25f), new Vector2(-78f, 49f),
                new Vector2(-94f, 75f), new Vector2(-102f, 102f), new Vector2(-101f, 128f), new Vector2(-88f, 148f), new Vector2(-65f, 161f),
                new Vector2(-51f, 187f), new Vector2(-48f, 211f)
            }, 64.00, (1, 59.594f, 9.00d), (3, 108.143f, 19.00d), (2, 348.371f, 50.00d)),
            new Preset("岛 2 → 降落岛 → 岛 1 · 西外海", new[]
            {
                new Vector2(-48f, 211f), new Vector2(-51f, 187f), new Vector2(-65f, 161f), new Vector2(-88f, 148f), new Vector2(-101f, 128f),
                new Vector2(-102f, 102f), new Vector2(-94f, 75f), new Vector2(-78f, 49f), new Vector2(-57f, 25f), new Vector2(-42f, 2f),
                new Vector2(-21f, -9f), new Vector2(0f, 0f), new Vector2(21f, 7f), new Vector2(45f, 15f), new Vector2(65f, 27f),
                new Vector2(96f, 31f), new Vector2(125f, 34f)
            }, 64.00, (2, 33.749f, 9.00d), (3, 269.630f, 38.00d), (1, 323.499f, 52.00d)),
            new Preset("主岛 → 岛 2 → 岛 1 · 北外海与主岛绕湾", new[]
            {
                new Vector2(97f, 79f), new Vector2(73f, 82f), new Vector2(48f, 89f), new Vector2(20f, 99f), new Vector2(4f, 95f),
                new Vector2(-8f, 106f), new Vector2(-20f, 100f), new Vector2(-34f, 108f), new Vector2(-40f, 124f), new Vector2(-51f, 141f),
                new Vector2(-65f, 161f), new Vector2(-52f, 183f), new Vector2(-23f, 195f), new Vector2(8f, 195f), new Vector2(38f, 182f),
                new Vector2(67f, 162f), new Vector2(86f, 133f), new Vector2(92f, 102f), new Vector2(91f, 72f), new Vector2(76f, 48f),
                new Vector2(54f, 29f), new Vector2(46f, 6f), new Vector2(48f, -23f)
            }, 64.00, (0, 52.186f, 9.00d), (2, 167.825f, 22.00d), (1, 508.062f, 55.00d)),
            new Preset("岛 1 → 岛 2 → 主岛 · 北外海与主岛绕湾", new[]
            {
                new Vector2(48f, -23f), new Vector2(46f, 6f), new Vector2(54f, 29f), new Vector2(76f, 48f), new Vector2(91f, 72f),
                new Vector2(92f, 102f), new Vector2(86f, 133f), new Vector2(67f, 162f), new Vector2(38f, 182f), new Vector2(8f, 195f),
                new Vector2(-23f, 195f), new Vector2(-52f, 183f), new Vector2(-65f, 161f), new Vector2(-51f, 141f), new Vector2(-40f, 124f),
                new Vector2(-34f, 108f), new Vector2(-20f, 100f), new Vector2(-8f, 106f), new Vector2(4f, 95f), new Vector2(20f, 99f),
                new Vector2(48f, 89f), new Vector2(73f, 82f), new Vector2(97f, 79f)
            }, 64.00, (1, 17.731f, 6.75d), (2, 344.050f, 37.00d), (0, 406.485f, 48.00d)),
            new Preset("降落岛 → 岛 1 → 降落岛 · 南海折回", new[]
            {
                new Vector2(-65f, -43f), new Vector2(-37f, -28f), new Vector2(-13f, -14f), new Vector2(13f, -6f), new Vector2(35f, 2f),
                new Vector2(53f, 16f), new Vector2(70f, 22f), new Vector2(81f, 9f), new Vector2(74f, -16f), new Vector2(57f, -36f),
                new Vector2(36f, -43f), new Vector2(13f, -37f), new Vector2(-8f, -24f), new Vector2(-23f, -11f), new Vector2(-35f, 11f),
                new Vector2(-54f, 33f)
            }, 56.00, (3, 46.356f, 9.00d), (1, 110.607f, 20.00d), (3, 267.159f, 42.00d)),
            new Preset("岛 1 → 降落岛 → 岛 1 · 南海折回", new[]
            {
                new Vector2(112f, 15f), new Vector2(81f, 19f), new Vector2(55f, 23f), new Vector2(34f, 12f), new Vector2(13f, 0f),
                new Vector2(-8f, -10f), new Vector2(-18f, -31f), new Vector2(-5f, -53f), new Vector2(21f, -60f), new Vector2(47f, -50f),
                new Vector2(57f, -28f), new Vector2(61f, -4f), new Vector2(56f, 21f), new Vector2(42f, 35f), new Vector2(21f, 40f),
                new Vector2(-8f, 38f)
            }, 56.00, (1, 43.389f, 9.00d), (3, 93.497f, 20.00d), (1, 284.961f, 42.00d)),
            new Preset("主岛 → 岛 1 → 主岛 · 东海双弯", new[]
            {
                new Vector2(-97f, 61f), new Vector2(-70f, 61f), new Vector2(-45f, 67f), new Vector2(-31f, 76f), new Vector2(-25f, 90f),
                new Vector2(-12f, 91f), new Vector2(-3f, 75f), new Vector2(15f, 66f), new Vector2(35f, 37f), new Vector2(52f, 19f),
                new Vector2(73f, 21f), new Vector2(88f, 39f), new Vector2(92f, 66f), new Vector2(79f, 93f), new Vector2(55f, 112f),
                new Vector2(38f, 113f), new Vector2(24f, 98f), new Vector2(4f, 98f), new Vector2(-9f, 110f), new Vector2(-10f, 132f),
                new Vector2(-22f, 164f)
            }, 56.00, (0, 42.213f, 9.00d), (1, 176.875f, 23.00d), (0, 335.205f, 42.00d)),
            new Preset("岛 1 → 主岛 → 岛 1 · 主岛东湾绕回", new[]
            {
                new Vector2(85f, -47f), new Vector2(72f, -21f), new Vector2(61f, 7f), new Vector2(52f, 31f), new Vector2(34f, 49f),
                new Vector2(16f, 66f), new Vector2(-1f, 78f), new Vector2(-8f, 90f), new Vector2(4f, 105f), new Vector2(22f, 102f),
                new Vector2(35f, 114f), new Vector2(54f, 121f), new Vector2(73f, 108f), new Vector2(86f, 90f), new Vector2(88f, 64f),
                new Vector2(75f, 44f), new Vector2(55f, 26f), new Vector2(38f, 9f), new Vector2(32f, -15f)
            }, 56.00, (1, 53.070f, 8.00d), (0, 114.173f, 18.00d), (1, 360.491f, 43.00d)),
            new Preset("岛 2 双扫 · 东岸绕北再回卷", new[]
            {
                new Vector2(45f, 170f), new Vector2(23f, 155f), new Vector2(0f, 148f), new Vector2(-24f, 147f), new Vector2(-48f, 151f),
                new Vector2(-71f, 157f), new Vector2(-92f, 171f), new Vector2(-96f, 194f), new Vector2(-76f, 207f), new Vector2(-51f, 207f),
                new Vector2(-31f, 192f), new Vector2(-29f, 173f), new Vector2(-46f, 160f), new Vector2(-65f, 148f), new Vector2(-78f, 127f),
                new Vector2(-91f, 106f), new Vector2(-112f, 91f)
            }, 64.00, (2, 90.938f, 13.00d), (2, 281.907f, 45.00d)),
            new Preset("岛 2 → 降落岛 · 东外海长绕", new[]
            {
                new Vector2(-89f, 204f), new Vector2(-72f, 180f), new Vector2(-62f, 158f), new Vector2(-42f, 165f), new Vector2(-13f, 183f),
                new Vector2(19f, 190f), new Vector2(52f, 181f), new Vector2(76f, 157f), new Vector2(88f, 127f), new Vector2(92f, 96f),
                new Vector2(91f, 64f), new Vector2(92f, 33f), new Vector2(84f, 4f), new Vector2(62f, -21f), new Vector2(34f, -30f),
                new Vector2(12f, -24f), new Vector2(-12f, -14f), new Vector2(-35f, -8f), new Vector2(-62f, -11f)
            }, 64.00, (2, 28.390f, 8.00d), (3, 447.511f, 52.00d)),
            new Preset("东外海 · 绕北弧线", new[]
            {
                new Vector2(122f, -42f), new Vector2(106f, -13f), new Vector2(87f, 14f), new Vector2(82f, 46f), new Vector2(94f, 72f),
                new Vector2(100f, 105f), new Vector2(92f, 139f), new Vector2(76f, 163f), new Vector2(48f, 182f), new Vector2(14f, 198f),
                new Vector2(-19f, 210f)
            }, 56.00),
            new Preset("西外海 · 绕岛弧线", new[]
            {
                new Vector2(-51f, -51f), new Vector2(-53f, -20f), new Vector2(-55f, 11f), new Vector2(-68f, 36f), new Vector2(-85f, 64f),
                new Vector2(-105f, 91f), new Vector2(-122f, 120f), new Vector2(-124f, 151f), new Vector2(-111f, 178f), new Vector2(-83f, 198f),
                new Vector2(-49f, 209f), new Vector2(-20f, 211f)
            }, 60.00),
            new Preset("北外海 · 沿岸远扫", new[]
            {
                new Vector2(-124f, 105f), new Vector2(-122f, 139f), new Vector2(-115f, 176f), new Vector2(-94f, 196f), new Vector2(-64f, 198f),
                new Vector2(-32f, 191f), new Vector2(-11f, 170f), new Vector2(17f, 156f), new Vector2(51f, 152f), new Vector2(83f, 161f),
                new Vector2(113f, 184f)
            }, 56.00)
        };
    }

    /// <summary>
    /// One route ready for playback: the waypoints become a Bézier curve sampled into points,
    /// headings and cumulative distances, and the contacts become (time, distance, speed) knots.
    /// Every field is set in the constructor and never changed afterwards, and one instance per id
    /// is shared through Get.
    /// </summary>
    internal sealed class Preset
    {
        /// <summary>
        /// Curve samples in travel order. Sample 0 is the first waypoint and every 32nd sample
        /// after it lands exactly on the next waypoint.
        /// </summary>
        private readonly Vector2[] points;
        /// <summary>
        /// Unit travel direction at each sample, taken from the curve's derivative rather than from
        /// neighbouring samples.
        /// </summary>
        private readonly Vector2[] headings;
        /// <summary>
        /// Cumulative polyline length up to each sample, starting at 0 and never decreasing. Sample
        /// maps a travelled distance back to a position by searching this table.
        /// </summary>
        private readonly float[] distance;
        /// <summary>
        /// Knot times: 0, each contact's ContactAt in the order given, then LifeSeconds.
        /// </summary>
        private readonly double[] timeKnots;
        /// <summary>
        /// Distance travelled at each knot time: 0, each contact's distance, then the full curve
        /// length.
        /// </summary>
        private readonly double[] distanceKnots;
        /// <summary>
        /// Speed along the curve at each knot. The two cubic pieces that meet at a knot share this
        /// value, so the speed has no jump there.
        /// </summary>
        private readonly double[] speedKnots;

        internal string Name { get; }
        /// <summary>
        /// Duration in seconds. Sample holds the final point from this age on, and CanRunTogether
        /// compares pairs only up to the smaller of two lifetimes.
        /// </summary>
        internal double LifeSeconds { get; }
        /// <summary>
        /// Contacts in the order given, wrapped read-only; empty when the route has no contacts.
        /// </summary>
        internal IReadOnlyList<Visit> Visits { get; }

        /// <summary>
        /// Shorthand for presets that give only a first and last contact time. Schedule turns each
        /// (island, distance) into a timed contact, and the main constructor then builds the curve
        /// and the schedule.
        /// </summary>
        internal Preset(string name, Vector2[] waypoints, double lifeSeconds,
            double firstContact, double lastContact, params (int Island, float Distance)[] contacts)
            : this(name, waypoints, lifeSeconds, Schedule(contacts, firstContact, lastContact))
        {
        }

        /// <summary>
        /// Builds the sampled curve, then the distance schedule. The waypoint array is only read,
        /// never stored. It needs at least two waypoints, consecutive waypoints that differ
        /// (normalising a zero vector gives NaN), and contact times that rise strictly between 0
        /// and lifeSeconds, since a repeated time makes a zero span that SegmentSpeed divides by.
        /// </summary>
        internal Preset(string name, Vector2[] waypoints, double lifeSeconds,
            params (int Island, float Distance, double ContactAt)[] contacts)
        {
            Name = name;
            LifeSeconds = lifeSeconds;
            // One sample per step plus the shared start point: 8 waypoints give 7 × 32 + 1 = 225
            // samples.
            var count = (waypoints.Length - 1) * Subdivisions + 1;
            points = new Vector2[count];
            headings = new Vector2[count];
            distance = new float[count];
            // The loop below starts each segment at step 1, so the curve's very first point and
            // heading are set here; distance[0] keeps its default of 0.
            points[0] = waypoints[0];
            headings[0] = Tangent(waypoints, 0);

            // Each segment is a cubic Bézier from waypoint a to waypoint b whose inner control
            // points lie along the tangents at a and b. Neighbouring segments use the same tangent
            // at their shared waypoint, so the curve keeps its direction across joins.
            for (var segment = 0; segment < waypoints.Length - 1; segment++)
            {
                var a = waypoints[segment];
                var b = waypoints[segment + 1];
                // Control arms are a third of the chord, scaled again by the tangent's length. End
                // tangents are unit vectors and interior ones are at most 0.9 long, so interior
                // arms reach at most 0.3 of the chord and shrink at sharp turns.
                var handle = Vector2.Distance(a, b) / 3f;
                var handleA = a + Tangent(waypoints, segment) * handle;
                // handleB sits back from b along b's tangent, so the curve arrives at b moving in
                // that direction.
                var handleB = b - Tangent(waypoints, segment + 1) * handle;
                // Step 32 reaches amount 1 and lands exactly on b, which is also the next
                // segment's start, so starting at step 1 avoids a duplicate sample.
                for (var step = 1; step <= Subdivisions; step++)
                {
                    // Segment s fills indices s × 32 + 1 through (s + 1) × 32, so the segments
                    // write consecutive, non-overlapping ranges.
                    var index = segment * Subdivisions + step;
                    var amount = step / (float)Subdivisions;
                    // De Casteljau evaluation of the cubic: handleC is the middle first-level
                    // point, handleD and handleE are the two second-level points, and their lerp
                    // is the point on the curve.
                    var handleC = Vector2.Lerp(handleA, handleB, amount);
                    var handleD = Vector2.Lerp(Vector2.Lerp(a, handleA, amount), handleC, amount);
                    var handleE = Vector2.Lerp(handleC, Vector2.Lerp(handleB, b, amount), amount);
                    points[index] = Vector2.Lerp(handleD, handleE, amount);
                    // E − D is parallel to the cubic's derivative at this amount, so normalising
                    // it gives the travel direction without a separate derivative formula.
                    headings[index] = Vector2.Normalize(handleE - handleD);
                    // Adds the straight gap to the previous sample. Sample later interpolates
                    // along these same straight pieces, so this table is exactly the length of the
                    // path it returns.
                    distance[index] = distance[index - 1] + Vector2.Distance(points[index - 1], points[index]);
                }
            }

            // Contacts split the lifetime into contacts + 1 timeline segments with contacts + 2
            // boundaries; with two contacts the time knots are [0, t1, t2, LifeSeconds]. Index 0
            // keeps its default of 0 in both time and distance.
            var knots = contacts.Length + 1;
            timeKnots = new double[knots + 1];
            distanceKnots = new double[knots + 1];
            speedKnots = new double[knots + 1];
            // The final knot pins the route to the end of the curve exactly when its life runs
            // out.
            timeKnots[knots] = LifeSeconds;
            distanceKnots[knots] = distance[distance.Length - 1];
            var visits = new Visit[contacts.Length];
            // Contacts fill knots 1 to contacts.Length in the order given, so they are expected in
            // travel order, with distances and times both rising.
            for (var index = 0; index < contacts.Length; index++)
            {
                var contact = contacts[index];
                timeKnots[index + 1] = contact.ContactAt;
                distanceKnots[index + 1] = contact.Distance;
                visits[index] = new Visit(contact.Island, contact.ContactAt);
            }
            // Visits keeps the contact order; a preset built with no contacts gets an empty list.
            Visits = Array.AsReadOnly(visits);

            // Average speed across timeline segment i, in distance units per second. For the first
            // short entry with curve length L, segment 0 averages 48.502 / 7.75 ≈ 6.26 and segment
            // 1 averages (L − 48.502) / 24.25.
            double SegmentSpeed(int segment) =>
                (distanceKnots[segment + 1] - distanceKnots[segment]) /
                (timeKnots[segment + 1] - timeKnots[segment]);
            // The start and end knots take the average speed of their only neighbouring segment;
            // knots − 1 is the index of the last segment.
            speedKnots[0] = SegmentSpeed(0);
            for (var knot = 1; knot < knots; knot++)
            {
                var before = SegmentSpeed(knot - 1);
                var after = SegmentSpeed(knot);
                // Interior knots use the harmonic mean of the two neighbouring averages, which
                // lies between them and leans toward the slower one: averages of 4 and 12 give 2 ×
                // 4 × 12 / 16 = 6 rather than 8. If either side averages 0, the knot speed is 0.
                speedKnots[knot] = 2d * before * after / (before + after);
            }
            speedKnots[knots] = SegmentSpeed(knots - 1);
        }

        /// <summary>
        /// Gives each contact a time by linear interpolation on its distance: the first contact
        /// happens at firstContact, the last at lastContact, and the rest in proportion to how far
        /// along the curve they lie. With a single contact, lastContact is not used.
        /// </summary>
        private static (int Island, float Distance, double ContactAt)[] Schedule(
            (int Island, float Distance)[] contacts, double firstContact, double lastContact)
        {
            var result = new (int Island, float Distance, double ContactAt)[contacts.Length];
            for (var index = 0; index < contacts.Length; index++)
            {
                var contact = contacts[index];
                // From the short table: contacts at 37.933, 72.947 and 181.519 with times 6.75 and
                // 16.75 put the middle one at 6.75 + 10 × 35.014 / 143.586 ≈ 9.19 s. With several
                // contacts, the first and last distances have to differ, or this divides by zero.
                var when = contacts.Length == 1
                    ? firstContact
                    : firstContact + (lastContact - firstContact) *
                    (contact.Distance - contacts[0].Distance) /
                    (contacts[contacts.Length - 1].Distance - contacts[0].Distance);
                result[index] = (contact.Island, contact.Distance, when);
            }
            return result;
        }

        /// <summary>
        /// Returns position and unit heading at a route age in seconds. Age first becomes a
        /// distance travelled through the piecewise cubic over the knots; that distance is then
        /// located in the sample table and interpolated between its two neighbouring samples.
        /// </summary>
        internal (Vector2 Position, Vector2 Heading) Sample(double age)
        {
            // Written as !(age > 0) so that NaN, like zero and negative ages, returns the start
            // point rather than going on to the knot search.
            if (!(age > 0d)) return (points[0], headings[0]);
            // Ages at or past the lifetime hold the final sample. This also bounds the knot search
            // below, because the last time knot equals LifeSeconds and every remaining age is
            // smaller.
            if (age >= LifeSeconds)
            {
                var last = points.Length - 1;
                return (points[last], headings[last]);
            }

            // Finds the first knot whose time is at or after age, so age lies in
            // (timeKnots[before], timeKnots[knot]]. An age equal to a contact time ends on that
            // contact's knot with d = 1.
            var knot = 1;
            while (age > timeKnots[knot]) knot++;
            var before = knot - 1;
            // Seconds in this timeline segment; positive only when knot times rise strictly.
            var span = timeKnots[knot] - timeKnots[before];
            // d is the elapsed fraction of the segment, in (0, 1], and e is its complement.
            var d = (age - timeKnots[before]) / span;
            var e = 1d - d;
            // Smoothstep 3d² − 2d³: the Hermite weight that blends from the earlier knot's
            // distance to the later one.
            var s = d * d * (3d - 2d * d);
            // Cubic Hermite in distance: it equals distanceKnots at both ends, and the last term
            // adds the knot speeds scaled by span so the slope at each knot is that knot's speed.
            // Halfway through a 10 s segment from 0 to 100 with speeds 12 and 8, travelled = 50 +
            // 10 × 0.25 × (6 − 4) = 55.
            var travelled = distanceKnots[before] * (1d - s) +
                distanceKnots[knot] * s +
                span * d * e * (speedKnots[before] * e - speedKnots[knot] * d);
            // The search works in float and needs the table ascending.
            var exact = Array.BinarySearch(distance, (float)travelled);
            // An exact float match returns that stored sample and heading directly.
            if (exact >= 0) return (points[exact], headings[exact]);
            // ~exact is the index of the first larger entry. Clamping it to 1..Length − 1 also
            // covers a travelled value before 0 or beyond the last entry, which the cubic can
            // produce because it is not bounded by the knot distances; such values end on the
            // first or last sample once amount is clamped.
            var next = Math.Clamp(~exact, 1, distance.Length - 1);
            var previous = next - 1;
            // Fraction between the two bracketing samples, held to 0..1: with stored distances
            // 10.0 and 10.8, travelled 10.2 gives amount 0.25.
            var amount = Math.Clamp(((float)travelled - distance[previous]) /
                (distance[next] - distance[previous]), 0f, 1f);
            // Lerping two unit headings gives a shorter vector, so the result is normalised again.
            return (Vector2.Lerp(points[previous], points[next], amount),
                Vector2.Normalize(Vector2.Lerp(headings[previous], headings[next], amount)));
        }

        /// <summary>
        /// Direction weight at a waypoint for the Bézier control arms. The ends use the unit
        /// direction of their single chord. Interior points use 0.45 times the sum of the unit
        /// incoming and outgoing directions, which points between the two and is 0.9 long on a
        /// straight run, shorter at a bend and 0 at a full reversal.
        /// </summary>
        private static Vector2 Tangent(Vector2[] waypoints, int index)
        {
            // Reading waypoints[1] here is why a path needs at least two waypoints.
            if (index == 0) return Vector2.Normalize(waypoints[1] - waypoints[0]);
            if (index == waypoints.Length - 1)
                return Vector2.Normalize(waypoints[index] - waypoints[index - 1]);
            return 0.45f * (Vector2.Normalize(waypoints[index] - waypoints[index - 1]) +
                Vector2.Normalize(waypoints[index + 1] - waypoints[index]));
        }
    }
}
