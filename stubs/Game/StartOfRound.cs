// Stand-in for the host game's round manager (StartOfRound): the moon list and routing, the ship and its players, the
// landing sequence, leaving, and the end of a round (moon unloaded, players back aboard and revived).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;
    public bool overrideRandomSeed;
    public int overrideSeedNumber;

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Transform[] playerSpawnPositions = new Transform[0];
    /// <summary>Connected clients and the player object each plays.</summary>
    public Dictionary<ulong, int> ClientPlayerList = new();

    // Round state.
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool hangarDoorsClosed = true;
    /// <summary>The ship's doors can be worked (from the landing until the ship takes off).</summary>
    public bool shipDoorsEnabled;
    public float landingDuration = 2f;

    // The ship: its root is both the hull the players stand in and the animated object.
    public GameObject shipAnimatorObject;
    public Transform elevatorTransform;
    public Collider shipBounds;
    public Transform propsContainer;
    /// <summary>Where the ship sets down on the current moon (the moon's scene fills it in).</summary>
    public Transform shipLandingPosition;
    public Vector3 shipOrbitPosition;

    // Screens, cameras, audio and masks.
    public TextMeshProUGUI screenLevelDescription;
    public Camera activeCamera;
    public Camera spectateCamera;
    public AudioSource ship3DAudio;
    public AudioClip playerHitGroundHard;
    public AudioClip fallDamageSFX;
    public int collidersAndRoomMask = (1 << 8) | (1 << 11);
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    public int allPlayersCollideWithMask = (1 << 0) | (1 << 8) | (1 << 11) | (1 << 9);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
        if (allPlayerScripts.Length == 0)
            allPlayerScripts = FindObjectsOfType<PlayerControllerB>(true).OrderBy(player => player.playerClientId).ToArray();
        if (currentLevel == null && levels.Length > 0) currentLevel = levels[currentLevelID];
    }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    // ---- Players joining ----

    /// <summary>Host: gives the joining client the first free player object.</summary>
    public void OnClientConnect(ulong clientId)
    {
        if (!IsServer || ClientPlayerList.ContainsKey(clientId)) return;
        int index = Enumerable.Range(0, allPlayerScripts.Length).Where(i => !ClientPlayerList.ContainsValue(i)).DefaultIfEmpty(-1).First();
        if (index < 0) return;
        var player = allPlayerScripts[index];
        if (player.IsSpawned && player.OwnerClientId != clientId) player.NetworkObject.ChangeOwnership(clientId);
        ClientPlayerList[clientId] = index;
        OnPlayerConnectedClientRpc(clientId, index, ClientPlayerList.Keys.ToArray(), ClientPlayerList.Values.ToArray());
    }

    /// <summary>Every peer learns who plays which player object; the joining client takes its own.</summary>
    [ClientRpc]
    public void OnPlayerConnectedClientRpc(ulong clientId, int assignedPlayerObjectId, ulong[] connectedClientIds, int[] connectedPlayerObjects)
    {
        if (!RpcRunsHere(nameof(OnPlayerConnectedClientRpc), clientId, assignedPlayerObjectId, connectedClientIds, connectedPlayerObjects)) return;
        ClientPlayerList.Clear();
        for (int i = 0; i < connectedClientIds.Length; i++)
        {
            ClientPlayerList[connectedClientIds[i]] = connectedPlayerObjects[i];
            var other = allPlayerScripts[connectedPlayerObjects[i]];
            other.isPlayerControlled = !other.isPlayerDead;
            other.actualClientId = connectedClientIds[i];
        }
        var player = allPlayerScripts[assignedPlayerObjectId];
        if (NetworkManager != null && clientId == NetworkManager.LocalClientId) player.ConnectClientToPlayerObject();
        player.serverPlayerPosition = player.transform.position;
    }

    /// <summary>Host: the client's player object is freed and what it carried drops.</summary>
    public void OnClientDisconnect(ulong clientId)
    {
        if (!IsServer) return;
        if (!ClientPlayerList.TryGetValue(clientId, out int index)) return;
        Debug.Log($"[Game] Client {clientId} left; player {index} is free.");
        OnPlayerDCClientRpc(index);
    }

    [ClientRpc]
    public void OnPlayerDCClientRpc(int playerObjectNumber)
    {
        if (!RpcRunsHere(nameof(OnPlayerDCClientRpc), playerObjectNumber)) return;
        var player = allPlayerScripts[playerObjectNumber];
        ClientPlayerList.Remove(player.actualClientId);
        player.DropAllHeldItems();
        player.isPlayerControlled = false;
        player.isPlayerDead = false;
        player.actualClientId = 0;
        if (player.IsSpawned && IsServer) player.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);
    }

    // ---- Routing and screens ----

    /// <summary>Routes the ship to the moon at this index of levels (in orbit only).</summary>
    public void ChangeLevel(int levelID)
    {
        if (levelID < 0 || levelID >= levels.Length || !inShipPhase) return;
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        if (RoundManager.Instance != null) RoundManager.Instance.currentLevel = currentLevel;
        SetMapScreenInfoToCurrentLevel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapScreenInfoToCurrentLevel()
    {
        if (screenLevelDescription == null || currentLevel == null) return;
        string weather = currentLevel.currentWeather == LevelWeatherType.None ? "" : $"\nWeather: {currentLevel.currentWeather}";
        screenLevelDescription.text = $"Orbiting: {currentLevel.PlanetName}\n{currentLevel.LevelDescription}{weather}";
    }

    // ---- Landing ----

    /// <summary>Host: lands on the routed moon (the round manager loads it on every peer, then the ship sets down).</summary>
    public void StartGame()
    {
        if (!IsServer || !inShipPhase || currentLevel == null) return;
        randomMapSeed = overrideRandomSeed ? overrideSeedNumber : new System.Random().Next(1, 100000000);
        RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
    }

    /// <summary>The ship sets down at the moon's landing position, shows the moon's header, and opens up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator openingDoorsSequence()
    {
        inShipPhase = false;
        MoveShip(shipLandingPosition != null ? shipLandingPosition.position : shipOrbitPosition,
            shipLandingPosition != null ? shipLandingPosition.rotation : Quaternion.identity);
        var hud = HUDManager.Instance;
        if (hud != null && currentLevel != null)
        {
            if (hud.planetInfoHeaderText != null) hud.planetInfoHeaderText.text = "CELESTIAL BODY: " + currentLevel.PlanetName;
            if (hud.planetInfoSummaryText != null)
                hud.planetInfoSummaryText.text = $"POPULATION: None\nCONDITIONS: {currentLevel.riskLevel}\nFAUNA: Unknown\nWEATHER: {currentLevel.currentWeather}";
        }
        yield return new WaitForSeconds(landingDuration);
        shipHasLanded = true;
        shipDoorsEnabled = true;
        hangarDoorsClosed = false;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentDayTimeStarted = true;
        Debug.Log($"[Game] Landed on {currentLevel?.PlanetName} (seed {randomMapSeed}).");
    }

    /// <summary>Moves the hull to a pose; the players aboard keep their place in it.</summary>
    public void MoveShip(Vector3 position, Quaternion rotation)
    {
        if (elevatorTransform == null) return;
        var aboard = allPlayerScripts.Where(player => player != null && !player.isInsideFactory
            && (player.isInHangarShipRoom || shipBounds == null || shipBounds.bounds.Contains(player.transform.position)))
            .Select(player => (player, local: elevatorTransform.InverseTransformPoint(player.transform.position))).ToList();
        elevatorTransform.SetPositionAndRotation(position, rotation);
        Physics.SyncTransforms();
        foreach (var (player, local) in aboard)
        {
            player.TeleportPlayer(elevatorTransform.TransformPoint(local));
            player.isInHangarShipRoom = true;
        }
    }

    // ---- Leaving ----

    /// <summary>Any player asks the host to leave; every peer then takes off.</summary>
    [ServerRpc(RequireOwnership = false)]
    public void EndGameServerRpc(int playerClientId)
    {
        if (!RpcRunsHere(nameof(EndGameServerRpc), playerClientId)) return;
        if (shipHasLanded && !shipIsLeaving) EndGameClientRpc(playerClientId);
    }

    [ClientRpc]
    public void EndGameClientRpc(int playerClientId)
    {
        if (!RpcRunsHere(nameof(EndGameClientRpc), playerClientId)) return;
        ShipLeave();
    }

    /// <summary>The doors close and the ship takes off; players left outside are lost; then the round ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        if (!shipHasLanded || shipIsLeaving) return;
        shipIsLeaving = true;
        shipDoorsEnabled = false;
        hangarDoorsClosed = true;
        StartCoroutine(ShipLeaveSequence());
    }

    private IEnumerator ShipLeaveSequence()
    {
        yield return new WaitForSeconds(2f);
        var local = localPlayerController;
        if (local != null && local.IsOwner && local.isPlayerControlled && !local.isPlayerDead && !local.isInHangarShipRoom)
            local.KillPlayer(Vector3.zero, false, CauseOfDeath.Abandoned);
        yield return new WaitForSeconds(1f);
        EndOfGame();
    }

    /// <summary>The moon is unloaded, the ship goes back to orbit with everyone aboard and alive.</summary>
    public void EndOfGame()
    {
        RoundManager.Instance?.UnloadLevel();
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
        MoveShip(shipOrbitPosition, Quaternion.identity);
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            var player = allPlayerScripts[i];
            if (player == null || !ClientPlayerList.ContainsValue(i)) continue;
            if (player.isPlayerDead || player.isInsideFactory || !player.isInHangarShipRoom)
                player.RevivePlayer(i < playerSpawnPositions.Length ? playerSpawnPositions[i].position : shipOrbitPosition);
            player.isPlayerControlled = true;
            player.isInHangarShipRoom = true;
        }
        TimeOfDay.Instance?.ResetDay();
        Debug.Log("[Game] Round over; the ship is back in orbit.");
    }
}
