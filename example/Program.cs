// The start: a short console host that does the loader's and the host game's part through the stand-ins, lands
// on the moon and runs the steps given on the command line.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using GiantsDeep;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Parses the flags, lands through Host.Start, then runs each step in order and reports the state
/// after every one; it returns 1 when landing fails, otherwise 0.
/// </summary>
public static class Program
{
    /// <summary>
    /// Printed for --help and appended to the error for an unknown step.
    /// </summary>
    const string Usage = "usage: dotnet run --project example -- [--host|--client] [--port N] [--seed N] [step ...]\n" +
        "steps: wait S | walk X Y Z | warp X Y Z | jump | grab | drop | enter | exit | noise | screens | lift ISLAND | tornado ROUTE |\n" +
        "       cancel | auto | routes | facility | dog | dogring BRIDGE | masked X Y Z | status | leave | land | hd";

    public static int Main(string[] args)
    {
        if (args.Contains("--help")) { Console.WriteLine(Usage); return 0; }
        // Returns the word after the first occurrence of a flag, or null when the flag is absent
        // or is the last word; for "--port 7777 wait 2" it gives "7777".
        string Setting(string name) { int at = Array.IndexOf(args, name); return at >= 0 && at + 1 < args.Length ? args[at + 1] : null; }
        bool client = args.Contains("--client");
        // Host.Start reads Listen: with it set, the host waits in orbit for a second client before
        // it lands.
        LoopbackTransport.Listen = args.Contains("--host");
        // int.Parse throws on text that is not a number, which ends the run before anything
        // starts.
        if (Setting("--port") is string port) LoopbackTransport.Port = int.Parse(port);
        int? seed = Setting("--seed") is string s ? int.Parse(s) : null;
        // Steps are the words that neither start with "--" nor follow --port or --seed; "--host
        // --seed 5 walk 1 0 2" leaves "walk 1 0 2". A negative number such as "-3" starts with
        // only one dash, so it stays.
        var steps = args.Where((word, i) => !word.StartsWith("--") && (i == 0 || args[i - 1] is not ("--port" or "--seed"))).ToArray();

        // Start returns null when the port is taken or a client never got a player.
        var start = Host.Start(client, seed);
        if (start == null) return 1;
        Report("landed");
        for (int i = 0; i < steps.Length; i++)
        {
            string word = steps[i];
            // Reads the word `ahead` places after the step, using the invariant culture so "1.5"
            // parses the same on every machine; a missing word throws IndexOutOfRangeException.
            float Number(int ahead = 1) => float.Parse(steps[i + ahead], CultureInfo.InvariantCulture);
            // Round steps go through DeepRound.Current with ?., so when no round is built they
            // yield null and are reported as "(no round)"; dog and dogring join their bool result
            // and the feedback text.
            string said = word switch
            {
                "wait" => Host.Wait(Number()),
                "walk" => Host.Walk(new Vector3(Number(1), Number(2), Number(3))),
                "warp" => Host.Warp(new Vector3(Number(1), Number(2), Number(3))),
                "jump" => Host.Jump(),
                "grab" => Host.Grab(),
                "drop" => Host.Drop(),
                "enter" => Host.Door(true),
                "exit" => Host.Door(false),
                "noise" => Host.Noise(),
                "screens" => Host.Screens(),
                "lift" => DeepRound.Current?.StartDebugLift((int)Number()),
                "tornado" => DeepRound.Current?.StartDebugTornado((int)Number()),
                "cancel" => DeepRound.Current?.CancelDebugLift(),
                "auto" => DeepRound.Current?.ToggleAutomaticTornado(),
                "routes" => DeepRound.Current?.CheckDebugRoutes(),
                "facility" => DeepRound.Current?.CheckDebugFacility(),
                "dog" => DeepRound.Current == null ? null : DeepRound.Current.TrySpawnDog(out var feedback) + " " + feedback,
                "dogring" => DeepRound.Current == null ? null : DeepRound.Current.TryTestDogRing((int)Number(), out var ring) + " " + ring,
                "masked" => Host.Masked(new Vector3(Number(1), Number(2), Number(3))),
                "status" => DeepRound.Current?.GetDebugStatus(),
                "leave" => Host.Leave(),
                "land" => Host.LandAgain(),
                "hd" => Host.HighDefinition(),
                _ => throw new ArgumentException($"unknown step '{word}'\n{Usage}")
            };
            // Skips the step's arguments, and the counts must match the Number calls above. A new
            // step with arguments needs an entry here, otherwise its numbers are read as step
            // words and throw "unknown step".
            i += word switch { "wait" or "lift" or "tornado" or "dogring" => 1, "walk" or "warp" or "masked" => 3, _ => 0 };
            // A tenth of a second of engine time lets the step take effect before the report.
            EngineLoop.Run(0.1f);
            Report($"{word}: {said ?? "(no round)"}");
        }
        // ?. covers the case where no network manager exists.
        NetworkManager.Singleton?.Shutdown();
        return 0;
    }

