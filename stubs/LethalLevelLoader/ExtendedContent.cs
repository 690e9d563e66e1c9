// Stand-in for the level loader's content records: ExtendedLevel, ExtendedDungeonFlow (with rarity) and ExtendedMod.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLevelLoader;

public class ExtendedContent : ScriptableObject
{
    public ExtendedMod ExtendedMod;
}

/// <summary>A moon as the level loader knows it: the game's level plus its route and terminal texts.</summary>
public class ExtendedLevel : ExtendedContent
{
    public SelectableLevel SelectableLevel;
    public string OverrideRouteNoun;
    public string OverrideRouteNodeDescription;
    public string OverrideRouteConfirmNodeDescription;
    public string OverrideInfoNodeDescription;
    public string LockedRouteNodeText;
    public float OverrideCameraFarPlaneDistanceOutside;
    public int RoutePrice;
    /// <summary>Terminal pages the loader makes for the moon when the round starts (route, route confirmed, info).</summary>
    public TerminalNode RouteNode;
    public TerminalNode RouteConfirmNode;
    public TerminalNode InfoNode;

    /// <summary>The planet name without its leading catalogue number ("41 Experimentation" gives "Experimentation").</summary>
    public string NumberlessPlanetName
    {
        get
        {
            string name = SelectableLevel?.PlanetName ?? "";
            int start = 0;
            while (start < name.Length && (char.IsDigit(name[start]) || name[start] == ' ')) start++;
            return start == name.Length ? name.Trim() : name[start..].Trim();
        }
    }

    /// <summary>The word typed at the terminal to route here.</summary>
    public string RouteNoun => string.IsNullOrEmpty(OverrideRouteNoun)
        ? NumberlessPlanetName.Replace(" ", "").Replace("'", "").ToLowerInvariant()
        : OverrideRouteNoun;
}

/// <summary>An interior flow as the level loader knows it; GameID is its index among the game's flows.</summary>
public class ExtendedDungeonFlow : ExtendedContent
{
    public DunGen.DungeonFlow DungeonFlow;
    public string DungeonName;
    public int GameID = -1;
}

public class ExtendedDungeonFlowWithRarity
{
    public ExtendedDungeonFlow extendedDungeonFlow;
    public int rarity;

    public ExtendedDungeonFlowWithRarity(ExtendedDungeonFlow extendedDungeonFlow, int rarity)
    {
        this.extendedDungeonFlow = extendedDungeonFlow;
        this.rarity = rarity;
    }
}

/// <summary>The mod a piece of content came from.</summary>
public class ExtendedMod : ScriptableObject
{
    public string ModName;
    public List<ExtendedLevel> ExtendedLevels = new();

    public static ExtendedMod Create(string modName, string authorName)
    {
        var mod = CreateInstance<ExtendedMod>();
        mod.name = modName;
        mod.ModName = modName;
        return mod;
    }
}
