// Water tornadoes and cloud door drift, through the plug-in as the host runs them.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace GiantsDeep.Tests;

[Collection("round")]
public sealed class TornadoTests
{
    [Fact]
    public void DebugStormIsDrawnPullsThrowsLandsOnceAndDissipatesWithItsCooldown()
    {
        bool paused = Quiet();
        try
        {
            // A flat spot of the main island 8 m beside route 1, where the storm passes 15 s in.
            var (centre, side) = RoutePoint(1, 15);
            var spot = centre + side * 8f;
            Physics.Raycast(spot + Vector3.up * 5f, Vector3.down, out var floor, 10f, 1 << 8);
            Round.Player.TeleportPlayer(floor.point + Vector3.up * 0.1f);
            Round.Run(0.3f);
            var before = Round.Player.transform.position;
            int mark = Round.Mark;
            Assert.Equal("水龙卷 01 · 主岛 · 东岸过滩", Round.Current.StartDebugTornado(1));

            Assert.True(Round.RunUntil(() => Round.Logged(mark, "玩家 0 被卷起"), 20f));
            // No input moved the player: the pull drew them toward the path before the core caught them.
            var caught = Round.Player.transform.position;
            Assert.True(Vector3.Dot(Flat(caught - before), -side) > 1f, $"not pulled: {before} -> {caught}");
            // The storm's funnel is drawn where it caught the player.
            var funnel = Funnels().Single(shown => shown.gameObject.activeSelf);
            Assert.True(Flat(funnel.position - caught).magnitude < 4.5f);

            float top = caught.y;
            Assert.True(Round.RunUntil(() =>
            {
                top = Mathf.Max(top, Round.Player.transform.position.y);
                return Round.Logged(mark, "水龙卷 玩家触地");
            }, 5f));
            Assert.True(top - caught.y > 18f, $"thrown only {top - caught.y:0.0} m");
            Assert.True(Round.Logged(mark, "水龙卷 玩家触地 · 玩家 0 · 生命 100 → 25"));
            Round.Run(2f);
            Assert.Equal(25, Round.Player.health);
            Assert.Single(Round.Since(mark), line => line.Contains("玩家触地"));

            Assert.True(Round.RunUntil(() => Round.Logged(mark, "水龙卷 01 消散 · 自动刷新冷却 10 秒"), 30f));
            Assert.DoesNotContain(Funnels(), shown => shown.gameObject.activeSelf);
            Assert.DoesNotContain("水龙卷", Round.Current.GetDebugStatus());
            Assert.False(Round.AnyError(mark));
        }
        finally { Restore(paused); }
    }

    [Fact]
    public void AutomaticScheduleStartsPairsAndSinglesAndTheToggleHoldsIt()
    {
        bool paused = Quiet();
        var field = typeof(DeepRound).GetField("weatherRandom", BindingFlags.NonPublic | BindingFlags.Instance);
        var random = field.GetValue(Round.Current);
        // The draw takes three numbers first: spawn (< 0.8), opposite pool, pair (< 0.2).
        System.Random Draws(bool pair) => new(Enumerable.Range(0, 1000).First(seed =>
        {
            var draws = new System.Random(seed);
            return draws.NextDouble() < 0.8 && draws.NextDouble() >= 0d && draws.NextDouble() < 0.2 == pair;
        }));
        try
        {
            int mark = Round.Mark;
            Round.Run(27f);
            Assert.False(Round.Logged(mark, "天气抽签"));

            field.SetValue(Round.Current, Draws(true));
            Assert.Equal("本轮自动水龙卷已恢复", Round.Current.ToggleAutomaticTornado());
            Assert.True(Round.RunUntil(() => Round.Logged(mark, "深巨星双龙卷"), 26f));
            Assert.Equal(2, Round.Since(mark).Count(line => line.Contains("自动生成")));
            Assert.Equal(2, Round.Current.GetDebugStatus().Split(" / ").Length);

            // Stopping a short route waits its 10 s cooldown, a long one 20 s; then a single storm.
            field.SetValue(Round.Current, Draws(false));
            mark = Round.Mark;
            Round.Current.CancelDebugLift();
            Assert.True(Round.RunUntil(() => Round.Logged(mark, "自动生成"), 21f));
            Assert.False(Round.Logged(mark, "双龙卷"));
            Assert.StartsWith("水龙卷", Round.Current.GetDebugStatus());
            Assert.DoesNotContain(" / ", Round.Current.GetDebugStatus());
        }
        finally
        {
            field.SetValue(Round.Current, random);
            if (!Round.Current.AutomaticTornadoPaused) Round.Current.ToggleAutomaticTornado();
            Restore(paused);
        }
    }

