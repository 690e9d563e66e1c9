// Stand-in for the host game's level round manager (RoundManager): loads the moon's scene and interior on every peer,
// spawns the facility's scrap, sets the facility's power, spawns enemies inside and outside each hour, carries noises
// to enemies, and clears the moon when the round ends.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>One of the game's interior kinds (RoundManager.dungeonFlowTypes, chosen by a level's dungeonFlowTypes ids).</summary>
[System.Serializable]
public class IndoorMapType
{
    public DungeonFlow dungeonFlow;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public RuntimeDungeon dungeonGenerator;
    public bool dungeonCompletedGenerating;
    public TimeOfDay timeScript;

    public System.Random LevelRandom;
    public System.Random AnomalyRandom;
    public System.Random EnemySpawnRandom;
    public System.Random OutsideEnemySpawnRandom;
    public System.Random OutsideEnemySpawnPlacementRandom;

    // Scrap.
    public float scrapAmountMultiplier = 1f;
    public float scrapValueMultiplier = 1f;
    public int totalScrapValueInLevel;

    // Power.
    public List<Animator> allPoweredLightsAnimators = new();
    public List<Light> allPoweredLights = new();
    public bool powerOffPermanently;

    // Enemies.
    public List<EnemyAI> SpawnedEnemies = new();
    public GameObject[] insideAINodes;
    public GameObject[] outsideAINodes;
    public GameObject[] outsideAIWaterNodes;
    public GameObject[] outsideAIDryNodes;
    public int currentHour;
    public float currentEnemyPower;
    public float currentOutsideEnemyPower;
    public float currentOutsideEnemyPowerNoDeaths;
    public int currentOutsideEnemyDiversityLevel;

    private void Awake()
    {
        Instance = this;
        if (timeScript == null) timeScript = TimeOfDay.Instance;
    }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    // ---- Loading a moon ----

