// The rules the jobs rest on, called through src/'s own code (issues 2, 4, 5 and 7): the tornado route catalogue,
// ring boarding and crossing, weightless drift, door landing probes against real colliders, bilingual text, the
// Harmony patches of the start, and the values the callers read from the lift, the throw and the funnel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace GiantsDeep.Tests;

[Collection("round")]
public sealed class RulesTests
{
    const int Ground = 8;

    /// <summary>A box collider on the ground layer, far from the islands.</summary>
    static BoxCollider Box(string name, Vector3 center, Vector3 size, Transform parent = null)
    {
        var box = new GameObject(name) { layer = Ground };
        box.transform.SetParent(parent, false);
        box.transform.position = center;
        var collider = box.AddComponent<BoxCollider>();
        collider.size = size;
        Physics.SyncTransforms();
        return collider;
    }

    // DeepTornadoRoutes.
    [Fact]
    public void RouteCatalogueKeepsItsBlocksAndPairsOnlyApartStorms()
    {
        Assert.Throws<IndexOutOfRangeException>(() => DeepTornadoRoutes.Get(0));
        Assert.Throws<IndexOutOfRangeException>(() => DeepTornadoRoutes.Get(DeepTornadoRoutes.Count + 1));
        // The two automatic pools cover every id once: short and medium against long and extra-long.
        var shortPool = DeepTornadoRoutes.AutomaticPool(false);
        var longPool = DeepTornadoRoutes.AutomaticPool(true);
        Assert.Equal(Enumerable.Range(1, DeepTornadoRoutes.Count), shortPool.Concat(longPool).OrderBy(id => id));
        Assert.Contains(DeepTornadoRoutes.FirstMediumRoute, shortPool);
        Assert.Contains(DeepTornadoRoutes.FirstLongRoute, longPool);
        // Short routes 33..46 visit the landing island and no short route before them does.
        for (var id = 1; id <= DeepTornadoRoutes.ShortRouteCount; id++)
            Assert.Equal(id >= DeepTornadoRoutes.FirstLandingRoute,
                DeepTornadoRoutes.Get(id).Visits.Any(visit => visit.Island == DeepTornadoRoutes.LandingIsland));

        // Ages before the start (and NaN) hold the first point, ages past the life the last one.
        var route = DeepTornadoRoutes.Get(47);
        Assert.Equal(route.Sample(0d).Position, route.Sample(-3d).Position);
        Assert.Equal(route.Sample(0d).Position, route.Sample(double.NaN).Position);
        Assert.Equal(route.Sample(route.LifeSeconds).Position, route.Sample(route.LifeSeconds + 9d).Position);
        Assert.NotEqual(route.Sample(0d).Position, route.Sample(route.LifeSeconds).Position);

        Assert.False(DeepTornadoRoutes.CanRunTogether(5, 5));     // the same route
        Assert.False(DeepTornadoRoutes.CanRunTogether(1, 2));     // both visit the main island
        Assert.False(DeepTornadoRoutes.CanRunTogether(97, 144));  // no island, but they pass within 160
        Assert.True(DeepTornadoRoutes.CanRunTogether(2, 51));     // apart all their shared life
        Assert.True(DeepTornadoRoutes.CanRunTogether(51, 2));
    }