    // The island roots as the plug-in names them.
    static readonly string[] IslandNames = { "降落岛", "主岛", "岛 1 · 近岸维修站", "岛 2 · 高处观测站" };

    static void Report(string what)
    {
        // Reads the local player each time, because landing again may replace the controller.
        var player = StartOfRound.Instance.localPlayerController;
        var surface = DeepRound.Current?.transform;
        // Searches the round's descendants, inactive ones included, for the island names and
        // prints each one's world height to one decimal, e.g. "name=12.3".
        string islands = surface == null ? "no round" : string.Join(" ", surface.GetComponentsInChildren<Transform>(true)
            .Where(child => IslandNames.Contains(child.name)).Select(child => $"{child.name}={child.position.y:F1}"));
        // The property pattern also covers a null Singleton; the server clock is shown only while
        // the manager is listening.
        string clock = NetworkManager.Singleton is { IsListening: true } network ? $" (server {network.ServerTime.Time:F1}s)" : "";
        // Lists only enemies that are outside and still exist, with dead ones marked.
        Console.WriteLine($"> {what}\n  t={Time.time:F1}s{clock} player {player.transform.position} health {player.health}" +
            $"{(player.isPlayerDead ? " dead" : "")}{(player.isInsideFactory ? " inside" : "")} · islands {islands}" +
            string.Concat(RoundManager.Instance.SpawnedEnemies.Where(enemy => enemy != null && enemy.isOutside).Select(enemy => $"\n  {enemy.enemyType.enemyName} {enemy.NetworkObjectId} {enemy.transform.position}{(enemy.isEnemyDead ? " dead" : "")}")));
    }
}

/// <summary>What the host game and its loader do, and what a player does, through the stand-ins.</summary>
public static class Host
{
    /// <summary>
    /// Read on every use, since it stays null until a client has joined.
    /// </summary>
    static PlayerControllerB Player => StartOfRound.Instance.localPlayerController;

