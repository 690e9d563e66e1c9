/*
 * Builds a short facility status report for the active level: lamp and breaker state, door pairing
 * per entrance id with a landing probe for side doors, and scrap counts. Loot data arrives in two
 * steps. RecordLootPlan stores the planned baseline and bonus together with the dungeon and seed
 * they belong to, and a Harmony prefix on the scrap sync later records the spawned count. Check
 * shows loot figures only while both the dungeon and the seed still match the current round. It
 * returns a three-line summary and writes fuller detail to the log.
 */
namespace GiantsDeep;

using DunGen;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

internal static class DeepFacilityDiagnostics
{
    /// <summary>
    /// Static state tying the last loot plan to one dungeon object and map seed. spawnedCount -1
    /// means the actual count has not been observed for this plan.
    /// </summary>
    private static object lootDungeon;
    private static int lootSeed;
    private static int baselineCount;
    private static int bonusCount;
    private static int spawnedCount = -1;

    internal static void RecordLootPlan(RoundManager round, int baseline, int bonus)
    {
        lootDungeon = round.dungeonGenerator?.Generator?.CurrentDungeon;
        lootSeed = StartOfRound.Instance.randomMapSeed;
        baselineCount = baseline;
        bonusCount = bonus;
        // Clearing the actual count means a new plan never shows a count left over from an earlier
        // spawn.
        spawnedCount = -1;
    }

    internal static string Check(EntranceTeleport[] outsideDoors)
    {
        StartOfRound round = StartOfRound.Instance;
        RoundManager manager = RoundManager.Instance;
        Dungeon dungeon = manager?.dungeonGenerator?.Generator?.CurrentDungeon;
        // Any missing piece, or a dungeon with no tiles, yields a fixed message instead of a
        // partial report.
        if (!DeepLevel.IsActive || round == null || manager == null
            || !manager.dungeonCompletedGenerating || dungeon == null || dungeon.AllTiles.Count == 0)
        {
            return "工厂尚未完成生成，暂无可检查的室内记录。";
        }

        IReadOnlyList<Animator> lamps = manager.allPoweredLightsAnimators;
        // Only initialized, non-null animators are queried, because GetBool needs an initialized
        // animator. The displayed total uses the raw list length, so destroyed or uninitialized
        // entries show as unlit.
        int lampCount = lamps?.Count(lamp => lamp != null && lamp.isInitialized) ?? 0;
        int litCount = lamps?.Count(lamp => lamp != null && lamp.isInitialized && lamp.GetBool("on")) ?? 0;
        BreakerBox breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
        string breakerState = breaker == null ? "未找到" : breaker.isPowerOn ? "供电" : "断电";

        // Doors with isEntranceToBuilding false are searched scene-wide, while the other side
        // comes from the caller's array. Ids 0 to 2 are each checked for exactly one door per
        // side.
        var outdoor = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
            .Where(door => door.enabled && !door.isEntranceToBuilding)
            .ToArray();
        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        CharacterController controller = localPlayer?.thisController;
        var doorLines = new string[3];
        for (int id = 0; id < doorLines.Length; id++)
        {
            EntranceTeleport[] indoor = outsideDoors?
                .Where(door => door != null && door.enabled && door.isEntranceToBuilding && door.entranceId == id)
                .ToArray() ?? Array.Empty<EntranceTeleport>();
            EntranceTeleport[] remote = outdoor.Where(door => door.entranceId == id).ToArray();
            string name = id == 0 ? "正门" : $"侧门 {id}";
            // A door is reported as missing or duplicated unless each side has exactly one door
            // with an entrance point. Id 0 is then reported without a probe. Side doors are probed
            // at the remote door's entrance point, using the local player's controller shape.
            string pairing = indoor.Length != 1 || remote.Length != 1
                || indoor[0].entrancePoint == null || remote[0].entrancePoint == null
                    ? "门或落点缺失／重复"
                : id == 0 ? "配对正常"
                : controller == null ? "配对正常，未取得玩家体型"
                : BuildLandingReport(
                    name,
                    remote[0],
                    InspectNativeMarker(remote[0].entrancePoint.position, localPlayer, controller, dungeon, round.collidersAndRoomMaskAndDefault));
            doorLines[id] = $"{name} {indoor.Length}/{remote.Length} {pairing}";
        }

        string lootText = "废品数量暂无房主生成记录";
        // The dungeon is compared by reference and the seed by value, so a plan from an earlier
        // generation is never shown.
        if (lootDungeon == dungeon && lootSeed == round.randomMapSeed)
        {
            int total = baselineCount + bonusCount;
            string actualText = spawnedCount >= 0 ? $"实生成 {spawnedCount}" : "实际数量尚未记录";
            lootText = $"废品 {baselineCount}+{bonusCount}={total} 计划，{actualText}";
        }

        string lightText = $"灯 {litCount}/{lamps?.Count ?? 0}，电闸{breakerState}";
        string doorText = string.Join(" · ", doorLines);
        DeepPlugin.Log.LogInfo($"深巨星工厂检查 · 种子 {round.randomMapSeed} · 房间 {dungeon.AllTiles.Count} · "
            + $"{lightText} · 已初始化 {lampCount} · 永久断电 {manager.powerOffPermanently} · {doorText} · {lootText}。");
        return lightText + "\n" + doorText + "\n" + lootText;
    }

