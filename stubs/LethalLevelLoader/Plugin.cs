// Stand-in for the level loader's own plug-in: on StartOfRound.Awake it registers the game's moons and flows, then
// joins the custom moons to the round; before each interior is generated it chooses the flow and its fire exits.
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LethalLevelLoader;

/// <summary>
/// Applies Harmony prefixes to StartOfRound.Awake and RoundManager.GenerateNewFloor, only once
/// because a static flag guards them. The Awake prefix wraps each game level not yet registered as
/// a Vanilla-mod ExtendedLevel. It then appends registered custom levels missing from the round's
/// array and fills only unset terminal pages. Flows are collected by array index, and each flow
/// already known is skipped.
/// </summary>
[BepInPlugin(ModGUID, "LethalLevelLoader", "1.4.0")]
public class Plugin : BaseUnityPlugin
{
    public const string ModGUID = "imabatby.lethallevelloader";
    private static bool patched;

    private void Awake()
    {
        if (patched) return;
        patched = true;
        var harmony = new Harmony(ModGUID);
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Awake"), prefix: new HarmonyMethod(typeof(Plugin), nameof(StartOfRoundAwake)));
        harmony.Patch(AccessTools.Method(typeof(RoundManager), "GenerateNewFloor"), prefix: new HarmonyMethod(typeof(Plugin), nameof(GenerateNewFloor)));
        Logger.LogInfo("LethalLevelLoader loaded.");
    }

    private static void StartOfRoundAwake(StartOfRound __instance)
    {
        var levels = (__instance.levels ?? new SelectableLevel[0]).ToList();
        var vanillaMod = PatchedContent.ExtendedMods.FirstOrDefault(mod => mod.ModName == "Vanilla");
        if (vanillaMod == null) PatchedContent.ExtendedMods.Add(vanillaMod = ExtendedMod.Create("Vanilla", "the host game"));
        foreach (var level in levels.Where(level => level != null && PatchedContent.Find(level) == null))
        {
            var extended = ScriptableObject.CreateInstance<ExtendedLevel>();
            extended.name = level.name + "ExtendedLevel";
            extended.SelectableLevel = level;
            extended.ExtendedMod = vanillaMod;
            vanillaMod.ExtendedLevels.Add(extended);
            PatchedContent.VanillaExtendedLevels.Add(extended);
            // Vanilla moons go ahead of custom ones in the catalogue.
            PatchedContent.ExtendedLevels.Insert(PatchedContent.VanillaExtendedLevels.Count - 1, extended);
        }
        CollectVanillaFlows();
        foreach (var custom in PatchedContent.CustomExtendedLevels.Where(custom => !levels.Contains(custom.SelectableLevel)))
            levels.Add(custom.SelectableLevel);
        __instance.levels = levels.ToArray();
        foreach (var extended in PatchedContent.ExtendedLevels.Where(extended => levels.Contains(extended.SelectableLevel)))
            TerminalManager.CreateTerminalNodes(extended);
    }

    private static void GenerateNewFloor(RoundManager __instance) => DungeonLoader.PrepareDungeon(__instance);

    /// <summary>Lists the game's interior flows (RoundManager.dungeonFlowTypes, by index) once the round manager exists.</summary>
    internal static void CollectVanillaFlows()
    {
        var manager = RoundManager.Instance ?? Object.FindObjectOfType<RoundManager>();
        if (manager?.dungeonFlowTypes == null) return;
        for (int id = 0; id < manager.dungeonFlowTypes.Length; id++)
        {
            var flow = manager.dungeonFlowTypes[id]?.dungeonFlow;
            if (flow == null || PatchedContent.VanillaExtendedDungeonFlows.Any(known => known.DungeonFlow == flow)) continue;
            var extended = ScriptableObject.CreateInstance<ExtendedDungeonFlow>();
            extended.name = flow.name + "ExtendedDungeonFlow";
            extended.DungeonFlow = flow;
            extended.GameID = id;
            extended.DungeonName = flow.name switch { "Level1Flow" => "Facility", "Level2Flow" => "Haunted Mansion", "Level3Flow" => "Mineshaft", _ => flow.name };
            PatchedContent.VanillaExtendedDungeonFlows.Add(extended);
            PatchedContent.ExtendedDungeonFlows.Add(extended);
        }
    }
}