    // DeepRingPath.
    [Fact]
    public void RingBoardsOnlyInsideItsMouthWalkingInAndCrossesWithALift()
    {
        Assert.Equal(2f, DeepRingPath.CrossingSeconds(9f));
        Assert.Equal(2.65f, DeepRingPath.CrossingSeconds(18f), 4);
        Assert.True(DeepRingPath.LongestCrossingSeconds(18f) > DeepRingPath.CrossingSeconds(18f));

        var mouth = new Vector3(10f, 0f, 0f);
        var other = new Vector3(10f, 0f, 30f);
        var inward = Vector3.forward;
        Assert.True(DeepRingPath.IsBoarding(mouth, inward, mouth, other));
        Assert.True(DeepRingPath.IsBoarding(mouth + new Vector3(1.4f, 0.6f, -0.79f), inward, mouth, other));
        Assert.False(DeepRingPath.IsBoarding(mouth, -inward, mouth, other));                       // walking away
        Assert.False(DeepRingPath.IsBoarding(mouth, inward * 0.15f, mouth, other));                 // barely moving
        Assert.False(DeepRingPath.IsBoarding(mouth + Vector3.forward * 0.75f, inward, mouth, other)); // past the mouth
        Assert.False(DeepRingPath.IsBoarding(mouth + Vector3.back * 0.85f, inward, mouth, other));    // behind it
        Assert.False(DeepRingPath.IsBoarding(mouth + Vector3.right * 1.5f, inward, mouth, other));    // beside it
        Assert.False(DeepRingPath.IsBoarding(mouth + Vector3.up * 0.7f, inward, mouth, other));       // above it
        Assert.False(DeepRingPath.IsBoarding(mouth, inward, mouth, mouth + Vector3.up * 5f));         // no forward

        var origin = new Vector3(0f, 1f, 0f);
        var landing = new Vector3(0f, 2f, 20f);
        Assert.Equal(origin, DeepRingPath.Sample(origin, landing, 0f));
        Assert.Equal(landing, DeepRingPath.Sample(origin, landing, 1f));
        Assert.Equal(1.5f + 0.8f, DeepRingPath.Sample(origin, landing, 0.5f).y, 3);
        // A crossing under 6 m never reaches the full 0.8 m lift.
        var close = new Vector3(0f, 1f, 4f);
        Assert.InRange(DeepRingPath.Sample(origin, close, 0.5f).y - 1f, 0.01f, 0.79f);
    }

    // DeepOrbitMotion.
    [Fact]
    public void DriftIsDrivenOnlyWhenWeightlessAndFallsOtherwise()
    {
        var push = new Vector3(1f, 1f, 0f);
        var grounded = DeepOrbitMotion.AdvanceVelocity(Vector3.zero, push, 0f, 0.1f);
        Assert.Equal(0f, grounded.x);   // no drive
        Assert.True(grounded.y < 0f);   // gravity, thrust gone
        var floating = DeepOrbitMotion.AdvanceVelocity(Vector3.zero, push, 1f, 0.1f);
        Assert.True(floating.x > 0f && floating.y > 0f);
        Assert.Equal(floating, DeepOrbitMotion.AdvanceVelocity(Vector3.zero, push, 4f, 0.1f)); // clamped to 1
        // Input longer than 1 is clamped, and speeds stay within their caps.
        Assert.Equal(DeepOrbitMotion.AdvanceVelocity(Vector3.zero, Vector3.right, 1f, 0.1f),
            DeepOrbitMotion.AdvanceVelocity(Vector3.zero, Vector3.right * 5f, 1f, 0.1f));
        var fast = DeepOrbitMotion.AdvanceVelocity(new Vector3(9f, 9f, 0f), Vector3.zero, 1f, 0.01f);
        Assert.Equal(2.1f, fast.x, 3);
        Assert.Equal(1.65f, fast.y, 3);
        Assert.Equal(-2.8f, DeepOrbitMotion.AdvanceVelocity(new Vector3(0f, -9f, 0f), Vector3.zero, 0f, 0.01f).y, 3);
    }

