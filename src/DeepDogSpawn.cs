/*
 * Lets the deep level draw its natural outside spawns from Titan's outside enemy table, but only
 * ever places Mouth Dogs, with a cap per round. Register hooks the game's outside spawn roll and
 * the dog's Start. Configure copies Titan's table and sets the deep level's outside power cap.
 * SetTerrain builds patrol nodes and main-island spawn points each round, and ClearTerrain drops
 * them. The prefix replays the weighted draw: a non-dog pick reports success without spawning
 * anything, while a dog pick calls TrySpawn, which records the dog in a fixed slot array that
 * other code reads through DogAt and SlotOf. Configure must run before SetTerrain, because
 * SetTerrain and both spawn paths stop early while dogType is null.
 */
using System;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace GiantsDeep;

/// <summary>Borrow Titan's outside enemy table for Mouth Dog, at most two per round.</summary>
internal static class DeepDogSpawn
{
    /// <summary>
    /// DeepDogTravel sizes its per-slot state array from this cap, so slot indexes line up between
    /// the two classes.
    /// </summary>
    internal const int MaxPerRound = 2;
    /// <summary>
    /// Index into the island array built in SetTerrain, where the main island is the second entry.
    /// </summary>
    private const int MainIsland = 1;
    /// <summary>
    /// Mask for layer 8 alone, shared by every ground raycast and clearance capsule in this class.
    /// </summary>
    private const int GroundMask = 1 << 8;
    /// <summary>
    /// Squared so it can be compared with sqrMagnitude without a square root.
    /// </summary>
    private const float SpawnSeparationSquared = 8f * 8f;
    private static EnemyType dogType;
    /// <summary>
    /// Holds Titan's outside entries as (type, base rarity). titanWeights is a parallel scratch
    /// array of the same length that is rewritten on each draw.
    /// </summary>
    private static (EnemyType enemyType, int rarity)[] titanPool = [];
    private static int[] titanWeights = [];
    private static int titanPower;
    private static int titanDiversity;
    /// <summary>
    /// ClearTerrain compares against this by reference, so clearing a stale round cannot wipe a
    /// newer one.
    /// </summary>
    private static DeepRound activeRound;
    private static GameObject[] spawnPoints = [];
    private static GameObject[][] patrolNodes;
    /// <summary>
    /// Slot i holds the (i+1)th dog spawned this round, and the entry stays set after that dog
    /// dies.
    /// </summary>
    private static readonly MouthDogAI[] dogs = new MouthDogAI[MaxPerRound];
    /// <summary>
    /// The next slot to hand out. It is bumped before the spawn call, so a spawn that fails still
    /// counts toward the cap.
    /// </summary>
    private static int reservedThisRound;

    internal static MouthDogAI DogAt(int slot) => dogs[slot];
    /// <summary>
    /// Returns -1 for null, for a destroyed object (Unity's overloaded ==) and for any dog not
    /// placed by TrySpawn this round.
    /// </summary>
    internal static int SlotOf(MouthDogAI candidate) => candidate == null ? -1 : Array.IndexOf(dogs, candidate);