    /// <summary>
    /// Writes the full probe geometry to the log and returns only a short verdict for the summary
    /// line.
    /// </summary>
    private static string BuildLandingReport(
        string doorName,
        EntranceTeleport door,
        DeepDoorLanding.ProbeResult probe)
    {
        const string source = "原版入厂标记";
        string floor = "脚下 2.2m 内未命中碰撞面";
        if (probe.HitFloor)
        {
            string status = probe.FloorInFacility ? "本局设施" : "异区域";
            string room = probe.Floor.collider.GetComponentInParent<Tile>()?.name ?? "无房间";
            // The format +0.00;-0.00;0.00 always prints a sign, so feet above the floor read as
            // positive and feet below as negative.
            floor = $"碰撞面 {probe.Floor.point:F2} · 脚底高差 {probe.FloorGap:+0.00;-0.00;0.00}m · "
                + $"法线 Y {probe.Floor.normal.y:0.00} · {status}/{room}/{probe.Floor.collider.name}";
        }

        string blocker = probe.CapsuleOverlap == null
            ? "未见胶囊重叠"
            : $"胶囊与 {probe.CapsuleOverlap.name} 重叠";
        string result = probe.NearFloorAndClear ? "原点近地无重叠" : "原点几何详见日志";
        string doorRoom = door.GetComponentInParent<Tile>()?.name ?? "无房间";
        DeepPlugin.Log.LogInfo($"深巨星工厂检查 · {doorName} · 门房间 {doorRoom} · {source} {door.entrancePoint.position:F2} · " +
            $"估计脚底 {probe.Feet:F2} · {floor} · {blocker}（边缘容差 {DeepDoorLanding.CapsuleContactTolerance:0.000}m）。");

        return result;
    }

    /// <summary>
    /// Converts the controller's local height, radius and center into world-scaled values. For
    /// example, a height of 2 with lossy Y scale 1.5 gives 3, and the radius takes the larger of
    /// the X and Z scales. The center is kept as an offset from the player's position so that
    /// Inspect can reapply it at the marker.
    /// </summary>
    private static DeepDoorLanding.ProbeResult InspectNativeMarker(
        Vector3 marker,
        PlayerControllerB player,
        CharacterController controller,
        Dungeon dungeon,
        int geometryMask)
    {
        Vector3 lossy = controller.transform.lossyScale;
        float height = controller.height * Mathf.Abs(lossy.y);
        float radius = controller.radius * Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.z));
        Vector3 local = controller.transform.TransformPoint(controller.center) - player.transform.position;
        return DeepDoorLanding.Inspect(
            marker,
            local,
            height,
            radius,
            geometryMask,
            collider => collider != controller
                && !collider.transform.IsChildOf(player.transform)
                && !Physics.GetIgnoreLayerCollision(
                    controller.gameObject.layer,
                    collider.gameObject.layer),
            collider => collider.GetComponentInParent<Tile>() is Tile tile && dungeon.AllTiles.Contains(tile));
    }

    [HarmonyLib.HarmonyPatch(typeof(RoundManager), "waitForScrapToSpawnToSync")]
    private static class ObserveScrap
    {
        [HarmonyLib.HarmonyPrefix]
        private static void ReadActualCount(RoundManager __instance, NetworkObjectReference[] __0)
        {
            // The count is recorded only on the server and only while the stored plan matches the
            // current dungeon and seed. __0 is the first argument, and its length is taken as the
            // spawned count.
            if (!__instance.IsServer || !DeepLevel.IsActive || lootDungeon == null
                || lootDungeon != __instance.dungeonGenerator?.Generator?.CurrentDungeon
                || lootSeed != StartOfRound.Instance.randomMapSeed)
            {
                return;
            }
            spawnedCount = __0?.Length ?? 0;
            DeepPlugin.Log.LogInfo($"深巨星工厂废品 · 实际生成 {spawnedCount} 件，交给原版同步。");
        }
    }
}