    // Issues 2 and 4: DeepDoorLanding.Inspect against real colliders, a hit and a miss.
    [Fact]
    public void DoorLandingFindsTheFloorBelowAndTheBlockerInTheCapsule()
    {
        var origin = new Vector3(4000f, 500f, 0f);
        var floor = Box("test floor", origin + Vector3.down * 0.1f, new Vector3(6f, 0.2f, 6f));
        var blocker = Box("test blocker", origin + new Vector3(2f, 1f, 0f), new Vector3(0.5f, 0.5f, 0.5f));
        try
        {
            Func<Collider, bool> any = _ => true;
            Func<Collider, bool> facility = collider => collider == floor;
            DeepDoorLanding.ProbeResult Probe(Vector3 marker, Func<Collider, bool> canCollide = null,
                Func<Collider, bool> isFloor = null) => DeepDoorLanding.Inspect(marker, Vector3.up, 2f, 0.4f,
                1 << Ground, canCollide ?? any, isFloor ?? facility);

            // Standing on the floor, the capsule merely touching it: a good landing.
            var on = Probe(origin);
            Assert.Same(floor, on.Floor.collider);
            Assert.Equal(500f, on.Floor.point.y, 3);
            Assert.True(on.NearFloorAndClear);
            Assert.True(Probe(origin + Vector3.up * 0.3f).NearFloorAndClear);
            Assert.False(Probe(origin + Vector3.up * 0.5f).NearFloorAndClear);   // too high above it
            Assert.True(Probe(origin + Vector3.up * 0.5f).HitFloor);
            Assert.False(Probe(origin, isFloor: _ => false).NearFloorAndClear);   // not the facility's floor
            // Above the probe's reach: a real miss.
            Assert.False(Probe(origin + Vector3.up * 3f).HitFloor);

            // The blocker inside the capsule spoils the landing unless the filter lets it pass.
            var blocked = Probe(origin + Vector3.right * 2f);
            Assert.Same(blocker, blocked.CapsuleOverlap);
            Assert.False(blocked.NearFloorAndClear);
            Assert.True(Probe(origin + Vector3.right * 2f, collider => collider != blocker).NearFloorAndClear);
            blocker.isTrigger = true;
            Physics.SyncTransforms();
            Assert.True(Probe(origin + Vector3.right * 2f).NearFloorAndClear);   // triggers are ignored
        }
        finally
        {
            UnityEngine.Object.Destroy(floor.gameObject);
            UnityEngine.Object.Destroy(blocker.gameObject);
            Physics.SyncTransforms();
        }
    }

    // DeepText.
    [Fact]
    public void TextNamesTheIslandAndLocalizesOnlyExactPhrasesAndFonts()
    {
        Assert.Contains("Landing Island", DeepText.LiftTitle(0));
        Assert.Contains("Island 2 / 岛 2", DeepText.LiftTitle(2));
        Assert.Equal("Chance / 概率: 40%\nchance: 5%", DeepText.LocalizeSimulation("Chance: 40%\nchance: 5%"));

        var original = TMP_FontAsset.CreateInstance<TMP_FontAsset>();
        original.name = "stock font";
        original.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
        var own = new Material(original.material) { name = "outlined" };
        var first = new GameObject("text 1").AddComponent<TextMeshProUGUI>();
        var second = new GameObject("text 2").AddComponent<TextMeshProUGUI>();
        try
        {
            first.font = second.font = original;
            first.fontSharedMaterial = own;
            DeepText.ApplyFont(first);
            DeepText.ApplyFont(second);
            var localized = first.font;
            Assert.NotSame(original, localized);
            Assert.Same(localized, second.font);                         // one copy per original font
            Assert.Same(own, first.fontSharedMaterial);                   // the text keeps its material
            Assert.Single(localized.fallbackFontAssetTable);
            Assert.Empty(original.fallbackFontAssetTable);                // the stock asset is untouched
            DeepText.ApplyFont(first);
            Assert.Same(localized, first.font);                           // never wrapped twice
            Assert.Single(localized.fallbackFontAssetTable);
        }
        finally
        {
            UnityEngine.Object.Destroy(first.gameObject);
            UnityEngine.Object.Destroy(second.gameObject);
        }
    }

