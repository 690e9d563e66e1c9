// The round's DeepTerrain, built by DeepRound.Initialize when the fixture landed: its islands' ground found
// by rays, the terrain's own support probe, and its bridge lanes as the ring transit and the outdoor
// navigation read them.
using System.Reflection;
using UnityEngine;
using Xunit;

namespace GiantsDeep.Tests;

[Collection("round")]
public sealed class TerrainTests
{
    const int GroundMask = 1 << 8;

    static DeepTerrain Terrain
    {
        get
        {
            Round.Reset();
            return (DeepTerrain)typeof(DeepRound).GetField("terrain", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(Round.Current);
        }
    }

    /// <summary>Island roots in the terrain's order: landing, main, Island 1, observation.</summary>
    static Transform[] Islands(DeepTerrain terrain) =>
        [terrain.LandingIsland, terrain.MainIsland, terrain.Island1, terrain.ObservationIsland];

    /// <summary>100 m south of the surface's origin in its own frame, past the landing island's shore.</summary>
    static Vector3 OpenSea => Round.Current.transform.TransformPoint(new Vector3(0f, 0f, -100f));

    static bool Ground(Vector3 above, out RaycastHit hit) =>
        Physics.Raycast(above + Vector3.up * 80f, Vector3.down, out hit, 120f, GroundMask, QueryTriggerInteraction.Ignore);

    [Fact]
    public void RoundTerrainHasFourIslandsWhoseGroundARayFinds()
    {
        var islands = Islands(Terrain);
        for (var index = 0; index < islands.Length; index++)
        {
            var root = islands[index];
            Assert.True(Ground(root.position, out var hit), $"no ground under {root.name}");
            Assert.True(hit.collider.transform.IsChildOf(root), $"{root.name}: hit {hit.collider.name}");
            Assert.True(hit.normal.y > 0.5f);
            Assert.InRange(hit.point.y - root.position.y, -2f, 30f);
            for (var other = 0; other < index; other++)
                Assert.True((islands[other].position - root.position).magnitude > 30f);
        }
        // Open sea south of the landing island holds no ground.
        Assert.False(Ground(OpenSea, out _));
    }

    // The terrain's support probe under a foot, a real hit and a real miss.
    [Fact]
    public void SupportProbeFindsOnlyItsOwnIslandJustBelowTheFoot()
    {
        var terrain = Terrain;
        // Flight island 1 is the repair island, flight island 0 the landing island.
        Assert.True(Ground(terrain.Island1.position, out var hit));
        var foot = hit.point;
        Assert.True(terrain.HasIslandBelow(1, foot));
        Assert.True(terrain.HasIslandBelow(1, foot + Vector3.up * 3.5f));
        Assert.False(terrain.HasIslandBelow(1, foot + Vector3.up * 5f));   // beyond the 4 m probe
        Assert.False(terrain.HasIslandBelow(0, foot));                     // another island's ground
        Assert.True(terrain.ContainsGround(foot));
        Assert.False(terrain.HasIslandBelow(0, OpenSea));
        Assert.False(terrain.ContainsGround(OpenSea));
    }

    // BridgeLane's values as DeepRound (transit routes, close lead) and DeepOutdoorNav read them.
    [Fact]
    public void BridgeLaneStartsAtItsStartMouthAndTheReverseLaneRunsBack()
    {
        var terrain = Terrain;
        var islands = Islands(terrain);
        Assert.Equal(4, terrain.BridgeCount);
        for (var bridge = 0; bridge < terrain.BridgeCount; bridge++)
        {
            var ends = terrain.BridgeEnds(bridge);
            var landings = terrain.BridgeLandings(bridge);
            var forward = terrain.BridgeLane(bridge, false);
            var reverse = terrain.BridgeLane(bridge, true);
            // Each lane sits a few metres to one side of the mouths it joins.
            Assert.InRange(Vector3.Distance(forward.StartCenter, ends.Start), 1f, 3f);
            Assert.InRange(Vector3.Distance(forward.EndCenter, ends.End), 1f, 3f);
            Assert.InRange(Vector3.Distance(reverse.StartCenter, ends.End), 1f, 3f);
            Assert.InRange(Vector3.Distance(reverse.EndCenter, ends.Start), 1f, 3f);
            Assert.True(Vector3.Dot((forward.EndCenter - forward.StartCenter).normalized,
                (reverse.EndCenter - reverse.StartCenter).normalized) < -0.99f);
            // The third and fourth values are the landings behind the start and end mouths.
            Assert.InRange(Vector3.Distance(forward.Up, landings.Start), 1f, 3f);
            Assert.InRange(Vector3.Distance(forward.Side, landings.End), 1f, 3f);
            Assert.InRange(Vector3.Distance(reverse.Up, landings.End), 1f, 3f);
            Assert.InRange(Vector3.Distance(reverse.Side, landings.Start), 1f, 3f);
            // The landings stand on the islands the bridge joins, where a rider is set down.
            var (start, end) = terrain.DogBridgeIslands(bridge);
            Assert.True(Ground(forward.Up, out var departure) && departure.collider.transform.IsChildOf(islands[start]));
            Assert.True(Ground(forward.Side, out var arrival) && arrival.collider.transform.IsChildOf(islands[end]));
            // Walking in at a lane's start boards that lane and not the other one.
            var inward = forward.EndCenter - forward.StartCenter;
            Assert.True(DeepRingPath.IsBoarding(forward.StartCenter, inward, forward.StartCenter, forward.EndCenter));
            Assert.False(DeepRingPath.IsBoarding(forward.StartCenter, inward, reverse.StartCenter, reverse.EndCenter));
        }
    }
}
