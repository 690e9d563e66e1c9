// Moon registration, bilingual text, start check, the retired door, outdoor gravity: through the
// plug-in as the host joins it, plus the rules and error paths they rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LethalLevelLoader;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace GiantsDeep.Tests;

[Collection("round")]
public sealed class LevelTests
{
    /// <summary>
    /// Single fails when the moon is missing or registered twice. Every use of this property
    /// therefore also checks that the moon is registered exactly once.
    /// </summary>
    static ExtendedLevel Moon => PatchedContent.ExtendedLevels.Single(level => level.RouteNoun == "giantsdeep");
    // The moon's name as the plug-in registers it.
    static readonly string Planet = (string)typeof(DeepLevel).GetField("Planet", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;
    static Transform Surface => Round.Current.transform;
    /// <summary>
    /// Searches inactive children too. Single fails on a missing or duplicated name.
    /// </summary>
    static Transform Named(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).Single(child => child.name == name);
    static GameObject SceneRoot(string name) => SceneManager.GetSceneByName("Level4March").GetRootGameObjects().Single(root => root.name == name);
    /// <summary>
    /// Includes inactive doors and sorts them by entranceId, so index i holds the outside door with
    /// id i.
    /// </summary>
    static EntranceTeleport[] OutsideDoors => UnityEngine.Object.FindObjectsOfType<EntranceTeleport>(true)
        .Where(door => door.isEntranceToBuilding).OrderBy(door => door.entranceId).ToArray();
    /// <summary>
    /// Finds only private static fields. The ! means a wrong name shows up as a null reference when
    /// the field is used.
    /// </summary>
    static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!;
    /// <summary>
    /// Calls the round manager's Awake a second time through reflection, as a new scene load would.
    /// </summary>
    static void Awake() => AccessTools.Method(typeof(StartOfRound), "Awake").Invoke(Round.Start, null);
    /// <summary>
    /// One centimetre tolerance. The same check is used to compare directions, since forward
    /// vectors have unit length.
    /// </summary>
    static bool Near(Vector3 a, Vector3 b) => (a - b).magnitude < 0.01f;

    [Fact]
    public void StartBuildsFourIslandsAndPlacesTheKeptDoorsAndTheDropshipOnThem()
    {
        Round.Reset();
        var islands = new[] { "降落岛", "主岛", "岛 1 · 近岸维修站", "岛 2 · 高处观测站" }.Select(name => Named(Surface, name)).ToArray();
        Assert.All(islands, island => Assert.True(island.gameObject.activeInHierarchy));
        // The three kept doors stand on their island anchors, facing the anchor, with their visuals just behind them.
        var doors = OutsideDoors;
        // Pairs each door id with its anchor name and island. Id 0 is the main entrance on the
        // main island, ids 1 and 2 are the fire exits on islands 1 and 2.
        var anchors = new[] { ("正门", islands[1]), ("消防门 A", islands[2]), ("消防门 B", islands[3]) };
        var visuals = new[] { "OutsideEntranceVisualDoorsContainer", "FireExitDoorContainer", "FireExitDoorContainerC" };
        var environment = SceneRoot("Environment").transform;
        for (int id = 0; id < 3; id++)
        {
            var anchor = Named(anchors[id].Item2, anchors[id].Item1);
            Assert.True(Near(doors[id].transform.position, anchor.position), $"door {id} at {doors[id].transform.position}, anchor {anchor.position}");
            Assert.True(Near(doors[id].transform.forward, anchor.forward));
            var visual = environment.Find(visuals[id]);
            Assert.True(visual.gameObject.activeInHierarchy);
            // Each visual sits 0.3 m behind its door. A door at (10, 0, 5) facing +z must have its
            // visual at (10, 0, 4.7).
            Assert.True(Near(visual.position, doors[id].transform.position - doors[id].transform.forward * 0.3f), $"visual {id} at {visual.position}");
        }
        // The item dropship's landing point sits on its pose on the main island.
        var pose = Named(islands[1], "送货舱落点");
        var landing = SceneRoot("Systems").transform.Find("ItemShipAnimContainer/ItemShipLandingPosition");
        Assert.True(Near(landing.position, pose.position), $"dropship at {landing.position}, pose {pose.position}");
        Assert.True(Near(landing.forward, pose.forward));
        // The stock surface, its navigation and the retired door's visual are hidden.
        Assert.False(environment.Find("MarchTerrain").gameObject.activeSelf);
        Assert.False(environment.Find("TreesAndRocks").gameObject.activeSelf);
        Assert.False(environment.Find("FireExitDoorContainer (1)").gameObject.activeSelf);
        Assert.False(SceneRoot("OutOfBoundsTerrain").activeSelf);
        Assert.False(environment.GetComponent<Unity.AI.Navigation.NavMeshSurface>().enabled);
    }

    [Fact]
    public void MoonIsRegisteredOnceWithRouteTextsScrapNoWeatherTitanDogsAndOnlyTheFactory()
    {
        var moon = Moon;
        var level = moon.SelectableLevel;
        Assert.Same(Round.Start.currentLevel, level);
        Assert.Equal(700, moon.RoutePrice);
        Assert.Equal(700, moon.RouteNode.itemCost);
        Assert.Equal(DeepText.Route, moon.RouteNode.displayText);
        Assert.Equal(DeepText.RouteConfirmed, moon.RouteConfirmNode.displayText);
        Assert.Equal(DeepText.Info, moon.InfoNode.displayText);
        Assert.Equal(DeepText.RouteLocked, moon.LockedRouteNodeText);
        Assert.Equal(DeepText.MoonSummary, level.LevelDescription);
        Assert.Equal("Level4March", level.sceneName);
        // Both scrap bounds are Titan's own bounds plus 2.
        Assert.Equal((StockLevels.Titan.minScrap + 2, StockLevels.Titan.maxScrap + 2), (level.minScrap, level.maxScrap));
        Assert.True(level.overrideWeather);
        Assert.Equal(LevelWeatherType.None, level.currentWeather);
        Assert.Empty(level.randomWeathers);
        Assert.Empty(level.spawnableOutsideObjects);
        // Dogs come from the Titan table through the plug-in's own spawner: two dogs' power, no stock outside list.
        Assert.Empty(level.OutsideEnemies);
        // The outdoor power cap is room for exactly two dogs, rounded up. A dog power of 2.5 would
        // give 5.
        Assert.Equal(Mathf.CeilToInt(StockLevels.MouthDog.PowerLevel * 2), level.maxOutsideEnemyPowerCount);
        // This line is logged when the plug-in starts, so the test searches the whole log, not
        // only lines after a mark.
        Assert.Contains(BepInEx.Logging.Logger.Lines, line => line.Contains("已读取泰坦室外 1 种权重 · 狗基础权重 60"));
        var flows = DungeonManager.GetValidExtendedDungeonFlows(moon, false);
        Assert.Equal("Level1Flow", Assert.Single(flows).extendedDungeonFlow.DungeonFlow.name);

        // A second wake of the round manager registers nothing twice.
        int mark = Round.Mark;
        // The second wake must not add the moon again to the loader's list, the game's level array
        // or its mod, must not log a new registration, and must leave the current level as it was.
        Awake();
        Assert.Single(PatchedContent.ExtendedLevels, found => found.RouteNoun == "giantsdeep");
        Assert.Single(Round.Start.levels, found => found == level);
        Assert.Single(moon.ExtendedMod.ExtendedLevels);
        Assert.False(Round.Logged(mark, "已登记"));
        Assert.Same(level, Round.Start.currentLevel);
    }

    /// <summary>
    /// Filled in by the Harmony prefix with the level the loader was about to receive.
    /// </summary>
    static ExtendedLevel? refused;
    /// <summary>
    /// As a Harmony prefix, returning false skips the original RegisterExtendedLevel. The loader
    /// therefore never receives the level.
    /// </summary>
    static bool Refuse(ExtendedLevel extendedLevel) { refused = extendedLevel; return false; }

    [Fact]
    public void RefusedLevelIsDroppedAndTheNextAwakeRegistersAgain()
    {
        var levelField = Field(typeof(DeepLevel), "level");
        var extendedField = Field(typeof(DeepLevel), "extended");
        // Saves the plug-in's registered level and its wrapper so the finally block can put the
        // round's own registration back.
        var (kept, keptExtended) = (levelField.GetValue(null), extendedField.GetValue(null));
        var harmony = new Harmony("tests.level.refuse");
        var register = AccessTools.Method(typeof(PatchedContent), nameof(PatchedContent.RegisterExtendedLevel));
        int mark = Round.Mark;
        ExtendedLevel? again = null;
        try
        {
            // With both fields cleared, the next Awake treats the moon as not registered yet and
            // tries again.
            levelField.SetValue(null, null);
            extendedField.SetValue(null, null);
            harmony.Patch(register, prefix: new HarmonyMethod(typeof(LevelTests), nameof(Refuse)));
            Awake();
            Assert.True(Round.Logged(mark, "LethalLevelLoader 没有接收深巨星月球"));
            // After the refusal, both fields must stay null, so a later Awake registers again.
            Assert.Null(levelField.GetValue(null));
            Assert.Null(extendedField.GetValue(null));
            Assert.NotNull(refused);
            Assert.DoesNotContain(refused, PatchedContent.ExtendedLevels);

            // With the patch removed, the next Awake must register a new wrapper object, not reuse
            // the refused one.
            harmony.Unpatch(register, HarmonyPatchType.All, harmony.Id);
            mark = Round.Mark;
            Awake();
            Assert.True(Round.Logged(mark, $"已登记 {Planet}，航线 $700"));
            again = (ExtendedLevel)extendedField.GetValue(null);
            Assert.NotNull(again);
            Assert.NotSame(refused, again);
            Assert.Contains(again, PatchedContent.ExtendedLevels);
        }
        finally
        {
            // Unpatches again here, so a failure before the first unpatch still leaves
            // RegisterExtendedLevel unpatched for later tests.
            harmony.Unpatch(register, HarmonyPatchType.All, harmony.Id);
            // Back to the round's own registration.
            if (again != null)
            {
                PatchedContent.ExtendedLevels.Remove(again);
                PatchedContent.CustomExtendedLevels.Remove(again);
                again.ExtendedMod?.ExtendedLevels.Remove(again);
                Round.Start.levels = Round.Start.levels.Where(level => level != again.SelectableLevel).ToArray();
            }
            levelField.SetValue(null, kept);
            extendedField.SetValue(null, keptExtended);
        }
        // Running a short slice lets the end of the frame pass, when Unity carries out the pending
        // destroys.
        Round.Run(0.1f);
        // The refused objects were destroyed at the end of the frame.
        Assert.True(refused == null);
        Assert.True(refused!.SelectableLevel == null);
        Assert.Same(keptExtended, Moon);
        // Only when the second registration went through are its level and wrapper destroyed,
        // after they have been removed from all lists.
        if (again != null) { UnityEngine.Object.Destroy(again.SelectableLevel); UnityEngine.Object.Destroy(again); }
    }

    [Fact]
    public void FactoryOnlyLeavesOtherMoonsAloneAndOffersNothingWithoutTheFactory()
    {
        var titan = PatchedContent.ExtendedLevels.Single(level => level.SelectableLevel == StockLevels.Titan);
        // Titan must still be offered the factory through the normal path, so the factory-only
        // rule touches only this moon.
        Assert.Equal("Level1Flow", Assert.Single(DungeonManager.GetValidExtendedDungeonFlows(titan, false)).extendedDungeonFlow.DungeonFlow.name);
        var moon = Moon;
        var types = moon.SelectableLevel.dungeonFlowTypes;
        var factory = PatchedContent.VanillaExtendedDungeonFlows.Single(flow => flow.DungeonFlow.name == "Level1Flow");
        int mark = Round.Mark;
        try
        {
            // Whatever the level lists, the moon is offered the factory alone at weight 300.
            moon.SelectableLevel.dungeonFlowTypes = new[] { new IntWithRarity(7, 50) };
            var offered = Assert.Single(DungeonManager.GetValidExtendedDungeonFlows(moon, false));
            Assert.Same(factory, offered.extendedDungeonFlow);
            Assert.Equal(300, offered.rarity);
            // Nothing is offered when the game has no factory flow.
            PatchedContent.VanillaExtendedDungeonFlows.Remove(factory);
            Assert.Empty(DungeonManager.GetValidExtendedDungeonFlows(moon, false));
            Assert.True(Round.Logged(mark, "没有找到 v81 原版工厂 Level1Flow"));
        }
        finally
        {
            moon.SelectableLevel.dungeonFlowTypes = types;
            // Puts the factory back at the front, and only when it is missing, so a failure before
            // the removal does not add a second copy.
            if (!PatchedContent.VanillaExtendedDungeonFlows.Contains(factory)) PatchedContent.VanillaExtendedDungeonFlows.Insert(0, factory);
        }
    }

    [Fact]
    public void OrbitLandingTerminalAndSimulationTextsAreBilingualInTheFallbackFont()
    {
        var hud = HUDManager.Instance;
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        Assert.StartsWith(DeepText.OrbitLabel + "\n" + DeepText.MoonSummary, Round.Start.screenLevelDescription.text);
        Assert.Equal(DeepText.LandingLabel, hud.planetInfoHeaderText.text);
        string simulation = TerminalManager.GetSimulationResultsText(Moon);
        Assert.StartsWith($"Simulating arrival / 模拟抵达: {Planet} / 深巨星\nAnalyzing surface remnants. / 正在分析地表遗迹。\n" +
            "Estimated probabilities follow. / 下方为估算概率。", simulation);
        // With a single offered flow, the chance is 100% and the weight shown is the 300 the moon
        // sets.
        Assert.Contains("Possible structures / 可能的设施:\n* Facility  //  Chance / 概率: 100%  //  Weight / 权重: 300", simulation);
        // Each text that shows the moon's Chinese carries the bundled font as a fallback.
        foreach (var text in new TMP_Text[] { Round.Start.screenLevelDescription, hud.planetInfoHeaderText, hud.planetInfoSummaryText, terminal.screenText.textComponent, terminal.inputFieldText })
            Assert.Contains(text.font.fallbackFontAssetTable, font => font.name == Planet + " Chinese");
    }

    [Fact]
    public void TextRulesRewriteOnlyTheMoonsExactLines()
    {
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // A leading list entry, and other moons' pages left as they are.
        Assert.Equal($"* {Planet} / 深巨星 $700", terminal.TextPostProcess($"* {Planet} $700", null));
        // Titan's simulation page keeps its English-only form.
        string titan = TerminalManager.GetSimulationResultsText(PatchedContent.ExtendedLevels.Single(level => level.SelectableLevel == StockLevels.Titan));
        Assert.StartsWith("Simulating arrival to Titan\n", titan);
        Assert.Contains("Chance: 100%", titan);
        // The orbit heading is rewritten only from the stock line and only once.
        var screen = Round.Start.screenLevelDescription;
        string shown = screen.text;
        try
        {
            // Running the game's own screen update again must leave the text exactly as shown
            // before. The label is added once and never doubled.
            Round.Start.SetMapScreenInfoToCurrentLevel();
            Assert.Equal(shown, screen.text);
            Assert.StartsWith(DeepText.OrbitLabel + "\n", screen.text);
        }
        finally { screen.text = shown; }
    }

    [Fact]
    public void MissingFallbackFontGivesAWarningAndLeavesTextsAlone()
    {
        // The font file lies next to the plug-in assembly. The test moves it away to make the load
        // fail and moves it back in finally.
        string file = Path.Combine(Path.GetDirectoryName(typeof(DeepText).Assembly.Location)!, "GiantsDeepUI.otf");
        var fields = new[] { "fallback", "triedLoadingFallback" }.Select(name => Field(typeof(DeepText), name)).ToArray();
        var saved = fields.Select(field => field.GetValue(null)).ToArray();
        var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        var text = new GameObject("LevelTestsText").AddComponent<TextMeshProUGUI>();
        text.font = font;
        int mark = Round.Mark;
        File.Move(file, file + ".away");
        try
        {
            // Clears the cached font and the tried flag, so ApplyFont tries the file again instead
            // of reusing the cache.
            fields[0].SetValue(null, null);
            fields[1].SetValue(null, false);
            DeepText.ApplyFont(text);
            // When the font cannot load, the text keeps its own font. The failure is logged as a
            // warning, never as an error.
            Assert.Same(font, text.font);
            Assert.Contains(Round.Since(mark), line => line.StartsWith("[Warning") && line.Contains("Unable to load font face") && line.Contains("GiantsDeepUI.otf"));
            Assert.False(Round.AnyError(mark));
        }
        finally
        {
            File.Move(file + ".away", file);
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, saved[i]);
            UnityEngine.Object.Destroy(text.gameObject);
        }
    }

