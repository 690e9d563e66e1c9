// Stand-in for the host game's masked enemy (MaskedPlayerEnemy): searches for players, follows the closest one it sees,
// and grabs (kills) the player it touches. States: 0 searching, 1 following a player.
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class MaskedPlayerEnemy : EnemyAI
{
    public AISearchRoutine searchForPlayers = new();
    public bool enemyEnabled = true;
    public bool inKillAnimation;
    public bool startingKillAnimationLocalClient;
    public Vector3 previousPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
        base.Start();
        // Masked walk both sides of the facility doors; the facility lies far below the surface.
        SetEnemyOutside(transform.position.y > -80f);
        previousPosition = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (isEnemyDead || !enemyEnabled) return;
        CalculateAnimationDirection();
        if (IsOwner && agent != null) agent.speed = currentBehaviourStateIndex == 1 ? 5f : 3.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (isEnemyDead || inKillAnimation || !enemyEnabled) return;
        PlayerControllerB seen = CheckLineOfSightForClosestPlayer(60f, 20, 3);
        switch (currentBehaviourStateIndex)
        {
            case 0:
                if (seen != null)
                {
                    if (searchForPlayers.inProgress) StopSearch(searchForPlayers);
                    SwitchToBehaviourState(1);
                    SetMovingTowardsTargetPlayer(seen);
                    ChangeOwnershipOfEnemy(seen.actualClientId);
                }
                else if (!searchForPlayers.inProgress)
                {
                    StartSearch(transform.position, searchForPlayers);
                }
                break;
            case 1:
                if (targetPlayer == null || !PlayerIsTargetable(targetPlayer)
                    || Vector3.Distance(transform.position, targetPlayer.transform.position) > 30f)
                {
                    targetPlayer = null;
                    movingTowardsTargetPlayer = false;
                    SwitchToBehaviourState(0);
                }
                else if (seen != null && seen != targetPlayer)
                {
                    SetMovingTowardsTargetPlayer(seen);
                }
                break;
        }
    }

    /// <summary>Feeds the walk animation from how far the body moved since the last frame.</summary>
    public void CalculateAnimationDirection(float maxSpeed = 1f)
    {
        Vector3 velocity = (transform.position - previousPosition) / Mathf.Max(Time.deltaTime, 0.0001f);
        previousPosition = transform.position;
        if (creatureAnimator == null) return;
        Vector3 local = transform.InverseTransformDirection(velocity);
        creatureAnimator.SetFloat("VelocityX", Mathf.Clamp(local.x, -maxSpeed, maxSpeed));
        creatureAnimator.SetFloat("VelocityZ", Mathf.Clamp(local.z, -maxSpeed, maxSpeed));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        if (startingKillAnimationLocalClient || !enemyEnabled) return;
        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, inKillAnimation);
        if (player == null) return;
        startingKillAnimationLocalClient = true;
        KillPlayerAnimationServerRpc((int)player.playerClientId);
    }

    [ServerRpc(RequireOwnership = false), MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayerAnimationServerRpc(int playerObjectId)
    {
        if (!RpcRunsHere(nameof(KillPlayerAnimationServerRpc), playerObjectId)) return;
        if (!inKillAnimation && !isEnemyDead)
        {
            inKillAnimation = true;
            KillPlayerAnimationClientRpc(playerObjectId);
        }
        else
        {
            CancelKillAnimationClientRpc(playerObjectId);
        }
    }

    [ClientRpc]
    public void CancelKillAnimationClientRpc(int playerObjectId)
    {
        if (!RpcRunsHere(nameof(CancelKillAnimationClientRpc), playerObjectId)) return;
        if (StartOfRound.Instance.allPlayerScripts[playerObjectId] == GameNetworkManager.Instance?.localPlayerController)
            startingKillAnimationLocalClient = false;
    }

    [ClientRpc]
    public void KillPlayerAnimationClientRpc(int playerObjectId)
    {
        if (!RpcRunsHere(nameof(KillPlayerAnimationClientRpc), playerObjectId)) return;
        inKillAnimation = true;
        StartCoroutine(KillAnimation(StartOfRound.Instance.allPlayerScripts[playerObjectId]));
    }

    private IEnumerator KillAnimation(PlayerControllerB player)
    {
        inSpecialAnimation = true;
        player.inAnimationWithEnemy = this;
        player.inSpecialInteractAnimation = true;
        yield return new WaitForSeconds(1f);
        if (player.IsOwner) player.KillPlayer(Vector3.zero, true, CauseOfDeath.Strangulation);
        player.inAnimationWithEnemy = null;
        player.inSpecialInteractAnimation = false;
        inSpecialAnimation = false;
        inKillAnimation = false;
        startingKillAnimationLocalClient = false;
        if (IsOwner && !isEnemyDead)
        {
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            SwitchToBehaviourState(0);
        }
    }
}
