// Stand-in for the host game's level asset (SelectableLevel) and the weighted spawn entries it holds.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds a level's settings as plain fields plus its rarity-weighted spawn lists. This stub's
/// weather enum defines only None (-1), and its weather and outside-object entries have no fields,
/// unlike the game, where both carry data.
/// </summary>
public enum LevelWeatherType { None = -1 }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public string sceneName = "";
    public string LevelDescription = "";
    public string riskLevel = "";
    public GameObject planetPrefab;
    public bool lockedForDemo;
    public bool spawnEnemiesAndScrap = true;

    public int minScrap = 8;
    public int maxScrap = 12;
    public List<SpawnableItemWithRarity> spawnableScrap = new();

    public List<SpawnableEnemyWithRarity> Enemies = new();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new();
    public int maxEnemyPowerCount = 4;
    public int maxOutsideEnemyPowerCount = 6;
    public int maxDaytimeEnemyPowerCount = 0;
    public int maxOutsideDiversityPowerCount = 4;

    public bool overrideWeather;
    public LevelWeatherType overrideWeatherType = LevelWeatherType.None;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public RandomWeatherWithVariables[] randomWeathers = Array.Empty<RandomWeatherWithVariables>();
    public SpawnableOutsideObjectWithRarity[] spawnableOutsideObjects = Array.Empty<SpawnableOutsideObjectWithRarity>();
    public bool canSpawnMold;
    public bool levelIncludesSnowFootprints;

    public IntWithRarity[] dungeonFlowTypes = Array.Empty<IntWithRarity>();
    public LevelAmbienceLibrary levelAmbienceClips;
}

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
    public SpawnableEnemyWithRarity() { }
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
}

[Serializable]
public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

[Serializable]
public class SpawnableOutsideObjectWithRarity
{
}

[Serializable]
public class RandomWeatherWithVariables
{
}

[Serializable]
public class IntWithRarity
{
    public int id;
    public int rarity;
    public IntWithRarity() { }
    public IntWithRarity(int id, int rarity, LevelAmbienceLibrary overrideLevelAmbience = null)
    {
        this.id = id;
        this.rarity = rarity;
    }
}

public class LevelAmbienceLibrary : ScriptableObject { }
