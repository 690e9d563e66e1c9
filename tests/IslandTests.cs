// Ring transit, island lifts, dropped items on moving islands, drowning: through the plug-in in the
// shared round, with the rules they rest on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace GiantsDeep.Tests;

[Collection("round")]
public sealed class IslandTests
{
    static PlayerControllerB Player => Round.Player;

    static DeepTerrain Terrain => (DeepTerrain)typeof(DeepRound)
        .GetField("terrain", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Round.Current)!;

    /// <summary>Island root height above its home (flight 0 landing, 1 and 2 the two outer islands).</summary>
    static float Lifted(int flight) => Terrain.FlightIsland(flight).localPosition.y - Terrain.FlightIslandHome(flight).y;

    static Vector3 Ground(float x, float z) =>
        Physics.Raycast(new Vector3(x, 20f, z), Vector3.down, out var hit, 40f, 256) ? hit.point : throw new InvalidOperationException($"no ground at {x},{z}");

    /// <summary>The round's live items (not the stand-in's prefab copies).</summary>
    static IEnumerable<GrabbableObject> Scrap() =>
        UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(found => found.IsSpawned && found.grabbable);

    /// <summary>A loose item from the facility, put on the ground at the point (as a dropped item rests).</summary>
    static GrabbableObject LooseItemAt(Vector3 ground)
    {
        var item = Scrap().First(found => !found.isHeld && found.parentObject == null);
        item.transform.SetParent(Round.Start.propsContainer, true);
        item.transform.position = ground + Vector3.up * 0.1f;
        item.startFallingPosition = item.targetFloorPosition = item.transform.localPosition;
        item.fallTime = 1f;
        item.isInFactory = item.isInShipRoom = item.isInElevator = false;
        return item;
    }

    /// <summary>Dogs and masked enemies on the surface are killed and taken away.</summary>
    static void ClearOutdoorEnemies()
    {
        foreach (var enemy in RoundManager.Instance.SpawnedEnemies.ToArray())
            if (enemy != null && enemy.isOutside && !enemy.isEnemyDead) enemy.KillEnemyOnOwnerClient(true);
        Round.Run(0.1f);
        RoundManager.Instance.SpawnedEnemies.RemoveAll(enemy => enemy == null);
    }

    /// <summary>Runs the steps with the automatic storms paused and no enemies about, and puts the round back after.</summary>
    static void Quiet(Action steps)
    {
        Round.Reset();
        bool paused = Round.Current.AutomaticTornadoPaused;
        if (!paused) Round.Current.ToggleAutomaticTornado();
        ClearOutdoorEnemies();
        try { steps(); }
        finally
        {
            if (Player.currentlyHeldObjectServer != null) Player.DiscardHeldObject();
            ClearOutdoorEnemies();
            Round.Reset();
            if (Round.Current.AutomaticTornadoPaused != paused) Round.Current.ToggleAutomaticTornado();
        }
    }