    /// <summary>Host: every peer loads the moon with this seed.</summary>
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        if (!IsServer || newLevel == null) return;
        GenerateNewLevelClientRpc(randomSeed, System.Array.IndexOf(StartOfRound.Instance.levels, newLevel));
    }

    [ClientRpc]
    public void GenerateNewLevelClientRpc(int randomSeed, int levelID)
    {
        if (!RpcRunsHere(nameof(GenerateNewLevelClientRpc), randomSeed, levelID)) return;
        var start = StartOfRound.Instance;
        start.randomMapSeed = randomSeed;
        start.currentLevelID = levelID;
        start.currentLevel = currentLevel = start.levels[levelID];
        start.inShipPhase = false;
        if (timeScript == null) timeScript = TimeOfDay.Instance;
        timeScript?.ResetDay();
        InitializeRandomNumberGenerators();
        ResetEnemyCounts();
        dungeonCompletedGenerating = false;
        insideAINodes = outsideAINodes = outsideAIWaterNodes = outsideAIDryNodes = null;

        // Each peer loads the moon's scene by itself here, with Unity's own SceneManager. The host
        // game instead has the host load it through Netcode's scene manager, which brings every
        // client along, before this RPC runs.
        SceneManager.LoadScene(currentLevel.sceneName, LoadSceneMode.Additive);
        Scene scene = SceneManager.GetSceneByName(currentLevel.sceneName);
        if (scene.IsValid()) SceneManager.SetActiveScene(scene);
        GenerateNewFloor();
        if (IsServer && scene.IsValid()) SpawnSceneNetworkObjects(scene);
        FinishGeneratingLevel();
    }

    public void InitializeRandomNumberGenerators()
    {
        int seed = StartOfRound.Instance.randomMapSeed;
        LevelRandom = new System.Random(seed);
        AnomalyRandom = new System.Random(seed + 5);
        EnemySpawnRandom = new System.Random(seed + 40);
        OutsideEnemySpawnRandom = new System.Random(seed + 41);
        OutsideEnemySpawnPlacementRandom = new System.Random(seed + 42);
    }

    /// <summary>Builds the interior with the map seed (the level loader picks the flow before this runs).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        if (dungeonGenerator == null) dungeonGenerator = FindObjectOfType<RuntimeDungeon>();
        if (dungeonGenerator == null) return;
        var generator = dungeonGenerator.Generator;
        if (generator.DungeonFlow == null && currentLevel.dungeonFlowTypes.Length > 0)
        {
            int pick = GetRandomWeightedIndex(currentLevel.dungeonFlowTypes.Select(flow => flow.rarity).ToArray(), LevelRandom);
            int id = currentLevel.dungeonFlowTypes[pick].id;
            if (id >= 0 && id < dungeonFlowTypes.Length) generator.DungeonFlow = dungeonFlowTypes[id].dungeonFlow;
        }
        generator.ShouldRandomizeSeed = false;
        generator.Seed = StartOfRound.Instance.randomMapSeed;
        dungeonGenerator.Generate();
    }

    /// <summary>Host: the scene's own network objects (doors and the like) go live for every peer.</summary>
    private static void SpawnSceneNetworkObjects(Scene scene)
    {
        foreach (var root in scene.GetRootGameObjects())
            foreach (var obj in root.GetComponentsInChildren<NetworkObject>(true))
                if (!obj.IsSpawned) obj.Spawn(true);
    }

    private void FinishGeneratingLevel()
    {
        dungeonCompletedGenerating = dungeonGenerator != null && dungeonGenerator.Generator.CurrentDungeon != null;
        insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
        outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        RefreshLightsList();
        SetPowerOffAtStart();
        if (IsServer && currentLevel.spawnEnemiesAndScrap) SpawnScrapInLevel();
        var start = StartOfRound.Instance;
        start.StartCoroutine(start.openingDoorsSequence());
    }

    // ---- Scrap ----

    /// <summary>Host: spawns the facility's scrap, (random in the level's range) × scrapAmountMultiplier pieces, on the
    /// interior's scrap spawn points.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        int count = (int)((float)AnomalyRandom.Next(currentLevel.minScrap, currentLevel.maxScrap) * scrapAmountMultiplier);
        var items = currentLevel.spawnableScrap.Where(entry => entry?.spawnableItem?.spawnPrefab != null).ToList();
        var points = FindObjectsOfType<RandomScrapSpawn>().Where(point => !point.spawnUsed).ToList();
        var spawned = new List<NetworkObjectReference>();
        var values = new List<int>();
        int[] weights = items.Select(entry => entry.rarity).ToArray();
        for (int i = 0; i < count && items.Count > 0; i++)
        {
            if (points.Count == 0)
            {
                points = FindObjectsOfType<RandomScrapSpawn>().ToList();
                if (points.Count == 0) break;
            }
            var item = items[GetRandomWeightedIndex(weights, AnomalyRandom)].spawnableItem;
            var point = points[AnomalyRandom.Next(points.Count)];
            points.Remove(point);
            point.spawnUsed = true;
            var container = StartOfRound.Instance.propsContainer;
            var obj = Instantiate(item.spawnPrefab, point.transform.position + Vector3.up * 0.5f, Quaternion.identity, container);
            obj.transform.position = point.transform.position + Vector3.up * 0.5f;
            obj.SetActive(true);
            StockLevels.Activate(obj);
            var scrap = obj.GetComponentInChildren<GrabbableObject>();
            scrap.itemProperties = item;
            scrap.isInFactory = true;
            scrap.FallToGround();
            int value = (int)(AnomalyRandom.Next(item.minValue, item.maxValue) * scrapValueMultiplier);
            scrap.SetScrapValue(value);
            totalScrapValueInLevel += value;
            var network = obj.GetComponentInChildren<NetworkObject>();
            network.Spawn();
            spawned.Add(network);
            values.Add(value);
        }
        Debug.Log($"[Game] Spawned {spawned.Count} scrap (planned {count}).");
        StartCoroutine(waitForScrapToSpawnToSync(spawned.ToArray(), values.ToArray()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator waitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        yield return new WaitForSeconds(1f);
        SyncScrapValuesClientRpc(spawnedScrap, allScrapValue);
    }

    [ClientRpc]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        if (!RpcRunsHere(nameof(SyncScrapValuesClientRpc), spawnedScrap, allScrapValue)) return;
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
        {
            if (!spawnedScrap[i].TryGet(out NetworkObject obj)) continue;
            var scrap = obj.GetComponentInChildren<GrabbableObject>();
            if (scrap == null) continue;
            scrap.SetScrapValue(allScrapValue[i]);
            scrap.isInFactory = true;
        }
    }

    // ---- Power ----

    /// <summary>Lists the facility's powered lights (objects tagged "PoweredLight").</summary>
    public void RefreshLightsList()
    {
        allPoweredLightsAnimators.Clear();
        allPoweredLights.Clear();
        foreach (var lamp in GameObject.FindGameObjectsWithTag("PoweredLight"))
        {
            var animator = lamp.GetComponentInChildren<Animator>();
            if (animator != null) allPoweredLightsAnimators.Add(animator);
            var light = lamp.GetComponentInChildren<Light>(true);
            if (light != null) allPoweredLights.Add(light);
        }
    }

    /// <summary>Some rounds start with the facility's breaker off (seeded by the map seed).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPowerOffAtStart()
    {
        bool off = new System.Random(StartOfRound.Instance.randomMapSeed + 3).NextDouble() < 0.08;
        var breaker = FindObjectOfType<BreakerBox>();
        if (breaker != null) breaker.isPowerOn = !off;
        SwitchPower(!off);
    }

    public void SwitchPower(bool on)
    {
        foreach (var animator in allPoweredLightsAnimators) if (animator != null) animator.SetBool("on", on);
        foreach (var light in allPoweredLights) if (light != null) light.enabled = on;
    }

    // ---- Enemies ----

    private void ResetEnemyCounts()
    {
        currentHour = 0;
        currentEnemyPower = currentOutsideEnemyPower = currentOutsideEnemyPowerNoDeaths = 0f;
        currentOutsideEnemyDiversityLevel = 0;
        SpawnedEnemies.Clear();
        if (currentLevel == null) return;
        foreach (var entry in currentLevel.Enemies.Concat(currentLevel.OutsideEnemies).Concat(currentLevel.DaytimeEnemies))
            if (entry?.enemyType != null) entry.enemyType.numberSpawned = 0;
    }

    /// <summary>Host, each hour of the day: plans the inside enemies and spawns the outside ones.</summary>
    public void AdvanceHourAndSpawnNewBatchOfEnemies()
    {
        if (!IsServer || currentLevel == null) return;
        currentHour++;
        PlotOutEnemiesForNextHour();
        SpawnEnemiesOutside();
    }

    /// <summary>Host: draws the coming hour's inside enemy from the level's weights (power allowing) and spawns it at
    /// an inside AI node.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlotOutEnemiesForNextHour()
    {
        if (!IsServer || currentLevel == null || !dungeonCompletedGenerating) return;
        var entries = currentLevel.Enemies;
        int[] weights = entries.Select(entry => entry?.enemyType == null || entry.enemyType.spawningDisabled || entry.enemyType.enemyPrefab == null
            || entry.enemyType.numberSpawned >= entry.enemyType.MaxCount
            || currentEnemyPower + entry.enemyType.PowerLevel > currentLevel.maxEnemyPowerCount ? 0 : entry.rarity).ToArray();
        if (weights.Sum() <= 0) return;
        var nodes = insideAINodes ??= GameObject.FindGameObjectsWithTag("AINode");
        if (nodes.Length == 0) return;
        int index = GetRandomWeightedIndex(weights, EnemySpawnRandom);
        var type = entries[index].enemyType;
        SpawnEnemyGameObject(nodes[EnemySpawnRandom.Next(nodes.Length)].transform.position, 0f, index, type);
        currentEnemyPower += type.PowerLevel;
    }

    public void SpawnEnemiesOutside()
    {
        if (currentLevel == null || timeScript == null) return;
        float timeUpToCurrentHour = timeScript.lengthOfHours * currentHour;
        for (int i = 0; i < 2 && currentOutsideEnemyPower < currentLevel.maxOutsideEnemyPowerCount; i++)
            if (!SpawnRandomOutsideEnemy(timeUpToCurrentHour)) break;
    }

    /// <summary>Host: draws one outside enemy by the level's weights and spawn curves and spawns it at an outside AI node;
    /// false when nothing could spawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnRandomOutsideEnemy(float timeUpToCurrentHour)
    {
        if (!IsServer || currentLevel == null) return false;
        float dayFraction = timeScript != null && timeScript.totalTime > 0f ? timeUpToCurrentHour / timeScript.totalTime : 0f;
        var entries = currentLevel.OutsideEnemies;
        int[] weights = new int[entries.Count];
        for (int i = 0; i < entries.Count; i++)
        {
            var type = entries[i]?.enemyType;
            if (type == null || type.spawningDisabled || type.enemyPrefab == null || type.numberSpawned >= type.MaxCount
                || currentOutsideEnemyPower + type.PowerLevel > currentLevel.maxOutsideEnemyPowerCount) continue;
            weights[i] = Mathf.Max(0, (int)(entries[i].rarity * (type.probabilityCurve?.Evaluate(dayFraction) ?? 1f)));
        }
        if (weights.Sum() <= 0) return false;
        var nodes = outsideAINodes ??= GameObject.FindGameObjectsWithTag("OutsideAINode");
        if (nodes.Length == 0) return false;
        var chosen = entries[GetRandomWeightedIndex(weights, OutsideEnemySpawnRandom)].enemyType;
        Vector3 position = nodes[OutsideEnemySpawnPlacementRandom.Next(nodes.Length)].transform.position;
        SpawnEnemyGameObject(position, OutsideEnemySpawnPlacementRandom.Next(0, 360), -1, chosen);
        currentOutsideEnemyPower += chosen.PowerLevel;
        currentOutsideEnemyPowerNoDeaths += chosen.PowerLevel;
        currentOutsideEnemyDiversityLevel += chosen.DiversityPowerLevel;
        return true;
    }

    /// <summary>Host: puts a live copy of the enemy's prefab into the moon's scene (enemyType, or the level's inside
    /// enemy at enemyNumber).</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (!IsServer) return default;
        enemyType ??= currentLevel.Enemies[enemyNumber].enemyType;
        var obj = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        obj.transform.SetPositionAndRotation(spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        obj.SetActive(true);
        StockLevels.Activate(obj);
        var enemy = obj.GetComponentInChildren<EnemyAI>();
        enemy.enemyType = enemyType;
        enemy.serverPosition = spawnPosition;
        var network = obj.GetComponentInChildren<NetworkObject>();
        network.Spawn(true);
        enemy.UpdateEnemyPositionClientRpc(spawnPosition);
        if (!SpawnedEnemies.Contains(enemy)) SpawnedEnemies.Add(enemy);
        enemyType.numberSpawned++;
        Debug.Log($"[Game] Spawned {enemyType.enemyName} at {spawnPosition}.");
        return network;
    }

    /// <summary>Index into weights drawn by weight; a random index when all weights are zero.</summary>
    public int GetRandomWeightedIndex(int[] weights, System.Random randomSeed = null)
    {
        randomSeed ??= new System.Random();
        if (weights == null || weights.Length == 0) return -1;
        int total = 0;
        foreach (int weight in weights) total += Mathf.Max(0, weight);
        if (total <= 0) return randomSeed.Next(weights.Length);
        int roll = randomSeed.Next(total);
        for (int i = 0; i < weights.Length; i++)
        {
            roll -= Mathf.Max(0, weights[i]);
            if (roll < 0) return i;
        }
        return weights.Length - 1;
    }

    /// <summary>A noise: every live enemy within range hears it (less far from inside the closed ship).</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        foreach (var enemy in SpawnedEnemies.ToArray())
        {
            if (enemy == null || enemy.isEnemyDead) continue;
            if ((enemy.transform.position - noisePosition).sqrMagnitude > noiseRange * noiseRange) continue;
            if (noiseIsInsideClosedShip && !enemy.isInsidePlayerShip) continue;
            enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
        }
    }

    // ---- End of the round ----

    /// <summary>Clears the moon: the host despawns enemies and the loose items left on it, every peer unloads its scene.</summary>
    public void UnloadLevel()
    {
        if (IsServer)
        {
            foreach (var enemy in SpawnedEnemies) if (enemy != null) Despawn(enemy.gameObject);
            foreach (var item in FindObjectsOfType<GrabbableObject>())
                if (item != null && item.IsSpawned && !item.isHeld && !item.isInShipRoom && !item.isInElevator) Despawn(item.gameObject);
        }
        SpawnedEnemies.Clear();
        if (dungeonGenerator != null)
        {
            dungeonGenerator.Generator.Clear();
            dungeonGenerator.Generator.DungeonFlow = null;
        }
        dungeonCompletedGenerating = false;
        allPoweredLightsAnimators.Clear();
        allPoweredLights.Clear();
        insideAINodes = outsideAINodes = outsideAIWaterNodes = outsideAIDryNodes = null;
        if (currentLevel != null) SceneManager.UnloadScene(currentLevel.sceneName);
    }

    private static void Despawn(GameObject obj)
    {
        var network = obj.GetComponentInChildren<NetworkObject>();
        if (network != null && network.IsSpawned) network.Despawn(true);
        else Destroy(obj);
    }
}
