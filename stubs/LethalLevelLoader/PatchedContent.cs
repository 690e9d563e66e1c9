// Stand-in for the level loader's content registry: registered moons, mods and the game's interior flows.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace LethalLevelLoader;

public static class PatchedContent
{
    internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("LethalLevelLoader");

    public static List<ExtendedMod> ExtendedMods { get; } = new();
    public static List<ExtendedLevel> ExtendedLevels { get; } = new();
    public static List<ExtendedLevel> VanillaExtendedLevels { get; } = new();
    public static List<ExtendedLevel> CustomExtendedLevels { get; } = new();
    public static List<ExtendedDungeonFlow> ExtendedDungeonFlows { get; } = new();
    public static List<ExtendedDungeonFlow> VanillaExtendedDungeonFlows { get; } = new();

    /// <summary>
    /// Accepts a custom moon: gives it an ExtendedMod named after the registering assembly and lists it. The
    /// level's SelectableLevel joins the round's level list when the round wakes (StartOfRound.Awake).
    /// A level without a SelectableLevel is refused (its ExtendedMod stays null).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterExtendedLevel(ExtendedLevel extendedLevel)
    {
        if (extendedLevel == null || extendedLevel.SelectableLevel == null)
        {
            Log.LogError("Refused an ExtendedLevel without a SelectableLevel.");
            return;
        }
        if (ExtendedLevels.Contains(extendedLevel)) return;
        string modName = Assembly.GetCallingAssembly().GetName().Name;
        var mod = ExtendedMods.FirstOrDefault(existing => existing.ModName == modName) ?? ExtendedMod.Create(modName, "Unknown");
        if (!ExtendedMods.Contains(mod)) ExtendedMods.Add(mod);
        extendedLevel.ExtendedMod = mod;
        mod.ExtendedLevels.Add(extendedLevel);
        CustomExtendedLevels.Add(extendedLevel);
        ExtendedLevels.Add(extendedLevel);
        Log.LogInfo($"Registered custom level {extendedLevel.NumberlessPlanetName} from {modName}.");
    }

    internal static ExtendedLevel Find(SelectableLevel level) =>
        level == null ? null : ExtendedLevels.FirstOrDefault(extended => extended != null && extended.SelectableLevel == level);
}

public static class LevelManager
{
    /// <summary>The registered moon the round is currently on (null before the round wakes or for unknown levels).</summary>
    public static ExtendedLevel CurrentExtendedLevel => PatchedContent.Find(StartOfRound.Instance?.currentLevel);
}
