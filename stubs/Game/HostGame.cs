// Stand-in for the host game's main scene: the ship with its four player objects, and the game's managers
// (GameNetworkManager, SoundManager, HUDManager, TimeOfDay, Terminal, RoundManager with its interior generator,
// StartOfRound), built in code. Boot wakes StartOfRound last, so its Awake (and the patches on it) see the moons.
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public static class HostGame
{
    public const int PlayerCount = 4;

    /// <summary>
    /// Builds the main scene and wakes the round. Start the NetworkManager first (StartHost, or StartClient on a
    /// client): on the host the scene's network objects go live, the host takes player 0 and each client that
    /// connects later gets the next free player (StartOfRound.OnClientConnect).
    /// </summary>
    public static StartOfRound Boot()
    {
        StockLevels.Create();
        // The game's player actions, which the players and the plug-in read.
        UnityEngine.InputSystem.InputSystem.actions = ScriptableObject.CreateInstance<UnityEngine.InputSystem.InputActionAsset>();
        foreach (var action in new[] { "Move", "Jump", "Crouch", "Sprint" }) UnityEngine.InputSystem.InputSystem.actions.AddAction(action);
        var network = NetworkManager.Singleton;
        if (network != null) foreach (var prefab in StockLevels.NetworkPrefabs) network.AddNetworkPrefab(prefab);

        // The ship: a floor to stand on and the room's bounds; the players start aboard.
        var ship = new GameObject("HangarShip");
        var floor = new GameObject("ShipFloor") { layer = 8 };
        floor.transform.SetParent(ship.transform, false);
        var floorBox = floor.AddComponent<BoxCollider>();
        floorBox.center = new Vector3(0f, -0.2f, 0f);
        floorBox.size = new Vector3(12f, 0.4f, 8f);
        var room = new GameObject("ShipInnerRoomBounds");
        room.transform.SetParent(ship.transform, false);
        var roomBox = room.AddComponent<BoxCollider>();
        roomBox.isTrigger = true;
        roomBox.center = new Vector3(0f, 2.5f, 0f);
        roomBox.size = new Vector3(12f, 5f, 8f);
        var shipAudio = ship.AddComponent<AudioSource>();
        var props = new GameObject("PropsContainer");

        var spawns = new Transform[PlayerCount];
        var players = new PlayerControllerB[PlayerCount];
        for (int i = 0; i < PlayerCount; i++)
        {
            var spawn = new GameObject($"PlayerSpawn{i}");
            spawn.transform.SetParent(ship.transform, false);
            spawn.transform.localPosition = new Vector3(-3f + 2f * i, 0.05f, 1f);
            spawns[i] = spawn.transform;
            players[i] = Player(i, spawn.transform.position);
        }

        // The game's managers.
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        var sounds = new GameObject("SoundManager").AddComponent<SoundManager>();
        sounds.tempAudio1 = new GameObject("TempAudio1").AddComponent<AudioSource>();
        sounds.tempAudio2 = new GameObject("TempAudio2").AddComponent<AudioSource>();
        sounds.waterSplashSFX = new[] { Clip("WaterSplash") };
        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.planetInfoHeaderText = Text("PlanetInfoHeader");
        hud.planetInfoSummaryText = Text("PlanetInfoSummary");
        hud.tipsPanelHeader = Text("TipsPanelHeader");
        hud.tipsPanelBody = Text("TipsPanelBody");
        hud.tipsPanelAnimator = hud.gameObject.AddComponent<Animator>();
        hud.UIAudio = hud.gameObject.AddComponent<AudioSource>();
        var time = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        var terminal = new GameObject("Terminal").AddComponent<Terminal>();
        terminal.screenText = terminal.gameObject.AddComponent<TMP_InputField>();
        terminal.screenText.textComponent = Text("TerminalScreenText");
        terminal.inputFieldText = Text("TerminalInputText");

        var roundObject = new GameObject("RoundManager");
        roundObject.AddComponent<NetworkObject>();
        var round = roundObject.AddComponent<RoundManager>();
        round.timeScript = time;
        round.dungeonFlowTypes = new[] { new IndoorMapType { dungeonFlow = StockLevels.FactoryFlow } };
        round.dungeonGenerator = roundObject.AddComponent<DunGen.RuntimeDungeon>();

        // StartOfRound wakes last, with the moons and the ship in place.
        var startObject = new GameObject("StartOfRound");
        startObject.SetActive(false);
        startObject.AddComponent<NetworkObject>();
        var start = startObject.AddComponent<StartOfRound>();
        start.levels = StockLevels.Levels;
        start.allPlayerScripts = players;
        start.playerSpawnPositions = spawns;
        start.shipAnimatorObject = ship;
        start.elevatorTransform = ship.transform;
        start.shipBounds = roomBox;
        start.shipOrbitPosition = ship.transform.position;
        start.propsContainer = props.transform;
        start.screenLevelDescription = Text("ScreenLevelDescription");
        start.ship3DAudio = shipAudio;
        start.playerHitGroundHard = Clip("PlayerHitGroundHard");
        start.fallDamageSFX = Clip("FallDamage");
        startObject.SetActive(true);

        if (network != null && network.IsServer)
        {
            foreach (var obj in Object.FindObjectsOfType<NetworkObject>())
                if (!obj.IsSpawned && !StockLevels.IsPrefab(obj.gameObject)) obj.Spawn();
            network.OnClientConnectedCallback += start.OnClientConnect;
            network.OnClientDisconnectCallback += start.OnClientDisconnect;
            start.OnClientConnect(network.LocalClientId);
        }
        return start;
    }

    private static PlayerControllerB Player(int index, Vector3 position)
    {
        var obj = new GameObject(index == 0 ? "Player" : $"Player ({index})") { layer = 3 };
        obj.transform.position = position;
        var controller = obj.AddComponent<CharacterController>();
        controller.height = 2.5f;
        controller.radius = 0.4f;
        controller.center = new Vector3(0f, 1.25f, 0f);
        obj.AddComponent<NetworkObject>();
        var eyes = new GameObject("PlayerEye");
        eyes.transform.SetParent(obj.transform, false);
        eyes.transform.localPosition = new Vector3(0f, 2.2f, 0f);
        var camera = eyes.AddComponent<Camera>();
        // The game's player camera: a short far plane, and its high definition camera settings.
        camera.farClipPlane = 400f;
        eyes.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
        var visor = Child(obj.transform, "LocalVisor", new Vector3(0f, 2.2f, 0.1f));
        var visorTarget = Child(eyes.transform, "VisorTargetPoint", new Vector3(0f, 0f, 0.1f));
        var localHolder = Child(eyes.transform, "LocalItemHolder", new Vector3(0.3f, -0.5f, 0.6f));
        var serverHolder = Child(obj.transform, "ServerItemHolder", new Vector3(0.3f, 1.3f, 0.5f));

        var player = obj.AddComponent<PlayerControllerB>();
        player.playerClientId = (ulong)index;
        player.thisController = controller;
        player.gameplayCamera = camera;
        player.localVisor = visor;
        player.localVisorTargetPoint = visorTarget;
        player.localItemHolder = localHolder;
        player.serverItemHolder = serverHolder;
        player.quickMenuManager = obj.AddComponent<QuickMenuManager>();
        player.serverPlayerPosition = position;
        player.isInHangarShipRoom = true;
        return player;
    }

    private static Transform Child(Transform parent, string name, Vector3 local)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = local;
        return child;
    }

    private static TMP_FontAsset uiFont;

    // The game's screens and HUD texts all use its stock font asset.
    private static TextMeshProUGUI Text(string name)
    {
        if (uiFont == null)
        {
            uiFont = ScriptableObject.CreateInstance<TMP_FontAsset>();
            uiFont.name = "LiberationSans SDF";
            uiFont.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
        }
        var text = new GameObject(name).AddComponent<TextMeshProUGUI>();
        text.font = uiFont;
        return text;
    }

    private static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);
}