    [Fact]
    public void FireDoorExitAboveTheCloudsDriftsThePlayerOffTheIsland()
    {
        bool paused = Quiet();
        try
        {
            var doors = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            var outside = doors.Single(door => door.isEntranceToBuilding && door.entranceId == 1);
            var inside = doors.Single(door => !door.isEntranceToBuilding && door.entranceId == 1);
            var main = doors.Single(door => !door.isEntranceToBuilding && door.entranceId == 0);
            Round.Player.TeleportPlayer(outside.entrancePoint.position);
            Round.Run(0.2f);
            Host.Door(true);
            Assert.True(Round.Player.isInsideFactory);
            // Resting island: an ordinary exit.
            Assert.False(Round.Current.TryGetCloudDoor(inside, out _, out _));

            int mark = Round.Mark;
            Round.Current.StartDebugLift(1);
            Assert.True(Round.RunUntil(() => Round.Current.TryGetCloudDoor(inside, out _, out _), 10f));
            // Only the fire doors open above the clouds; the main door is never one.
            Assert.False(Round.Current.TryGetCloudDoor(main, out _, out _));
            Round.Current.TryGetCloudDoor(inside, out _, out var island);
            Assert.Equal("岛 1 · 近岸维修站", island.name);

            Host.Door(false);
            Assert.False(Round.Player.isInsideFactory);
            Assert.True(Round.Logged(mark, "岛 1 · 近岸维修站 失重 · 玩家 0 开始漂浮"));
            Assert.True(Round.Logged(mark, "消防门 1 云上出门 · 玩家 0 · 漂浮 True"));
            // Drift: weightless, the player floats out from the door and up, in the island's frame.
            var outward = Flat(outside.entrancePoint.position - outside.transform.position).normalized;
            var start = island.InverseTransformPoint(Round.Player.transform.position);
            Round.Run(1f);
            var drifted = island.InverseTransformPoint(Round.Player.transform.position) - start;
            Assert.True(island.position.y > 100f);
            Assert.True(Vector3.Dot(Flat(island.TransformVector(drifted)), outward) > 0.1f, $"drift {drifted}");
            Assert.True(drifted.y > 0.1f, $"drift {drifted}");
            Assert.False(Round.Player.isPlayerDead);
        }
        finally { Restore(paused); }
    }

    [Fact]
    public void StormRulesScheduleSweepAndFunnelReach()
    {
        // The first call only arms the draw 25 s later; an ineligible moment does not use it up.
        var schedule = new DeepTornadoSchedule();
        Assert.False(schedule.TryTakeDraw(100, true));
        Assert.False(schedule.TryTakeDraw(124.9, true));
        Assert.False(schedule.TryTakeDraw(125, false));
        Assert.True(schedule.TryTakeDraw(126, true));
        Assert.False(schedule.TryTakeDraw(150, true));
        // Dispersal overrides the pending draw: 10 s after short routes (1–46), 20 s after the rest.
        Assert.Equal(10, schedule.OnDispersed(130, 46));
        Assert.True(schedule.TryTakeDraw(140, true));
        Assert.Equal(20, schedule.OnDispersed(140, 47));
        Assert.False(schedule.TryTakeDraw(159.9, true));
        Assert.True(schedule.TryTakeDraw(160, true));

        // A storm lifts only between formation and fade.
        Assert.False(DeepTornadoMotion.CanLift(4.4));
        Assert.True(DeepTornadoMotion.CanLift(4.5));
        Assert.False(DeepTornadoMotion.CanLift(24));
        Assert.Equal(DeepLift.DrainAction.Wait, DeepTornadoMotion.AfterWeatherContact(99, 100, false, true));
        Assert.Equal(DeepLift.DrainAction.Begin, DeepTornadoMotion.AfterWeatherContact(100, 100, false, true));
        Assert.Equal(DeepLift.DrainAction.Wait, DeepTornadoMotion.AfterWeatherContact(110, 100, false, false));
        Assert.Equal(DeepLift.DrainAction.Cancel, DeepTornadoMotion.AfterWeatherContact(115, 100, false, true));

        // The 4 m core catches along the segment the centre swept this frame, not only at its end.
        Assert.True(DeepTornadoSuction.InSweptCore(new Vector3(5f, 0f, 3.9f), Vector3.zero, new Vector3(10f, 0f, 0f)));
        Assert.False(DeepTornadoSuction.InSweptCore(new Vector3(5f, 0f, 4.1f), Vector3.zero, new Vector3(10f, 0f, 0f)));
        Assert.False(DeepTornadoSuction.InSweptCore(new Vector3(5f, 0f, 3.9f), new Vector3(10f, 0f, 0f), new Vector3(10f, 0f, 0f)));

    }

    /// <summary>Puts the player back aboard with nothing running and pauses automatic storms; true when they were paused.</summary>
    static bool Quiet()
    {
        Round.Reset();
        bool paused = Round.Current.AutomaticTornadoPaused;
        if (!paused) Round.Current.ToggleAutomaticTornado();
        return paused;
    }

    static void Restore(bool paused)
    {
        if (Round.Current.CanCancelDebugLift) Round.Current.CancelDebugLift();
        Round.Reset();
        Round.Player.health = 100;
        if (Round.Current.AutomaticTornadoPaused != paused) Round.Current.ToggleAutomaticTornado();
    }

    /// <summary>Where a route's storm stands at an age, and the unit vector to its left.</summary>
    static (Vector3 centre, Vector3 side) RoutePoint(int route, double age)
    {
        var (position, heading) = DeepTornadoRoutes.Get(route).Sample(age);
        var root = Round.Current.transform;
        var ahead = root.TransformDirection(new Vector3(heading.X, 0f, heading.Y));
        return (root.TransformPoint(new Vector3(position.X, -0.75f, position.Y)), Vector3.Cross(Vector3.up, ahead).normalized);
    }

    static Transform[] Funnels() => Round.Current.GetComponentsInChildren<Transform>(true).Where(child => child.name == "Deep.WaterTornado").ToArray();

    static Vector3 Flat(Vector3 value) => new(value.x, 0f, value.z);
}
