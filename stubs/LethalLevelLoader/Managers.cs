// Stand-in for the level loader's interior flow choice, terminal texts and interior preparation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalLevelLoader;

public static class DungeonManager
{
    /// <summary>The interior flows a moon may get, with their weights: the game's flows named by the level's dungeonFlowTypes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<ExtendedDungeonFlowWithRarity> GetValidExtendedDungeonFlows(ExtendedLevel extendedLevel, bool debugResults)
    {
        var result = new List<ExtendedDungeonFlowWithRarity>();
        foreach (var entry in extendedLevel?.SelectableLevel?.dungeonFlowTypes ?? Array.Empty<IntWithRarity>())
        {
            var flow = PatchedContent.VanillaExtendedDungeonFlows.FirstOrDefault(candidate => candidate.GameID == entry.id);
            if (flow != null && entry.rarity > 0) result.Add(new ExtendedDungeonFlowWithRarity(flow, entry.rarity));
        }
        if (debugResults)
            PatchedContent.Log.LogInfo($"Valid flows for {extendedLevel?.NumberlessPlanetName}: "
                + string.Join(", ", result.Select(flow => $"{flow.extendedDungeonFlow.DungeonName} ({flow.rarity})")));
        return result;
    }
}

public static class TerminalManager
{
    /// <summary>The terminal's simulate page for a moon: its possible interiors with chance and weight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetSimulationResultsText(ExtendedLevel extendedLevel)
    {
        var flows = DungeonManager.GetValidExtendedDungeonFlows(extendedLevel, false);
        int total = flows.Sum(flow => flow.rarity);
        var text = new StringBuilder();
        text.Append($"Simulating arrival to {extendedLevel.NumberlessPlanetName}\nAnalyzing potential remnants found on surface.\nListing generated probabilities below.\n---------------------------\n\nPOSSIBLE STRUCTURES:\n");
        foreach (var flow in flows)
            text.Append($"* {flow.extendedDungeonFlow.DungeonName}  //  Chance: {(total > 0 ? 100f * flow.rarity / total : 0f):0.##}%  //  Weight: {flow.rarity}\n");
        return text.ToString();
    }

    /// <summary>Makes the moon's route, route-confirmed and info pages from its texts (defaults where none is set).</summary>
    internal static void CreateTerminalNodes(ExtendedLevel level)
    {
        string name = level.NumberlessPlanetName;
        level.RouteNode ??= Node($"{level.RouteNoun}Route",
            level.OverrideRouteNodeDescription ?? $"The cost to route to {name} is [totalCost]. It is currently [currentPlanetTime] on this moon.\n\nPlease CONFIRM or DENY.\n\n", level);
        level.RouteConfirmNode ??= Node($"{level.RouteNoun}RouteConfirm",
            level.OverrideRouteConfirmNodeDescription ?? $"Routing autopilot to {name}.\nYour new balance is [playerCredits].\n\n", level);
        level.InfoNode ??= Node($"{level.RouteNoun}Info", level.OverrideInfoNodeDescription ?? $"{name}\n----------------------\n\n", level);
    }

    private static TerminalNode Node(string name, string text, ExtendedLevel level)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = name;
        node.displayText = text;
        node.itemCost = level.RoutePrice;
        return node;
    }
}

public static class DungeonLoader
{
    /// <summary>The outside doors of the level scene (entrances to the building), main entrance first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<EntranceTeleport> GetEntranceTeleports(Scene scene)
    {
        IEnumerable<EntranceTeleport> doors = scene.IsValid()
            ? scene.GetRootGameObjects().SelectMany(root => root.GetComponentsInChildren<EntranceTeleport>(true))
            : UnityEngine.Object.FindObjectsOfType<EntranceTeleport>(true);
        return doors.Where(door => door.isEntranceToBuilding).OrderBy(door => door.entranceId).ToList();
    }

    /// <summary>
    /// Before the interior is generated: picks the current moon's flow by weight (seeded by the map seed) and
    /// gives it one fire exit for each outside door beyond the main entrance.
    /// </summary>
    public static void PrepareDungeon(RoundManager roundManager)
    {
        var level = LevelManager.CurrentExtendedLevel;
        var generator = roundManager?.dungeonGenerator?.Generator;
        if (level == null || generator == null) return;
        Plugin.CollectVanillaFlows();
        var flows = DungeonManager.GetValidExtendedDungeonFlows(level, true);
        if (flows.Count == 0)
        {
            PatchedContent.Log.LogError($"No interior flow for {level.NumberlessPlanetName}.");
            return;
        }
        int roll = new System.Random(StartOfRound.Instance.randomMapSeed).Next(flows.Sum(flow => flow.rarity));
        var chosen = flows.First(flow => (roll -= flow.rarity) < 0).extendedDungeonFlow;
        generator.DungeonFlow = chosen.DungeonFlow;
        var entrances = GetEntranceTeleports(SceneManager.GetSceneByName(level.SelectableLevel.sceneName));
        chosen.DungeonFlow.FireExitCount = Math.Max(0, entrances.Count - 1);
        PatchedContent.Log.LogInfo($"Interior {chosen.DungeonName} for {level.NumberlessPlanetName} with {chosen.DungeonFlow.FireExitCount} fire exits.");
    }
}
