// Stand-in for the dungeon generator and its runtime component: builds the interior of the chosen flow, synchronously.
using UnityEngine;

namespace DunGen;

public class DungeonGenerator
{
    public DungeonFlow DungeonFlow;
    public int Seed;
    public bool ShouldRandomizeSeed = true;
    public int ChosenSeed { get; private set; }
    /// <summary>The object the interior is built under; without one it is built at (0, -200, 0) in the active scene.</summary>
    public GameObject Root;
    public Dungeon CurrentDungeon { get; private set; }

    /// <summary>Clears the previous interior and builds a new one; returns false when there is no flow.</summary>
    public bool Generate()
    {
        Clear();
        if (DungeonFlow == null) return false;
        ChosenSeed = ShouldRandomizeSeed ? new System.Random().Next() : Seed;
        CurrentDungeon = FactoryInterior.Build(DungeonFlow, Root, ChosenSeed);
        return true;
    }

    public void Clear()
    {
        if (CurrentDungeon != null) UnityEngine.Object.DestroyImmediate(CurrentDungeon.gameObject);
        CurrentDungeon = null;
    }
}

/// <summary>The component a level carries to generate its interior at run time.</summary>
public class RuntimeDungeon : MonoBehaviour
{
    public DungeonGenerator Generator = new();
    public GameObject Root;

    public void Generate()
    {
        if (Root != null) Generator.Root = Root;
        Generator.Generate();
    }
}
