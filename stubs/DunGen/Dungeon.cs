// Stand-in for the dungeon generator's Dungeon, Tile and DungeonFlow: the generated interior, its rooms and the flow asset.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace DunGen;

/// <summary>The root of one generated interior; AllTiles lists its rooms.</summary>
public class Dungeon : MonoBehaviour
{
    internal readonly List<Tile> tiles = new();
    public ReadOnlyCollection<Tile> AllTiles => tiles.AsReadOnly();
}

/// <summary>One room of a generated interior; its floor and walls are children of it.</summary>
public class Tile : MonoBehaviour
{
}

/// <summary>The asset a generator builds from (the factory flow is named "Level1Flow").</summary>
public class DungeonFlow : ScriptableObject
{
    /// <summary>How many fire exits (inside doors with ids 1..n beside the main entrance, id 0) the interior gets.</summary>
    public int FireExitCount = 3;
}