    [Fact]
    public void RingsCarryThePlayerAndHeldItemBothWaysOnEveryBridgeButNotWhileClosedForALift()
    {
        Quiet(() =>
        {
            var item = Scrap().First(found => !found.isHeld);
            Player.BeginGrabObject(item);
            int health = Player.health;
            for (int bridge = 0; bridge < Terrain.BridgeCount; bridge++)
                foreach (bool reverse in new[] { false, true })
                {
                    // The lane: two mouths, the shore before the first and the shore after the second.
                    var (_, _, from, to) = Terrain.BridgeLane(bridge, reverse);
                    Player.TeleportPlayer(from + Vector3.up * 0.3f);
                    Round.Run(0.2f);
                    int mark = Round.Mark;
                    var ahead = to - from;
                    ahead.y = 0f;
                    string lane = $"bridge {bridge} {(reverse ? "back" : "out")}";
                    // Walks into the mouth; once aboard, a jump does nothing and the ring carries on.
                    Player.transform.rotation = Quaternion.LookRotation(ahead.normalized);
                    Host.Press("Move", new Vector2(0f, 1f));
                    Assert.True(Round.RunUntil(() => Round.Logged(mark, $"圆环通道 {bridge + 1} 登乘"), 3f), lane);
                    Player.Jump_performed(default);
                    Assert.False(Player.isJumping, lane);
                    Host.Walk(to + ahead.normalized * 1.5f);
                    Assert.True(Round.Logged(mark, $"圆环通道 {bridge + 1} 到岸"), lane);
                    var off = Player.transform.position - to;
                    Assert.True(new Vector2(off.x, off.z).magnitude < 2.5f && Math.Abs(off.y) < 0.5f && Player.health == health, $"{lane}: {Player.transform.position}");
                    Assert.True(item.isHeld && item.playerHeldBy == Player && (item.transform.position - Player.transform.position).magnitude < 3f, lane);
                }

            // Island 1 lifts: the rings touching it take no one until it is back.
            Assert.Contains("开始清空", Round.Current.StartDebugLift(1));
            Assert.True(Terrain.BridgeTouchesIsland(1, 1));
            var (mouth, far, shore, _) = Terrain.BridgeLane(1, false);
            Player.TeleportPlayer(shore + Vector3.up * 0.3f);
            int closedMark = Round.Mark;
            var toward = far - mouth;
            toward.y = 0f;
            Player.transform.rotation = Quaternion.LookRotation(toward.normalized);
            Host.Press("Move", new Vector2(0f, 1f));
            Round.Run(0.8f);
            Host.Press("Move", Vector2.zero);
            Assert.False(Round.Logged(closedMark, "登乘"));
            Assert.True((Player.transform.position - mouth).magnitude < 2.5f && !Player.isPlayerDead, $"{Player.transform.position}");
            Assert.Contains("复位", Round.Current.CancelDebugLift());
        });
    }