    // Every method src/ patches carries the plug-in's patch, and every transpiler found its code.
    [Fact]
    public void EveryPatchTargetCarriesThePluginsPatchAndEveryTranspilerMatched()
    {
        var lines = BepInEx.Logging.Logger.Lines;
        // The transpilers' and registrations' own messages when their code is not found.
        foreach (var miss in new[] { "未应用深巨星倍率", "门扫描匹配", "未找到原版扑咬距离", "扑咬距离有多个匹配",
                     "扑咬保护 · 原版调用匹配", "抓人保护 · 原版调用匹配", "未找到原版配对检查", "未找到原版数量计算",
                     "找不到原版室外抽签入口", "没有找到 LLL 的消防门计数入口" })
            Assert.DoesNotContain(lines, line => line.Contains(miss));

        // The [HarmonyPatch] classes that PatchAll takes, and the targets DeepLevel and DeepDogSpawn patch by hand.
        var targets = typeof(DeepPlugin).Assembly.GetTypes()
            .Select(HarmonyMethodExtensions.GetMergedFromType)
            .Where(patch => patch.declaringType != null && patch.methodName != null)
            .Select(patch => (MethodBase)AccessTools.Method(patch.declaringType, patch.methodName, patch.argumentTypes))
            .Concat(new MethodBase[]
            {
                AccessTools.Method(typeof(StartOfRound), "Awake"),
                AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.SetMapScreenInfoToCurrentLevel)),
                AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.openingDoorsSequence))),
                AccessTools.Method(typeof(Terminal), nameof(Terminal.TextPostProcess)),
                AccessTools.Method(typeof(LethalLevelLoader.TerminalManager), nameof(LethalLevelLoader.TerminalManager.GetSimulationResultsText)),
                AccessTools.Method(typeof(LethalLevelLoader.DungeonManager), nameof(LethalLevelLoader.DungeonManager.GetValidExtendedDungeonFlows)),
                AccessTools.Method(AccessTools.TypeByName("LethalLevelLoader.DungeonLoader"), "GetEntranceTeleports"),
                AccessTools.Method(typeof(EntranceTeleport), nameof(EntranceTeleport.FindExitPoint)),
                AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnRandomOutsideEnemy), [typeof(float)]),
                AccessTools.Method(typeof(MouthDogAI), "Start"),
            })
            .Distinct().ToList();
        Assert.True(targets.Count >= 30, $"only {targets.Count} targets found");
        var transpiled = 0;
        foreach (var target in targets)
        {
            Assert.NotNull(target);
            var info = Harmony.GetPatchInfo(target);
            var name = $"{target.DeclaringType.Name}.{target.Name}";
            Assert.True(info != null && info.Owners.Any(owner => owner.StartsWith(DeepPlugin.Id)), $"{name} is not patched");
            if (!info.Transpilers.Any(patch => patch.owner.StartsWith(DeepPlugin.Id))) continue;
            // A transpiler that found its code leaves the method's instructions changed.
            static string Code(IEnumerable<CodeInstruction> code) => string.Join("\n", code.Select(op => op.ToString()));
            Assert.True(Code(PatchProcessor.GetOriginalInstructions(target)) != Code(PatchProcessor.GetCurrentInstructions(target)),
                $"{name}: the transpiler changed nothing");
            transpiled++;
        }
        // Gravity, door scan, remote door, scrap bonus, dog lunge, dog bite and masked grab.
        Assert.Equal(7, transpiled);
    }

    // The route sample read as Position/Heading by DeepRound.TickTornado.
    [Fact]
    public void RouteSampleMovesAlongTheRouteAndHeadsTheWayItMoves()
    {
        foreach (var id in new[] { 1, 37, 47, 97, 126 })
        {
            var route = DeepTornadoRoutes.Get(id);
            var travelled = 0f;
            for (var age = 1d; age + 0.5d < route.LifeSeconds; age += 3d)
            {
                var now = route.Sample(age);
                var next = route.Sample(age + 0.5d).Position;
                var step = next - now.Position;
                Assert.True(step.Length() > 0.1f, $"route {id} stands still at {age}s");
                Assert.Equal(1f, now.Heading.Length(), 3);
                Assert.True(System.Numerics.Vector2.Dot(System.Numerics.Vector2.Normalize(step), now.Heading) > 0.8f,
                    $"route {id} at {age}s heads {now.Heading} but moves {step}");
                travelled += step.Length();
            }
            Assert.True(travelled > 20f);
        }
    }

    // DeepLift.Sample/Flight as DeepRound reads them.
    [Fact]
    public void LiftMotionIsTheHeightInMetresAndTheCloudWeightIsWholeOnlyAboveTheClouds()
    {
        // motion: the island's height above its rest, as ApplyPose and the ship read it.
        Assert.Equal(0f, DeepLift.Sample(DeepLift.RetractEnd).motion);
        Assert.Equal(DeepLift.RiseHeight, DeepLift.Sample(DeepLift.ApexAt).motion, 2);
        Assert.Equal(4f, DeepLift.Sample(DeepLift.TouchAt).motion, 2);
        Assert.Equal(0f, DeepLift.Sample(DeepLift.End).motion);
        var last = 0f;
        for (var elapsed = DeepLift.RetractEnd + 0.1; elapsed < DeepLift.ApexAt; elapsed += 0.1)
        {
            var motion = DeepLift.Sample(elapsed).motion;
            Assert.True(motion > last, $"not rising at {elapsed:0.0}s");
            last = motion;
        }
        // weightless: the ring signal, whole at rest and dark through the flight.
        Assert.Equal(1f, DeepLift.Sample(0d).weightless);
        Assert.Equal(0f, DeepLift.Sample(DeepLift.ApexAt).weightless);
        Assert.Equal(1f, DeepLift.Sample(DeepLift.End).weightless);
        // cloud: what the rider, the cloud door, wind and sound read; whole only high above the sea.
        for (var elapsed = 0d; elapsed < DeepLift.End; elapsed += 0.05)
        {
            var height = DeepLift.Sample(elapsed).motion;
            var cloud = DeepLift.Flight(elapsed).cloud;
            if (height < 0.5f * DeepLift.RiseHeight || elapsed >= DeepLift.TouchAt) Assert.Equal(0f, cloud);
            if (cloud >= 0.999f) Assert.True(height >= 0.63f * DeepLift.RiseHeight, $"cloud {cloud} at {height} m");
        }
        Assert.Equal(1f, DeepLift.Flight(DeepLift.ApexAt).cloud);
    }

    // A throw planned from the storm's centre lands clear of the plan's circle.
    [Fact]
    public void ThrowPlannedFromTheStormCentreLandsClearOfTheCircle()
    {
        var floor = Box("test throw floor", new Vector3(-4000f, 499.9f, 0f), new Vector3(60f, 0.2f, 60f));
        try
        {
            var centre = new Vector3(-4000f, 499f, 0f);
            // The plan's circle at the throw apex: the 4 m core plus the escape margin, 4.45 m.
            var radius = 4.45f;
            Assert.True(DeepTornadoThrowPlan.TryPlan(new Vector3(-4000f, 500f, 0f), floor.transform, centre, radius,
                new System.Random(7), out var throwBy));
            Assert.InRange(throwBy.magnitude, 4.53f - 0.01f, 8f);
        }
        finally
        {
            UnityEngine.Object.Destroy(floor.gameObject);
            Physics.SyncTransforms();
        }
    }

    // DeepMaskedThrow.Tick's position and landed, as DeepMaskedTravel.TickThrow reads them.
    [Fact]
    public void MaskedThrowRisesAndReportsAFatalLandingOnlyWhenNotBlocked()
    {
        var origin = new Vector3(-4200f, 500f, 0f);
        var ground = new GameObject("test throw island").transform;
        var floor = Box("floor", origin + Vector3.down * 0.1f, new Vector3(60f, 0.2f, 60f), ground);
        try
        {
            (float top, Vector3 end, bool landed, int landings) Throw()
            {
                var thrown = new DeepMaskedThrow(origin, ground, origin + Vector3.right * 0.5f, 4f, origin.y - 1f);
                Assert.False(thrown.Finished);
                float top = origin.y;
                var end = origin;
                bool landed = false;
                int landings = 0;
                for (var frame = 0; frame < 200 && !thrown.Finished; frame++)
                {
                    var motion = thrown.Tick(0.05f);
                    top = Mathf.Max(top, motion.position.y);
                    end = motion.position;
                    landed = motion.landed;
                    if (motion.landed) landings++;
                }
                Assert.True(thrown.Finished);
                Assert.False(thrown.LandedOnWater);
                return (top, end, landed, landings);
            }

            var free = Throw();
            Assert.Equal(origin.y + DeepTornadoMotion.ThrowHeight, free.top, 1);
            Assert.Equal(origin.y, free.end.y, 1);
            Assert.True(free.landed);
            Assert.Equal(1, free.landings);
            Assert.True(new Vector2(free.end.x - origin.x - 0.5f, free.end.z).magnitude >= 4f);

            // A roof 3 m up stops the rise: it falls back without a fatal landing.
            var roof = Box("roof", origin + Vector3.up * 3.2f, new Vector3(60f, 0.2f, 60f), ground);
            var blocked = Throw();
            Assert.True(blocked.top < origin.y + 3.2f);
            Assert.Equal(origin.y, blocked.end.y, 1);
            Assert.False(blocked.landed);
            Assert.Equal(0, blocked.landings);
        }
        finally
        {
            UnityEngine.Object.Destroy(ground.gameObject);
            Physics.SyncTransforms();
        }
    }
}