    internal static void Register(Harmony harmony)
    {
        // Looks for the overload that takes a single float. Without it no natural dogs spawn, and
        // only TrySpawnDebug remains.
        MethodInfo target = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnRandomOutsideEnemy), [typeof(float)]);
        if (target != null)
        {
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(DeepDogSpawn), nameof(PickOutsideEnemy)));
        }
        else
        {
            DeepPlugin.Log.LogWarning("无眼狗 · 找不到原版室外抽签入口，仅保留调试生成。");
        }
        // A postfix, so the patrol list is replaced after the dog's own Start has filled it.
        harmony.Patch(AccessTools.Method(typeof(MouthDogAI), "Start"),
            postfix: new HarmonyMethod(typeof(DeepDogSpawn), nameof(AssignMainPatrol)));
    }

    internal static void Configure(SelectableLevel titan, SelectableLevel deep)
    {
        // Reset first, so any failed lookup below leaves the feature off instead of keeping the
        // previous configuration.
        dogType = null;
        titanPool = [];
        titanWeights = [];
        System.Collections.Generic.List<SpawnableEnemyWithRarity> titanEnemies = titan?.OutsideEnemies;
        if (titanEnemies == null)
        {
            DeepPlugin.Log.LogWarning("无眼狗 · 缺少原版泰坦的室外刷怪配置。");
            return;
        }

        // The dog is found by the MouthDogAI component on its prefab, not by name, and the first
        // match wins.
        SpawnableEnemyWithRarity dogEntry = titanEnemies.FirstOrDefault(candidate =>
            candidate?.enemyType?.enemyPrefab != null &&
            candidate.enemyType.enemyPrefab.TryGetComponent(out MouthDogAI _));
        // TrySpawn network-spawns the prefab onto the outdoor nav mesh, so it must be an outside
        // enemy with a NavMeshAgent and a NetworkObject.
        if (dogEntry == null || !dogEntry.enemyType.isOutsideEnemy ||
            dogEntry.enemyType.enemyPrefab.GetComponentInChildren<NavMeshAgent>() == null ||
            dogEntry.enemyType.enemyPrefab.GetComponentInChildren<NetworkObject>() == null)
        {
            DeepPlugin.Log.LogWarning("无眼狗 · 泰坦室外配置中未找到有效原版狗。");
            return;
        }

        dogType = dogEntry.enemyType;
        // Keeps every non-null Titan entry, the dog included, so the draw reproduces Titan's odds.
        titanPool = titanEnemies.Where(candidate => candidate?.enemyType != null)
            .Select(candidate => (candidate.enemyType, candidate.rarity)).ToArray();
        titanWeights = new int[titanPool.Length];
        titanPower = titan.maxOutsideEnemyPowerCount;
        titanDiversity = titan.maxOutsideDiversityPowerCount;
        // Caps the deep level's outside power at exactly MaxPerRound dogs, rounded up. For
        // example, a power level of 1.5 gives CeilToInt(3.0) = 3.
        deep.maxOutsideEnemyPowerCount = Mathf.CeilToInt(dogType.PowerLevel * MaxPerRound);
        DeepPlugin.Log.LogInfo($"无眼狗 · 已读取泰坦室外 {titanPool.Length} 种权重 · 狗基础权重 {dogEntry.rarity} · 深巨星每局 0–{MaxPerRound} 只。");
    }

    /// <summary>Build checked ground patrol nodes for every island and pick the main-island spawn points
    /// that reach the main door away from the entrances.</summary>
    internal static void SetTerrain(DeepRound round, DeepTerrain terrain, NavMeshQueryFilter filter)
    {
        activeRound = round;
        // Each round starts with empty slots and no reservations, even when the rest of the setup
        // bails out below.
        Array.Clear(dogs, 0, dogs.Length);
        reservedThisRound = 0;
        patrolNodes = null;
        spawnPoints = [];
        if (dogType == null)
        {
            return;
        }

        NavMeshAgent agent = dogType.enemyPrefab.GetComponentInChildren<NavMeshAgent>();
        // The prefab's agent must share the filter's agent type and at least one area bit.
        // Otherwise the nodes and paths checked with the filter would not match where the dog can
        // walk.
        if (agent == null || agent.agentTypeID != filter.agentTypeID || (agent.areaMask & filter.areaMask) == 0)
        {
            DeepPlugin.Log.LogWarning("无眼狗 · 原版狗和地表的导航类型不匹配，暂缓刷怪。");
            return;
        }

        Transform[] islands = [terrain.LandingIsland, terrain.MainIsland, terrain.Island1, terrain.ObservationIsland];
        patrolNodes = new GameObject[islands.Length][];
        // Radius is at least 0.65 and height at least twice that radius; both feed the
        // edge-distance and capsule checks.
        float radius = Mathf.Max(0.65f, agent.radius);
        float height = Mathf.Max(radius * 2f, agent.height);
        // Nodes must end up at least 0.25 above this line, which means no lower than 0.5 below the
        // islands' parent origin.
        float waterLine = terrain.MainIsland.parent.position.y - 0.75f;
        for (int i = 0; i < islands.Length; i++)
        {
            // The main island gets a 9×9 grid at 10-unit spacing (±40). The other islands get 5×5
            // at 7-unit spacing (±14), measured in each island's local space.
            int extent = i == MainIsland ? 4 : 2;
            float step = i == MainIsland ? 10f : 7f;
            patrolNodes[i] = BuildPatrolNodes(islands[i], extent, step, radius, height, waterLine, filter);
        }

        GameObject[] mainNodes = PatrolNodes(MainIsland);
        foreach (GameObject node in mainNodes)
        {
            // Only main-island nodes get the outside AI node tag; the other islands' nodes are
            // reachable only through PatrolNodes.
            node.tag = "OutsideAINode";
        }

        // If there is no nav mesh within 2 units of the main door, spawnPoints stays empty and
        // neither natural nor debug spawns can place a dog.
        if (NavMesh.SamplePosition(terrain.MainDoor.position, out NavMeshHit mainGround, 2f, filter))
        {
            // A single path object is reused for every candidate node.
            NavMeshPath path = new();
            spawnPoints = mainNodes.Where(node =>
            {
                Vector3 point = node.transform.position;
                return IsClearOfEntrances(terrain, point) &&
                    NavMesh.CalculatePath(point, mainGround.position, filter, path) &&
                    path.status == NavMeshPathStatus.PathComplete;
            }).ToArray();
        }

        RoundManager manager = RoundManager.Instance;
        if (manager != null)
        {
            // Nulls the manager's cached outside node arrays after the new nodes are tagged.
            manager.outsideAINodes = null;
            manager.outsideAIWaterNodes = null;
            manager.outsideAIDryNodes = null;
        }
        DeepPlugin.Log.LogInfo($"无眼狗 · 各岛巡逻点 {string.Join("/", patrolNodes.Select(nodes => nodes.Length))} · 主岛刷点 {spawnPoints.Length}。");
    }

    private static GameObject[] BuildPatrolNodes(Transform island, int extent, float step, float radius,
        float height, float waterLine, NavMeshQueryFilter filter)
    {
        System.Collections.Generic.List<GameObject> nodes = [];
        for (int x = -extent; x <= extent; x++)
        {
            for (int z = -extent; z <= extent; z++)
            {
                // The ray starts 24 local units above the grid point and casts 28 units down.
                Vector3 start = island.TransformPoint(new Vector3(x * step, 24f, z * step));
                // A grid point is rejected if the ground hit is not part of this island or slopes
                // more than about 45° (normal.y below 0.7). It is also rejected if it has no nav
                // mesh within 0.8, sits under the water threshold, or lies closer than the agent
                // radius to a nav mesh edge.
                if (!Physics.Raycast(start, Vector3.down, out RaycastHit ground, 28f,
                        GroundMask, QueryTriggerInteraction.Ignore) ||
                    !ground.collider.transform.IsChildOf(island) || ground.normal.y < 0.7f ||
                    !NavMesh.SamplePosition(ground.point, out NavMeshHit surface, 0.8f, filter) ||
                    surface.position.y < waterLine + 0.25f ||
                    !NavMesh.FindClosestEdge(surface.position, out NavMeshHit edge, filter) ||
                    edge.distance < radius)
                {
                    continue;
                }

                // A short second ray from 0.7 above the nav point checks that this island's
                // collider lies directly under the sampled nav position itself, not just under the
                // first hit.
                if (!Physics.Raycast(surface.position + Vector3.up * 0.7f, Vector3.down,
                        out RaycastHit supported, 1.4f, GroundMask, QueryTriggerInteraction.Ignore) ||
                    !supported.collider.transform.IsChildOf(island))
                {
                    continue;
                }

                // The capsule is lifted 0.12 so it clears the floor it stands on. Any overlap with
                // the ground layer then means a wall or overhang would block the dog's body.
                Vector3 origin = surface.position + Vector3.up * 0.12f;
                if (Physics.CheckCapsule(origin + Vector3.up * radius,
                        origin + Vector3.up * (height - radius), radius,
                        GroundMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                GameObject node = new("无眼狗 · 巡逻点");
                // Nodes are parented to the island so they move with it. The world position is set
                // after parenting.
                node.transform.SetParent(island, false);
                node.transform.position = surface.position;
                nodes.Add(node);
            }
        }
        return [.. nodes];
    }

    private static bool IsClearOfEntrances(DeepTerrain terrain, Vector3 point)
    {
        // A point fails if it is within 12 units of the main door or dropship point, or within 10
        // of either tangent point of any bridge lane.
        if ((point - terrain.MainDoor.position).sqrMagnitude < 12f * 12f ||
            (point - terrain.DropshipPoint.position).sqrMagnitude < 12f * 12f)
        {
            return false;
        }

        for (int bridge = 0; bridge < terrain.BridgeCount; bridge++)
        {
            (Vector3 _, Vector3 _, Vector3 islandTangent, Vector3 mainTangent) =
                terrain.BridgeLane(bridge, false);
            if ((point - islandTangent).sqrMagnitude < 10f * 10f ||
                (point - mainTangent).sqrMagnitude < 10f * 10f)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns an empty array before terrain is built or for an out-of-range island. The uint cast
    /// also rejects negative indexes.
    /// </summary>
    internal static GameObject[] PatrolNodes(int island) =>
        patrolNodes == null || (uint)island >= patrolNodes.Length
            ? []
            : patrolNodes[island];

    internal static void ClearTerrain(DeepRound round)
    {
        // Ignores calls from any round other than the one SetTerrain last stored.
        if (!ReferenceEquals(activeRound, round))
        {
            return;
        }
        activeRound = null;
        patrolNodes = null;
        spawnPoints = [];
        Array.Clear(dogs, 0, dogs.Length);
        reservedThisRound = 0;
    }

    private static void AssignMainPatrol(MouthDogAI __instance)
    {
        // Only dogs of the configured type, on the active deep level with terrain set, are
        // changed. Every other dog keeps its own nodes.
        if (activeRound != null && DeepLevel.IsActive && dogType != null && __instance.enemyType == dogType)
        {
            // Limits patrolling to main-island nodes. The list is empty if SetTerrain built none.
            __instance.allAINodes = PatrolNodes(MainIsland);
        }
    }

    private static bool PickOutsideEnemy(RoundManager __instance, float timeUpToCurrentHour, ref bool __result)
    {
        if (!DeepLevel.IsActive)
        {
            // Other levels run the game's own roll unchanged.
            return true;
        }

        // From here on the original never runs on the deep level, and false reports that nothing
        // spawned.
        __result = false;
        if (!__instance.IsServer || activeRound == null || dogType == null ||
            reservedThisRound >= MaxPerRound || __instance.OutsideEnemySpawnRandom == null ||
            __instance.timeScript == null || __instance.timeScript.totalTime <= 0f)
        {
            return false;
        }

        // The share of the day elapsed, used to sample each spawn curve.
        float timeFraction = timeUpToCurrentHour / __instance.timeScript.totalTime;
        int total = 0;
        for (int i = 0; i < titanPool.Length; i++)
        {
            (EnemyType enemy, int rarity) = titanPool[i];
            titanWeights[i] = 0;
            // Disabled, uncapped-at-zero and weed-spawned enemies get weight 0. So do enemies
            // whose power exceeds Titan's maximums, which are checked as fixed caps rather than as
            // remaining budget.
            if (enemy == null || enemy.spawningDisabled || enemy.MaxCount <= 0 || enemy.spawnFromWeeds ||
                enemy.PowerLevel > titanPower || enemy.DiversityPowerLevel > titanDiversity)
            {
                continue;
            }

            // Weight each candidate by its rarity and spawn curve, drawn from the shared outside random.
            float weight = rarity * (enemy.probabilityCurve?.Evaluate(timeFraction) ?? 0f);
            if (enemy.useNumberSpawnedFalloff)
            {
                // The falloff is evaluated at 0, so it is as if none of that enemy had spawned
                // yet. For example, rarity 40 × curve 0.5 × falloff 1 = 20.
                weight *= enemy.numberSpawnedFalloff?.Evaluate(0f) ?? 0f;
            }
            // Truncates toward zero, so 19.9 becomes 19. Negative products clamp to 0.
            titanWeights[i] = Mathf.Max(0, (int)weight);
            total += titanWeights[i];
        }
        if (total == 0)
        {
            // With every weight at zero, this roll spawns nothing.
            return false;
        }

        // Draws from the game's shared outside random, so it consumes the same stream the original
        // roll would.
        int selected = __instance.GetRandomWeightedIndex(titanWeights, __instance.OutsideEnemySpawnRandom);
        if (selected < 0 || selected >= titanPool.Length)
        {
            return false;
        }
        if (titanPool[selected].enemyType != dogType)
        {
            // A non-dog pick reports a spawn but places nothing, so the deep level gets only dogs,
            // at the rate Titan would roll them.
            __result = true;
            return false;
        }

        // Because TrySpawn has already bumped the counter, the dog that fills the last slot
        // returns false. With a cap of 2, the first dog gives 1 < 2, which is true; the second
        // gives 2 < 2, which is false.
        __result = TrySpawn(__instance, false, out _) && reservedThisRound < MaxPerRound;
        return false;
    }

    /// <summary>
    /// Skips the weighted draw and picks the point with Unity's random, but keeps every other check
    /// in TrySpawn.
    /// </summary>
    internal static bool TrySpawnDebug(out string feedback) => TrySpawn(RoundManager.Instance, true, out feedback);

    private static bool TrySpawn(RoundManager manager, bool debug, out string feedback)
    {
        if (!DeepLevel.IsActive || activeRound == null || manager == null || !manager.IsServer)
        {
            feedback = "无眼狗生成需要房主在深巨星地表。";
            return false;
        }
        if (reservedThisRound >= MaxPerRound)
        {
            feedback = $"本局已达到 {MaxPerRound} 条无眼狗的生成上限。";
            return false;
        }
        // Any live MouthDogAI without a slot came from some other spawn route, and its presence
        // pauses spawning here.
        if (manager.SpawnedEnemies.Any(enemy => enemy is MouthDogAI unclaimed && unclaimed != null && SlotOf(unclaimed) < 0))
        {
            feedback = "场上已有通过其他入口生成的无眼狗，暂停深巨星刷狗。";
            return false;
        }
        if (dogType == null || dogType.spawningDisabled)
        {
            feedback = "原版无眼狗不可用。";
            return false;
        }

        StartOfRound ship = StartOfRound.Instance;
        // Dogs spawn only between landing and the start of takeoff.
        if (ship == null || !ship.shipHasLanded || ship.shipIsLeaving)
        {
            feedback = "飞船落稳后、撤离前才能生成无眼狗。";
            return false;
        }

        // Keep new dogs away from existing dogs and from every living player outside.
        GameObject[] candidates = spawnPoints.Where(node => node != null && !HasNearbyDog(node.transform.position) &&
            !(ship.allPlayerScripts?.Any(player => player != null && player.isPlayerControlled &&
                !player.isPlayerDead && !player.isInsideFactory &&
                (player.transform.position - node.transform.position).sqrMagnitude < 10f * 10f) ?? false)).ToArray();
        if (candidates.Length == 0)
        {
            feedback = "主岛暂无离玩家和现有无眼狗足够远的可用刷点。";
            DeepPlugin.Log.LogDebug($"无眼狗 · {feedback}");
            return false;
        }

        // Natural spawns use the game's outside placement random; debug spawns use Unity's random.
        int index = debug || manager.OutsideEnemySpawnPlacementRandom == null
            ? UnityEngine.Random.Range(0, candidates.Length)
            : manager.OutsideEnemySpawnPlacementRandom.Next(candidates.Length);
        Vector3 point = candidates[index].transform.position;
        // The slot is taken before the spawn call. If the call throws or yields no dog, that slot
        // stays empty but still counts.
        int slot = reservedThisRound++;
        try
        {
            NetworkObjectReference reference = manager.SpawnEnemyGameObject(point, 0f, -1, dogType);
            if (reference.TryGet(out NetworkObject networkObject))
            {
                // Searches upward from the network object for the dog component.
                MouthDogAI dog = networkObject.GetComponentInParent<MouthDogAI>();
                if (dog != null)
                {
                    dogs[slot] = dog;
                    // Charges the dog's power and diversity to the round's outside counters only
                    // once a dog is confirmed.
                    manager.currentOutsideEnemyPower += dogType.PowerLevel;
                    manager.currentOutsideEnemyPowerNoDeaths += dogType.PowerLevel;
                    manager.currentOutsideEnemyDiversityLevel += dogType.DiversityPowerLevel;
                    feedback = $"主岛已生成本局第 {slot + 1}/{MaxPerRound} 条无眼狗。";
                    DeepPlugin.Log.LogInfo($"无眼狗 · {(debug ? "DEBUG" : "泰坦节奏自然刷新")} · 主岛 {point:F2} · 联机对象 {networkObject.NetworkObjectId} · 第 {slot + 1}/{MaxPerRound} 条。");
                    return true;
                }
            }

            feedback = "无眼狗生成后未能取得联机对象，请查看游戏日志。";
            DeepPlugin.Log.LogWarning($"无眼狗 · {feedback}");
        }
        catch (Exception error)
        {
            feedback = "无眼狗生成异常，请查看游戏日志。";
            DeepPlugin.Log.LogWarning($"无眼狗 · {feedback} {error}");
        }
        return false;
    }

    private static bool HasNearbyDog(Vector3 point)
    {
        foreach (MouthDogAI dog in dogs)
        {
            // Dead dogs and empty slots never block a spawn point.
            if (dog != null && !dog.isEnemyDead &&
                (dog.transform.position - point).sqrMagnitude < SpawnSeparationSquared)
            {
                return true;
            }
        }
        return false;
    }
}