    [Fact]
    public void LiftsFromTheStormScheduleAndOnDemandCarryEverythingOnTheIslandAndLandWithOneImpact()
    {
        // A fresh round, so the plug-in's dog cap has room for one.
        Round.Fresh();
        Quiet(() =>
        {
            // The schedule: a storm that visits island 2 lifts it at contact; cancelling puts it back.
            int mark = Round.Mark;
            Assert.Contains("水龙卷 09", Round.Current.StartDebugTornado(9));
            Assert.True(Round.RunUntil(() => Lifted(2) > 5f, 12f));
            Assert.True(Round.Logged(mark, "水龙卷 09 · 岛 2 · 碰岸起飞"));
            Assert.NotEqual(DeepText.LiftTitle(2), HUDManager.Instance.tipsPanelHeader.text);
            Round.Current.CancelDebugLift();
            Assert.Equal(0f, Lifted(2), 0.001f);
            Assert.False(Round.Current.CanCancelDebugLift);

            // On demand: the landing island with the ship, a player outside it, an item, a dog and a masked enemy.
            var start = Round.Start;
            Player.health = 100;
            Player.TeleportPlayer(Ground(10f, -12f) + Vector3.up * 0.2f);
            var item = LooseItemAt(Ground(12f, -10f));
            Assert.True(Round.Current.TrySpawnDog(out _));
            Round.Run(0.1f);
            var dog = RoundManager.Instance.SpawnedEnemies.OfType<MouthDogAI>().Last();
            dog.agent.Warp(Ground(22f, 8f));
            Round.Run(0.5f);
            mark = Round.Mark;
            Assert.Contains("降落岛 · 开始清空", Round.Current.StartDebugLift(0));
            Assert.Equal(DeepText.LiftTitle(0), HUDManager.Instance.tipsPanelHeader.text);
            Assert.StartsWith("Tow rings closing", HUDManager.Instance.tipsPanelBody.text);
            // The masked enemy comes as the rings go dark, far enough from the player not to reach him first.
            Assert.True(Round.RunUntil(() => Round.Logged(mark, "降落岛 · 牵引环熄灯"), 3f));
            RoundManager.Instance.SpawnEnemyGameObject(Ground(30f, 16f), 0f, -1, StockLevels.Masked);
            Round.Run(0.1f);
            var masked = RoundManager.Instance.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Last();
            var before = new[] { Player.transform.position.y, item.transform.position.y, dog.transform.position.y, masked.transform.position.y, start.elevatorTransform.position.y };
            Assert.Equal(0f, Lifted(0), 0.001f);

            // At the top: everything rose with the island, the ship a little above its pad, the player floating.
            Assert.True(Round.RunUntil(() => Round.Logged(mark, "降落岛 · 云上回落"), 8f));
            float rise = Lifted(0);
            Assert.True(rise > 150f, $"{rise}");
            Assert.True(DeepLiftRider.SuppressesNativeGravity(Player) && Round.Logged(mark, "失重 · 玩家 0 开始漂浮"));
            float floated = Player.transform.position.y - before[0] - rise;
            Assert.True(floated > 0.3f && floated < 3.5f, $"player {floated}");
            Assert.Equal(rise, item.transform.position.y - before[1], 0.05f);
            Assert.Equal(rise, dog.transform.position.y - before[2], 0.5f);
            Assert.Equal(rise, masked.transform.position.y - before[3], 0.5f);
            // Carried, the dog hears no noise and neither enemy walks its navigation.
            var guess = dog.noisePositionGuess;
            RoundManager.Instance.PlayAudibleNoise(dog.transform.position, 10f, 5f, 0, false, 0);
            Assert.Equal(guess, dog.noisePositionGuess);
            Assert.False(dog.agent.enabled || masked.agent.enabled);
            float shipGap = start.elevatorTransform.position.y - before[4] - rise;
            Assert.True(shipGap >= 0f && shipGap < 2.5f, $"ship {shipGap}");
            Assert.Equal(100, Player.health);
            // Weightless, the player's own input drifts him over the island.
            var drifting = Player.transform.position;
            Host.Press("Move", new Vector2(0f, 1f));
            Round.Run(1f);
            Host.Press("Move", Vector2.zero);
            var drift = Vector3.Dot(Player.transform.position - drifting, Player.transform.forward);
            Assert.True(drift > 0.5f, $"drift {drift}");

            // Touchdown: the sea splashes and the rider takes the impact once.
            Assert.True(Round.RunUntil(() => Round.Logged(mark, "降落岛 · 岛底触水"), 8f));
            Round.Run(0.1f);
            Assert.Contains(Round.Current.GetComponentsInChildren<Transform>(true), part => part.name == "Deep.LandingSplash" && part.gameObject.activeSelf);
            Assert.True(Round.Logged(mark, "登陆岛飞船 · 同帧触及停机坪"));
            Assert.True(Round.RunUntil(() => Round.Logged(mark, "降落岛 · 完成"), 6f));
            Assert.Equal(50, Player.health);
            Assert.Single(Round.Since(mark), line => line.Contains("玩家触地"));
            Assert.Equal(0f, Lifted(0), 0.001f);
            Assert.Equal(before[0], Player.transform.position.y, 0.3f);
            Assert.Equal(before[1], item.transform.position.y, 0.05f);
            Assert.Equal(before[4], start.elevatorTransform.position.y, 0.01f);
            Assert.Equal(before[2], dog.transform.position.y, 1.5f);
            Assert.Equal(before[3], masked.transform.position.y, 1.5f);
            Assert.True(Round.RunUntil(() => dog.agent.isOnNavMesh && masked.agent.isOnNavMesh, 5f));
            Assert.True(Round.Logged(mark, "落稳，恢复寻路"));
            Assert.False(Round.AnyError(mark));
            Player.health = 100;
        });
    }

