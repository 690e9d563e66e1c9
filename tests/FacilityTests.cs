// Facility rules (scrap bonus, power, indoor enemy cap, door passages) and its diagnostics and debug calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DunGen;
using UnityEngine;
using Xunit;

namespace GiantsDeep.Tests;

/// <summary>
/// The tests in the "round" collection run one after another, never in parallel. Each test changes
/// shared round state, such as the current level, player positions, the enemy pool or static
/// fields, and puts it back before the next one starts.
/// </summary>
[Collection("round")]
public sealed class FacilityTests
{
    /// <summary>
    /// Searches inactive doors too. A true isEntranceToBuilding picks the outside door of the pair.
    /// Single throws when no door or several doors match, so a broken door setup fails the test
    /// here instead of quietly using the wrong door.
    /// </summary>
    static EntranceTeleport Door(bool outside, int id) => UnityEngine.Object.FindObjectsOfType<EntranceTeleport>(true)
        .Single(door => door.isEntranceToBuilding == outside && door.entranceId == id);

    /// <summary>The local player's capsule put on a point, probed as the facility check probes a door marker.</summary>
    static DeepDoorLanding.ProbeResult Probe(Vector3 point)
    {
        var player = Round.Player;
        var controller = player.thisController;
        var dungeon = RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon;
        // Passes the capsule centre as an offset from the player's feet, plus its height and
        // radius. The first filter ignores the player's own controller and child colliders, so the
        // probe never hits itself. The second filter counts a collider as facility floor only when
        // it belongs to a tile of the dungeon now generated.
        return DeepDoorLanding.Inspect(point, controller.transform.TransformPoint(controller.center) - player.transform.position,
            controller.height, controller.radius, Round.Start.collidersAndRoomMaskAndDefault,
            collider => collider != controller && !collider.transform.IsChildOf(player.transform),
            collider => collider.GetComponentInParent<Tile>() is Tile tile && dungeon.AllTiles.Contains(tile));
    }

    [Fact]
    public void HostScrapCountGetsTheSeededBonusOnThisMoonOnlyAndTheSpawnedCountIsLogged()
    {
        int seed = Round.Start.randomMapSeed;
        // Takes the last plan line logged for this seed. The regex captures the base count, the
        // bonus and the planned total, in that order.
        var plan = Regex.Match(Round.Since(0).Last(line => line.Contains("深巨星工厂废品 · 基础") && line.Contains($"地图种子 {seed}")),
            @"基础 (\d+) · 本局加 (\d+) · 计划 (\d+) 件");
        int baseline = int.Parse(plan.Groups[1].Value), bonus = int.Parse(plan.Groups[2].Value), planned = int.Parse(plan.Groups[3].Value);
        // The bonus must equal the first Next(2, 6) of a System.Random seeded with the map seed
        // XOR the constant. It therefore lies in 2..5, and every run with the same seed gets the
        // same bonus.
        Assert.Equal(new System.Random(seed ^ 1301034663).Next(2, 6), bonus);
        Assert.Equal(baseline + bonus, planned);
        // InRange is inclusive, so the base count must stay at least one below the level's
        // maxScrap.
        Assert.InRange(baseline, Round.Start.currentLevel.minScrap, Round.Start.currentLevel.maxScrap - 1);
        Assert.Contains(Round.Since(0), line => line.Contains($"深巨星工厂废品 · 实际生成 {planned} 件"));
        Assert.EndsWith($"废品 {baseline}+{bonus}={planned} 计划，实生成 {planned}", Round.Current.CheckDebugFacility());

        // On another moon the count the game computed stays as it is.
        var adjust = typeof(DeepFacilityLoot).GetMethod("AdjustScrapCount", BindingFlags.NonPublic | BindingFlags.Static)!;
        var moon = Round.Start.currentLevel;
        // Switches to any other moon for a single call. The finally block puts the moon back even
        // when the assertion fails.
        Round.Start.currentLevel = Round.Start.levels.First(level => level != moon);
        try { Assert.Equal(31, adjust.Invoke(null, new object[] { 31, RoundManager.Instance })); }
        finally { Round.Start.currentLevel = moon; }
    }

