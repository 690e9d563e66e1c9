// Stand-in for the host game's enemy base class (EnemyAI): navigation agent, behaviour states, an AI interval that
// steers the agent, node searches, player targeting, contact with players, ownership and position sync.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public bool isEnemyDead;
    public bool isOutside;
    public bool isInsidePlayerShip;
    public bool inSpecialAnimation;
    public bool ventAnimationFinished = true;
    public float stunNormalizedTimer = -1f;

    public int currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public Vector3 serverPosition;
    public float updatePositionThreshold = 1f;
    public float AIIntervalTime = 0.2f;
    public float updateDestinationInterval;
    /// <summary>Horizontal reach within which a player counts as touching the enemy.</summary>
    public float contactRadius = 1.1f;

    public GameObject[] allAINodes = new GameObject[0];
    public AISearchRoutine currentSearch;
    private Coroutine searchCoroutine;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        if (creatureAnimator == null) creatureAnimator = GetComponentInChildren<Animator>();
        if (IsOwner || !IsSpawned) serverPosition = transform.position;
        if (agent != null && agent.enabled) agent.Warp(transform.position);
        SetEnemyOutside(enemyType != null && enemyType.isOutsideEnemy);
        var round = RoundManager.Instance;
        if (round != null && !round.SpawnedEnemies.Contains(this)) round.SpawnedEnemies.Add(this);
    }

    /// <summary>A copy that went live on the network comes to life here too (prefab copies start switched off).</summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (!enabled) StockLevels.Activate(gameObject);
        if (!IsOwner) serverPosition = transform.position;
    }

    /// <summary>Outside enemies walk the outside AI nodes (found by tag when the round manager has none), inside ones the facility's.</summary>
    public void SetEnemyOutside(bool outside)
    {
        isOutside = outside;
        var round = RoundManager.Instance;
        if (outside)
        {
            if (round != null && round.outsideAINodes == null) round.outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
            allAINodes = round?.outsideAINodes ?? GameObject.FindGameObjectsWithTag("OutsideAINode");
        }
        else
        {
            if (round != null && round.insideAINodes == null) round.insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
            allAINodes = round?.insideAINodes ?? GameObject.FindGameObjectsWithTag("AINode");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer >= 0f) stunNormalizedTimer -= Time.deltaTime / (enemyType != null ? enemyType.stunTimeMultiplier : 1f);
        CheckPlayerContacts();
        if (!IsOwner)
        {
            if (IsSpawned)
                transform.position = Vector3.Distance(transform.position, serverPosition) > 10f
                    ? serverPosition : Vector3.Lerp(transform.position, serverPosition, 10f * Time.deltaTime);
            return;
        }
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        if (updateDestinationInterval >= 0f) updateDestinationInterval -= Time.deltaTime;
        else
        {
            DoAIInterval();
            updateDestinationInterval = AIIntervalTime;
        }
    }

    /// <summary>Steers the agent to the destination and sends the position to the other peers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && agent != null && agent.enabled && agent.isOnNavMesh) agent.SetDestination(destination);
        SyncPositionToClients();
    }

    /// <summary>The game's trigger contact: every live player within reach is reported to OnCollideWithPlayer.</summary>
    private void CheckPlayerContacts()
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) return;
        foreach (var player in players)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.thisController == null) continue;
            Vector3 offset = player.transform.position - transform.position;
            // Contact in this stub is a per-frame distance test: within 2.5 m vertically and
            // contactRadius horizontally. The game instead reports contact from a trigger
            // collider's OnTriggerStay.
            if (Mathf.Abs(offset.y) > 2.5f || new Vector2(offset.x, offset.z).magnitude > contactRadius) continue;
            OnCollideWithPlayer(player.thisController);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnCollideWithPlayer(Collider other) { }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    /// <summary>The local player, if it is the one touched and the enemy may act on it now.</summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || !ventAnimationFinished || inKillAnimation || stunNormalizedTimer >= 0f || other == null) return null;
        var player = other.gameObject.GetComponent<PlayerControllerB>();
        if (player == null || player != GameNetworkManager.Instance?.localPlayerController) return null;
        return PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck) ? player : null;
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead || playerScript.inAnimationWithEnemy != null) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
    }

    /// <summary>The closest targetable player within range that the enemy can see (nothing solid in between).</summary>
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) return null;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        PlayerControllerB best = null;
        float bestDistance = range;
        Vector3 eye = transform.position + Vector3.up * 1.5f;
        foreach (var player in players)
        {
            if (!PlayerIsTargetable(player)) continue;
            Vector3 target = player.transform.position + Vector3.up * 1.5f;
            float distance = Vector3.Distance(eye, target);
            if (distance >= bestDistance) continue;
            bool near = proximityAwareness >= 0 && distance < proximityAwareness;
            if (!near && Vector3.Angle(transform.forward, target - eye) > width) continue;
            if (Physics.Linecast(eye, target, mask, QueryTriggerInteraction.Ignore)) continue;
            best = player;
            bestDistance = distance;
        }
        return best;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = playerScript != null;
        moveTowardsDestination = true;
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            if (!NavMesh.SamplePosition(position, out NavMeshHit hit, 3f, NavMesh.AllAreas)) return false;
            position = hit.position;
        }
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    // ---- Behaviour states ----

    public void SwitchToBehaviourState(int stateIndex)
    {
        SwitchToBehaviourStateOnLocalClient(stateIndex);
        if (IsSpawned) SwitchToBehaviourServerRpc(stateIndex);
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        if (currentBehaviourStateIndex == stateIndex) return;
        // This stub changes only the index; the game's version also records the previous state and
        // plays the new state's audio and animation.
        currentBehaviourStateIndex = stateIndex;
    }

    [ServerRpc(RequireOwnership = false)]
    public void SwitchToBehaviourServerRpc(int stateIndex)
    {
        if (!RpcRunsHere(nameof(SwitchToBehaviourServerRpc), stateIndex)) return;
        SwitchToBehaviourClientRpc(stateIndex);
    }

    [ClientRpc]
    public void SwitchToBehaviourClientRpc(int stateIndex)
    {
        if (!RpcRunsHere(nameof(SwitchToBehaviourClientRpc), stateIndex)) return;
        if (!IsOwner) SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    // ---- Searching the AI nodes ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        StopSearch(currentSearch);
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.currentSearchStartPosition = startOfSearch;
        FillSearchNodes(currentSearch);
        currentSearch.inProgress = true;
        searchCoroutine = StartCoroutine(CurrentSearchCoroutine(currentSearch));
    }

    private void FillSearchNodes(AISearchRoutine search)
    {
        search.unsearchedNodes = new List<GameObject>();
        if (allAINodes == null) return;
        foreach (var node in allAINodes)
            if (node != null && Vector3.Distance(node.transform.position, search.currentSearchStartPosition) <= search.searchWidth)
                search.unsearchedNodes.Add(node);
    }

    private IEnumerator CurrentSearchCoroutine(AISearchRoutine search)
    {
        while (search.inProgress && !isEnemyDead)
        {
            search.unsearchedNodes.RemoveAll(node => node == null);
            if (search.unsearchedNodes.Count == 0)
            {
                if (!search.loopSearch) break;
                FillSearchNodes(search);
                if (search.unsearchedNodes.Count == 0) break;
            }
            // This stub draws the next node at random and gives up on it after ten seconds; the
            // game's search picks the nearest unsearched node it can reach.
            var node = search.unsearchedNodes[Random.Range(0, search.unsearchedNodes.Count)];
            search.unsearchedNodes.Remove(node);
            search.currentTargetNode = node;
            SetDestinationToPosition(node.transform.position);
            float elapsed = 0f;
            while (search.inProgress && node != null && elapsed < 10f && Vector3.Distance(transform.position, node.transform.position) > 2f)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }
        }
        search.inProgress = false;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (clear)
        {
            search.unsearchedNodes.Clear();
            search.currentTargetNode = null;
        }
        if (search == currentSearch)
        {
            if (searchCoroutine != null) StopCoroutine(searchCoroutine);
            searchCoroutine = null;
            currentSearch = null;
        }
    }

    // ---- Ownership, position and death ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        if (!IsSpawned || OwnerClientId == newOwnerClientId) return;
        if (IsServer) NetworkObject.ChangeOwnership(newOwnerClientId);
        else ChangeEnemyOwnerServerRpc(newOwnerClientId);
    }

    [ServerRpc(RequireOwnership = false)]
    public void ChangeEnemyOwnerServerRpc(ulong clientId)
    {
        if (!RpcRunsHere(nameof(ChangeEnemyOwnerServerRpc), clientId)) return;
        if (OwnerClientId != clientId) NetworkObject.ChangeOwnership(clientId);
    }

    public void SyncPositionToClients()
    {
        if (Vector3.Distance(serverPosition, transform.position) <= updatePositionThreshold) return;
        serverPosition = transform.position;
        if (!IsSpawned) return;
        if (IsServer) UpdateEnemyPositionClientRpc(serverPosition);
        else UpdateEnemyPositionServerRpc(serverPosition);
    }

    [ServerRpc]
    public void UpdateEnemyPositionServerRpc(Vector3 newPos)
    {
        if (!RpcRunsHere(nameof(UpdateEnemyPositionServerRpc), newPos)) return;
        UpdateEnemyPositionClientRpc(newPos);
    }

    [ClientRpc]
    public void UpdateEnemyPositionClientRpc(Vector3 newPos)
    {
        if (!RpcRunsHere(nameof(UpdateEnemyPositionClientRpc), newPos)) return;
        if (!IsOwner) serverPosition = newPos;
    }

    [ClientRpc]
    public void UpdateEnemyRotationClientRpc(short rotationY)
    {
        if (!RpcRunsHere(nameof(UpdateEnemyRotationClientRpc), rotationY)) return;
        if (!IsOwner) transform.rotation = Quaternion.Euler(0f, rotationY, 0f);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!IsOwner || isEnemyDead) return;
        KillEnemy(overrideDestroy);
        if (IsSpawned) KillEnemyServerRpc(overrideDestroy);
    }

    [ServerRpc(RequireOwnership = false)]
    public void KillEnemyServerRpc(bool destroy)
    {
        if (!RpcRunsHere(nameof(KillEnemyServerRpc), destroy)) return;
        if (destroy && IsServer) { NetworkObject.Despawn(true); return; }
        KillEnemyClientRpc(destroy);
    }

    [ClientRpc]
    public void KillEnemyClientRpc(bool destroy)
    {
        if (!RpcRunsHere(nameof(KillEnemyClientRpc), destroy)) return;
        if (!isEnemyDead) KillEnemy(destroy);
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        // In this stub death only sets the flag, ends the search and turns off the agent; the
        // game's version also plays the enemy's death animation and sound.
        isEnemyDead = true;
        if (currentSearch != null) StopSearch(currentSearch);
        if (agent != null) agent.enabled = false;
        Debug.Log($"[Game] {enemyType?.enemyName ?? name} died.");
    }
}