    /// <summary>Loads the loader and the plug-in, wakes the round manager, routes to the moon and lands.</summary>
    public static StartOfRound Start(bool client, int? seed)
    {
        // Set before the network manager and loader start, so every scene loaded afterwards is
        // built by MarchScene.Build.
        SceneManager.SceneBuilder = MarchScene.Build;
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // A client skips this. A failed StartHost is reported as a taken port and makes Main exit
        // with 1.
        if (!client && !network.StartHost()) { Console.WriteLine($"port {LoopbackTransport.Port} is taken"); return null; }
        // Both plug-in assemblies load before HostGame.Boot, so their patches and content are in
        // place when the game boots.
        Chainloader.Start(typeof(LethalLevelLoader.Plugin).Assembly, typeof(DeepPlugin).Assembly);
        var start = HostGame.Boot();
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // Prints every level's name followed by the [planetTime] token, passed through the
        // terminal's post-processing.
        Console.WriteLine(terminal.TextPostProcess("[planetTime]\n" + string.Join("\n", start.levels.Select(level => "* " + level.PlanetName + " [planetTime]")), null));
        // First throws when no level has the route noun "giantsdeep", so a missing moon stops the
        // run here.
        var moon = LethalLevelLoader.PatchedContent.ExtendedLevels.First(level => level.RouteNoun == "giantsdeep");
        Console.WriteLine($"route '{moon.RouteNoun}' ${moon.RoutePrice}: {moon.RouteNode?.displayText}");
        if (client)
        {
            // The client joins only after the plug-ins are loaded, so its side patches the same
            // content as the host.
            network.StartClient();
            // Frames count once joined (the host's clock then paces them); until then the transport's timeout bounds it.
            for (int i = 0; i < 1000 && network.IsListening && (Player == null || !start.shipHasLanded); i += network.IsConnectedClient ? 1 : 0)
            {
                // i counts only frames spent connected, so the limit of 1000 is about 20 s of
                // joined time at 0.02 s a frame; the loop also ends once the player exists and the
                // ship has landed.
                EngineLoop.Step(0.02f);
                // While still connecting, 10 ms of real time passes per frame, so the loopback
                // connection can complete.
                if (!network.IsConnectedClient) System.Threading.Thread.Sleep(10);
            }
            // A client that got a player returns even if the ship has not landed within the 1000
            // frames.
            return Player == null ? null : start;
        }
        // With the socket open the host waits in orbit for a client (at most the connect timeout) before it lands.
        for (var joining = System.Diagnostics.Stopwatch.StartNew(); LoopbackTransport.Listen && network.ConnectedClients.Count < 2
             && joining.Elapsed.TotalSeconds < LoopbackTransport.ConnectTimeout; System.Threading.Thread.Sleep(10)) EngineLoop.Step(0.02f);
        // The seed is fixed before the level change and landing, so the round that is built uses
        // it.
        if (seed is int fixedSeed) { start.overrideRandomSeed = true; start.overrideSeedNumber = fixedSeed; }
        // The index is the moon's place in start.levels; IndexOf gives -1 if the moon's level is
        // not in that array.
        start.ChangeLevel(Array.IndexOf(start.levels, moon.SelectableLevel));
        return Land();
    }

    /// <summary>
    /// StartGame followed by three seconds of engine time, so landing and round building finish
    /// before control returns.
    /// </summary>
    public static StartOfRound Land() { StartOfRound.Instance.StartGame(); EngineLoop.Run(3f); return StartOfRound.Instance; }

    /// <summary>
    /// DeepRound.Current is checked after a fresh landing, which shows whether the plug-in built a
    /// new round.
    /// </summary>
    public static string LandAgain() { Land(); return DeepRound.Current == null ? "landed, no round" : "landed again, round built"; }

    /// <summary>The engine runs the high definition pipeline; the round picks it up when it is built at the next landing.</summary>
    public static string HighDefinition() { UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<UnityEngine.Rendering.HighDefinition.HDRenderPipelineAsset>(); return "high definition pipeline"; }

    public static string Wait(float seconds) { EngineLoop.Run(seconds); return $"waited {seconds}s"; }

    /// <summary>Walks toward the point with the player's own controller, for at most a minute.</summary>
    public static string Walk(Vector3 target)
    {
        // At most 3000 steps of 0.02 s, i.e. 60 s of game time, even when the point cannot be
        // reached.
        for (float t = 0f; t < 60f; t += 0.02f)
        {
            // Height is dropped, so the target's Y never matters: from (0,0,0) toward (10,5,0) the
            // flat vector is (10,0,0) and the walk stops within 0.6 m of x 10.
            var flat = target - Player.transform.position;
            flat.y = 0f;
            if (flat.magnitude < 0.6f || Player.isPlayerDead) break;
            // Turning the player to face the point each frame makes the forward input (0,1) lead
            // straight toward it.
            Player.transform.rotation = Quaternion.LookRotation(flat.normalized);
            Press("Move", new Vector2(0f, 1f));
            EngineLoop.Step(0.02f);
        }
        // Releasing Move keeps the player from walking on during later steps.
        Press("Move", Vector2.zero);
        return $"walked to {Player.transform.position}";
    }