    [Fact]
    public void PowerDecisionSwitchesLightsGeneratedAfterTheListWasMade()
    {
        var manager = RoundManager.Instance;
        int before = manager.allPoweredLightsAnimators.Count;
        // The lamp is created after the light list was built. This checks that the power decision
        // rescans for tagged lights rather than trusting the old list.
        var lamp = new GameObject("LateLamp") { tag = "PoweredLight" }.AddComponent<Animator>();
        try
        {
            int mark = Round.Mark;
            manager.SetPowerOffAtStart();
            Assert.Contains(lamp, manager.allPoweredLightsAnimators);
            bool on = UnityEngine.Object.FindObjectOfType<BreakerBox>().isPowerOn;
            Assert.Equal(on, lamp.GetBool("on"));
            // The log can arrive after the call, so the test waits up to one second. With 12 lamps
            // before and power on, the expected text counts 12 → 13 lamps with 13 lit. With power
            // off, the lit count is 0.
            Assert.True(Round.RunUntil(() => Round.Logged(mark, $"深巨星工厂供电 · 灯具 {before} → {before + 1} · 点亮 {(on ? before + 1 : 0)}"), 1f));
        }
        finally
        {
            UnityEngine.Object.Destroy(lamp.gameObject);
            // Destroy only takes effect at the end of a frame. Running a short slice first means
            // RefreshLightsList no longer sees the temporary lamp.
            Round.Run(0.1f);
            manager.RefreshLightsList();
        }
    }

