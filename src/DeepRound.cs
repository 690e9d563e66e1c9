/*
 * Runs a custom outdoor level. It animates three islands, which a debug command or a scheduled
 * water tornado can lift. It also runs the ring transit between islands and keeps every peer in
 * step through named custom messages. The server picks tornado routes and decides when each
 * island's tow rings are drained and when its lift starts. It publishes a fixed-size snapshot of
 * tornado routes, flight start and contact times and drain ids, which clients poll for and then
 * replay against the shared server clock. Update handles door checks, state polling, scheduling
 * and island poses; LateUpdate handles transit, drain handshakes, tornado suction, riders,
 * warnings, sound and view. Two Harmony prefixes fold an island id and height into a drop's
 * integer argument so that items dropped on a moving island land at the right height on every
 * peer.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using System;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine.AI;

namespace GiantsDeep;

/// <summary>
/// Nothing ticks until Initialize has set controllerReady, and the level must be active. Both frame
/// loops check these two flags first.
/// </summary>
public sealed class DeepRound : MonoBehaviour {
    /// <summary>
    /// Every peer registers its handlers under these five names. A client whose names differ never
    /// completes the state handshake, so IsReady stays false for it and AllClientsReady holds back
    /// lifts and debug tornadoes.
    /// </summary>
    private const string StateMessage = "com.selsarel.giantsdeep.lift.v33";
    private const string RequestMessage = "com.selsarel.giantsdeep.lift.request.v33";
    private const string DrainMessage = "com.selsarel.giantsdeep.lift.ashore.v32";
    private const string RingBoardMessage = "com.selsarel.giantsdeep.ring.board.v3";
    private const string CargoMessage = "com.selsarel.giantsdeep.lift.cargo.v32";
    /// <summary>
    /// Snapshot size: nonce 8 + session 8 + sequence 4, then two tornadoes of int 4 + double 8
    /// (24), then three flights of two doubles 16 + int 4 + two bools 2 (66). That gives 20 + 24 +
    /// 66 = 110. ReceiveState rejects any payload of another length.
    /// </summary>
    private const int StateBytes = 110;
    /// <summary>
    /// Cargo message size: session 8 + network id 8 + capture time 8 + island byte 1 + island-local
    /// Vector3 12 = 37 bytes.
    /// </summary>
    private const int CargoBytes = 37;
    /// <summary>
    /// Damage dealt to a rider when an island touches down. A tornado throw landing uses 75
    /// instead, passed in TickTornado.
    /// </summary>
    private const int TouchdownDamage = 50;
    /// <summary>
    /// Tornado route ids run from 1 to this count. The debug start checks this range, and
    /// ValidTornado uses it to reject snapshot routes.
    /// </summary>
    public const int DebugTornadoRouteCount = 146;
    public const int DebugLandingRouteStart = 33;
    public const int DebugLongRouteStart = 47;
    public const int DebugMediumRouteStart = 97;
    public const int DebugExtraLongRouteStart = 122;
    private const string LiftWarningBody = "Tow rings closing. The island will lift and hit the sea hard on return.\n牵引环即将停运。岛屿将升空，回落时会猛烈撞上海面。";
    /// <summary>
    /// Sea surface height in this level's local space. Drowning depth is measured below it: a
    /// player at local y -6 is 5.25 m down, which exceeds DrowningDepth, so they drown.
    /// </summary>
    private const float Sea = -0.75f;
    private const float DrowningDepth = 5f;
    /// <summary>
    /// Outdoors the active camera's far clip is raised to at least this value. RestoreViewDistance
    /// puts the old value back afterwards.
    /// </summary>
    private const float OutdoorViewDistance = 740f;

    /// <summary>
    /// One flight per island. Index 0 is the landing island, and indices 1 and 2 match outside
    /// doors 1 and 2, whose positions follow their island's height in ApplyPose.
    /// </summary>
    private readonly IslandFlight[] flights = [
        new(0),
        new(1),
        new(2)
    ];

    /// <summary>
    /// On the server this is a random nonzero id made at bind. A client keeps 0 until it accepts
    /// its first snapshot and then adopts the server's id. Every client-to-server message carries
    /// it and is dropped on mismatch.
    /// </summary>
    internal ulong Session { get; private set; }
    /// <summary>
    /// Fresh per bind. The server echoes it in every snapshot, so a client drops snapshots that
    /// answered a request from an earlier bind.
    /// </summary>
    private ulong requestNonce;
    /// <summary>
    /// Increments for each ring boarding a client reports. The server ignores any serial not above
    /// the last one it stored for that client in lastBoarding.
    /// </summary>
    private int boardingSerial;
    /// <summary>
    /// Client id mapped to that client's request nonce. Presence marks a finished handshake, and
    /// Publish addresses snapshots with the stored nonce.
    /// </summary>
    private readonly Dictionary<ulong, ulong> readyClients = [];
    /// <summary>
    /// Client boarding claims waiting for the server to see the player near the ring start. Each
    /// claim expires 1.25 s after receipt.
    /// </summary>
    private readonly Dictionary<ulong, (int Route, int Serial, float Until)> pendingBoarding = [];
    private readonly Dictionary<ulong, int> lastBoarding = [];
    private bool automaticTornadoPaused;
    private readonly DeepRingTransit transit = new();
    private readonly DeepDogNoise dogNoise = new();
    private DeepRingTransit.Route[] transitRoutes;
    /// <summary>
    /// Seconds before a weather contact at which boarding closes on each bridge. It is derived from
    /// the longer crossing of that bridge's two lanes.
    /// </summary>
    private double[] boardingCloseLead;
    private DeepTerrain terrain;
    private DeepAtmosphere atmosphere;
    private DeepSurfaceArt art;
    private DeepStormLighting lighting;
    private DeepSoundscape soundscape;
    private NavMeshData outdoorNavData;
    private NavMeshDataInstance outdoorNavInstance;
    private NavMeshQueryFilter outdoorNavFilter;
    internal DeepDogTravel DogTravel { get; private set; }
    internal DeepMaskedTravel MaskedTravel { get; private set; }
    /// <summary>
    /// True only while the level is active and the bound NetworkManager is listening, not shutting
    /// down, and is either the server or a connected client.
    /// </summary>
    internal bool NetworkLive => DeepLevel.IsActive && (net?.IsListening ?? false) && !net.ShutdownInProgress && (net.IsServer || net.IsConnectedClient);
    private Camera outdoorCamera;
    private float originalViewDistance;
    /// <summary>
    /// Two storm slots. Slot 1 is filled only as a partner of slot 0, and both share one start
    /// time; ReceiveState rejects pairs whose starts differ.
    /// </summary>
    private readonly ActiveTornado[] tornadoes = [new(), new()];
    private bool reportedWeather;
    private bool reportedTransitReady;
    private EntranceTeleport[] outsideDoors;
    private NetworkManager net;
    /// <summary>
    /// Bumped by StateChanged for each published change. After its first snapshot, a client accepts
    /// only higher sequences.
    /// </summary>
    private int sequence;
    private float nextRequest;
    private float nextCheck;
    private bool routesReady;
    private bool controllerReady;
    private float nextProps;
    /// <summary>
    /// Cache of all grabbable objects, refreshed at most every 0.45 s of unscaled time, which
    /// ApplyPose scans for loose items to carry.
    /// </summary>
    private GrabbableObject[] props = [];
    /// <summary>
    /// Island-local cargo poses the server sent to a late joiner. They wait here until the object
    /// has spawned, and each expires after 8 s.
    /// </summary>
    private readonly Dictionary<ulong, CargoPose> pendingCargo = [];
    /// <summary>
    /// Server time of the last dropped-item handler call seen for each object. A cargo pose
    /// captured no later than this is out of date and is skipped.
    /// </summary>
    private readonly Dictionary<ulong, double> lastNativeDrop = [];
    private bool receivedState;
    private string doorReport = "";
    private readonly DeepLiftShip liftShip = new();
    private readonly DeepTornadoRider tornadoRider = new();
    private readonly DeepTornadoSchedule tornadoSchedule = new();
    private readonly System.Random weatherRandom = new();
    /// <summary>
    /// The tip header last shown by UpdateLiftWarning, or null. It lets the tip be re-shown only on
    /// change and cleared only while it still shows this text.
    /// </summary>
    private string shownWarning;

    private bool TornadoActive => tornadoes[0].Route > 0 || tornadoes[1].Route > 0;

    /// <summary>
    /// Needs exactly three outside doors with ids 0, 1 and 2, and throws otherwise. It builds
    /// terrain, effects, transit arrays and lighting, places the doors and dropship, then bakes
    /// outdoor navigation. A failed nav bake is logged and leaves DogTravel and MaskedTravel null.
    /// </summary>
    internal void Initialize(EntranceTeleport[] doors) {
        if (doors == null || doors.Length is not 3) throw new InvalidOperationException("需要且仅需要三个原版外门。");
        // Sorting by entranceId makes the array index equal the door id. DescribeOutdoorDoor,
        // TryGetCloudDoor and ApplyPose rely on that.
        outsideDoors = [.. doors.OrderBy(door => door.entranceId)];
        if (outsideDoors[0].entranceId is not 0 || outsideDoors[1].entranceId is not 1 || outsideDoors[2].entranceId is not 2) throw new InvalidOperationException("外门编号应为 0、1、2。");
        art = new DeepSurfaceArt();
        terrain = new DeepTerrain(transform, art.Find);
        foreach (var flight in flights) {
            flight.Impact = new DeepWaterImpact(transform);
            flight.Splash = new DeepLandingSplash(transform);
            flight.Splash.ConfigureCoast(terrain.FlightIslandWaterline(flight.Island));
        }
        soundscape = new DeepSoundscape(transform);
        // Two routes per bridge: index bridge*2 is the forward lane and bridge*2+1 the reverse
        // lane. TickTransit fills them every frame, and the server derives the ring number as
        // route/2+1.
        transitRoutes = new DeepRingTransit.Route[terrain.BridgeCount * 2];
        boardingCloseLead = new double[terrain.BridgeCount];
        for (var bridge = 0; bridge < terrain.BridgeCount; ++bridge) {
            var forward = terrain.BridgeLane(bridge, false);
            var reverse = terrain.BridgeLane(bridge, true);
            // The longer of the two lanes' start-to-side distances sets the crossing time, so the
            // lead covers either direction.
            var longest = Mathf.Max(
                Vector3.Distance(forward.StartCenter, forward.Side),
                Vector3.Distance(reverse.StartCenter, reverse.Side));
            boardingCloseLead[bridge] = DeepTornadoMotion.BoardingCloseLead(DeepRingPath.LongestCrossingSeconds(longest));
        }
        atmosphere = new DeepAtmosphere(transform, Sea, 650f, DeepPlugin.DetailedWeather, art.Find, showOffshoreWaterspouts: true);
        DeepLevel.ReplaceStockSurface(gameObject.scene);
        var lightingRoot = gameObject.scene.GetRootGameObjects().First(root => root.name == "Environment");
        lighting = new DeepStormLighting(transform, lightingRoot.transform.Find("Lighting"),
            message => DeepPlugin.Log.LogInfo(message));
        DeepLevel.PlaceDoor(outsideDoors[0], terrain.MainDoor);
        DeepLevel.PlaceDoor(outsideDoors[1], terrain.FireDoor1);
        DeepLevel.PlaceDoor(outsideDoors[2], terrain.FireDoor2);
        if (!DeepLevel.PlaceDropship(gameObject.scene, terrain.DropshipPoint))
            DeepPlugin.Log.LogWarning("深巨星未找到原版送货舱落点，主岛投递待复核。");

        // Pushes the just-moved door, dropship and terrain transforms into physics so the nav bake
        // sees colliders at their placed poses.
        Physics.SyncTransforms();
        try {
            var settings = NavMesh.GetSettingsByIndex(0);
            outdoorNavFilter = new NavMeshQueryFilter {
                agentTypeID = settings.agentTypeID,
                areaMask = 1,
            };
            outdoorNavData = DeepOutdoorNav.Bake(transform, settings, out var colliders);
            if (outdoorNavData != null) outdoorNavInstance = NavMesh.AddNavMeshData(outdoorNavData);
            DeepPlugin.Log.LogInfo(
                $"深巨星地表导航 · {colliders} 个本地图碰撞源 · Agent {settings.agentTypeID} · 已登记 {outdoorNavInstance.valid}。");
            // Dog spawning, dog travel and masked travel exist only when the baked mesh was
            // registered. Every later use of DogTravel and MaskedTravel is null-conditional for
            // that reason.
            if (outdoorNavInstance.valid) {
                DeepDogSpawn.SetTerrain(this, terrain, outdoorNavFilter);
                DogTravel = new DeepDogTravel(terrain);
                MaskedTravel = new DeepMaskedTravel(terrain, TornadoGroundFor);
                ReportOutdoorRoutes();
            }
        } catch (Exception ex) { DeepPlugin.Log.LogWarning($"深巨星室外导航构建失败：{ex.Message}"); }
        // Set last, so an exception anywhere above leaves both frame loops disabled.
        controllerReady = true;
    }

    public static DeepRound Current => DeepPlugin.Round;
    public bool TrySpawnDog(out string feedback) => DeepDogSpawn.TrySpawnDebug(out feedback);
    public string CheckDebugFacility() => DeepFacilityDiagnostics.Check(outsideDoors);
    /// <summary>
    /// Host-only test of a dog crossing one bridge's ring. Any other caller gets a refusal message
    /// and false.
    /// </summary>
    public bool TryTestDogRing(int bridge, out string feedback) {
        if (net?.IsHost == true && DeepLevel.IsActive && DogTravel != null)
            return DogTravel.TryTestRing(bridge, transitRoutes, out feedback);
        feedback = "仅房主在深巨星落地后可测试狗的牵引环。";
        return false;
    }

    private bool LiftBusy => flights.Any(flight => flight.Busy);

    /// <summary>
    /// Debug starts need the host, no busy island, no storm, a landed ship that is not leaving, and
    /// a local player not being carried by a tornado.
    /// </summary>
    private bool CanStartDebug =>
        net?.IsHost == true && !LiftBusy && !TornadoActive &&
        StartOfRound.Instance is { shipHasLanded: true, shipIsLeaving: false } &&
        !DeepTornadoRider.IsControlling(GameNetworkManager.Instance?.localPlayerController);

    public bool CanDebugLift => CanStartDebug && routesReady;

    public bool CanDebugTornado => CanDebugLift;

    /// <summary>
    /// Cancel is offered to the host whenever any island is busy or any storm is running.
    /// </summary>
    public bool CanCancelDebugLift => net?.IsHost == true && (LiftBusy || TornadoActive);

    public bool CanToggleAutomaticTornado => net?.IsHost == true && controllerReady && DeepLevel.IsActive;

    public bool AutomaticTornadoPaused => automaticTornadoPaused;

    /// <summary>
    /// Server time is shared by all peers, so flight and storm timestamps mean the same instant
    /// everywhere. It reads 0 while unbound.
    /// </summary>
    private double Clock => net is { } network ? network.ServerTime.Time : 0d;
    /// <summary>
    /// Returns -1 when no lift is scheduled. Otherwise it is never below the last ticked value, so
    /// a server-time correction cannot rewind the island: Start 100, Clock 103.9 and LastElapsed
    /// 4.0 give 4.0.
    /// </summary>
    private double LiftElapsed(IslandFlight flight) =>
        flight.Start < 0d ? -1d : Math.Max(Clock - flight.Start, flight.LastElapsed);
    /// <summary>
    /// Reports storms first, then busy islands, which show their contact wait, drain or lift phase,
    /// and otherwise door-pair readiness.
    /// </summary>
    public string GetDebugStatus() => TornadoActive
        ? string.Join(" / ", tornadoes.Where(storm => storm.Route > 0).Select(TornadoStatus))
        : LiftBusy
            ? string.Join(" / ", flights.Where(flight => flight.Busy)
                .Select(flight => flight.Name + " · " + (flight.WeatherDrain && Clock >= flight.ContactAt
                    ? "已碰岸，等待乘客上岸"
                    : flight.Draining ? "正在清空牵引通道" : DeepLift.Phase(LiftElapsed(flight)))))
            : routesReady ? "三门配对就绪 · 三岛可试飞" : "等待工厂三门配对";

    public string GetDebugTornadoRouteName(int route) {
        if (route is < 1 or > DebugTornadoRouteCount) return "路线无效";
        return DeepTornadoRoutes.Get(route).Name;
    }

    /// <summary>
    /// Flips the pause for this round and resets the schedule so the next draw is timed afresh.
    /// </summary>
    public string ToggleAutomaticTornado() {
        if (!CanToggleAutomaticTornado) return "自动刷新由房主管理。";
        automaticTornadoPaused = !automaticTornadoPaused;
        tornadoSchedule.Reset();
        var message = automaticTornadoPaused ? "本轮自动水龙卷已暂停" : "本轮自动水龙卷已恢复";
        DeepPlugin.Log.LogInfo(message + "。");
        return message;
    }

    /// <summary>
    /// The storm starts 0.35 s in the future, so its age stays negative and TickTornado draws
    /// nothing until then. A partner shares the same start, and the snapshot is published before
    /// logging.
    /// </summary>
    private string StartTornado(int route, bool automatic, int partner = 0) {
        var start = Clock + 0.35;
        tornadoes[0].Set(route, start);
        if (partner > 0)
            tornadoes[1].Set(partner, start);
        StateChanged();
        if (partner > 0)
            DeepPlugin.Log.LogInfo($"深巨星双龙卷 · {route:00} + {partner:00} · 同时生成。");
        var label = LogTornadoStart(route, automatic);
        if (partner > 0) LogTornadoStart(partner, automatic);
        return label;
    }

    private string LogTornadoStart(int route, bool automatic) {
        var storm = DeepTornadoRoutes.Get(route);
        var label = $"水龙卷 {route:00} · {storm.Name}";
        var mode = automatic ? "自动生成" : "DEBUG 开始";
        DeepPlugin.Log.LogInfo($"{label} · {mode} · 序号 {sequence} · {storm.LifeSeconds:0.#} 秒 · 卷人半径 4m。");
        return label;
    }

    /// <summary>
    /// Server-only automatic spawning while the ship is landed and staying. The schedule decides
    /// whether a draw happens now; a roll under 0.8 spawns. There is a 20% bias toward the opposite
    /// route pool and a further 20% chance of a paired storm. Routes that visit the landing island
    /// are dropped while the ship cannot be lifted.
    /// </summary>
    private void TickAutomaticTornado() {
        var start = StartOfRound.Instance;
        if (net?.IsServer != true || net.ShutdownInProgress || automaticTornadoPaused ||
            start == null || !start.shipHasLanded || start.shipIsLeaving) return;

        var idle = !TornadoActive && !LiftBusy && routesReady;
        if (!tornadoSchedule.TryTakeDraw(Clock, idle)) return;

        var roll = weatherRandom.NextDouble();
        DeepPlugin.Log.LogDebug($"深巨星天气抽签 · {roll:P1} / {0.8:P0}。");
        // For example, a roll of 0.79 continues to spawn a storm, while 0.8 or more skips this
        // draw.
        if (roll >= 0.8) return;

        var oppositeBias = weatherRandom.NextDouble() < 0.2;
        var primaryPool = DeepTornadoRoutes.AutomaticPool(oppositeBias);
        var shipReady = DeepLiftShip.CanLift(start);
        var primaryCandidates = primaryPool
            .Where(id => shipReady || !VisitsLandingIsland(id))
            .ToArray();

        if (weatherRandom.NextDouble() < 0.2) {
            var partnerPool = DeepTornadoRoutes.AutomaticPool(false)
                .Concat(DeepTornadoRoutes.AutomaticPool(true))
                .Where(id => shipReady || !VisitsLandingIsland(id))
                .ToArray();
            // Shuffles the primary candidates and takes the first one that has at least one
            // compatible partner. If none has a partner the result is null and a single storm
            // starts below.
            var pairedPrimary = primaryCandidates
                .OrderBy(_ => weatherRandom.Next())
                .Select(firstId => new { FirstId = firstId, Partners = partnerPool.Where(secondId => DeepTornadoRoutes.CanRunTogether(firstId, secondId)).ToArray() })
                .FirstOrDefault(candidate => candidate.Partners.Length > 0);
            if (pairedPrimary != null) {
                StartTornado(pairedPrimary.FirstId, true,
                    pairedPrimary.Partners[weatherRandom.Next(pairedPrimary.Partners.Length)]);
                return;
            }
        }

        var id = primaryCandidates[weatherRandom.Next(primaryCandidates.Length)];
        StartTornado(id, true);
    }

    /// <summary>
    /// True when any visit of the route targets the landing island, which is lifted together with
    /// the ship.
    /// </summary>
    private static bool VisitsLandingIsland(int route) =>
        DeepTornadoRoutes.Get(route).Visits.Any(visit => visit.Island == DeepTornadoRoutes.LandingIsland);

    /// <summary>
    /// The host itself is exempt. Every other connected client must have finished the snapshot
    /// handshake.
    /// </summary>
    private bool AllClientsReady() =>
        net.ConnectedClientsIds.All(id => id == net.LocalClientId || IsReady(id));

    internal bool IsReady(ulong id) => readyClients.ContainsKey(id);

    public string StartDebugLift() => StartDebugLift(1);

    /// <summary>
    /// Island ranges 0 to 2, and the parameterless overload picks island 1. Island 0 also needs the
    /// ship ready to lift because the ship rides along.
    /// </summary>
    public string StartDebugLift(int island) {
        if (island is < 0 or > 2) return "请选择降落岛、岛 1 或岛 2。";
        if (!CanDebugLift) return "请等飞船停稳、三扇门配对完成。";
        if (island == 0 && !DeepLiftShip.CanLift(StartOfRound.Instance)) return "飞船舱体尚未就绪，降落岛暂时无法试飞。";
        if (!AllClientsReady()) return "等待同版队友加载深巨星。";
        var flight = flights[island];
        // A drain with no contact time is a manual drain. TickDrain schedules the lift 0.65 s
        // after the rings are clear, or cancels after 15 s.
        BeginDrain(flight);
        UpdateLiftWarning(GameNetworkManager.Instance?.localPlayerController);
        return $"{flight.Name} · 开始清空牵引通道。";
    }

    public string StartDebugTornado() => StartDebugTornado(1);

    public string StartDebugTornado(int route) {
        if (route is < 1 or > DebugTornadoRouteCount) return $"请选择 01–{DebugTornadoRouteCount:00} 号路线。";
        if (!CanDebugTornado) return "请等飞船停稳、三门配对且当前测试结束。";
        if (!AllClientsReady()) return "等待同版队友加载深巨星。";
        if (VisitsLandingIsland(route) && !DeepLiftShip.CanLift(StartOfRound.Instance))
            return "飞船舱体尚未就绪，请等停机后再试这条路线。";
        return StartTornado(route, false);
    }

    public string CancelDebugLift() {
        if (!CanCancelDebugLift) return "当前没有可取消的测试。";
        StopTests(GameNetworkManager.Instance?.localPlayerController, "房主手动复位");
        return "试跑与岛屿升空已复位，牵引通道恢复。";
    }

    /// <summary>
    /// Forces a door recount even once pairs are ready. Route checks are skipped while an island is
    /// busy because island heights are changing.
    /// </summary>
    public string CheckDebugRoutes() {
        if (!controllerReady || !DeepLevel.IsActive) return "深巨星地表尚未就绪。";
        VerifyDoorPairs(force: true);
        var doors = string.IsNullOrEmpty(doorReport) ? "待生成" : doorReport;
        if (LiftBusy) return $"门配对 {doors} · 升空期间暂缓查路线";
        var completed = ReportOutdoorRoutes();
        return $"门配对 {doors} · 地面＋牵引环路线 {completed}/3";
    }

    /// <summary>
    /// Index 0 is the main entrance. Indices 1 and 2 report their island's height and whether it is
    /// resting.
    /// </summary>
    internal string DescribeOutdoorDoor(EntranceTeleport door) {
        if (door == null || outsideDoors == null) return "室外门未识别";
        var index = Array.IndexOf(outsideDoors, door);
        if (index == 0) return "主岛正门";
        if (index is < 1 or >= 3) return "室外门未识别";
        var flight = flights[index];
        return $"{flight.Name} · 岛高 {flight.Height:0.00}m · {(flight.Busy ? "升降周期" : "停稳")}";
    }

    /// <summary>
    /// Maps an inside door to its outside fire door and island transform while that island is up in
    /// the clouds. It returns false if the island transform is missing.
    /// </summary>
    internal bool TryGetCloudDoor(EntranceTeleport door, out EntranceTeleport outside, out Transform island) {
        outside = null;
        island = null;
        if (!controllerReady || !DeepLevel.IsActive || door.entranceId <= 0) return false;
        // The search starts at index 1, so only the two fire doors count, and only while their
        // island's cloud weight is at least 0.8, above the clouds.
        var candidate = Array.FindIndex(outsideDoors, 1, outdoor =>
            outdoor != null && outdoor.enabled && outdoor.isEntranceToBuilding && outdoor.entranceId == door.entranceId);
        if (candidate < 1 || DeepLift.Flight(LiftElapsed(flights[candidate])).cloud < 0.8f) return false;
        outside = outsideDoors[candidate];
        island = terrain.FlightIsland(candidate);
        return island != null;
    }

    /// <summary>
    /// Cancels the riders of every other flight first, so at most one island rider is active, then
    /// starts the drift on the flight whose island matches.
    /// </summary>
    internal bool StartCloudDoorDrift(GameNetcodeStuff.PlayerControllerB player, Transform island, Vector3 outward) {
        for (var candidate = 1; candidate < flights.Length; ++candidate) {
            if (terrain.FlightIsland(candidate) != island) continue;
            foreach (var flight in flights)
                if (flight.Island != candidate) flight.Rider.Cancel(false);
            return flights[candidate].Rider.TryBeginDoorDrift(player, island, outward);
        }
        return false;
    }

    /// <summary>
    /// Phases run as forming for the first 4.5 s, moving, and dissipating for the last 4 s. With a
    /// 60 s life at age 57, it shows dissipating with 3 s left. Lifted islands are appended.
    /// </summary>
    private string TornadoStatus(ActiveTornado storm) {
        var age = Math.Max(Clock - storm.Start, storm.LastAge);
        var life = DeepTornadoRoutes.Get(storm.Route).LifeSeconds;
        var phase = age < 4.5 ? "海面成形" : age < life - 4d ? "移动中" : "正在消散";
        var lifted = string.Join("、", flights.Where(flight => flight.Height > 0f).Select(flight => flight.Name));
        var suffix = lifted.Length == 0 ? "" : " · " + lifted + "升空";
        return $"水龙卷 {storm.Route:00} · {phase} · {Math.Max(0d, life - age):0}s" + suffix;
    }

    /// <summary>
    /// Route positions are 2D, with X mapped to local x and Y to local z, placed on the sea plane.
    /// </summary>
    private Vector3 TornadoPoint(System.Numerics.Vector2 position) =>
        transform.TransformPoint(new Vector3(position.X, Sea, position.Y));

    /// <summary>
    /// Server-only, and skipped while the ship is leaving. Clients learn of lifts only through the
    /// drains these calls start.
    /// </summary>
    private void ScheduleTornadoLifts() {
        if (!NetworkLive || !net.IsServer || StartOfRound.Instance?.shipIsLeaving != false) return;
        foreach (var storm in tornadoes)
            if (storm.Route > 0) ScheduleTornadoLifts(storm);
    }

    /// <summary>
    /// Each visit owns bit index in PreparedVisits, so it is handled at most once per storm even
    /// when it is skipped. Visits to island 0 are ignored, and LandingIsland maps to flight 0. A
    /// visit is prepared once Clock reaches contact minus the larger of 4 s and the boarding lead
    /// of each bridge touching that island. With contact 30 s after start and a lead of 6 s, that
    /// happens 24 s in.
    /// </summary>
    private void ScheduleTornadoLifts(ActiveTornado storm) {
        var route = DeepTornadoRoutes.Get(storm.Route);
        if (Clock >= storm.Start + route.LifeSeconds) return;
        var visits = route.Visits;
        for (var index = 0; index < visits.Count; ++index) {
            var visit = visits[index];
            var bit = 1 << index;
            if (visit.Island == 0 || (storm.PreparedVisits & bit) != 0) continue;
            var island = visit.Island == DeepTornadoRoutes.LandingIsland ? 0 : visit.Island;
            var contactAt = storm.Start + visit.ContactAt;
            var warningLead = 4d;
            for (var bridge = 0; bridge < terrain.BridgeCount; ++bridge)
                if (terrain.BridgeTouchesIsland(bridge, island)) warningLead = Math.Max(warningLead, boardingCloseLead[bridge]);
            if (Clock < contactAt - warningLead) continue;
            storm.PreparedVisits |= bit;
            var flight = flights[island];
            // A visit that arrives while the island is still draining, or too close to its
            // previous lift, is dropped. Its bit is already set, so it is not retried.
            if (flight.Draining || !DeepTornadoMotion.ShouldPrepareVisit(contactAt, flight.Start)) {
                DeepPlugin.Log.LogInfo($"水龙卷 {storm.Route:00} · {flight.Name}仍在处理上一次命中。");
                continue;
            }
            BeginDrain(flight, contactAt, storm.Route);
        }
    }

    /// <summary>
    /// Closes a bridge that touches a busy island once its lift has started, at once for a manual
    /// drain, and for a weather drain only within that bridge's lead before contact.
    /// </summary>
    private bool BoardingClosed(IslandFlight flight, int bridge) =>
        flight.Busy && terrain.BridgeTouchesIsland(bridge, flight.Island) &&
        (flight.Start >= 0d || !flight.WeatherDrain || Clock >= flight.ContactAt - boardingCloseLead[bridge]);

    /// <summary>
    /// The tornado rider is ticked before the storms so a landing from the previous throw is
    /// applied first. That landing deals 75 damage.
    /// </summary>
    private void TickTornado(GameNetcodeStuff.PlayerControllerB player) {
        if (tornadoRider.Tick(player)) ApplyRiderLanding(player, 75, "水龙卷");
        for (var index = 0; index < tornadoes.Length; ++index) {
            var storm = tornadoes[index];
            if (storm.Route > 0) TickTornado(storm, player);
        }
    }

    /// <summary>
    /// On expiry or ship departure, only the server clears the slot. It asks the schedule for a
    /// cooldown only when no other storm remains, then publishes. Clients merely hide the visual
    /// and wait for the snapshot that clears the slot.
    /// </summary>
    private void TickTornado(ActiveTornado storm, GameNetcodeStuff.PlayerControllerB player) {
        var age = Math.Max(Clock - storm.Start, storm.LastAge);
        if (age < 0d) return;
        var route = DeepTornadoRoutes.Get(storm.Route);
        var dissipateAt = route.LifeSeconds - 4d;
        if (age >= route.LifeSeconds || StartOfRound.Instance?.shipIsLeaving == true) {
            if (net?.IsServer == true) {
                var finishedRoute = storm.Route;
                storm.Set(0, -1d);
                var delay = TornadoActive ? 0d : tornadoSchedule.OnDispersed(Clock, finishedRoute);
                StateChanged();
                var status = delay > 0d ? $"自动刷新冷却 {delay:0} 秒" : "另一条仍在移动";
                DeepPlugin.Log.LogInfo($"水龙卷 {finishedRoute:00} 消散 · {status}。");
                return;
            }
            storm.Visual?.SetVisible(false);
            return;
        }

        var current = route.Sample(age);
        var point = TornadoPoint(current.Position);
        // The visual is created lazily on the storm's first tick. If construction throws, the
        // storm keeps running without visuals.
        if (storm.LastAge < 0d) {
            try {
                storm.Visual ??= new DeepWaterTornadoVisual(transform);
                storm.Visual.SetVisible(true);
            } catch (InvalidOperationException ex) {
                DeepPlugin.Log.LogWarning(ex.Message);
            }
        }
        var movementDirection = transform.TransformDirection(new Vector3(current.Heading.X, 0f, current.Heading.Y));
        // Formation ramps from 0 to 1 over the first 4.5 s, and dissolve from 0 to 1 over the
        // final 4 s of the route's life.
        storm.Visual?.Render(
            point,
            new Vector2(movementDirection.x, movementDirection.z),
            (float)age,
            Mathf.Clamp01((float)(age / 4.5)),
            Mathf.Clamp01((float)((age - dissipateAt) / 4d)));
        // LastAge is updated before the lift gate, so visuals and status stay current even while
        // the storm cannot lift anyone.
        var previousAge = storm.LastAge;
        storm.LastAge = age;
        if (!DeepTornadoMotion.CanLift(age, route.LifeSeconds)) return;

        // The previous point uses last frame's age, but no more than 0.2 s back and never before
        // 4.5 s. The next point, 1.43 s ahead, is where a caught player is carried.
        var previousElapsed = Math.Max(Math.Max(age - 0.2, previousAge), 4.5);
        var previous = previousAge < 0d ? point : TornadoPoint(route.Sample(previousElapsed).Position);
        var next = TornadoPoint(route.Sample(age + 1.43f).Position);
        if (net?.IsServer == true) MaskedTravel?.TickStorm(point, previous, next, storm.Start);
        // Each storm catches the local player at most once (LocalHit). Ship occupants, ring riders
        // and players already being carried are exempt.
        if (storm.LocalHit || !CanRideIsland(player) || IsShipOccupant(player) || DeepTornadoRider.IsControlling(player))
            return;
        var sweep = point - previous;
        var radius = DeepWaterTornadoVisual.OuterShellRadius(FootPosition(player).y - point.y, false);
        var offset = player.transform.position - point;
        offset.y = 0f;
        // Reach grows with the frame's sweep so a fast core cannot skip past a player. A shell
        // radius of 3 with a 2 m sweep gives a reach of 6.
        var reach = Mathf.Max(radius, sweep.magnitude + 4f);
        if (offset.sqrMagnitude > reach * reach) return;
        // Only players standing on the main island or on a flight island that is not busy can be
        // pulled.
        var support = TornadoGroundFor(DeepTornadoSuction.FindSupport(player));
        if (support == null) return;
        DeepTornadoSuction.Pull(player, support, point, sweep, radius);
        // Pulling happens within reach, but the throw starts only when the player is inside the
        // core swept between last frame's point and this one.
        if (!DeepTornadoSuction.InSweptCore(player.transform.position, previous, point)) return;
        var releaseRadius = DeepWaterTornadoVisual.OuterShellRadius(FootPosition(player).y - next.y + DeepTornadoMotion.ThrowHeight, true);
        storm.LocalHit = tornadoRider.TryStart(player, support, next, releaseRadius);
    }

    /// <summary>
    /// Returns the island root that the supporting transform belongs to. Busy flight islands return
    /// null, so a lifting island's passengers are never pulled.
    /// </summary>
    private Transform TornadoGroundFor(Transform support) {
        if (support == null) return null;
        if (support.IsChildOf(terrain.MainIsland)) return terrain.MainIsland;
        foreach (var flight in flights) {
            if (flight.Busy) continue;
            var island = terrain.FlightIsland(flight.Island);
            if (support.IsChildOf(island)) return island;
        }
        return null;
    }

    private void ResetTornado() {
        foreach (var storm in tornadoes)
            storm.Set(0, -1d);
    }

    /// <summary>
    /// Puts the schedule into cooldown from the first active route, clears storms, riders, flights
    /// and masked travel, reopens bridges, clears the warning and publishes.
    /// </summary>
    private void StopTests(GameNetcodeStuff.PlayerControllerB player, string reason) {
        var activeRoute = tornadoes.FirstOrDefault(storm => storm.Route > 0)?.Route ?? 0;
        if (activeRoute > 0) tornadoSchedule.OnDispersed(Clock, activeRoute);
        ResetTornado();
        tornadoRider.Cancel();
        foreach (var flight in flights) ResetFlight(flight, player);
        if (net?.IsServer == true) MaskedTravel?.Reset(false);
        RefreshBridges();
        ClearLiftWarning();
        StateChanged();
        DeepPlugin.Log.LogInfo($"深巨星测试已复位 · {reason}。");
    }

    /// <summary>
    /// Runs on every peer. Door checks, client polling and auto-stop come first, then storm
    /// scheduling, then island poses, and finally the local drowning check.
    /// </summary>
    private void Update() {
        if (!controllerReady || !DeepLevel.IsActive) return;
        Bind();

        var localPlayer = GameNetworkManager.Instance?.localPlayerController;
        // The door recount runs every 0.65 s of unscaled time and returns early once pairs are
        // ready.
        if (Time.unscaledTime >= nextCheck) {
            nextCheck = Time.unscaledTime + 0.65f;
            VerifyDoorPairs();
        }
        // Clients poll every 0.5 s until the first snapshot and every 2 s after. Each poll also
        // lets the server finish or renew the handshake.
        if (NetworkLive && !net.IsServer && Time.unscaledTime >= nextRequest) {
            nextRequest = Time.unscaledTime + (receivedState ? 2f : 0.5f);
            SendStateRequest();
        }

        if (net?.IsServer == true && StartOfRound.Instance?.shipIsLeaving == true &&
            (LiftBusy || TornadoActive))
            StopTests(localPlayer, "飞船离场");

        TickAutomaticTornado();
        ScheduleTornadoLifts();
        foreach (var flight in flights) TickLift(flight, localPlayer);
        // Drowning applies only to a living, controlled local player who is outdoors and not in
        // the elevator. Depth is measured in level-local space below Sea.
        if (localPlayer != null && localPlayer.isPlayerControlled && !localPlayer.isPlayerDead &&
            !localPlayer.isInsideFactory && !localPlayer.isInElevator) {
            var depth = Sea - transform.InverseTransformPoint(localPlayer.transform.position).y;
            if (depth > DrowningDepth) {
                localPlayer.KillPlayer(Vector3.zero, false, CauseOfDeath.Drowning);
                // Logged only if the kill call actually left the player dead.
                if (localPlayer.isPlayerDead)
                    DeepPlugin.Log.LogInfo($"深巨星落水 · 玩家 {localPlayer.actualClientId} · 深度 {depth:0.00}m。");
            }
        }
    }

    /// <summary>
    /// Runs after Update. While the level is inactive or offline, it cancels transit and riders,
    /// clears storms and warnings, and feeds neutral values to lighting, atmosphere and sound every
    /// frame.
    /// </summary>
    private void LateUpdate() {
        if (!controllerReady || !DeepLevel.IsActive || !NetworkLive) {
            transit.Cancel();
            foreach (var flight in flights) {
                flight.Rider.Cancel(false);
                flight.Splash?.Clear();
            }
            tornadoRider.Cancel();
            ResetTornado();
            terrain?.TickCampfire(Time.time, transform.position, false);
            liftShip.Reset();
            lighting?.SetOrbit(0f, 0f);
            lighting?.SetOutdoors(false, null);
            atmosphere?.Tick(transform.position, false, Time.time, null, 0f, 0f);
            soundscape?.Tick(StartOfRound.Instance, false, false, 0f, 0f);
            ClearLiftWarning();
            RestoreViewDistance();
            return;
        }

        var player = GameNetworkManager.Instance?.localPlayerController;
        // Bridge signals are refreshed before transit, so routes built this frame already see
        // closures. Drains run before riders within each flight.
        RefreshBridges();
        TickTransit(player);
        TickPendingBoarding();
        ApplyPendingCargo();
        if (net?.IsServer == true) {
            var leaving = StartOfRound.Instance?.shipIsLeaving ?? false;
            DogTravel?.Tick(transitRoutes, leaving);
            MaskedTravel?.Tick(transitRoutes, leaving);
        }
        TickTornado(player);
        IslandFlight supportFlight = null;
        foreach (var flight in flights) {
            TickDrain(flight, player);
            // supportFlight ends as the last busy flight carrying the local player. It drives lift
            // wind and cloud visuals for sound.
            var local = flight.Busy && IsPassenger(flight, player);
            if (local) supportFlight = flight;
            var elapsed = LiftElapsed(flight);
            var visual = DeepLift.Flight(elapsed);
            // A rider is ticked while the player is a passenger or a landing is still pending. A
            // landing deals TouchdownDamage; otherwise a non-passenger's rider is cancelled.
            if ((local || flight.Rider.HasPendingLanding) &&
                flight.Rider.Tick(player, terrain.FlightIsland(flight.Island), local && !IsShipOccupant(player), visual.cloud, elapsed)) {
                ApplyRiderLanding(player, TouchdownDamage, flight.Name);
            } else if (!local && !flight.Rider.HasPendingLanding) {
                flight.Rider.Cancel(false);
            }
            flight.Splash.Tick(Time.deltaTime);
        }
        UpdateLiftWarning(player);
        var supportElapsed = supportFlight == null ? -1d : LiftElapsed(supportFlight);
        var supportVisual = DeepLift.Flight(supportElapsed);
        var aboardShip = IsShipOccupant(player);
        // Inside the ship, lift wind is cut to 38%.
        var liftWind = supportFlight == null ? 0f : FlightWind(supportElapsed, supportVisual.cloud);
        var standingOutdoors = player != null && !player.isInsideFactory && !aboardShip;
        soundscape.Tick(StartOfRound.Instance, player != null, standingOutdoors,
            supportVisual.cloud, liftWind * (aboardShip ? 0.38f : 1f));
        UpdateOutdoorView(player);
    }

    /// <summary>
    /// The alert lamp blinks on for the last 0.28 s of every 0.8 s cycle. Each bridge takes the
    /// lowest weightless factor among busy islands it touches. A cleared weather drain is sampled
    /// as if its lift had started 4 s before contact.
    /// </summary>
    private void RefreshBridges() {
        var blink = Mathf.Repeat(Time.unscaledTime, .8f) > .52f;
        for (var bridge = 0; bridge < terrain.BridgeCount; ++bridge) {
            var factor = 1f;
            var closed = false;
            var alert = false;
            foreach (var flight in flights) {
                if (!flight.Busy || !terrain.BridgeTouchesIsland(bridge, flight.Island)) continue;
                var elapsed = LiftElapsed(flight);
                factor = Mathf.Min(factor, DeepLift.Sample(elapsed).weightless);
                if (flight.WeatherDrain && flight.Clear) {
                    var withheldAge = Clock - (flight.ContactAt - 4d);
                    factor = Mathf.Min(factor, DeepLift.Sample(withheldAge).weightless);
                }
                closed |= BoardingClosed(flight, bridge);
                // A weather drain alerts inside its warning window. A manual lift alerts while
                // draining and for its first 2 s.
                alert |= flight.WeatherDrain
                    ? DeepTornadoMotion.InWarningWindow(Clock, flight.ContactAt)
                    : flight.Draining || flight.ContactAt < 0d && elapsed < 2d;
            }
            terrain.SetBridgeSignal(bridge, factor, closed, alert && blink);
        }
    }

    /// <summary>
    /// A ring exit point must be above the sea, on level ground, and not within 2 m of any island
    /// whose lift has started.
    /// </summary>
    internal bool IsSafeRingShore(Vector3 ground) =>
        transform.InverseTransformPoint(ground).y > Sea &&
        terrain.ContainsGround(ground) &&
        flights.All(flight => flight.Start < 0d || !terrain.ContainsIsland(flight.Island, ground, 2f));

    /// <summary>
    /// Transit opens only after landing, with ship doors enabled and the ship not leaving; a client
    /// also needs a snapshot. Every route is rebuilt each frame with its open flag. After a local
    /// boarding, the server moves dogs and masked to follow; a client instead sends a 13-byte claim
    /// of session 8, serial 4 and route 1.
    /// </summary>
    private void TickTransit(GameNetcodeStuff.PlayerControllerB player) {
        var start = StartOfRound.Instance;
        var live = NetworkLive && start != null && !start.inShipPhase && start.shipDoorsEnabled && !start.shipIsLeaving &&
            (net.IsServer || receivedState);
        if (live && !reportedTransitReady) {
            reportedTransitReady = true;
            DeepPlugin.Log.LogInfo($"深巨星牵引环开放 · 飞船已落地 {start.shipHasLanded}。");
        }
        for (var bridge = 0; bridge < terrain.BridgeCount; ++bridge) {
            var closed = flights.Any(flight => BoardingClosed(flight, bridge));
            var open = live && terrain.BridgeOpen(bridge) && !closed;
            var forward = terrain.BridgeLane(bridge, false);
            var reverse = terrain.BridgeLane(bridge, true);
            transitRoutes[bridge * 2] = new DeepRingTransit.Route(
                bridge, forward.StartCenter, forward.EndCenter, forward.Up, forward.Side, open);
            transitRoutes[bridge * 2 + 1] = new DeepRingTransit.Route(
                bridge, reverse.StartCenter, reverse.EndCenter, reverse.Up, reverse.Side, open);
        }
        var boardedRoute = transit.Tick(player, transitRoutes);
        if (boardedRoute < 0) return;
        if (net.IsServer) {
            DogTravel?.FollowBoarding(player, boardedRoute, transitRoutes);
            MaskedTravel?.FollowBoarding(player, boardedRoute);
            return;
        }
        using var writer = new FastBufferWriter(13, Allocator.Temp);
        writer.WriteValueSafe(Session);
        writer.WriteValueSafe(++boardingSerial);
        writer.WriteValueSafe((byte)boardedRoute);
        net.CustomMessagingManager.SendNamedMessage(RingBoardMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Wind ramps up over 4.0–4.65 s of lift and cuts off over 14.4–14.6 s, then scales from 1 down
    /// to 0.25 as the orbit blend rises. At elapsed 10 with blend 1, the result is 0.25.
    /// </summary>
    private static float FlightWind(double elapsed, float orbitBlend) {
        var rise = Mathf.SmoothStep(0f, 1f, (float)((elapsed - 4.0) / 0.65));
        var gone = 1f - Mathf.SmoothStep(0f, 1f, (float)((elapsed - 14.4) / 0.2));
        return rise * gone * Mathf.Lerp(1f, 0.25f, orbitBlend);
    }

    /// <summary>
    /// Picks the first flight in a warning state that carries the local player. A weather drain
    /// warns inside its window. A manual lift warns while draining and for the first 4 s after
    /// start. The tip is redisplayed only when the chosen header changes.
    /// </summary>
    private void UpdateLiftWarning(GameNetcodeStuff.PlayerControllerB player) {
        string message = null;
        foreach (var flight in flights) {
            if ((flight.WeatherDrain ? DeepTornadoMotion.InWarningWindow(Clock, flight.ContactAt) : flight.Draining || flight.Start >= 0d && flight.ContactAt < 0d && LiftElapsed(flight) < 4d) && IsPassenger(flight, player)) {
                message = DeepText.LiftTitle(flight.Island);
                break;
            }
        }
        if (shownWarning == message) return;
        ClearLiftWarning();
        var hud = HUDManager.Instance;
        if (message == null || hud == null) return;
        shownWarning = message;
        DeepText.ApplyFont(hud.tipsPanelHeader);
        DeepText.ApplyFont(hud.tipsPanelBody);
        hud.DisplayTip(message, LiftWarningBody, isWarning: true, useSave: false, prefsKey: "LC_Tip1");
    }

    /// <summary>
    /// Clears the panel only while it still shows this header and body, so tips from other code are
    /// left alone. Rebinding the animator returns it to its default pose.
    /// </summary>
    private void ClearLiftWarning() {
        if (shownWarning == null) return;
        var message = shownWarning;
        shownWarning = null;
        var hud = HUDManager.Instance;
        if (hud?.tipsPanelHeader?.text != message || hud.tipsPanelBody?.text != LiftWarningBody) return;
        var animator = hud.tipsPanelAnimator;
        if (animator != null && animator.isActiveAndEnabled) {
            animator.Rebind();
            animator.Update(0f);
        }
        hud.tipsPanelHeader.text = string.Empty;
        hud.tipsPanelBody.text = string.Empty;
    }


    /// <summary>
    /// Clears any earlier drain and bumps DrainId, so client replies for the older drain fail the
    /// id check in ReceiveAshore. A negative contactAt marks a manual drain.
    /// </summary>
    private void BeginDrain(IslandFlight flight, double contactAt = -1d, int weatherRoute = 0) {
        flight.ClearDrain();
        flight.Draining = true;
        flight.DrainStarted = Clock;
        flight.ContactAt = contactAt;
        flight.WeatherRoute = weatherRoute;
        ++flight.DrainId;
        StateChanged();
        var context = contactAt < 0d ? "DEBUG 手动试飞" :
            $"水龙卷 {weatherRoute:00} · 距碰岸 {contactAt - Clock:0.00}s";
        DeepPlugin.Log.LogInfo($"{flight.Name} · {context} · 按牵引时间关停接客。");
    }

    /// <summary>
    /// Weather drains stay idle until 4 s before contact. A client sends its local clear flag only
    /// when the drain id or the flag changes. The server needs its own player clear, no dog or
    /// masked blocker, every client ready and ashore, and the ship ready when the island is 0.
    /// </summary>
    private void TickDrain(IslandFlight flight, GameNetcodeStuff.PlayerControllerB player) {
        if (!flight.Draining || !NetworkLive || StartOfRound.Instance?.shipIsLeaving != false || !net.IsServer && !receivedState) return;
        if (flight.WeatherDrain && Clock < flight.ContactAt - 4d) return;
        var locallyClear = LocalRiderClear(flight, player);
        if (!net.IsServer) {
            if (flight.AcknowledgedDrain == flight.DrainId && flight.AcknowledgedClear == locallyClear) return;
            using var writer = new FastBufferWriter(17, Allocator.Temp);
            writer.WriteValueSafe(Session);
            writer.WriteValueSafe(flight.Island);
            writer.WriteValueSafe(flight.DrainId);
            writer.WriteValueSafe(locallyClear);
            net.CustomMessagingManager.SendNamedMessage(DrainMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            flight.AcknowledgedDrain = flight.DrainId;
            flight.AcknowledgedClear = locallyClear;
            return;
        }
        var pathClear = DogTravel?.BlocksTakeoff(flight.Island) != true &&
                      MaskedTravel?.BlocksTakeoff(flight.Island) != true && AllClientsReady() &&
                      net.ConnectedClientsIds.All(id => id == net.LocalClientId || flight.Ashore.Contains(id));
        var shipReady = flight.Island != 0 || DeepLiftShip.CanLift(StartOfRound.Instance);
        var clear = locallyClear && pathClear && shipReady;
        // Before contact the server only tracks Clear. At or after contact, AfterWeatherContact
        // picks cancel, wait or lift.
        if (flight.WeatherDrain) {
            var now = Clock;
            var deadline = flight.ContactAt;
            if (now < deadline) {
                if (clear != flight.Clear) {
                    flight.Clear = clear;
                    StateChanged();
                }
                return;
            }
            // Its third argument reports whether a lift has already started.
            var decision = DeepTornadoMotion.AfterWeatherContact(now, deadline, flight.Start >= 0d, clear);
            if (decision == DeepLift.DrainAction.Cancel) {
                var blockers = string.Join(",", net.ConnectedClientsIds
                    .Where(id => id != net.LocalClientId && (!IsReady(id) || !flight.Ashore.Contains(id))));
                DeepPlugin.Log.LogWarning(
                    $"水龙卷 {flight.WeatherRoute:00} · {flight.Name}等待超时，取消本次升空并恢复通航。" +
                    $" 本机到岸 {locallyClear} · 通道清空 {pathClear} · 飞船就绪 {shipReady} · 待确认客机 [{blockers}]。");
                flight.ClearDrain();
                StateChanged();
                return;
            }
            if (decision == DeepLift.DrainAction.Wait) {
                if (!flight.WaitingAfterContact) {
                    flight.WaitingAfterContact = true;
                    var waiting = shipReady ? "通道清空" : "飞船舱体就绪";
                    DeepPlugin.Log.LogInfo($"水龙卷 {flight.WeatherRoute:00} · {flight.Name}已碰岸，等待{waiting}后升空。");
                }
                if (flight.Clear != clear) { flight.Clear = clear; StateChanged(); }
                return;
            }
            var lateContact = flight.WaitingAfterContact;
            var liftedRoute = flight.WeatherRoute;
            // An on-time lift starts 4 s before contact, so elapsed is 4 at contact. A late one
            // starts 2 s in the past, so the lift begins at elapsed 2 and reaches 4 two seconds
            // later.
            var commitTime = lateContact ? now + 4d - 2d : deadline;
            flight.ClearDrain();
            flight.ContactAt = deadline;
            flight.Start = commitTime - 4d;
            var contextMessage = lateContact ? "乘客到岸，开始熄灯和升空" : "碰岸起飞";
            DeepPlugin.Log.LogInfo($"水龙卷 {liftedRoute:00} · {flight.Name} · {contextMessage}。");
            StateChanged();
            return;
        }
        // A manual lift is scheduled 0.65 s after the rings clear. It is abandoned once 15 s have
        // passed since the drain began.
        if (clear) {
            flight.ClearDrain();
            flight.Start = Clock + 0.65;
            DeepPlugin.Log.LogInfo($"{flight.Name}牵引通道已清空 · 已排定熄灯和升空。");
            StateChanged();
        } else if (Clock - flight.DrainStarted >= 15d) {
            flight.ClearDrain();
            StateChanged();
            DeepPlugin.Log.LogWarning($"{flight.Name} · 等待乘客上岸超时，取消试飞。");
        }
    }

    /// <summary>
    /// While riding a ring, clear depends on whether the active transit touches this island.
    /// Otherwise dead, absent, indoor, ship-room and elevator players count as clear, as does
    /// anyone outside the island's moving ring span.
    /// </summary>
    private bool LocalRiderClear(IslandFlight flight, GameNetcodeStuff.PlayerControllerB player) {
        if (transit.ActiveRoute >= 0) return !terrain.BridgeTouchesIsland(transit.ActiveRoute, flight.Island);
        return player == null || !player.isPlayerControlled || player.isPlayerDead || player.isInsideFactory ||
               player.isInHangarShipRoom || player.isInElevator ||
               !terrain.InMovingRingSpan(flight.Island, player.transform.position);
    }

    /// <summary>
    /// Follows the spectated player when the spectate camera is active. The first lifted island
    /// holding the observed player within 9 m, carrying them in the ship for island 0, or keeping a
    /// rider's frame supplies the orbit visuals. The far clip is raised outdoors, and the weather
    /// self-check is logged once.
    /// </summary>
    private void UpdateOutdoorView(GameNetcodeStuff.PlayerControllerB player) {
        var start = StartOfRound.Instance;
        var view = start?.activeCamera != null ? start.activeCamera : player?.gameplayCamera;
        var spectating = view != null && view == start?.spectateCamera;
        var observed = spectating ? player?.spectatedPlayerScript : player;
        var active = view != null && observed != null && !observed.isInsideFactory;
        var elapsed = -1d;
        if (active) {
            foreach (var flight in flights) {
                if (flight.Start < 0d || flight.Height <= 0f) continue;
                if (terrain.ContainsIsland(flight.Island, observed.transform.position, 9f)
                    || flight.Island == 0 && IsShipOccupant(observed)
                    || !spectating && flight.Rider.KeepsIslandFrame(player)) {
                    elapsed = LiftElapsed(flight);
                    break;
                }
            }
        }
        var orbit = DeepLift.FlightVisuals(elapsed);
        lighting.SetOrbit(orbit.ship, orbit.bull);
        lighting.SetOutdoors(active, view);
        if (active) {
            terrain.SetRingViewer(view.transform.position);
            atmosphere.SetSkyBrightness(lighting.SkyBrightness);
        }
        // The original far clip is restored when the view goes indoors or the camera changes, then
        // recaptured from the new camera.
        if (outdoorCamera != null && (!active || outdoorCamera != view)) RestoreViewDistance();
        if (active && outdoorCamera == null) {
            outdoorCamera = view;
            originalViewDistance = view.farClipPlane;
        }
        if (active && view.farClipPlane < OutdoorViewDistance) view.farClipPlane = OutdoorViewDistance;
        var weatherPoint = view == null ? transform.position : view.transform.position;
        terrain.TickCampfire(Time.time, weatherPoint, active);
        foreach (var storm in tornadoes) {
            // Storm visuals show only while outdoors and only for a started, unexpired storm.
            var visible = active && storm.Route > 0 && storm.LastAge >= 0d &&
                Clock < storm.Start + DeepTornadoRoutes.Get(storm.Route).LifeSeconds;
            storm.Visual?.SetVisible(visible);
        }
        atmosphere.Tick(weatherPoint, active, Time.time, view, orbit.cloud, orbit.bull);
        if (!active || reportedWeather) return;
        reportedWeather = true;
        DeepPlugin.Log.LogInfo($"深巨星暴雨自检 · {atmosphere.RenderMode} · 原版太阳遮蔽 {lighting.StockSunRenderers} · 视距 {view.farClipPlane:0}m。");
    }

    /// <summary>
    /// Restores only if the far plane still equals the raised value and the original was smaller. A
    /// far plane changed by other code since then is kept.
    /// </summary>
    private void RestoreViewDistance() {
        if (outdoorCamera != null && Mathf.Approximately(outdoorCamera.farClipPlane, OutdoorViewDistance) &&
            originalViewDistance < OutdoorViewDistance)
            outdoorCamera.farClipPlane = originalViewDistance;
        outdoorCamera = null;
    }

    /// <summary>
    /// Counts enabled inside doors per id. Routes are ready only when every id has exactly one and
    /// all three outside doors are enabled entrances. A report of 1/1/0 means door 2 has no
    /// partner.
    /// </summary>
    private void VerifyDoorPairs(bool force = false) {
        if (!force && routesReady) return;
        if (RoundManager.Instance?.dungeonCompletedGenerating != true || StartOfRound.Instance?.shipHasLanded != true)
            return;
        var insideDoors = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
        var counts = new int[3];
        for (var id = 0; id < 3; ++id)
            counts[id] = insideDoors.Count(door => door.entranceId == id && !door.isEntranceToBuilding && door.enabled);
        var report = string.Join("/", counts);
        var outsideReady = outsideDoors.All(door => door != null && door.enabled && door.isEntranceToBuilding);
        routesReady = outsideReady && counts.All(count => count == 1);
        if (report == doorReport) return;
        doorReport = report;
        DeepPlugin.Log.LogInfo($"深巨星三门室内配对 {report}（正门 / 消防 A / 消防 B）。");
    }

    /// <summary>
    /// Samples the nav mesh within 2 m of local (0, 0.15, 10) and measures ground-plus-ring routes
    /// to points 2 m in front of each door. Infinite length means unreachable, and the return value
    /// counts reachable doors.
    /// </summary>
    private int ReportOutdoorRoutes() {
        var navSource = transform.TransformPoint(0f, .15f, 10f);
        if (!outdoorNavInstance.valid ||
            !NavMesh.SamplePosition(navSource, out _, 2f, outdoorNavFilter)) {
            DeepPlugin.Log.LogWarning("深巨星地表路径自检：船坪未采到导航点。");
            return 0;
        }
        var destinations = new[] { terrain.MainDoor, terrain.FireDoor1, terrain.FireDoor2 };
        var lengths = DeepOutdoorNav.PlayerRouteLengths(terrain, navSource,
            destinations.Select(pose => pose.position + pose.forward * 2f).ToArray(), outdoorNavFilter);
        var reachable = 0;
        for (var index = 0; index < destinations.Length; ++index) {
            if (float.IsPositiveInfinity(lengths[index]))
                DeepPlugin.Log.LogWarning($"深巨星玩家路线自检：船坪到{destinations[index].name}没有地面＋牵引环的完整路线。");
            else {
                DeepPlugin.Log.LogInfo($"深巨星玩家路线自检：船坪到{destinations[index].name} {lengths[index]:0.0} 米（地面＋牵引环）。");
                ++reachable;
            }
        }
        return reachable;
    }

    /// <summary>
    /// Runs on every peer from the shared Start time, so islands move in step. When touchdown is
    /// crossed, it begins the rider's landing, plays the splash and impact, and shakes the camera.
    /// It ends at 19.2 s unless a rider landing is pending; the server publishes the end.
    /// </summary>
    private void TickLift(IslandFlight flight, GameNetcodeStuff.PlayerControllerB player) {
        var elapsed = LiftElapsed(flight);
        if (elapsed < 0d) return;
        var phase = DeepLift.Phase(elapsed);
        if (phase != flight.Phase) {
            flight.Phase = phase;
            DeepPlugin.Log.LogInfo($"{flight.Name} · {phase}");
        }
        var crossedTouchdown = DeepLift.CrossedTouchdown(flight.LastElapsed, elapsed);
        flight.LastElapsed = elapsed;
        var impactRider = crossedTouchdown && IsImpactRider(flight, player);
        if (impactRider) flight.Rider.BeginLanding(player);
        var visual = DeepLift.Sample(elapsed);
        ApplyPose(flight, visual.motion, player, impactRider);
        // Only the landing island carries the ship. liftShip reports whether the ship touched its
        // pad this frame.
        var landedOnIsland = flight.Island == 0 && liftShip.Apply(
            StartOfRound.Instance, player, visual.motion, elapsed, crossedTouchdown);
        if (crossedTouchdown) {
            var contact = terrain.FlightIslandHome(flight.Island);
            var sea = transform.TransformPoint(new Vector3(contact.x, Sea, contact.z));
            flight.Splash.Play(sea, flight.Island);
            var landingSource = landedOnIsland
                ? liftShip.PrepareImpact(terrain.LandingIsland)
                : null;
            // When the ship lands in the same frame, both sounds are scheduled 0.05 s ahead on the
            // DSP clock so they start together. Otherwise 0 plays the impact at once.
            var scheduledAt = landingSource != null ? AudioSettings.dspTime + 0.05 : 0d;
            flight.Impact.Play(sea, impactRider, scheduledAt);
            if (landingSource != null) landingSource.PlayScheduled(scheduledAt);
            DeepPlugin.Log.LogInfo($"{flight.Name} · 岛底触水。");
            if (landingSource != null)
                DeepPlugin.Log.LogInfo($"登陆岛飞船 · 同帧触及停机坪，触水与落坪声共用播放时刻 {scheduledAt:0.000}。");
            ShakeTouchdown(player, sea, impactRider);
        }
        if (elapsed < 19.2 || flight.Rider.HasPendingLanding) return;
        flight.Rider.Cancel(true);
        if (flight.Island == 0) liftShip.Reset();
        flight.Start = flight.LastElapsed = -1d;
        // ContactAt is kept if a new drain has already started, because that value belongs to the
        // new drain.
        if (!flight.Draining) flight.ContactAt = -1d;
        flight.Phase = "";
        if (net?.IsServer == true) StateChanged();
    }

    /// <summary>
    /// Plays the fall sound on the HUD and deals gravity damage.
    /// </summary>
    private static void ApplyRiderLanding(GameNetcodeStuff.PlayerControllerB player, int damage, string source) {
        var hud = HUDManager.Instance;
        var fallSound = StartOfRound.Instance?.fallDamageSFX;
        if (fallSound != null && hud != null) hud.UIAudio?.PlayOneShot(fallSound);
        var previousHealth = player.health;
        player.DamagePlayer(damage, false, true, CauseOfDeath.Gravity);
        DeepPlugin.Log.LogInfo($"{source} 玩家触地 · 玩家 {player.actualClientId} · 生命 {previousHealth} → {player.health}。");
    }

    /// <summary>
    /// The riding player always shakes. Others shake only while outdoors within 55 m of the contact
    /// point (3025 = 55²).
    /// </summary>
    private static void ShakeTouchdown(GameNetcodeStuff.PlayerControllerB player, Vector3 contact, bool impactRider) {
        if (impactRider) {
            HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
            return;
        }
        var start = StartOfRound.Instance;
        var observed = start?.spectateCamera != null && start.activeCamera == start.spectateCamera
            ? player?.spectatedPlayerScript
            : player;
        if (observed == null || observed.isInsideFactory || observed.isInHangarShipRoom || observed.isInElevator) return;
        if ((observed.transform.position - contact).sqrMagnitude < 3025f)
            HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
    }

    private bool IsImpactRider(IslandFlight flight, GameNetcodeStuff.PlayerControllerB player) =>
        CanRideIsland(player) && !IsShipOccupant(player) && (flight.Rider.KeepsIslandFrame(player) ||
            terrain.HasIslandBelow(flight.Island, FootPosition(player)));

    private bool CanRideIsland(GameNetcodeStuff.PlayerControllerB player) =>
        player != null && player.IsOwner && player.isPlayerControlled && !player.isPlayerDead && !player.isInsideFactory &&
        transit.ActiveRoute < 0;

    private static bool IsShipOccupant(GameNetcodeStuff.PlayerControllerB player) =>
        DeepLiftShip.IsAboard(StartOfRound.Instance, player);

    /// <summary>
    /// Ship occupants are passengers of island 0 only. Anyone else counts if they keep the island's
    /// frame, are within 6 m of it, or have it below their feet.
    /// </summary>
    private bool IsPassenger(IslandFlight flight, GameNetcodeStuff.PlayerControllerB player) {
        if (!CanRideIsland(player)) return false;
        if (IsShipOccupant(player)) return flight.Island == 0;
        return flight.Rider.KeepsIslandFrame(player) ||
               terrain.ContainsIsland(flight.Island, player.transform.position, 6f) ||
               terrain.HasIslandBelow(flight.Island, FootPosition(player));
    }

    /// <summary>
    /// The bottom of the character capsule. A center of (0,1,0) with height 2 gives the local
    /// origin; without a controller the transform position is used.
    /// </summary>
    private static Vector3 FootPosition(GameNetcodeStuff.PlayerControllerB player) {
        var controller = player.thisController;
        return controller == null
            ? player.transform.position
            : player.transform.TransformPoint(controller.center - Vector3.up * (controller.height * .5f));
    }

    /// <summary>
    /// Posing to height 0 moves the island, its props and any player on it back down before the
    /// rider is cancelled.
    /// </summary>
    private void ResetFlight(IslandFlight flight, GameNetcodeStuff.PlayerControllerB player) {
        flight.Start = flight.LastElapsed = -1d;
        flight.Phase = "";
        flight.ClearDrain();
        flight.Splash.Clear();
        flight.Impact.Stop();
        ApplyPose(flight, 0f, player);
        if (flight.Island == 0) liftShip.Reset();
        flight.Rider.Cancel(true);
    }

    /// <summary>
    /// Moves an island by the height change, carrying loose props within 3 m, loose cargo whose
    /// target floor is on it, a player within 4 m or above it, and on the server dogs and masked.
    /// Ship cargo is skipped for island 0. Fire doors are re-placed and physics synced.
    /// </summary>
    private void ApplyPose(IslandFlight flight, float nextHeight, GameNetcodeStuff.PlayerControllerB player,
        bool carryImpactRider = false) {
        var delta = nextHeight - flight.Height;
        // Changes of 0.0001 or less are ignored, so a resting island costs nothing per frame.
        if (Mathf.Abs(delta) <= .0001f) return;
        var island = flight.Island;
        var onIsland = CanRideIsland(player) && !IsShipOccupant(player) && !DeepTornadoRider.IsControlling(player) &&
                       (flight.Rider.KeepsIslandFrame(player) || terrain.ContainsIsland(island, player.transform.position, 4f) ||
                        terrain.HasIslandBelow(island, FootPosition(player)));
        if (Time.unscaledTime >= nextProps) {
            nextProps = Time.unscaledTime + .45f;
            props = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
        }
        foreach (var item in props) {
            if (item == null || item.isHeld || item.isPocketed || item.isInShipRoom || item.parentObject != null) continue;
            if (island == 0 && DeepLiftShip.IsShipCargo(StartOfRound.Instance, item)) continue;
            var onCloudIsland = terrain.ContainsIsland(island, item.transform.position, 3f) ||
                IsLooseCargo(item) && terrain.ContainsIsland(island, item.transform.parent.TransformPoint(item.targetFloorPosition), 3f);
            if (!onCloudIsland) continue;
            MoveProp(item, delta);
        }
        if (onIsland || carryImpactRider) MovePlayer(player, delta);
        if (net?.IsServer == true) {
            DogTravel?.CarryWithIsland(island, delta, nextHeight);
            MaskedTravel?.CarryWithIsland(island, delta, nextHeight);
        }
        terrain.SetIslandHeight(island, nextHeight);
        if (island != 0) DeepLevel.PlaceDoor(outsideDoors[island], island == 1 ? terrain.FireDoor1 : terrain.FireDoor2);
        flight.Height = nextHeight;
        Physics.SyncTransforms();
    }

    /// <summary>
    /// An enabled CharacterController overrides a direct position write, so the controller is
    /// switched off for the move and restored in finally.
    /// </summary>
    private static void MovePlayer(GameNetcodeStuff.PlayerControllerB player, float delta) {
        var controller = player.thisController;
        var suspended = controller != null && controller.enabled;
        if (suspended) controller.enabled = false;
        try {
            player.transform.position += Vector3.up * delta;
        } finally {
            if (suspended) controller.enabled = true;
        }
    }

    /// <summary>
    /// Floor and fall positions are stored in parent space, so the world offset is converted before
    /// it is added to them.
    /// </summary>
    private static void MoveProp(GrabbableObject prop, float delta) {
        var worldDelta = Vector3.up * delta;
        var parent = prop.transform.parent;
        var localDelta = parent == null ? worldDelta : parent.InverseTransformVector(worldDelta);
        prop.transform.position += worldDelta;
        prop.startFallingPosition += localDelta;
        prop.targetFloorPosition += localDelta;
    }

    /// <summary>
    /// Runs each frame. Whenever the usable NetworkManager changes, or becomes unusable, it resets
    /// all round state, then registers handlers and creates new ids. Only the server listens for
    /// ring boarding.
    /// </summary>
    private void Bind() {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening || manager.ShutdownInProgress || manager.CustomMessagingManager == null)
            manager = null;
        if (ReferenceEquals(manager, net)) return;
        Unbind();
        transit.Cancel();
        tornadoRider.Cancel();
        ResetTornado();
        tornadoSchedule.Reset();
        automaticTornadoPaused = false;
        sequence = 0;
        nextRequest = 0f;
        reportedTransitReady = false;
        var localPlayer = GameNetworkManager.Instance?.localPlayerController;
        foreach (var flight in flights) {
            ResetFlight(flight, localPlayer);
            flight.DrainId = 0;
        }
        RefreshBridges();
        ClearLiftWarning();
        net = manager;
        if (net == null) return;
        requestNonce = NewNonce();
        // Clients start with session 0 and adopt the server's session from the first accepted
        // snapshot.
        Session = net.IsServer ? NewNonce() : 0;
        boardingSerial = 0;
        net.CustomMessagingManager.RegisterNamedMessageHandler(StateMessage, ReceiveState);
        net.CustomMessagingManager.RegisterNamedMessageHandler(RequestMessage, ReceiveRequest);
        net.CustomMessagingManager.RegisterNamedMessageHandler(DrainMessage, ReceiveAshore);
        if (net.IsServer)
            net.CustomMessagingManager.RegisterNamedMessageHandler(RingBoardMessage, ReceiveRingBoarding);
        net.CustomMessagingManager.RegisterNamedMessageHandler(CargoMessage, ReceiveCargo);
        dogNoise.Bind(net);
        MaskedTravel?.Bind(net);
        net.OnClientDisconnectCallback += ForgetClient;
    }

    /// <summary>
    /// Detaches handlers, forgets every client's handshake, boarding and cargo state, and resets
    /// per-flight drain acknowledgements.
    /// </summary>
    private void Unbind() {
        dogNoise.Bind(null);
        MaskedTravel?.Bind(null);
        if (net != null) {
            net.OnClientDisconnectCallback -= ForgetClient;
            net.CustomMessagingManager?.UnregisterNamedMessageHandler(StateMessage);
            net.CustomMessagingManager?.UnregisterNamedMessageHandler(RequestMessage);
            net.CustomMessagingManager?.UnregisterNamedMessageHandler(DrainMessage);
            net.CustomMessagingManager?.UnregisterNamedMessageHandler(RingBoardMessage);
            net.CustomMessagingManager?.UnregisterNamedMessageHandler(CargoMessage);
        }
        net = null;
        readyClients.Clear();
        pendingBoarding.Clear();
        lastBoarding.Clear();
        pendingCargo.Clear();
        lastNativeDrop.Clear();
        Session = 0;
        receivedState = false;
        foreach (var flight in flights) {
            flight.Ashore.Clear();
            flight.AcknowledgedDrain = -1;
        }
    }

    /// <summary>
    /// Clears the client's handshake, boarding, dog noise and ashore entries, so a returning client
    /// must handshake again.
    /// </summary>
    private void ForgetClient(ulong client) {
        readyClients.Remove(client);
        pendingBoarding.Remove(client);
        lastBoarding.Remove(client);
        dogNoise.Forget(client);
        foreach (var flight in flights) flight.Ashore.Remove(client);
    }

    private void StateChanged() {
        ++sequence;
        Publish();
    }

    /// <summary>
    /// Sends only to handshaked clients, echoing the nonce each one registered.
    /// </summary>
    private void Publish() {
        if (!NetworkLive || !net.IsServer) return;
        foreach (var id in net.ConnectedClientsIds)
            if (readyClients.TryGetValue(id, out var nonce)) SendState(id, nonce);
    }

    /// <summary>
    /// Zero is reserved to mean no nonce or session, so a zero draw becomes 1.
    /// </summary>
    private static ulong NewNonce() {
        ulong value = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0);
        return value == 0 ? 1ul : value;
    }

    private void SendState(ulong client, ulong nonce) {
        using var writer = new FastBufferWriter(StateBytes, Allocator.Temp);
        writer.WriteValueSafe(nonce);
        writer.WriteValueSafe(Session);
        writer.WriteValueSafe(sequence);
        foreach (var storm in tornadoes) {
            writer.WriteValueSafe(storm.Route);
            writer.WriteValueSafe(storm.Start);
        }
        foreach (var flight in flights) {
            writer.WriteValueSafe(flight.Start);
            writer.WriteValueSafe(flight.ContactAt);
            writer.WriteValueSafe(flight.DrainId);
            writer.WriteValueSafe(flight.Draining);
            writer.WriteValueSafe(flight.Clear);
        }
        net.CustomMessagingManager.SendNamedMessage(StateMessage, client, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// 16 bytes: the request nonce and the known session, or 0 before the first snapshot.
    /// </summary>
    private void SendStateRequest() {
        using var writer = new FastBufferWriter(16, Allocator.Temp);
        writer.WriteValueSafe(requestNonce);
        writer.WriteValueSafe(Session);
        net.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Any valid request is answered, and a session of 0 is allowed for first contact. The
    /// handshake is stored only once the client echoes the current session, which happens after it
    /// has accepted a snapshot. A new nonce first wipes the client's old state, then masked travel
    /// and island cargo are sent.
    /// </summary>
    private void ReceiveRequest(ulong sender, FastBufferReader reader) {
        if (!NetworkLive || !net.IsServer || !net.ConnectedClients.ContainsKey(sender) || reader.Length - reader.Position != 16) return;
        reader.ReadValueSafe(out ulong nonce);
        reader.ReadValueSafe(out ulong claimedSession);
        if (nonce == 0 || claimedSession != 0 && claimedSession != Session) return;
        SendState(sender, nonce);
        if (claimedSession != Session || readyClients.TryGetValue(sender, out var current) && current == nonce) return;
        ForgetClient(sender);
        readyClients[sender] = nonce;
        DeepPlugin.Log.LogInfo($"深巨星联机 · 客机 {sender} 地图握手通过。");
        MaskedTravel?.SendActiveTo(sender);
        SendCargo(sender);
    }

    /// <summary>
    /// 17 bytes: session 8, island 4, drain id 4, flag 1. Replies for a drain that has ended or
    /// been replaced are dropped.
    /// </summary>
    private void ReceiveAshore(ulong sender, FastBufferReader reader) {
        if (!NetworkLive || !net.IsServer || !net.ConnectedClients.ContainsKey(sender) || !IsReady(sender) ||
            reader.Length - reader.Position != 17) return;
        reader.ReadValueSafe(out ulong claimedSession);
        if (claimedSession != Session) return;
        reader.ReadValueSafe(out int island);
        reader.ReadValueSafe(out int drainId);
        reader.ReadValueSafe(out bool locallyClear);
        if (island is < 0 or > 2) return;
        var flight = flights[island];
        if (!flight.Draining || drainId != flight.DrainId) return;
        if (locallyClear) flight.Ashore.Add(sender);
        else flight.Ashore.Remove(sender);
    }

    /// <summary>
    /// Accepts only increasing serials and in-range routes. The claim is queued for 1.25 s for
    /// TickPendingBoarding to confirm.
    /// </summary>
    private void ReceiveRingBoarding(ulong sender, FastBufferReader reader) {
        var start = StartOfRound.Instance;
        if (!NetworkLive || !net.IsServer || !DeepLevel.IsActive || !net.ConnectedClients.ContainsKey(sender) ||
            !IsReady(sender) || reader.Length - reader.Position != 13 || start == null ||
            start.inShipPhase || start.shipIsLeaving) return;
        reader.ReadValueSafe(out ulong claimedSession);
        reader.ReadValueSafe(out int serial);
        reader.ReadValueSafe(out byte route);
        if (claimedSession != Session || route >= transitRoutes.Length || serial <= 0 ||
            lastBoarding.TryGetValue(sender, out var previous) && serial <= previous) return;
        lastBoarding[sender] = serial;
        pendingBoarding[sender] = (route, serial, Time.unscaledTime + 1.25f);
    }

    /// <summary>
    /// A claim is confirmed once the player is within 6 m of the route start (36 = 6²) on a route
    /// at least 1 m long. Until then it is retried each frame, and it is dropped on expiry or if
    /// the player is gone or dead.
    /// </summary>
    private void TickPendingBoarding() {
        if (pendingBoarding.Count == 0) return;
        var start = StartOfRound.Instance;
        if (!NetworkLive || !net.IsServer || start == null || start.inShipPhase || start.shipIsLeaving) {
            pendingBoarding.Clear();
            return;
        }
        foreach (var pending in pendingBoarding.ToArray()) {
            var player = start.allPlayerScripts?.FirstOrDefault(candidate => candidate != null && candidate.actualClientId == pending.Key);
            if (Time.unscaledTime >= pending.Value.Until
                || player == null || !player.isPlayerControlled || player.isPlayerDead) {
                pendingBoarding.Remove(pending.Key);
                DeepPlugin.Log.LogDebug($"牵引环 · 客机 {pending.Key} 第 {pending.Value.Serial} 次登乘未通过房主复核。");
                continue;
            }
            var route = transitRoutes[pending.Value.Route];
            if (player.isInsideFactory || player.isInElevator || player.isInHangarShipRoom ||
                (route.End - route.Start).sqrMagnitude < 1f ||
                (player.transform.position - route.Start).sqrMagnitude > 36f)
                continue;
            pendingBoarding.Remove(pending.Key);
            // The ring number is the route index halved plus one, so route 5 is ring 3.
            DeepPlugin.Log.LogDebug($"牵引环 · 房主确认客机 {pending.Key} 第 {pending.Value.Serial} 次登乘 · 环 {pending.Value.Route / 2 + 1}。");
            DogTravel?.FollowBoarding(player, pending.Value.Route, transitRoutes);
            MaskedTravel?.FollowBoarding(player, pending.Value.Route);
        }
    }

    /// <summary>
    /// Accepts only server snapshots of exact size that echo this client's nonce and match the
    /// known session. After the first, the sequence must rise, and storm pairs must differ in route
    /// and share a start. Field order must match SendState.
    /// </summary>
    private void ReceiveState(ulong sender, FastBufferReader reader) {
        if (!NetworkLive || net.IsServer || sender != NetworkManager.ServerClientId || reader.Length - reader.Position != StateBytes) return;
        reader.ReadValueSafe(out ulong responseNonce);
        reader.ReadValueSafe(out ulong liveSession);
        if (responseNonce != requestNonce || liveSession == 0 || Session != 0 && Session != liveSession) return;
        reader.ReadValueSafe(out int incomingSequence);
        reader.ReadValueSafe(out int firstRoute);
        reader.ReadValueSafe(out double firstStart);
        reader.ReadValueSafe(out int secondRoute);
        reader.ReadValueSafe(out double secondStart);
        if (receivedState && incomingSequence <= sequence ||
            !ValidTornado(firstRoute, firstStart) || !ValidTornado(secondRoute, secondStart) ||
            firstRoute > 0 && secondRoute > 0 &&
            (firstRoute == secondRoute || firstStart != secondStart)) return;
        var localPlayer = GameNetworkManager.Instance?.localPlayerController;
        foreach (var flight in flights) {
            reader.ReadValueSafe(out double incomingStart);
            reader.ReadValueSafe(out double incomingContact);
            reader.ReadValueSafe(out int incomingDrainId);
            reader.ReadValueSafe(out bool incomingDraining);
            reader.ReadValueSafe(out bool incomingClear);
            if (incomingStart != flight.Start) {
                // When the server has ended a lift but this player's landing is still pending
                // after 19.2 s, the local flight is kept so the landing can finish.
                var retainedRider = incomingStart < 0d && LiftElapsed(flight) >= 19.2 && flight.Rider.HasPendingLanding;
                if (!retainedRider) {
                    if (flight.Start >= 0d && incomingStart < 0d) ResetFlight(flight, localPlayer);
                    flight.Start = incomingStart;
                    flight.LastElapsed = -1d;
                    flight.Phase = "";
                }
            }
            flight.DrainId = incomingDrainId;
            flight.ContactAt = incomingContact;
            flight.Draining = incomingDraining;
            flight.Clear = incomingClear;
        }
        tornadoes[0].Set(firstRoute, firstStart);
        tornadoes[1].Set(secondRoute, secondStart);
        // After the first snapshot the client adopts the session and asks again at once, so the
        // server sees the matching session and stores the handshake.
        if (!receivedState) {
            Session = liveSession;
            SendStateRequest();
            DeepPlugin.Log.LogInfo("深巨星联机 · 已收到房主地图状态并确认本局。");
        }
        receivedState = true;
        sequence = incomingSequence;
    }

    /// <summary>
    /// An empty slot must carry start -1. A used slot needs a route in range and a finite,
    /// non-negative start.
    /// </summary>
    private static bool ValidTornado(int route, double start) =>
        route == 0 ? start == -1d : route > 0 && route <= DebugTornadoRouteCount && start >= 0d && !double.IsInfinity(start);

    /// <summary>
    /// Releases every visual, nav, audio and lighting resource and unbinds networking. It clears
    /// the plugin's current round only if it still points here.
    /// </summary>
    private void OnDestroy() {
        DeepDogSpawn.ClearTerrain(this);
        ClearLiftWarning();
        transit.Cancel();
        tornadoRider.Cancel();
        foreach (var storm in tornadoes) storm.Visual?.Dispose();
        liftShip.Reset();
        Unbind();
        RestoreViewDistance();
        if (outdoorNavInstance.valid) outdoorNavInstance.Remove();
        if (outdoorNavData != null) Destroy(outdoorNavData);
        lighting?.Dispose();
        foreach (var flight in flights) {
            flight.Rider.Cancel(false);
            flight.Impact?.Dispose();
            flight.Splash?.Dispose();
        }
        soundscape?.Dispose();
        atmosphere?.Dispose();
        terrain?.Dispose();
        art?.Dispose();
        if (DeepPlugin.Round == this) DeepPlugin.Round = null;
    }

    /// <summary>
    /// Runs on the dropping owner outdoors when both bool arguments are false and the integer
    /// argument is 0 to 360. If the drop point lies on an island, the island and its current height
    /// are encoded into that integer.
    /// </summary>
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "ThrowObjectServerRpc")]
    private static class EncodeIslandDrop {
        private static void Prefix(GameNetcodeStuff.PlayerControllerB __instance, bool __1, bool __2,
            Vector3 __3, ref int __4) {
            var round = CargoRound;
            var container = StartOfRound.Instance?.propsContainer;
            if (round == null || container == null || !__instance.IsOwner || __instance.isInsideFactory ||
                __1 || __2 || __4 is < 0 or > 360) return;
            var dropPoint = container.TransformPoint(__3);
            var island = round.FindCargoIsland(dropPoint);
            if (island < 0) return;
            __4 = DeepCargoDropFrame.Encode(__4, island, round.flights[island].Height);
        }
    }

    /// <summary>
    /// Runs where the item is let go. Spawned items drop any pending late-join pose and record the
    /// drop time. A decoded drop is shifted by the island's height change since encoding: encoded
    /// at 10 with the island now at 12 moves it 2 up. The original integer is restored, and an item
    /// more than 3 m off is snapped 0.35 m above the point.
    /// </summary>
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "SetObjectAsNoLongerHeld")]
    private static class DecodeIslandDrop {
        private static void Prefix(bool __0, bool __1, ref Vector3 __2, GrabbableObject __3, ref int __4) {
            var round = CargoRound;
            var container = StartOfRound.Instance?.propsContainer;
            if (round == null || container == null || __3 == null) return;
            if (__3.IsSpawned) {
                round.pendingCargo.Remove(__3.NetworkObjectId);
                round.lastNativeDrop[__3.NetworkObjectId] = round.Clock;
            }
            if (__0 || __1 || !DeepCargoDropFrame.TryDecode(__4, out var original, out var island, out var flightHeight)) return;
            var flight = round.flights[island];
            var delta = flight.Height - flightHeight;
            __2 += container.InverseTransformVector(round.transform.TransformVector(Vector3.up * delta));
            __4 = original;
            var cloudPoint = container.TransformPoint(__2);
            if ((__3.transform.position - cloudPoint).sqrMagnitude > 9f)
                __3.transform.position = cloudPoint + Vector3.up * .35f;
        }
    }

    /// <summary>
    /// The patches act only while this level is active and networked.
    /// </summary>
    private static DeepRound CargoRound =>
        DeepLevel.IsActive && Current?.NetworkLive == true ? Current : null;

    /// <summary>
    /// Loose cargo sits directly under the props container, neither held, pocketed, in the ship, in
    /// the elevator, nor parented to another object.
    /// </summary>
    private static bool IsLooseCargo(GrabbableObject prop) => prop != null && !prop.isHeld && !prop.isPocketed &&
        !prop.isInShipRoom && !prop.isInElevator && prop.parentObject == null && prop.transform.parent == StartOfRound.Instance?.propsContainer;

    /// <summary>
    /// Checks islands in order 0, 1, 2 with a 3 m margin and returns the first match, or -1.
    /// </summary>
    private int FindCargoIsland(Vector3 world) {
        foreach (var flight in flights)
            if (terrain.ContainsIsland(flight.Island, world, 3f)) return flight.Island;
        return -1;
    }

    /// <summary>
    /// Sent to a newly handshaked client: each spawned loose item whose floor lies on an island, as
    /// an island-local point stamped with one capture time.
    /// </summary>
    private void SendCargo(ulong client) {
        if (!NetworkLive || !net.IsServer) return;
        var captured = Clock;
        foreach (var item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>()) {
            if (!IsLooseCargo(item) || !item.IsSpawned) continue;
            var floorPoint = item.transform.parent.TransformPoint(item.targetFloorPosition);
            var island = FindCargoIsland(floorPoint);
            if (island < 0) continue;
            var local = terrain.FlightIsland(island).InverseTransformPoint(floorPoint);
            using var writer = new FastBufferWriter(CargoBytes, Allocator.Temp);
            writer.WriteValueSafe(Session);
            writer.WriteValueSafe(item.NetworkObjectId);
            writer.WriteValueSafe(captured);
            writer.WriteValueSafe((byte)island);
            writer.WriteValueSafe(local);
            net.CustomMessagingManager.SendNamedMessage(CargoMessage, client, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>
    /// Dropped if the session differs, the island is out of range, or a later drop of that object
    /// was already seen.
    /// </summary>
    private void ReceiveCargo(ulong sender, FastBufferReader reader) {
        if (!NetworkLive || net.IsServer || !receivedState || sender != NetworkManager.ServerClientId ||
            reader.Length - reader.Position != CargoBytes) return;
        reader.ReadValueSafe(out ulong liveSession);
        reader.ReadValueSafe(out ulong networkId);
        reader.ReadValueSafe(out double captured);
        reader.ReadValueSafe(out byte island);
        reader.ReadValueSafe(out Vector3 floor);
        if (liveSession != Session || island >= flights.Length || lastNativeDrop.TryGetValue(networkId, out var nativeDrop) && nativeDrop >= captured) return;
        pendingCargo[networkId] = new CargoPose(island, floor, captured);
    }

    /// <summary>
    /// Waits up to 8 s for each object to spawn and become loose. It drops non-grabbables and skips
    /// poses made out of date by a later drop, then places the item and sets both floor positions.
    /// </summary>
    private void ApplyPendingCargo() {
        if (pendingCargo.Count == 0) return;
        foreach (var pending in pendingCargo.ToArray()) {
            var pose = pending.Value;
            if (Time.unscaledTime >= pose.Until) {
                pendingCargo.Remove(pending.Key);
                DeepPlugin.Log.LogDebug($"深巨星散货 · 迟加入时未等到物体 {pending.Key}。");
                continue;
            }
            if (!net.SpawnManager.SpawnedObjects.TryGetValue(pending.Key, out var spawned)) continue;
            if (!spawned.TryGetComponent(out GrabbableObject item)) {
                pendingCargo.Remove(pending.Key);
                continue;
            }
            if (!IsLooseCargo(item)) continue;
            pendingCargo.Remove(pending.Key);
            if (lastNativeDrop.TryGetValue(pending.Key, out var nativeDrop) && nativeDrop >= pose.Captured) continue;
            var world = terrain.FlightIsland(pose.Island).TransformPoint(pose.Floor);
            var localFloor = item.transform.parent.InverseTransformPoint(world);
            item.transform.localPosition = localFloor;
            item.startFallingPosition = item.targetFloorPosition = localFloor;
        }
    }

    /// <summary>
    /// Per-island lift state. Start is the server time where lift elapsed is 0, or -1 when idle.
    /// Height is the last applied island offset, and Ashore holds the clients that reported clear
    /// for the current DrainId.
    /// </summary>
    private sealed class IslandFlight {
        internal readonly int Island;
        internal DeepLandingSplash Splash;
        internal DeepWaterImpact Impact;
        internal int DrainId;
        internal int WeatherRoute;
        internal bool Draining;
        internal bool Clear;
        internal bool AcknowledgedClear;
        internal bool WaitingAfterContact;
        internal float Height;
        internal readonly DeepLiftRider Rider = new();
        internal readonly HashSet<ulong> Ashore = [];
        internal double Start = -1d;
        internal double LastElapsed = -1d;
        internal double DrainStarted = -1d;
        internal double ContactAt = -1d;
        /// <summary>
        /// -1 never equals a real DrainId, so a client always reports on its first drain.
        /// </summary>
        internal int AcknowledgedDrain = -1;
        internal string Phase = "";

        internal IslandFlight(int island) {
            Island = island;
        }

        internal bool Busy => Draining || Start >= 0d;

        internal bool WeatherDrain => Draining && ContactAt >= 0d;

        internal string Name => Island != 0 ? $"岛 {Island}" : "降落岛";

        /// <summary>
        /// Resets only drain fields. Start, Height and DrainId are left as they are.
        /// </summary>
        internal void ClearDrain() {
            Draining = Clear = WaitingAfterContact = false;
            ContactAt = DrainStarted = -1d;
            Ashore.Clear();
        }
    }

    /// <summary>
    /// Route 0 marks an empty slot. Start is server time, LastAge the last ticked age (-1 before
    /// the first tick), and PreparedVisits holds one bit per handled route visit.
    /// </summary>
    private sealed class ActiveTornado {
        internal int Route;
        internal int PreparedVisits;
        internal bool LocalHit;
        internal DeepWaterTornadoVisual Visual;
        internal double Start = -1d;
        internal double LastAge = -1d;

        internal void Set(int route, double start) {
            // Identical route and start are a no-op, so repeated snapshots keep LocalHit and
            // PreparedVisits.
            if (Route == route && Start == start) return;
            Visual?.SetVisible(false);
            Route = route;
            Start = start;
            LastAge = -1d;
            PreparedVisits = 0;
            LocalHit = false;
        }
    }

    /// <summary>
    /// Until is fixed 8 s of unscaled time after the pose is received.
    /// </summary>
    private readonly struct CargoPose {
        internal readonly int Island;
        internal readonly Vector3 Floor;
        internal readonly double Captured;
        internal readonly float Until;

        internal CargoPose(int island, Vector3 floor, double captured) {
            Island = island;
            Floor = floor;
            Captured = captured;
            Until = Time.unscaledTime + 8f;
        }
    }
}
