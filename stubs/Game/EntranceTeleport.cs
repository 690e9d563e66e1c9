// Stand-in for the host game's facility door (EntranceTeleport): pairs an outside door with the inside door of the same
// id and moves the local player to the paired door's entrance point, switching the player's inside/outside state.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EntranceTeleport : NetworkBehaviour
{
    /// <summary>True for a door outside that leads in; false for the facility side.</summary>
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public int entranceId;
    public EntranceTeleport exitScript;
    public Transform exitPoint;
    public bool gotExitPoint;

    /// <summary>Finds the door on the other side with the same id; true when its entrance point exists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindExitPoint()
    {
        if (exitScript == null)
        {
            EntranceTeleport[] doors = FindObjectsOfType<EntranceTeleport>();
            for (int i = 0; i < doors.Length; i++)
            {
                if (doors[i].isEntranceToBuilding != isEntranceToBuilding && doors[i].entranceId == entranceId)
                {
                    exitScript = doors[i];
                    break;
                }
            }
        }
        gotExitPoint = exitScript != null && exitScript.entrancePoint != null;
        exitPoint = gotExitPoint ? exitScript.entrancePoint : null;
        return gotExitPoint;
    }

    /// <summary>The local player goes through this door.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer()
    {
        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null || !player.isPlayerControlled || player.isPlayerDead) return;
        if (!FindExitPoint())
        {
            HUDManager.Instance?.DisplayTip("???", "The entrance appears to be blocked.");
            return;
        }
        player.TeleportPlayer(exitPoint.position);
        SetPlayerSide(player);
        if (IsSpawned) TeleportPlayerServerRpc((int)player.playerClientId);
    }

    private void SetPlayerSide(PlayerControllerB player)
    {
        player.isInElevator = false;
        player.isInHangarShipRoom = false;
        player.isInsideFactory = isEntranceToBuilding;
        foreach (GrabbableObject item in player.ItemSlots)
            if (item != null) item.isInFactory = isEntranceToBuilding;
    }

    [ServerRpc(RequireOwnership = false)]
    public void TeleportPlayerServerRpc(int playerObj)
    {
        if (!RpcRunsHere(nameof(TeleportPlayerServerRpc), playerObj)) return;
        TeleportPlayerClientRpc(playerObj);
    }

    /// <summary>Every other peer moves the player that went through this door.</summary>
    [ClientRpc, MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayerClientRpc(int playerObj)
    {
        if (!RpcRunsHere(nameof(TeleportPlayerClientRpc), playerObj)) return;
        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerObj];
        if (player == GameNetworkManager.Instance?.localPlayerController) return;
        FindExitPoint();
        if (exitPoint == null) return;
        player.TeleportPlayer(exitPoint.position);
        SetPlayerSide(player);
    }
}
