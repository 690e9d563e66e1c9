// Stand-in for the host game's enemy asset (EnemyType): name, prefab, spawn power and spawn curves.
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
    public float PowerLevel = 1f;
    public int MaxCount = 1;
    public int DiversityPowerLevel = 1;
    public int numberSpawned;
    public bool spawningDisabled;
    public bool spawnFromWeeds;
    public AnimationCurve probabilityCurve;
    public bool useNumberSpawnedFalloff;
    public AnimationCurve numberSpawnedFalloff;
    public float stunTimeMultiplier = 1f;
}
