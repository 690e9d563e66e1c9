// Stand-in for the host game's stock assets: the moons March ("Level4March") and Titan ("Level8Titan"), the eyeless
// dog, the masked enemy, one scrap item and the factory interior flow ("Level1Flow").
// Prefabs are live objects parked far below the world with their behaviours, agents and colliders switched off (the
// stand-in engine has no prefab assets); a spawned copy is switched on (RoundManager.SpawnEnemyGameObject,
// SpawnScrapInLevel, and on every peer when it goes live on the network).
using System.Collections.Generic;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Builds the stock levels, enemy types, scrap item and interior flow once and keeps them in static
/// properties for the rest of the process. Creation happens on the first call to Create or to the
/// Levels or NetworkPrefabs getters, and Create returns at once while March and the parked root
/// both exist. Every prefab and the shared planet object hang under that one root, which
/// DontDestroyOnLoad keeps across scene loads and which IsPrefab tests against. Activate switches
/// on, in a spawned copy, the behaviours, agents and colliders that the prefab builders left
/// disabled.
/// </summary>
public static class StockLevels
{
    public static SelectableLevel March { get; private set; }
    public static SelectableLevel Titan { get; private set; }
    public static EnemyType MouthDog { get; private set; }
    public static EnemyType Masked { get; private set; }
    public static Item Scrap { get; private set; }
    public static DungeonFlow FactoryFlow { get; private set; }
    private static GameObject prefabRoot;

    public static SelectableLevel[] Levels { get { Create(); return new[] { March, Titan }; } }

    public static IEnumerable<GameObject> NetworkPrefabs
    {
        get
        {
            Create();
            yield return MouthDog.enemyPrefab;
            yield return Masked.enemyPrefab;
            yield return Scrap.spawnPrefab;
        }
    }

    /// <summary>True for the parked prefabs and their parts.</summary>
    public static bool IsPrefab(GameObject obj) => obj != null && prefabRoot != null && obj.transform.root == prefabRoot.transform;

    public static void Create()
    {
        if (March != null && prefabRoot != null) return;
        prefabRoot = new GameObject("StockPrefabs");
        prefabRoot.transform.position = new Vector3(0f, -5000f, 0f);
        Object.DontDestroyOnLoad(prefabRoot);

        FactoryFlow = ScriptableObject.CreateInstance<DungeonFlow>();
        FactoryFlow.name = "Level1Flow";

        var constant = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
        MouthDog = Enemy("MouthDog", outside: true, power: 2f, maxCount: 8, constant);
        MouthDog.enemyPrefab = EnemyPrefab<MouthDogAI>("MouthDog", MouthDog, radius: 0.6f, height: 1.6f, speed: 4f);
        Masked = Enemy("Masked", outside: false, power: 1f, maxCount: 10, constant);
        Masked.enemyPrefab = EnemyPrefab<MaskedPlayerEnemy>("MaskedPlayerEnemy", Masked, radius: 0.4f, height: 2.2f, speed: 3.5f);

        Scrap = ScriptableObject.CreateInstance<Item>();
        Scrap.name = "Metal sheet";
        Scrap.minValue = 10;
        Scrap.maxValue = 50;
        Scrap.weight = 1.1f;
        Scrap.spawnPrefab = ScrapPrefab("MetalSheet", Scrap);

        var planet = new GameObject("MarchPlanet");
        planet.transform.SetParent(prefabRoot.transform, false);

        March = Level("Level4March", "4 March", "B", 13, 18, planet);
        March.LevelDescription = "POPULATION: Abandoned\nCONDITIONS: Frequent rainfall, dense forests.\nFAUNA: Unknown";
        March.Enemies.Add(new SpawnableEnemyWithRarity(Masked, 20));
        March.maxEnemyPowerCount = 4;

        Titan = Level("Level8Titan", "8 Titan", "S+", 28, 32, planet);
        Titan.LevelDescription = "POPULATION: Abandoned\nCONDITIONS: Cold, icy winds.\nFAUNA: Dangerous";
        Titan.Enemies.Add(new SpawnableEnemyWithRarity(Masked, 20));
        Titan.OutsideEnemies.Add(new SpawnableEnemyWithRarity(MouthDog, 60));
        Titan.maxEnemyPowerCount = 12;
        Titan.maxOutsideEnemyPowerCount = 7;
        Titan.maxOutsideDiversityPowerCount = 3;
    }

    private static SelectableLevel Level(string scene, string planetName, string risk, int minScrap, int maxScrap, GameObject planet)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.name = scene.Substring("LevelN".Length) + "Level";
        level.sceneName = scene;
        level.PlanetName = planetName;
        level.riskLevel = risk;
        level.minScrap = minScrap;
        level.maxScrap = maxScrap;
        level.planetPrefab = planet;
        level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = Scrap, rarity = 100 });
        level.dungeonFlowTypes = new[] { new IntWithRarity(0, 300) };
        level.levelAmbienceClips = ScriptableObject.CreateInstance<LevelAmbienceLibrary>();
        return level;
    }

    private static EnemyType Enemy(string name, bool outside, float power, int maxCount, AnimationCurve curve)
    {
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = type.enemyName = name;
        type.isOutsideEnemy = outside;
        type.PowerLevel = power;
        type.MaxCount = maxCount;
        type.probabilityCurve = curve;
        return type;
    }

    private static GameObject EnemyPrefab<T>(string name, EnemyType type, float radius, float height, float speed) where T : EnemyAI
    {
        var obj = new GameObject(name) { layer = 19 };
        obj.transform.SetParent(prefabRoot.transform, false);
        obj.AddComponent<NetworkObject>();
        var agent = obj.AddComponent<NavMeshAgent>();
        agent.radius = radius;
        agent.height = height;
        agent.speed = speed;
        agent.enabled = false;
        var animator = obj.AddComponent<Animator>();
        var body = obj.AddComponent<CapsuleCollider>();
        body.isTrigger = true;
        body.radius = radius;
        body.height = height;
        body.center = new Vector3(0f, height / 2f, 0f);
        body.enabled = false;
        var enemy = obj.AddComponent<T>();
        enemy.enemyType = type;
        // The prefab holds its agent and animator, so a copy has them before its Start runs.
        enemy.agent = agent;
        enemy.creatureAnimator = animator;
        enemy.enabled = false;
        return obj;
    }

    private static GameObject ScrapPrefab(string name, Item item)
    {
        var obj = new GameObject(name) { layer = 6 };
        obj.transform.SetParent(prefabRoot.transform, false);
        obj.AddComponent<NetworkObject>();
        var box = obj.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(0.6f, 0.1f, 0.6f);
        box.enabled = false;
        var scrap = obj.AddComponent<GrabbableObject>();
        scrap.itemProperties = item;
        scrap.enabled = false;
        return obj;
    }

    /// <summary>A copy of a parked prefab comes to life: its behaviours, agent and colliders switch on.</summary>
    public static void Activate(GameObject copy)
    {
        foreach (var enemy in copy.GetComponentsInChildren<EnemyAI>(true)) enemy.enabled = true;
        foreach (var item in copy.GetComponentsInChildren<GrabbableObject>(true)) item.enabled = true;
        foreach (var agent in copy.GetComponentsInChildren<NavMeshAgent>(true)) agent.enabled = true;
        foreach (var collider in copy.GetComponentsInChildren<Collider>(true)) collider.enabled = true;
    }
}
