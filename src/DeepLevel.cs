/*
 * Registers a custom moon with LethalLevelLoader by cloning a stock level asset, then reshapes
 * that moon's scene when it loads. Register installs Harmony hooks once. The StartOfRound.Awake
 * prefix builds the level and its ExtendedLevel wrapper, while postfixes add the Chinese name to
 * the orbit, landing, terminal and simulation text and limit the moon to the factory flow. Scene
 * work runs in order: TryPrepare caches the shell's doors and pairs them with visual containers,
 * ReplaceStockSurface hides stock scenery and retires the fourth door, and PlaceDoor and
 * PlaceDropship move doors and the ship onto given poses. All hooks share the static fields below,
 * and the door hooks act only while IsActive holds.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using DunGen;
using GameNetcodeStuff;
using LethalLevelLoader;
using TMPro;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace GiantsDeep;

internal static class DeepLevel
{
    private const string Shell = "Level4March";
    private const string Loader = "imabatby.lethallevelloader";
    private const string Planet = "Giant's Deep";
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("深巨星：月球");
    /// <summary>
    /// Filled by TryPrepare with one visual container per shell door; PlaceDoor moves a door's
    /// container with it, and ReplaceStockSurface keeps only the three used doors' containers
    /// visible.
    /// </summary>
    private static readonly Dictionary<EntranceTeleport, Transform> DoorVisuals = new();
    private static SelectableLevel? level;
    private static ExtendedLevel? extended;
    private static bool hooked;
    /// <summary>
    /// Holds int.MinValue until a scene is prepared, then that scene's handle, so a repeat
    /// TryPrepare on the same scene reuses preparedDoors instead of scanning again.
    /// </summary>
    private static int preparedScene = int.MinValue;
    private static EntranceTeleport[]? preparedDoors;
    /// <summary>
    /// TryPrepare sets unusedDoor to the highest-id door, but excludedDoor stays null until
    /// ReplaceStockSurface copies it over; only then do the door filters start removing it.
    /// </summary>
    private static EntranceTeleport? unusedDoor;
    private static EntranceTeleport? excludedDoor;
    /// <summary>
    /// True only while the round's current level is the cloned asset, so the door filters leave
    /// every other moon untouched.
    /// </summary>
    internal static bool IsActive => level != null && StartOfRound.Instance != null && StartOfRound.Instance.currentLevel == level;

    internal static void Register()
    {
        // The flag makes repeat calls no-ops, so patches are not stacked twice.
        if (hooked) return;
        var harmony = new Harmony("com.selsarel.giantsdeep.level");
        // Runs first and is ordered ahead of the loader's own patches on Awake, so the moon is
        // registered before those patches run.
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Awake"), prefix: new HarmonyMethod(typeof(DeepLevel), nameof(RegisterLevel)) { priority = Priority.First, before = new[] { Loader } });
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.SetMapScreenInfoToCurrentLevel)), postfix: new HarmonyMethod(typeof(DeepLevel), nameof(LocalizeOrbitHeading)) { priority = Priority.Last });
        // openingDoorsSequence is an iterator, so the postfix is attached to its enumerator's
        // MoveNext and runs after every step of the sequence.
        harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.openingDoorsSequence))), postfix: new HarmonyMethod(typeof(DeepLevel), nameof(LocalizeLandingInfo)) { priority = Priority.Last });
        harmony.Patch(AccessTools.Method(typeof(Terminal), nameof(Terminal.TextPostProcess)), postfix: new HarmonyMethod(typeof(DeepLevel), nameof(LocalizeTerminalText)) { priority = Priority.Last });
        harmony.Patch(AccessTools.Method(typeof(TerminalManager), nameof(TerminalManager.GetSimulationResultsText)), postfix: new HarmonyMethod(typeof(DeepLevel), nameof(LocalizeSimulation)));
        var factory = new HarmonyMethod(typeof(DeepLevel), nameof(FactoryOnly)) { priority = Priority.Last };
        harmony.Patch(AccessTools.Method(typeof(DungeonManager), nameof(DungeonManager.GetValidExtendedDungeonFlows)), postfix: factory);
        // The loader's entrance counter is looked up by name; if it is absent, only an error is
        // logged and that count goes unfiltered.
        var entranceCounter = AccessTools.Method(AccessTools.TypeByName("LethalLevelLoader.DungeonLoader"), "GetEntranceTeleports");
        if (entranceCounter != null) harmony.Patch(entranceCounter, postfix: new HarmonyMethod(typeof(DeepLevel), nameof(KeepThreeEntrances)));
        else Log.LogError("没有找到 LLL 的消防门计数入口。");
        var excludeDoor = new HarmonyMethod(typeof(DeepLevel), nameof(ExcludeRetiredDoorFromScan));
        var clearDoor = new HarmonyMethod(typeof(DeepLevel), nameof(ClearRetiredExit));
        // FindExitPoint gets two hooks: the prefix drops a cached link to the retired door, and
        // the transpiler filters the door scan inside it.
        harmony.Patch(AccessTools.Method(typeof(EntranceTeleport), nameof(EntranceTeleport.FindExitPoint)), prefix: clearDoor, transpiler: excludeDoor);
        // The optional library is found by type name, so nothing is patched when it is not loaded.
        var dawnLib = AccessTools.TypeByName("Dawn.DungeonRegistrationHandler");
        if (dawnLib != null)
        {
            var adjuster = AccessTools.Method(dawnLib, "AdjustFireExits");
            if (adjuster != null) harmony.Patch(adjuster, transpiler: excludeDoor);
            else Log.LogWarning("没有找到 DawnLib 的消防门编号入口。");
        }
        DeepDogSpawn.Register(harmony);
        hooked = true;
    }

    /// <summary>
    /// Postfix that rewrites the English first line of the orbit screen into bilingual form and
    /// keeps the rest of the text; the font is applied whenever this moon is current, even when the
    /// text does not match.
    /// </summary>
    private static void LocalizeOrbitHeading(StartOfRound __instance)
    {
        var description = __instance.screenLevelDescription;
        if (level == null || __instance.currentLevel != level || description == null) return;
        var text = description.text;
        DeepText.ApplyFont(description);
        if (text != null && text.StartsWith("Orbiting: Giant's Deep\n", StringComparison.Ordinal)) description.text = "Orbiting / 当前轨道: Giant's Deep / 深巨星\n" + text["Orbiting: Giant's Deep\n".Length..];
    }
    private static void RegisterLevel(StartOfRound __instance)
    {
        // Once extended is set, later Awake calls return here. After a failed registration both
        // fields are null again, so the next Awake retries.
        if (extended != null) return;
        var source = __instance.levels?.FirstOrDefault(l => l != null && l.sceneName == Shell);
        if (source == null || source.planetPrefab == null) { Log.LogError("没有找到 v81 的 March 场景资产，跳过深巨星注册。"); return; }
        // Titan supplies the cloned settings when it exists, otherwise the shell level does; the
        // scene name and planet prefab always come from the shell.
        var titan = __instance.levels.FirstOrDefault(l => l != null && l.sceneName == "Level8Titan");
        var reference = titan ?? source;
        level = UnityEngine.Object.Instantiate(reference);
        level.name = "GiantsDeepLevel";
        level.PlanetName = Planet;
        level.sceneName = Shell;
        level.planetPrefab = source.planetPrefab;
        level.LevelDescription = "Population: Gabbro / 居民：加布罗\nDeep-ocean islands, high gravity / 深海群岛，重力偏高\nEyeless Dogs outside / 室外有无眼狗\nSigns of life indoors / 设施内有活动迹象\nPermanent storm / 持续风暴";
        // Shifts the reference scrap range up by two: a reference range of 20 to 30 becomes 22 to
        // 32.
        level.minScrap = reference.minScrap + 2;
        level.maxScrap = reference.maxScrap + 2;
        level.lockedForDemo = false;
        level.overrideWeather = true;
        level.overrideWeatherType = LevelWeatherType.None;
        level.currentWeather = LevelWeatherType.None;
        level.randomWeathers = Array.Empty<RandomWeatherWithVariables>();
        level.spawnableOutsideObjects = Array.Empty<SpawnableOutsideObjectWithRarity>();
        level.canSpawnMold = false;
        level.levelIncludesSnowFootprints = false;
        // Outside and daytime spawns are cleared and their power set to zero before
        // DeepDogSpawn.Configure runs, so whatever Configure sets is what remains; titan may be
        // null here.
        level.OutsideEnemies = new List<SpawnableEnemyWithRarity>();
        level.DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
        level.maxOutsideEnemyPowerCount = 0;
        level.maxDaytimeEnemyPowerCount = 0;
        DeepDogSpawn.Configure(titan, level);
        // A single flow entry with id 0 and rarity 300; FactoryOnly still replaces the loader's
        // flow list for this moon.
        level.dungeonFlowTypes = new[] { new IntWithRarity(0, 300, level.levelAmbienceClips) };
        extended = ScriptableObject.CreateInstance<ExtendedLevel>();
        extended.name = "GiantsDeepExtendedLevel";
        extended.SelectableLevel = level;
        extended.OverrideRouteNoun = "giantsdeep";
        extended.OverrideRouteNodeDescription = "Giant's Deep / 深巨星\nRoute cost / 航线费用: [totalCost]\nLocal time / 当地时间: [currentPlanetTime]\n\nCONFIRM to route or DENY to cancel.\n输入 CONFIRM 确认航线，或 DENY 取消。\n\n";
        extended.OverrideRouteConfirmNodeDescription = "Autopilot set / 自动导航已设定\nGiant's Deep / 深巨星\nNew balance / 剩余余额: [playerCredits]\n\n";
        extended.OverrideInfoNodeDescription = "Giant's Deep / 深巨星\n----------------------\nPopulation: Gabbro / 居民：加布罗\nDeep-ocean islands, high gravity / 深海群岛，重力偏高\nEyeless Dogs outside / 室外有无眼狗\nSigns of life indoors / 设施内有活动迹象\nPermanent storm / 持续风暴\n\n";
        extended.LockedRouteNodeText = "Route locked / 航线已锁定: Giant's Deep / 深巨星";
        extended.OverrideCameraFarPlaneDistanceOutside = 740f;
        extended.RoutePrice = 700;
        PatchedContent.RegisterExtendedLevel(extended);
        // The loader signals rejection by leaving ExtendedMod null. Both assets are then destroyed
        // and the fields reset, so IsActive stays false.
        if (extended.ExtendedMod == null) { Log.LogError("LethalLevelLoader 没有接收深巨星月球。"); UnityEngine.Object.Destroy(extended); UnityEngine.Object.Destroy(level); extended = null; level = null; return; }
        // Adds the mod to ExtendedMods only if it is not already listed, so no duplicate entry
        // appears.
        if (!PatchedContent.ExtendedMods.Contains(extended.ExtendedMod)) PatchedContent.ExtendedMods.Add(extended.ExtendedMod);
        Log.LogInfo($"已登记 {Planet}，航线 $700，场景骨架 {Shell}，基础废品区间 [{level.minScrap}, {level.maxScrap})（{reference.PlanetName} +2）。");
    }

    /// <summary>
    /// For this moon only, swaps the loader's candidate flows for the stock factory flow at rarity
    /// 300. If that flow is missing, the list is left empty rather than falling back to other
    /// flows.
    /// </summary>
    private static void FactoryOnly(ExtendedLevel extendedLevel, ref List<ExtendedDungeonFlowWithRarity> __result)
    {
        if (extended == null || extendedLevel != extended) return;
        var factory = PatchedContent.VanillaExtendedDungeonFlows.FirstOrDefault(flow => flow != null && flow.DungeonFlow != null && flow.DungeonFlow.name == "Level1Flow");
        if (factory == null) { Log.LogError("没有找到 v81 原版工厂 Level1Flow。深巨星没有可用设施。"); __result = new List<ExtendedDungeonFlowWithRarity>(); return; }
        __result = new List<ExtendedDungeonFlowWithRarity> { new(factory, 300) };
    }

    private static void KeepThreeEntrances(List<EntranceTeleport> __result)
    {
        // Drops the retired door and sorts by entranceId, highest first: ids 0, 1, 2 and 3 with 3
        // retired become 2, 1, 0.
        if (IsActive && excludedDoor != null) { __result.Remove(excludedDoor); __result.Sort((a, b) => b.entranceId.CompareTo(a.entranceId)); }
    }

    /// <summary>
    /// Expects exactly one call that returns EntranceTeleport[] from Object.FindObjectsOfType or
    /// FindObjectsByType. Zero or several matches are logged, and the method body is returned
    /// unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> ExcludeRetiredDoorFromScan(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        var code = instructions.ToList();
        var scans = code.Where(instruction => instruction.opcode == OpCodes.Call && instruction.operand is MethodInfo method && method.DeclaringType == typeof(UnityEngine.Object) && method.ReturnType == typeof(EntranceTeleport[]) && (method.Name == "FindObjectsOfType" || method.Name == "FindObjectsByType")).ToArray();
        if (scans.Length != 1) { Log.LogError($"深巨星消防门 · {original.Name} 的门扫描匹配 {scans.Length}/1。"); return code; }
        // The inserted call takes the scanned array off the stack and pushes the filtered one
        // back, so the instructions that follow see the same stack shape.
        code.Insert(code.IndexOf(scans[0]) + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DeepLevel), nameof(WithoutRetiredDoor))));
        Log.LogInfo($"深巨星消防门 · 已接入 {original.Name} 的旧门排除。");
        return code;
    }

    /// <summary>
    /// Compares by reference and returns the input array itself when inactive or before any door is
    /// retired.
    /// </summary>
    private static EntranceTeleport[] WithoutRetiredDoor(EntranceTeleport[] doors) => IsActive && excludedDoor != null ? Array.FindAll(doors, door => !ReferenceEquals(door, excludedDoor)) : doors;

    private static void ClearRetiredExit(EntranceTeleport __instance)
    {
        // Clears exitScript only when it points at the retired door, before FindExitPoint runs.
        if (IsActive && excludedDoor != null && ReferenceEquals(__instance.exitScript, excludedDoor)) __instance.exitScript = null;
    }

    internal static bool TryPrepare(Scene scene, out Vector3 origin, out Quaternion rotation, out EntranceTeleport[] outsideDoors, out string error)
    {
        // Every out value is set up front because the early returns below leave them as they are.
        origin = default; rotation = Quaternion.identity; outsideDoors = Array.Empty<EntranceTeleport>(); error = "";
        if (!IsActive || !scene.IsValid() || scene.name != Shell) { error = "当前不是深巨星的 March 场景实例"; return false; }
        var dropship = StartOfRound.Instance.shipLandingPosition;
        var environment = scene.GetRootGameObjects().FirstOrDefault(root => root.name == "Environment");
        if (dropship == null || environment == null) { error = "未找到原版飞船落点或地表骨架"; return false; }
        origin = dropship.position;
        // Flattens the landing point's left direction (-right) onto the ground plane to get a
        // yaw-only rotation; if right is world +X, the result faces world -X.
        rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(-dropship.right, Vector3.up).normalized, Vector3.up);
        if (preparedScene == scene.handle) { outsideDoors = preparedDoors!; return true; }
        var teleports = environment.transform.Find("Teleports");
        var all = teleports == null ? Array.Empty<EntranceTeleport>() : teleports.GetComponentsInChildren<EntranceTeleport>(true).Where(door => door.isEntranceToBuilding).OrderBy(door => door.entranceId).ToArray();
        // Needs exactly four entrance doors with distinct ids, the lowest being 0. The three
        // lowest ids become the outside doors, and all[3] is kept back as the door to retire.
        if (all.Length != 4 || all[0].entranceId != 0 || all.Select(door => door.entranceId).Distinct().Count() != 4 ) { error = $"原版骨架入口不符（找到 {all.Length} 扇）"; return false; }
        outsideDoors = all.Take(3).ToArray();
        var pool = new[] { "OutsideEntranceVisualDoorsContainer", "FireExitDoorContainer", "FireExitDoorContainerC", "FireExitDoorContainer (1)" }.Select(environment.transform.Find).ToArray();
        // A missing container fails here, before DoorVisuals is cleared, so the previous pairing
        // stays in place.
        if (pool.Any(visual => visual == null)) { error = "原版室外门的外观组合缺失"; return false; }
        DoorVisuals.Clear();
        foreach (var door in all)
        {
            // Greedy pairing in entranceId order: each door takes the nearest container no earlier
            // door has claimed, so lower ids get first pick.
            var visual = pool.Where(candidate => !DoorVisuals.ContainsValue(candidate)).OrderBy(candidate => (candidate.position - door.transform.position).sqrMagnitude).First();
            DoorVisuals.Add(door, visual);
        }
        // excludedDoor is reset so the door filters stay off until ReplaceStockSurface runs for
        // this scene.
        preparedScene = scene.handle; preparedDoors = outsideDoors; unusedDoor = all[3]; excludedDoor = null;
        return true;
    }

    /// <summary>
    /// Needs a successful TryPrepare on the same scene first, since it uses preparedDoors,
    /// DoorVisuals and unusedDoor as non-null. First throws if there is no Environment root.
    /// </summary>
    internal static void ReplaceStockSurface(Scene scene)
    {
        var roots = scene.GetRootGameObjects();
        var environment = roots.First(root => root.name == "Environment");
        var stockSurface = environment.GetComponent<NavMeshSurface>();
        if (stockSurface != null) { stockSurface.RemoveData(); stockSurface.navMeshData = null; stockSurface.enabled = false; }
        var stockVisuals = new HashSet<string> { "Teleports", "OutOfBounds", "MapPropsContainer", "Props", "Lighting" };
        foreach (var door in preparedDoors!) stockVisuals.Add(DoorVisuals[door].name);
        // Hides every Environment child that is not listed here or is not the container of a used
        // door, so the fourth door's container is hidden too.
        foreach (Transform child in environment.transform) if (!stockVisuals.Contains(child.name)) HideStock(child.gameObject);
        foreach (var extra in roots) if (extra.name == "OutOfBoundsTerrain" || extra.name == "Teliots" || extra.name == "StoryLogs" || extra.name == "PicnicTable") HideStock(extra);
        var systems = roots.FirstOrDefault(root => root.name == "Systems");
        if (systems != null) foreach (var name in new[] { "Audio", "FoliageLowDetail", "NavMesh" }) { var child = systems.transform.Find(name); if (child != null) HideStock(child.gameObject); }
        // Setting excludedDoor here turns on WithoutRetiredDoor, KeepThreeEntrances and
        // ClearRetiredExit. The door's component, trigger and colliders are then disabled so it
        // cannot be used.
        excludedDoor = unusedDoor;
        excludedDoor!.enabled = false;
        var trigger = excludedDoor.GetComponent<InteractTrigger>();
        if (trigger != null) trigger.interactable = false;
        foreach (var collider in excludedDoor.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
    }
    private static void HideStock(GameObject root)
    {
        // A hierarchy with no NetworkObject is deactivated outright. One that holds a
        // NetworkObject stays active and only has its renderers, colliders, terrain, lights, audio
        // and navmesh turned off.
        if (root.GetComponentInChildren<Unity.Netcode.NetworkObject>(true) == null) { root.SetActive(false); return; }
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        foreach (var collider in root.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        // Terrain is matched by its full type name and handled as a plain Behaviour.
        foreach (var terrain in root.GetComponentsInChildren<Behaviour>(true)) if (terrain != null && terrain.GetType().FullName == "UnityEngine.Terrain") terrain.enabled = false;
        foreach (var light in root.GetComponentsInChildren<Light>(true)) light.enabled = false;
        foreach (var source in root.GetComponentsInChildren<AudioSource>(true)) source.enabled = false;
        foreach (var surface in root.GetComponentsInChildren<NavMeshSurface>(true)) { surface.RemoveData(); surface.enabled = false; }
    }

    internal static void PlaceDoor(EntranceTeleport door, Transform pose)
    {
        if (door == null || pose == null) return;
        var transform = door.transform;
        // The inward vector points from the door to its entrancePoint, or two units behind the
        // door when there is none.
        var inward = door.entrancePoint != null ? door.entrancePoint.position - transform.position : -transform.forward * 2f;
        var tangent = Vector3.ProjectOnPlane(transform.InverseTransformDirection(inward), Vector3.up);
        // Rotates the door so its local horizontal inward direction lines up with the pose's
        // forward. If that direction is shorter than 0.1 horizontally, the pose rotation is used
        // as it is.
        var rotation = tangent.sqrMagnitude > .01f ? pose.rotation * Quaternion.Inverse(Quaternion.LookRotation(tangent, Vector3.up)) : pose.rotation;
        var delta = rotation * Quaternion.Inverse(transform.rotation);
        // Lifts the door so the inward point ends at the pose's height: if the rotated inward
        // vector points 1.5 down, the door sits 1.5 above the pose.
        var position = pose.position - Vector3.up * (delta * inward).y;
        if (DoorVisuals.TryGetValue(door, out var visual) && visual != null)
        {
            // This runs before the door moves, because the offset needs the door's old position;
            // the container then keeps its place relative to the door, turned by the same delta.
            var offset = visual.position - transform.position;
            visual.SetPositionAndRotation(position + delta * offset, delta * visual.rotation);
        }
        transform.SetPositionAndRotation(position, rotation);
    }

    internal static bool PlaceDropship(Scene scene, Transform pose)
    {
        if (pose == null) return false;
        var systems = scene.GetRootGameObjects().FirstOrDefault(root => root.name == "Systems");
        var container = systems == null ? null : systems.transform.Find("ItemShipAnimContainer");
        var landing = container == null ? null : container.Find("ItemShipLandingPosition");
        if (landing == null) return false;
        // Turns the container so its child landing point ends exactly at the pose's position and
        // rotation, keeping the child's offset.
        var rotation = pose.rotation * Quaternion.Inverse(landing.rotation);
        container!.SetPositionAndRotation(pose.position + rotation * (container.position - landing.position), rotation * container.rotation);
        return true;
    }

    private static void LocalizeLandingInfo()
    {
        if (!IsActive) return;
        var hud = HUDManager.Instance;
        // Rewrites only the exact English header, so once it is replaced, later MoveNext steps no
        // longer match.
        if (hud?.planetInfoHeaderText == null || hud.planetInfoHeaderText.text != "CELESTIAL BODY: Giant's Deep") return;
        DeepText.ApplyFont(hud.planetInfoHeaderText);
        DeepText.ApplyFont(hud.planetInfoSummaryText);
        hud.planetInfoHeaderText.text = "Celestial body / 天体: Giant's Deep / 深巨星";
    }

    private static void LocalizeTerminalText(Terminal __instance, ref string __result)
    {
        if (extended == null || string.IsNullOrEmpty(__result)) return;
        // Replaces every line-start "* Giant's Deep " entry and checks the start of the text only
        // if none is found. The check uses extended, not IsActive, so listings are rewritten from
        // any moon.
        if (__result.IndexOf("\n* Giant's Deep ", StringComparison.Ordinal) >= 0) __result = __result.Replace("\n* Giant's Deep ", "\n* Giant's Deep / 深巨星 ");
        else if (__result.StartsWith("* Giant's Deep ", StringComparison.Ordinal)) __result = "* Giant's Deep / 深巨星 " + __result["* Giant's Deep ".Length..];
        // The font is applied whenever the bilingual name is present, including text that was
        // already rewritten.
        if (__result.IndexOf("Giant's Deep / 深巨星", StringComparison.Ordinal) >= 0) { DeepText.ApplyFont(__instance.screenText?.textComponent); DeepText.ApplyFont(__instance.inputFieldText); }
    }

    private static void LocalizeSimulation(ExtendedLevel extendedLevel, ref string __result)
    {
        // Only this moon's simulation text goes through DeepText.LocalizeSimulation.
        if (extended != null && extendedLevel == extended) __result = DeepText.LocalizeSimulation(__result);
    }
}