    [Fact]
    public void ItemDroppedOnAFlyingIslandKeepsItsPlaceAndLandsWithIt()
    {
        Quiet(() =>
        {
            var island = Terrain.FlightIsland(1);
            Player.TeleportPlayer(Ground(-22f, 38.5f) + Vector3.up * 0.2f);
            var item = LooseItemAt(Ground(-23f, 37.5f));
            var peerDropped = LooseItemAt(Ground(-21f, 37f));
            Player.BeginGrabObject(item);
            Round.Run(0.3f);
            int mark = Round.Mark;
            Round.Current.StartDebugLift(1);
            Assert.True(Round.RunUntil(() => Lifted(1) > 60f, 10f));

            // Dropped by this player while rising: it comes to rest on the island, where it stays.
            Player.DiscardHeldObject();
            var props = Round.Start.propsContainer;
            Assert.True(Terrain.ContainsIsland(1, props.TransformPoint(item.targetFloorPosition), 3f));
            Round.Run(1f);
            var resting = island.InverseTransformPoint(item.transform.position);

            // Dropped by another peer when the island stood 30 m lower: the drop frame moves it up by that much.
            float height = Lifted(1);
            var spot = peerDropped.transform.position;
            var floor = props.InverseTransformPoint(spot + Vector3.down * 30f);
            Player.SetObjectAsNoLongerHeld(false, false, floor, peerDropped, DeepCargoDropFrame.Encode(90, 1, height - 30f));
            Assert.Equal(90, peerDropped.floorYRot);
            Assert.True((props.TransformPoint(peerDropped.targetFloorPosition) - spot).magnitude < 0.05f);
            var peerResting = island.InverseTransformPoint(peerDropped.transform.position);

            Assert.True(Round.RunUntil(() => Round.Logged(mark, "岛 1 · 完成"), 18f));
            Assert.Equal(0f, Lifted(1), 0.001f);
            Assert.True((island.InverseTransformPoint(item.transform.position) - resting).magnitude < 0.2f, $"{item.transform.position}");
            Assert.True((island.InverseTransformPoint(peerDropped.transform.position) - peerResting).magnitude < 0.6f, $"{peerDropped.transform.position}");
        });
    }

    [Fact]
    public void APlayerWhoFallsIntoTheSeaDrownsButNotInsideTheFacilityFarBelowIt()
    {
        Quiet(() =>
        {
            int mark = Round.Mark;
            Host.Door(true);
            Assert.True(Player.isInsideFactory && Player.transform.position.y < -100f);
            Round.Run(0.5f);
            Assert.False(Player.isPlayerDead);
            Host.Door(false);

            Player.TeleportPlayer(new Vector3(60f, 2f, -60f));
            Assert.True(Round.RunUntil(() => Player.isPlayerDead, 3f));
            Assert.Equal(CauseOfDeath.Drowning, Player.causeOfDeath);
            Assert.True(Player.transform.position.y < -0.75f - 5f);
            Assert.True(Round.Logged(mark, "深巨星落水 · 玩家 0"));
        });
    }

    [Fact]
    public void LiftCurveTouchesDownOnceAndNamesItsPhases()
    {
        Assert.True(DeepLift.CrossedTouchdown(14.39, 14.41));
        Assert.False(DeepLift.CrossedTouchdown(14.41, 14.43));
        Assert.False(DeepLift.CrossedTouchdown(3.9, 14.5));
        Assert.Equal(new[] { "预警", "牵引环熄灯", "起升加速", "触水急沉", "触水回浮", "牵引环对齐复亮", "完成" },
            new[] { 1.0, 3.0, 4.5, 14.45, 16.0, 18.0, 19.2 }.Select(DeepLift.Phase));
    }

    [Fact]
    public void CargoDropFrameCarriesIslandAndHeightInTheYawAndLeavesPlainYawsAlone()
    {
        int packed = DeepCargoDropFrame.Encode(90, 2, 1.5f);
        Assert.Equal(7726410, packed);
        Assert.True(DeepCargoDropFrame.TryDecode(packed, out int yaw, out int island, out float height));
        Assert.Equal((90, 2, 1.5f), (yaw, island, height));
        Assert.True(DeepCargoDropFrame.TryDecode(DeepCargoDropFrame.Encode(359, 0, -10f), out yaw, out island, out height));
        Assert.Equal((359, 0, -10f), (yaw, island, height));
        Assert.Equal(45, DeepCargoDropFrame.Encode(45, 1, 240.1f));
        Assert.False(DeepCargoDropFrame.TryDecode(45, out yaw, out _, out _));
        Assert.Equal(45, yaw);
        Assert.False(DeepCargoDropFrame.TryDecode(360000 + 3 * 10001 * 360, out _, out _, out _));
    }
}