    [Fact]
    public void IndoorTargetWeightIsCappedAndSharedBySeedAndThePoolIsBackAfterAThrow()
    {
        var manager = RoundManager.Instance;
        var level = manager.currentLevel;
        var moonPool = level.Enemies;
        var random = manager.EnemySpawnRandom;
        // Builds a type whose prefab is inactive and carries the given AI component. Its power
        // level is zero, so the indoor power budget never keeps it out of the pool.
        EnemyType Type(string name, Type ai)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent(ai);
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = name;
            type.enemyPrefab = prefab;
            type.PowerLevel = 0f;
            return type;
        }
        // The target, an enemy of another kind under the same name, another enemy, and Girl, who gets no share.
        var pool = new List<SpawnableEnemyWithRarity>
        {
            new(Type("Football", typeof(Kittenji.FootballEntity.FootballAI)), 50), new(Type("Football", typeof(EnemyAI)), 10),
            new(Type("Flowerman", typeof(EnemyAI)), 10), new(Type("Girl", typeof(EnemyAI)), 10),
        };
        var peek = new PoolPeek();
        try
        {
            level.Enemies = pool;
            // The replacement random records the pool at the moment of the first weighted draw,
            // then throws. That lets the test see the rewritten weights before anything spawns.
            manager.EnemySpawnRandom = peek;
            int mark = Round.Mark;
            Assert.Throws<InvalidOperationException>(manager.PlotOutEnemiesForNextHour);

            int seed = Round.Start.randomMapSeed;
            var shares = new int[2];
            var draw = new System.Random(seed ^ 0x2D3641A7);
            for (int i = 0; i < 30; i++) shares[draw.Next(2)]++;
            // The target's weight is capped from 50 to 20. The 30 points removed go one at a time
            // to the two kinds that may share them, drawn with Next(2) from a Random seeded by the
            // map seed XOR the constant. If 18 draws give 0, the expected pool is 20, 28, 22, 10.
            // Girl keeps her 10.
            Assert.Equal(new[] { 20, 10 + shares[0], 10 + shares[1], 10 }, peek.Seen);
            Assert.True(Round.Logged(mark, $"深巨星室内刷怪 · 种子 {seed} · Football 50→20 · 补回"));
            // Even after the throw, the level must hold the same list object with the original
            // weights 50, 10, 10, 10 back in place.
            Assert.Same(pool, level.Enemies);
            Assert.Equal(new[] { 50, 10, 10, 10 }, level.Enemies.Select(entry => entry.rarity));
        }
        finally
        {
            level.Enemies = moonPool;
            manager.EnemySpawnRandom = random;
            foreach (var entry in pool) UnityEngine.Object.Destroy(entry.enemyType.enemyPrefab);
        }
    }

    /// <summary>Reads the level's pool as the game draws from it, then throws.</summary>
    sealed class PoolPeek : System.Random
    {
        /// <summary>
        /// Starts empty, so a comparison with the expected pool fails when no draw took place.
        /// </summary>
        public int[] Seen = Array.Empty<int>();
        /// <summary>
        /// Only Next(int) is overridden. A draw through any other overload would behave as in
        /// System.Random and would not be recorded.
        /// </summary>
        public override int Next(int maxValue)
        {
            Seen = RoundManager.Instance.currentLevel.Enemies.Select(entry => entry.rarity).ToArray();
            // The throw stops the enemy plotting before it can spawn anything or touch the random
            // state further.
            throw new InvalidOperationException("drawn");
        }
    }

    [Fact]
    public void GoingInAndOutThroughAKeptDoorLandsOnClearFacilityFloorAndIsLogged()
    {
        Round.Reset();
        var outside = Door(true, 1);
        var inside = Door(false, 1);
        try
        {
            Round.Player.TeleportPlayer(outside.entrancePoint.position);
            // Gives the player a moment to settle at the outside entrance before using the door.
            Round.Run(0.2f);
            int mark = Round.Mark;
            Assert.Equal("door 1 in", Host.Door(true));
            Assert.True(Round.Player.isInsideFactory);
            // Assert.Equal compares with Equals, which is exact for each component, not with the
            // approximate ==. The player must land exactly on the inside entrance point.
            Assert.Equal(inside.entrancePoint.position, Round.Player.transform.position);
            Assert.True(Probe(Round.Player.transform.position).NearFloorAndClear);
            Assert.True(Round.Logged(mark, "岛上进厂 · 门 ID 1 · 岛 1 · 岛高 0.00m · 停稳"));
            // The follow-up line is logged 1.2 seconds after entering. The test waits up to 2
            // seconds for it, then checks that the player is still inside and alive.
            Assert.True(Round.RunUntil(() => Round.Logged(mark, "+1.2 秒"), 2f));
            Assert.Contains(Round.Since(mark), line => line.Contains("+1.2 秒") && line.Contains("厂内 True") && line.Contains("死亡 False"));

            mark = Round.Mark;
            Assert.Equal("door 1 out", Host.Door(false));
            Assert.False(Round.Player.isInsideFactory);
            Assert.Equal(outside.entrancePoint.position, Round.Player.transform.position);
            Assert.True(Round.Logged(mark, "厂内出门 · 门 ID 1") && Round.Logged(mark, "状态切换 True"));
        }
        finally { Round.Reset(); }
    }

    [Fact]
    public void RemoteTeleportThroughTheRetiredDoorIsRefusedWhileAKeptDoorMovesTheRemotePlayer()
    {
        var remote = Round.Start.allPlayerScripts[1];
        var start = remote.transform.position;
        // The retired door is the only outside door that is switched off. Single fails when none
        // or more than one is found.
        var retired = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>(true).Single(door => door.isEntranceToBuilding && !door.enabled);
        try
        {
            int mark = Round.Mark;
            // The RPC argument 1 selects the remote player at index 1. A refused teleport must
            // leave that player's position and inside flag as they were, and log that the door is
            // not paired.
            retired.TeleportPlayerClientRpc(1);
            Assert.Equal(start, remote.transform.position);
            Assert.True(remote.isInsideFactory);
            Assert.True(Round.Logged(mark, $"深巨星远端过门 · 门 {retired.entranceId} 尚未配对"));

            var kept = Door(true, 1);
            kept.TeleportPlayerClientRpc(1);
            Assert.Equal(Door(false, 1).entrancePoint.position, remote.transform.position);
        }
        finally
        {
            // Sets the remote player back outside at the start point, so later tests find both
            // players as the round began.
            remote.isInsideFactory = false;
            remote.TeleportPlayer(start);
        }
    }

    [Fact]
    public void DebugCallsAnswerAndRefuseASecondTestWhileOneRuns()
    {
        var round = Round.Current;
        // Makes sure the automatic tornado is running first, so the next toggle pauses it and
        // returns the expected paused text. The finally block toggles it back on.
        if (round.AutomaticTornadoPaused) round.ToggleAutomaticTornado();
        Assert.Equal("本轮自动水龙卷已暂停", round.ToggleAutomaticTornado());
        try
        {
            Round.Reset();
            Assert.Equal("三门配对就绪 · 三岛可试飞", round.GetDebugStatus());
            Assert.Equal("门配对 1/1/1 · 地面＋牵引环路线 3/3", round.CheckDebugRoutes());
            Assert.Equal("正门 1/1 配对正常 · 侧门 1 1/1 原点近地无重叠 · 侧门 2 1/1 原点近地无重叠",
                round.CheckDebugFacility().Split('\n')[1]);
            Assert.Equal("路线无效", round.GetDebugTornadoRouteName(0));
            Assert.Equal("岛 1 · 北侧水道", round.GetDebugTornadoRouteName(5));
            Assert.Equal("当前没有可取消的测试。", round.CancelDebugLift());
            // Index 3 is outside the choices the refusal lists, so no lift starts.
            Assert.Equal("请选择降落岛、岛 1 或岛 2。", round.StartDebugLift(3));

            Assert.Equal("岛 1 · 开始清空牵引通道。", round.StartDebugLift(1));
            // While one lift is running, a second lift or a tornado run is refused. The status and
            // route check also report the running lift until CancelDebugLift resets everything.
            Assert.Equal("请等飞船停稳、三扇门配对完成。", round.StartDebugLift(2));
            Assert.Equal("请等飞船停稳、三门配对且当前测试结束。", round.StartDebugTornado(5));
            Assert.Equal("岛 1 · 正在清空牵引通道", round.GetDebugStatus());
            Assert.Equal("门配对 1/1/1 · 升空期间暂缓查路线", round.CheckDebugRoutes());
            Assert.Equal("试跑与岛屿升空已复位，牵引通道恢复。", round.CancelDebugLift());

            // Route numbers run from 01 to 146, so 147 is refused. Route 0 was already reported as
            // invalid above.
            Assert.Equal("请选择 01–146 号路线。", round.StartDebugTornado(147));
            Assert.Equal("水龙卷 05 · 岛 1 · 北侧水道", round.StartDebugTornado(5));
            // A running tornado blocks a lift just as a lift blocks a tornado.
            Assert.Equal("请等飞船停稳、三扇门配对完成。", round.StartDebugLift(1));
            Assert.StartsWith("水龙卷 05 · ", round.GetDebugStatus());
            Assert.Equal("试跑与岛屿升空已复位，牵引通道恢复。", round.CancelDebugLift());
            Assert.Equal("三门配对就绪 · 三岛可试飞", round.GetDebugStatus());
        }
        finally
        {
            Assert.Equal("本轮自动水龙卷已恢复", round.ToggleAutomaticTornado());
            Round.Reset();
        }
    }

    [Fact]
    public void DogDebugCallsSpawnUpToTheCapAndSendADogToARing()
    {
        // The round's own draw may have spawned dogs already.
        Round.Fresh();
        var round = Round.Current;
        try
        {
            // With no live dog, the ring test returns false and explains why.
            Assert.True(round.TryTestDogRing(0, out var none) == false && none == "这一局还没有活着的无眼狗。");
            Assert.True(round.TrySpawnDog(out var first));
            Assert.Equal("主岛已生成本局第 1/2 条无眼狗。", first);
            Assert.True(round.TrySpawnDog(out var second));
            Assert.Equal("主岛已生成本局第 2/2 条无眼狗。", second);
            // The round allows two dogs, so the third spawn is refused with the cap message.
            Assert.False(round.TrySpawnDog(out var third));
            Assert.Equal("本局已达到 2 条无眼狗的生成上限。", third);
            // Ring index 0 is shown to the user as channel 1 and goes to dog #1.
            Assert.True(round.TryTestDogRing(0, out var ring));
            Assert.Equal("无眼狗 #1 · 已下达通道 1 试走指令。", ring);
        }
        finally
        {
            // A fresh round: the dogs gone and the cap back for the other tests.
            Round.Fresh();
        }
    }
}
