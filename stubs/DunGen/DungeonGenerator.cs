// Stand-in for the dungeon generator and its runtime component: builds the interior of the chosen flow, synchronously.
using UnityEngine;

namespace DunGen;

public enum GenerationStatus { PreProcessing = 1, MainPath = 3, Complete = 6, Failed }

public delegate void GenerationStatusDelegate(DungeonGenerator generator, GenerationStatus status);

public class DungeonGenerator
{
    public DungeonFlow DungeonFlow;
    public int Seed;
    public bool ShouldRandomizeSeed = true;
    public int ChosenSeed { get; private set; }
    /// <summary>The object the interior is built under; without one it is built at (0, -200, 0) in the active scene.</summary>
    public GameObject Root;
    public Dungeon CurrentDungeon { get; private set; }

    public event GenerationStatusDelegate OnGenerationStatusChanged;

    /// <summary>Clears the previous interior and builds a new one; returns false when there is no flow.</summary>
    public bool Generate()
    {
        Clear();
        if (DungeonFlow == null)
        {
            ChangeStatus(GenerationStatus.Failed);
            return false;
        }
        ChosenSeed = ShouldRandomizeSeed ? new System.Random().Next() : Seed;
        ChangeStatus(GenerationStatus.PreProcessing);
        ChangeStatus(GenerationStatus.MainPath);
        CurrentDungeon = FactoryInterior.Build(DungeonFlow, Root, ChosenSeed);
        ChangeStatus(GenerationStatus.Complete);
        return true;
    }

    public void Clear()
    {
        if (CurrentDungeon != null) UnityEngine.Object.DestroyImmediate(CurrentDungeon.gameObject);
        CurrentDungeon = null;
    }

    private void ChangeStatus(GenerationStatus status)
    {
        OnGenerationStatusChanged?.Invoke(this, status);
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