    public static string Warp(Vector3 point) { Player.TeleportPlayer(point); return $"warped to {point}"; }

    /// <summary>Spawns a masked enemy there (host only), facing the player, as the round manager spawns enemies.</summary>
    public static string Masked(Vector3 at) => RoundManager.Instance.SpawnEnemyGameObject(at, Quaternion.LookRotation(Player.transform.position - at).eulerAngles.y, -1, StockLevels.Masked).TryGet(out var spawned) ? $"masked {spawned.NetworkObjectId} at {at}" : "no masked (host only)";

    /// <summary>What the player's device does to one of the game's actions.</summary>
    public static void Press(string action, Vector2 value) => UnityEngine.InputSystem.InputSystem.actions.FindAction(action).Drive(value, value != Vector2.zero);

    /// <summary>
    /// Jump is held for exactly one 0.02 s frame, then released.
    /// </summary>
    public static string Jump() { Press("Jump", Vector2.one); EngineLoop.Step(0.02f); Press("Jump", Vector2.zero); return "jumped"; }

    public static string Grab()
    {
        // Picks the nearest item not already held, at any distance; squared distance orders the
        // same as distance without a square root.
        var item = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(found => !found.isHeld)
            .OrderBy(found => (found.transform.position - Player.transform.position).sqrMagnitude).FirstOrDefault();
        if (item == null) return "nothing to grab";
        // Read before the grab, so the report gives where the item lay.
        var at = item.transform.position;
        Player.BeginGrabObject(item);
        return $"grabbed {item.name} at {at}";
    }

    /// <summary>
    /// The held item is read before the discard so the report can name it; targetFloorPosition is
    /// local to its parent and is converted to world space.
    /// </summary>
    public static string Drop() { var held = Player.currentlyHeldObjectServer; Player.DiscardHeldObject(); return held == null ? "nothing held" : $"dropped {held.name} to {held.transform.parent.TransformPoint(held.targetFloorPosition)}"; }

    /// <summary>Goes through the nearest door on the player's side, as its trigger does.</summary>
    public static string Door(bool enter)
    {
        // For entering it takes doors with isEntranceToBuilding set, for leaving the others;
        // disabled doors are skipped and the nearest one wins.
        var door = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(found => found.isEntranceToBuilding == enter && found.enabled)
            .OrderBy(found => (found.transform.position - Player.transform.position).sqrMagnitude).FirstOrDefault();
        if (door == null) return "no door";
        // Goes through the door's InteractTrigger, so the door's own handling, such as
        // TeleportPlayer and its patches, runs as for a real use.
        door.GetComponent<InteractTrigger>().Interact(Player.transform);
        return $"door {door.entranceId} {(enter ? "in" : "out")}";
    }

    /// <summary>The orbit screen's heading, the landing header (with their fonts) and the terminal's simulate page.</summary>
    public static string Screens() => $"orbit '{StartOfRound.Instance.screenLevelDescription.text.Split('\n')[0]}' · landing '{HUDManager.Instance.planetInfoHeaderText.text}' · font {HUDManager.Instance.planetInfoHeaderText.font?.name}\n" +
        LethalLevelLoader.TerminalManager.GetSimulationResultsText(LethalLevelLoader.LevelManager.CurrentExtendedLevel).TrimEnd();

    public static string Noise()
    {
        RoundManager.Instance.PlayAudibleNoise(Player.transform.position, 60f, 1f, 0, false, 6);
        return $"noise at {Player.transform.position}";
    }

    public static string Leave()
    {
        // Sends the request as the local player's client id, then gives five seconds for leaving;
        // the report shows whether DeepRound.Current was cleared.
        StartOfRound.Instance.EndGameServerRpc((int)Player.playerClientId);
        EngineLoop.Run(5f);
        return $"left · round {(DeepRound.Current == null ? "destroyed" : "still there")}";
    }
}