    [Fact]
    public void RetiredDoorIsLeftOutOfCountsAndExitSearchAndCannotBeUsed()
    {
        Round.Reset();
        var doors = OutsideDoors;
        // The scene has four outside doors, ids 0 to 3. Id 3 is the retired one.
        Assert.Equal(new[] { 0, 1, 2, 3 }, doors.Select(door => door.entranceId));
        var retired = doors[3];
        // The loader counts three doors, main entrance last, and makes two fire exits.
        var counted = LethalLevelLoader.DungeonLoader.GetEntranceTeleports(SceneManager.GetSceneByName("Level4March"));
        // The loader sees only three doors, the main entrance last. It therefore sets up the
        // facility with two fire exits.
        Assert.Equal(new[] { 2, 1, 0 }, counted.Select(door => door.entranceId));
        Assert.Contains(BepInEx.Logging.Logger.Lines, line => line.Contains($"Interior Facility for {Planet} with 2 fire exits"));
        Assert.Contains(BepInEx.Logging.Logger.Lines, line => line.Contains("已接入 FindExitPoint 的旧门排除"));
        // The kept doors pair with their inside doors; an inside door of the retired id never pairs with it.
        foreach (var door in doors.Take(3))
        {
            // Clearing exitScript makes FindExitPoint search again. Each kept door must then find
            // the inside door with its own id.
            door.exitScript = null;
            Assert.True(door.FindExitPoint());
            Assert.False(door.exitScript.isEntranceToBuilding);
            Assert.Equal(door.entranceId, door.exitScript.entranceId);
        }
        var inside = new GameObject("LevelTestsInsideDoor3").AddComponent<EntranceTeleport>();
        inside.entranceId = 3;
        inside.entrancePoint = inside.transform;
        try
        {
            // An inside door with the retired id must find no partner. Even with exitScript preset
            // to the retired door, the search clears it and fails.
            Assert.False(inside.FindExitPoint());
            Assert.Null(inside.exitScript);
            inside.exitScript = retired;
            Assert.False(inside.FindExitPoint());
            Assert.Null(inside.exitScript);
        }
        finally { UnityEngine.Object.Destroy(inside.gameObject); }
        // It can't be used: switched off, not interactable, its colliders off; interacting leaves the player put.
        Assert.False(retired.enabled);
        Assert.False(retired.GetComponent<InteractTrigger>().interactable);
        Assert.All(retired.GetComponentsInChildren<Collider>(true), collider => Assert.False(collider.enabled));
        var before = Round.Player.transform.position;
        // Interacting with the retired door directly must not move the player or put them inside.
        retired.GetComponent<InteractTrigger>().Interact(Round.Player.transform);
        Assert.Equal(before, Round.Player.transform.position);
        Assert.False(Round.Player.isInsideFactory);
    }

