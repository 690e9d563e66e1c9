// Stand-in for the host game's eyeless dog (MouthDogAI): roams the outside nodes, grows suspicious at noises, chases a
// guessed noise position when enraged, lunges when that guess is within 4 m, and kills the player it touches.
// States: 0 roaming, 1 suspicious, 2 chasing, 3 lunging.
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class MouthDogAI : EnemyAI
{
    public AISearchRoutine roamPlanet = new();
    public Vector3 noisePositionGuess;
    public Vector3 previousPosition;
    public float suspicionLevel;
    public float chaseTimer;
    public float lungeTimer;
    public float lungeCooldown;
    public bool inLunge;
    public bool inKillAnimation;
    public bool coweringOnFloor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
        base.Start();
        previousPosition = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (isEnemyDead || !IsOwner || inKillAnimation)
        {
            previousPosition = transform.position;
            return;
        }
        if (lungeCooldown > 0f) lungeCooldown -= Time.deltaTime;
        switch (currentBehaviourStateIndex)
        {
            case 0:
                if (agent != null) agent.speed = 4f;
                break;
            case 1:
                if (agent != null) agent.speed = 5f;
                suspicionLevel -= Time.deltaTime * 0.2f;
                if (suspicionLevel <= 0f || (transform.position - noisePositionGuess).sqrMagnitude < 1f)
                {
                    suspicionLevel = 0f;
                    SwitchToBehaviourState(0);
                }
                break;
            case 2:
                if (agent != null) agent.speed = 9f;
                chaseTimer -= Time.deltaTime;
                if (chaseTimer <= 0f)
                {
                    suspicionLevel = 2f;
                    SwitchToBehaviourState(1);
                }
                else if (!inLunge && lungeCooldown <= 0f && Vector3.Distance(transform.position, noisePositionGuess) < 4f)
                {
                    Vector3 facing = Vector3.ProjectOnPlane(noisePositionGuess - transform.position, Vector3.up);
                    if (facing.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(facing, Vector3.up);
                    EnterLunge();
                }
                break;
            case 3:
                lungeTimer -= Time.deltaTime;
                if (lungeTimer <= 0f)
                {
                    inLunge = false;
                    lungeCooldown = 1.5f;
                    SwitchToBehaviourState(2);
                }
                break;
        }
        previousPosition = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (isEnemyDead || inKillAnimation) return;
        switch (currentBehaviourStateIndex)
        {
            case 0:
                if (!roamPlanet.inProgress) StartSearch(transform.position, roamPlanet);
                break;
            case 1:
            case 2:
                if (roamPlanet.inProgress) StopSearch(roamPlanet);
                SetDestinationToPosition(noisePositionGuess);
                break;
        }
    }

    /// <summary>Rushes forward along the dog's facing for a second.</summary>
    public void EnterLunge()
    {
        SwitchToBehaviourState(3);
        inLunge = true;
        lungeTimer = 1f;
        if (agent != null) agent.speed = 13f;
        SetDestinationToPosition(transform.position + transform.forward * 6f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot, int noiseID)
    {
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        if (isEnemyDead || inKillAnimation || stunNormalizedTimer > 0f || noiseID == 7 || noiseID == 546) return;
        float distance = Vector3.Distance(transform.position, noisePosition);
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers;
        if (Physics.Linecast(transform.position + Vector3.up, noisePosition + Vector3.up, mask, QueryTriggerInteraction.Ignore)) noiseLoudness *= 0.5f;
        if (noiseLoudness / Mathf.Max(distance, 1f) < 0.01f) return;
        Debug.Log($"[Game] Dog {NetworkObjectId} heard noise {noiseID} {distance:F1} m away.");
        if (currentBehaviourStateIndex >= 2 || distance < 8f || suspicionLevel >= 2f)
        {
            if (!IsOwner && GameNetworkManager.Instance?.localPlayerController is { } local) ChangeOwnershipOfEnemy(local.actualClientId);
            EnrageDogOnLocalClient(noisePosition, distance, true, false);
            return;
        }
        suspicionLevel += 1f;
        noisePositionGuess = noisePosition;
        if (currentBehaviourStateIndex == 0) SwitchToBehaviourState(1);
    }

    /// <summary>Chases the noise: the guess is the noise position, blurred with distance when approximatePosition.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnrageDogOnLocalClient(Vector3 targetPosition, float distanceToNoise, bool approximatePosition = true, bool fromDogBarking = false)
    {
        Vector3 blur = approximatePosition && distanceToNoise > 12f
            ? new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)) * (distanceToNoise * 0.05f)
            : Vector3.zero;
        noisePositionGuess = targetPosition + blur;
        suspicionLevel = 3f;
        chaseTimer = 10f;
        if (currentBehaviourStateIndex < 2)
        {
            if (roamPlanet.inProgress) StopSearch(roamPlanet);
            SwitchToBehaviourState(2);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, inKillAnimation);
        if (player == null) return;
        if (currentBehaviourStateIndex >= 2)
            KillPlayerServerRpc((int)player.playerClientId);
        else
            EnrageDogOnLocalClient(player.transform.position, Vector3.Distance(transform.position, player.transform.position), false, false);
    }

    [ServerRpc(RequireOwnership = false), MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayerServerRpc(int playerId)
    {
        if (!RpcRunsHere(nameof(KillPlayerServerRpc), playerId)) return;
        if (!inKillAnimation)
        {
            inKillAnimation = true;
            KillPlayerClientRpc(playerId);
        }
    }

    [ClientRpc]
    public void KillPlayerClientRpc(int playerId)
    {
        if (!RpcRunsHere(nameof(KillPlayerClientRpc), playerId)) return;
        inKillAnimation = true;
        var players = StartOfRound.Instance.allPlayerScripts;
        if (playerId >= 0 && playerId < players.Length && players[playerId].IsOwner)
            players[playerId].KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
        StartCoroutine(FinishKill());
    }

    private IEnumerator FinishKill()
    {
        yield return new WaitForSeconds(1.5f);
        inKillAnimation = false;
        inLunge = false;
        if (IsOwner && !isEnemyDead)
        {
            suspicionLevel = 2f;
            SwitchToBehaviourState(1);
        }
    }
}