    [Fact]
    public void FallingOutsideGainsSpeedByThePluginsScaleAndByTheStockRateInsideOrElsewhere()
    {
        Round.Reset();
        var player = Round.Player;
        try
        {
            // Outside on the moon, high over the landing island.
            player.TeleportPlayer(new Vector3(0f, 80f, -9f));
            // One step lets the player leave the ground before the fall speed is measured.
            EngineLoop.Step(0.02f);
            Assert.False(player.thisController.isGrounded);
            float before = player.fallValueUncapped;
            EngineLoop.Step(0.02f);
            // On this moon, outside, each 0.02 s step adds twice the stock rate: -38 × 0.02 × 2 =
            // -1.52. The check is to 3 decimal places.
            Assert.Equal(-38f * 0.02f * 2f, player.fallValueUncapped - before, 3);
            // Inside the factory: the stock rate.
            player.isInsideFactory = true;
            before = player.fallValueUncapped;
            EngineLoop.Step(0.02f);
            // Inside the factory, the same step adds only the stock -0.76.
            Assert.Equal(-38f * 0.02f, player.fallValueUncapped - before, 3);
            player.isInsideFactory = false;
            // On another moon: the stock rate (one update of the player alone while the round is routed elsewhere).
            var moon = Round.Start.currentLevel;
            Round.Start.currentLevel = StockLevels.Titan;
            try
            {
                before = player.fallValueUncapped;
                // Only the player's Update runs here, with the frame's deltaTime, so the rest of
                // the round never sees Titan as the current level.
                player.Update();
                Assert.Equal(-38f * Time.deltaTime, player.fallValueUncapped - before, 3);
            }
            finally { Round.Start.currentLevel = moon; }
            // Every gravity patch log line must report 3/3 matches. A line with fewer would mean
            // some call sites still use the stock rate.
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, line => line.Contains("重力补丁匹配") && !line.Contains("3/3"));
        }
        finally { Round.Reset(); }
    }
}
