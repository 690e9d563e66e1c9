/*
 * Moves the MouthDogAI in one spawn slot between four islands through ring transit lanes, and
 * patches the dog's vanilla methods so they yield while the dog is being moved. Most entry points
 * first call Adopt, which binds to or resets for the slot's current dog and only goes on for the
 * owner. Tick picks a target island from a test order, a followed player, a heard noise or a timed
 * tour. It finds the first lane by breadth-first search and walks the dog to the ring mouth. Board
 * then disables the NavMeshAgent, TickCrossing animates the crossing, and landing or riding a
 * flying island ends in navigation recovery, which reattaches the agent before the crossing
 * completes. The Harmony patches feed noises and their player sources in through DetectNoise and
 * EnrageDogOnLocalClient, and they suppress Update, search, lunges and bites while the state
 * controls the dog.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
namespace GiantsDeep;

internal sealed class DeepDogTravelState {
    /// <summary>
    /// Horizontal unit directions, each tried 1.4 m from the dog, when the dog's own spot cannot be
    /// reattached to the NavMesh.
    /// </summary>
    static readonly Vector3[] RecoveryOffsets = {
        Vector3.right, Vector3.left, Vector3.forward, Vector3.back
    };
    /// <summary>
    /// Accessors that reach private MouthDogAI and EnemyAI members by name; each is bound once,
    /// when the type initialises.
    /// </summary>
    static readonly AccessTools.FieldRef<MouthDogAI, bool> InLunge =
        AccessTools.FieldRefAccess<MouthDogAI, bool>("inLunge");
    static readonly AccessTools.FieldRef<MouthDogAI, bool> InKill =
        AccessTools.FieldRefAccess<MouthDogAI, bool>("inKillAnimation");
    static readonly AccessTools.FieldRef<MouthDogAI, bool> Cowering =
        AccessTools.FieldRefAccess<MouthDogAI, bool>("coweringOnFloor");
    static readonly AccessTools.FieldRef<MouthDogAI, Vector3> PreviousPosition =
        AccessTools.FieldRefAccess<MouthDogAI, Vector3>("previousPosition");
    /// <summary>
    /// Open-instance delegate: its first argument is the enemy the rotation RPC is invoked on.
    /// </summary>
    static readonly Action<EnemyAI, short> SendRotation = AccessTools.MethodDelegate<
        Action<EnemyAI, short>>(AccessTools.Method(typeof(EnemyAI),
        nameof(EnemyAI.UpdateEnemyRotationClientRpc)));
    static readonly Action<MouthDogAI, Vector3, float, bool, bool> Enrage = AccessTools.MethodDelegate<
        Action<MouthDogAI, Vector3, float, bool, bool>>(AccessTools.Method(typeof(MouthDogAI),
        "EnrageDogOnLocalClient"));
    static readonly Action<MouthDogAI> EnterLunge = AccessTools.MethodDelegate<Action<MouthDogAI>>(
        AccessTools.Method(typeof(MouthDogAI), "EnterLunge"));
    /// <summary>
    /// Island indices follow islandRoots: 0 landing, 1 main, 2 Island1, 3 observation. HearMemory
    /// and BoardingHearingWindow are in seconds.
    /// </summary>
    const int MainIsland = 1, HearMemory = 30, BoardingHearingWindow = 6;
    /// <summary>
    /// FootstepNoise and VoiceNoise are the noise IDs that get a player source. GroundMask is the
    /// layer mask for the fallback ground raycast.
    /// </summary>
    const int GroundMask = 256, FootstepNoise = 6, VoiceNoise = 75;
    const float TravelReportInterval = 5f;
    const float RecoveryInterval = 0.5f;
    readonly DeepTerrain terrain;
    readonly int slot;
    readonly Transform[] islandRoots;
    /// <summary>
    /// One (Source, Target) island pair per bridge. Bridge b has two directed lanes: 2b from Source
    /// to Target and 2b+1 back, so lane 5 crosses bridge 2 from Target to Source.
    /// </summary>
    readonly (int Source, int Target)[] bridges;
    MouthDogAI dog;
    /// <summary>
    /// -1 means unset in every island and lane field. heardIsland is the island of the last
    /// accepted noise, tourIsland is the patrol destination, and testBridge is a pending debug
    /// order.
    /// </summary>
    int heardIsland = -1, tourIsland = -1, testBridge = -1;
    /// <summary>
    /// approachLane is set while walking to a ring mouth, crossingLane while on the ring, and
    /// ridingIsland while carried by a flying island. recoveryIsland and recoveryLane are set while
    /// waiting to rejoin the NavMesh after either.
    /// </summary>
    int approachLane = -1, crossingLane = -1, ridingIsland = -1, recoveryIsland = -1, recoveryLane = -1;
    int followLane = -1;
    /// <summary>
    /// Island where heardPlayer was last heard on the dog's own island; FollowBoarding compares it,
    /// and heardPlayerAt, against the boarding lane.
    /// </summary>
    int heardPlayerIsland = -1;
    /// <summary>
    /// All times are in unscaled seconds, taken from Now.
    /// </summary>
    float hearUntil, nextTour, nextPlan, approachUntil, crossingElapsed, crossingDuration, nextSync, nextRecovery;
    float heardPlayerAt, followUntil;
    float nextTravelReport;
    Vector3 approachPoint, crossingStart, crossingEnd, heardPoint, heardGuess;
    /// <summary>
    /// noiseSource holds a value only while the DetectNoise patch runs; outside that call it holds
    /// whatever the finalizer restored.
    /// </summary>
    PlayerControllerB noiseSource, heardPlayer;
    PlayerControllerB followingPlayer;
    /// <summary>
    /// Path buffer reused for the reachability check in TryFindRingGround.
    /// </summary>
    readonly NavMeshPath approachPath = new();

    /// <summary>
    /// An island's index is its position in islandRoots; each bridge's endpoints are read from the
    /// terrain once.
    /// </summary>
    internal DeepDogTravelState(DeepTerrain terrain, int slot) {
        this.terrain = terrain;
        this.slot = slot;
        islandRoots = new[] {
            terrain.LandingIsland, terrain.MainIsland, terrain.Island1, terrain.ObservationIsland
        };
        bridges = new (int, int)[terrain.BridgeCount];
        for (var bridge = 0; bridge < bridges.Length; bridge++)
            bridges[bridge] = terrain.DogBridgeIslands(bridge);
    }

    /// <summary>
    /// Suspended states have the agent disabled and the transform driven here. Controlled also
    /// covers the walk to a ring mouth, when the vanilla search is blocked.
    /// </summary>
    bool MovementSuspended => crossingLane >= 0 || ridingIsland >= 0 || recoveryIsland >= 0;
    bool Controlled => MovementSuspended || approachLane >= 0;
    static float Now => Time.unscaledTime;

    /// <summary>
    /// An island may not take off while the dog crosses a lane whose bridge (lane / 2) touches it.
    /// </summary>
    internal bool BlocksTakeoff(int island) =>
        Adopt() && crossingLane >= 0 && terrain.BridgeTouchesIsland(crossingLane / 2, island);
    internal bool IsCarrying(MouthDogAI candidate) => dog == candidate && MovementSuspended;
    /// <summary>
    /// Makes the dog follow a player who enters a directed lane. This needs that player heard on
    /// the lane's origin within the last 6 s, with the dog standing on that island. A later call
    /// for the same player on another lane redirects the follow; a call for another player, or for
    /// the same lane, is ignored.
    /// </summary>
    internal void FollowBoarding(PlayerControllerB player, int directedLane,
        DeepRingTransit.Route[] routes) {
        if (player == null || directedLane < 0 || directedLane >= bridges.Length * 2
            || directedLane >= routes.Length || !Adopt() || MovementSuspended || testBridge >= 0
            || heardPlayer != player || Now - heardPlayerAt > BoardingHearingWindow) return;
        var origin = LaneSource(directedLane);
        if (heardPlayerIsland != origin || FindIsland(dog.transform.position) != origin) return;
        if (followLane >= 0 && (followingPlayer != player || followLane == directedLane)) return;
        // An approach to another lane is cancelled; an approach already heading to this lane keeps
        // its path.
        if (approachLane >= 0 && approachLane != directedLane) StopApproach();
        followLane = directedLane;
        followingPlayer = player;
        heardIsland = LaneTarget(directedLane);
        // Recovery after landing steers toward heardGuess/heardPoint on heardIsland, so setting
        // both to the lane's end landing moves the dog on from there.
        heardPoint = heardGuess = routes[directedLane].EndLanding;
        // Both expire 30 s later; Tick ends the follow sooner if the player dies or stops being
        // controlled.
        followUntil = hearUntil = Now + HearMemory;
        tourIsland = -1;
        // Plans on the next Tick instead of waiting out the one-second planning interval.
        nextPlan = Now;
        DeepPlugin.Log.LogInfo($"无眼狗 · 跟随已听到的玩家 {player.actualClientId} · 通道 {followLane / 2 + 1} · 岛 {origin} → {heardIsland} · 狗 #{slot + 1}。");
    }
    /// <summary>
    /// Orders a debug crossing of one bridge. Only lane 2b is checked for Admits here; Tick later
    /// picks the direction from the end the dog stands on. feedback carries a message to the caller
    /// on both outcomes.
    /// </summary>
    internal bool TryTestRing(int bridge, DeepRingTransit.Route[] routes, out string feedback) {
        if (bridge < 0 || bridge >= bridges.Length || MovementSuspended || testBridge >= 0
            || BusyWithAttack() || !routes[bridge * 2].Admits || FindIsland(dog.transform.position) < 0) {
            feedback = "狗或指定牵引环暂时不可用。等狗脱离攻击、环口复亮后再试。";
            return false;
        }
        StopApproach();
        // Ends the follow's hearing memory too, because FollowBoarding set it to the follow's
        // landing.
        if (followLane >= 0) hearUntil = 0;
        ClearBoardingFollow();
        testBridge = bridge;
        nextPlan = Now;
        feedback = $"无眼狗 #{slot + 1} · 已下达通道 {bridge + 1} 试走指令。";
        return true;
    }
    /// <summary>
    /// Order matters. A crossing, island ride or recovery owns the dog and returns before any
    /// planning. The follow expiry is checked before the leaving and attack checks, so it still
    /// runs while the dog is busy.
    /// </summary>
    internal void Tick(DeepRingTransit.Route[] routes, bool leaving) {
        if (!Adopt()) return;
        if (crossingLane >= 0) { TickCrossing(); return; }
        if (ridingIsland >= 0) return;
        if (recoveryIsland >= 0) {
            if (Now >= nextRecovery) TryResumeNavigation();
            return;
        }
        // A follow ends when leaving starts, after its 30 s, or when the player is gone, dead or
        // no longer controlled; its hearing memory goes with it.
        if (followLane >= 0 && (leaving || Now >= followUntil
            || followingPlayer == null || !followingPlayer.isPlayerControlled
            || followingPlayer.isPlayerDead)) {
            if (approachLane == followLane) StopApproach();
            ClearBoardingFollow();
            hearUntil = 0;
        }
        // While the dog is busy attacking, only the approach flag is cleared and the agent path is
        // left as is; leaving also resets the path and drops any test order.
        if (leaving || BusyWithAttack()) {
            if (leaving) { StopApproach(); testBridge = -1; } else approachLane = -1;
            return;
        }
        var island = FindIsland(dog.transform.position);
        // Planning needs a known island and a usable agent. The rate-limited note is logged only
        // when a follow or a live noise made travel expected.
        if (island < 0 || !dog.agent.enabled || !dog.agent.isOnNavMesh) {
            if (followLane >= 0 || heardIsland >= 0 && Now < hearUntil)
                ReportTravelProblem("狗所在岸台或导航网格未识别。");
            return;
        }
        var target = GetTarget(island);
        // An approach is abandoned when no target remains, the lane stops admitting, or the 35 s
        // set by BeginApproach run out.
        if (approachLane >= 0) {
            if (target < 0 || !routes[approachLane].Admits || Now >= approachUntil) {
                var timed = Now >= approachUntil;
                StopApproach();
                // A follow keeps its state and tries again at the next plan.
                if (followLane >= 0) {
                    if (timed) ReportTravelProblem("未能走到追踪中的环口，将重试。");
                    return;
                }
                // A timeout outside a follow drops the noise, tour and test order, and it holds
                // off tours for 20 s.
                if (timed) {
                    DeepPlugin.Log.LogInfo($"无眼狗 · 未能走到环口，恢复岛上寻路 · 狗 #{slot + 1}。");
                    hearUntil = 0;
                    tourIsland = testBridge = -1;
                    nextTour = Now + 20;
                }
                return;
            }
            // Boarding starts within 0.55 m of the approach point; the distances are compared
            // squared.
            if ((dog.transform.position - approachPoint).sqrMagnitude <= 0.55f * 0.55f)
                Board(approachLane, routes[approachLane]);
            return;
        }
        // Replanning runs at most once a second.
        if (target < 0 || Now < nextPlan) return;
        nextPlan = Now + 1f;
        // A test order uses the bridge in the direction that leaves the dog's island: lane 2b from
        // Source, 2b+1 from Target. From any other island GetTarget returns the bridge's Source,
        // so FindLane walks there first.
        if (testBridge >= 0 && (island == bridges[testBridge].Source
            || island == bridges[testBridge].Target)) {
            BeginApproach(testBridge * 2 + (island == bridges[testBridge].Source ? 0 : 1), routes);
            return;
        }
        // A follow only starts from its lane's origin island; from anywhere else it logs and waits
        // to expire.
        if (followLane >= 0) {
            if (island == LaneSource(followLane))
                BeginApproach(followLane, routes);
            else ReportTravelProblem("狗已离开追踪路线的起始岛。");
            return;
        }
        // Takes the first hop of the shortest open route. Multi-hop trips plan again after each
        // landing.
        var lane = FindLane(island, target, routes);
        if (lane >= 0) {
            BeginApproach(lane, routes);
            return;
        }
        if (Now < hearUntil)
            ReportTravelProblem($"岛 {island} → {target} 暂无开放的牵引通道。");
    }
    /// <summary>
    /// Binds to the dog in this slot. Losing the dog or its ownership clears all movement and
    /// follow state and returns false; heard, tour and test state are kept. A new dog resets
    /// everything and waits 65 to 105 s before its first tour.
    /// </summary>
    internal bool Adopt() {
        var current = DeepDogSpawn.DogAt(slot);
        if (current == null || current.isEnemyDead || !current.IsOwner) {
            dog = null;
            approachLane = crossingLane = ridingIsland = recoveryIsland = recoveryLane = -1;
            ClearBoardingFollow();
            heardPlayer = null;
            return false;
        }
        if (dog == current) return true;
        dog = current;
        heardIsland = tourIsland = testBridge = approachLane = crossingLane = ridingIsland = -1;
        recoveryIsland = recoveryLane = -1;
        ClearBoardingFollow();
        heardPlayer = null;
        hearUntil = nextPlan = 0;
        nextTour = Now + UnityEngine.Random.Range(65f, 105f);
        return true;
    }
    /// <summary>
    /// A stun timer above zero, a lunge, a kill animation or cowering all count as busy.
    /// </summary>
    bool BusyWithAttack() => dog.stunNormalizedTimer > 0 || InLunge(dog) || InKill(dog) || Cowering(dog);
    /// <summary>
    /// Returns the island to head for, or -1 to stay. The order is: test order, then follow, then a
    /// noise heard within 30 s on another island (the same island gives -1). After that comes, only
    /// in behaviour state 0, a pending tour. When the tour timer runs out the dog first returns to
    /// the main island, and from there Random.Range(0, 3) picks 0 as island 0, 1 as island 2 and 2
    /// as island 3, so the main island is never a tour target.
    /// </summary>
    int GetTarget(int island) {
        if (testBridge >= 0) return bridges[testBridge].Source;
        if (followLane >= 0) return LaneTarget(followLane);
        if (Now < hearUntil) return heardIsland != island ? heardIsland : -1;
        if (dog.currentBehaviourStateIndex != 0) return -1;
        if (tourIsland >= 0) return tourIsland;
        if (Now < nextTour) return -1;
        if (island != MainIsland) return MainIsland;
        var random = UnityEngine.Random.Range(0, 3);
        tourIsland = random == 0 ? 0 : random + 1;
        return tourIsland;
    }
    /// <summary>
    /// Breadth-first search over the four islands, using only lanes that admit right now. first[i]
    /// holds the lane leaving source on the path that first reached i (-2 marks source), so the
    /// result is the first hop of a shortest route. Example: source 0, target 3, bridges 0:(0,1)
    /// and 1:(1,3): island 1 is reached by lane 0, and island 3 by lane 2 inherits first[1], so 0
    /// is returned. Returns -1 when the target is unreachable or equals source.
    /// </summary>
    int FindLane(int source, int target, DeepRingTransit.Route[] routes) {
        var queue = new int[4];
        var first = new int[4] { -1, -1, -1, -1 };
        var count = 1;
        first[source] = -2;
        queue[0] = source;
        for (var read = 0; read < count; read++) {
            var island = queue[read];
            for (var bridge = 0; bridge < bridges.Length; bridge++) {
                var edge = bridges[bridge];
                var next = island == edge.Source ? edge.Target : island == edge.Target ? edge.Source : -1;
                if (next < 0 || first[next] != -1) continue;
                var lane = bridge * 2 + (island == edge.Source ? 0 : 1);
                if (!routes[lane].Admits) continue;
                first[next] = read == 0 ? lane : first[island];
                if (next == target) return first[next];
                queue[count++] = next;
            }
        }
        return -1;
    }
    /// <summary>
    /// Starts the walk to a lane's ring mouth. The mouth must be on the origin island with a
    /// complete path; the end point only needs ground on the target island. Either failure drops
    /// the test order. On success the vanilla search stops and the dog has 35 s to arrive.
    /// </summary>
    void BeginApproach(int lane, DeepRingTransit.Route[] routes) {
        var route = routes[lane];
        if (!route.Admits) {
            if (followLane == lane) ReportTravelProblem($"通道 {lane / 2 + 1} 暂停，等待复亮。");
            return;
        }
        var origin = LaneSource(lane);
        var target = LaneTarget(lane);
        // 60% of the way from StartLanding to Start: with 10 m between them, the search begins 6 m
        // from the landing, 4 m short of the ring.
        var start = Vector3.Lerp(route.StartLanding, route.Start, 0.6f);
        if (!TryFindRingGround(
            start, route.StartLanding - route.Start, origin, true, out var ground)
            || !TryFindRingGround(
                route.EndLanding, route.EndLanding - route.End, target, false, out var end)) {
            if (testBridge >= 0) DeepPlugin.Log.LogWarning($"无眼狗 · 通道 {lane / 2 + 1} 未找到可走的环口或落脚点 · 狗 #{slot + 1}。");
            else ReportTravelProblem($"通道 {lane / 2 + 1} · 岛 {origin} → {target} 未找到可走的环口或落脚点。");
            testBridge = -1;
            return;
        }
        if (!dog.SetDestinationToPosition(ground)) { ReportTravelProblem($"通道 {lane / 2 + 1} 的原版环口寻路失败。"); return; }
        dog.StopSearch(dog.roamPlanet);
        approachLane = lane;
        approachPoint = ground;
        // crossingEnd is fixed here; Board measures the crossing from wherever the dog actually
        // stops.
        crossingEnd = end;
        approachUntil = Now + 35;
        var purpose = testBridge >= 0 ? "DEBUG" : followLane == lane ? "跟人过环" : Now < hearUntil ? "追声" : "巡逻";
        DeepPlugin.Log.LogInfo($"无眼狗 · {purpose}前往牵引通道 {lane / 2 + 1} · 岛 {origin} → {target} · 狗 #{slot + 1}。");
    }
    /// <summary>
    /// Even lanes run Source to Target, odd lanes the reverse.
    /// </summary>
    int LaneSource(int lane) => lane % 2 == 0 ? bridges[lane / 2].Source : bridges[lane / 2].Target;
    int LaneTarget(int lane) => lane % 2 == 0 ? bridges[lane / 2].Target : bridges[lane / 2].Source;
    void ClearBoardingFollow() {
        followLane = -1;
        followingPlayer = null;
    }
    /// <summary>
    /// Tries the preferred point, then 1.1, 2.2 and 3.3 m further along the horizontal inland
    /// direction. Each try is snapped to the NavMesh within 1.6 m and must lie on the given island.
    /// needsPath also requires a complete agent path. A vertical or zero inland vector normalises
    /// to zero, so all tries use the same point.
    /// </summary>
    bool TryFindRingGround(Vector3 preferred, Vector3 inland, int island, bool needsPath,
        out Vector3 grounded) {
        var inward = Vector3.ProjectOnPlane(inland, Vector3.up).normalized;
        for (var step = 0; step <= 3; step++) {
            if (!TryGround(preferred + inward * (step * 1.1f), island, out grounded, 1.6f)) continue;
            if (!needsPath || dog.agent.CalculatePath(grounded, approachPath)
                && approachPath.status == NavMeshPathStatus.PathComplete) return true;
        }
        grounded = default;
        return false;
    }
    /// <summary>
    /// Asks the terrain first. Otherwise it casts down from 0.45 m above the point for 1.65 m, so
    /// ground up to 1.2 m below counts, and maps the hit collider to the island root it sits under.
    /// -1 means no island.
    /// </summary>
    int FindIsland(Vector3 point) {
        var owner = terrain.DogIslandAt(point);
        if (owner >= 0) return owner;
        if (!Physics.Raycast(point + Vector3.up * 0.45f, Vector3.down, out var hit,
            1.65f, GroundMask, QueryTriggerInteraction.Ignore)) return -1;
        for (var island = 0; island < islandRoots.Length; island++)
            if (hit.collider.transform.IsChildOf(islandRoots[island])) return island;
        return -1;
    }
    /// <summary>
    /// Restricts NavMesh sampling to the dog agent's type and area mask.
    /// </summary>
    NavMeshQueryFilter NavigationFilter => new() {
        agentTypeID = dog.agent.agentTypeID, areaMask = dog.agent.areaMask
    };
    /// <summary>
    /// Snaps the point to the NavMesh within sampleRadius and succeeds only if the snapped point
    /// belongs to the island; grounded is written even on failure.
    /// </summary>
    bool TryGround(Vector3 point, int island, out Vector3 grounded,
        float sampleRadius = 1.6f) {
        var sampled = NavMesh.SamplePosition(point, out var hit, sampleRadius, NavigationFilter);
        grounded = hit.position;
        return sampled && FindIsland(grounded) == island;
    }
    /// <summary>
    /// One 5 s limit is shared by all reasons, so other reasons in that window are dropped, not
    /// queued.
    /// </summary>
    void ReportTravelProblem(string reason) {
        if (Now < nextTravelReport) return;
        nextTravelReport = Now + TravelReportInterval;
        DeepPlugin.Log.LogDebug($"无眼狗 #{slot + 1} · {reason}");
    }
    /// <summary>
    /// Does nothing unless an approach is active; it also points the AI destination at the dog's
    /// own position.
    /// </summary>
    void StopApproach() {
        if (approachLane < 0) return;
        approachLane = -1;
        if (dog.agent.enabled && dog.agent.isOnNavMesh) dog.agent.ResetPath();
        dog.SetDestinationToPosition(dog.transform.position, false);
    }
    /// <summary>
    /// Hands the dog from the NavMesh to scripted motion. The duration comes from the actual
    /// distance to crossingEnd. The facing yaw is sent as whole degrees in a short.
    /// </summary>
    void Board(int lane, DeepRingTransit.Route route) {
        approachLane = -1;
        crossingLane = lane;
        crossingStart = dog.transform.position;
        crossingElapsed = 0;
        crossingDuration = DeepRingPath.CrossingSeconds(Vector3.Distance(crossingStart, crossingEnd));
        dog.agent.ResetPath();
        dog.agent.enabled = false;
        var facing = Vector3.ProjectOnPlane(route.End - route.Start, Vector3.up);
        dog.transform.rotation = Quaternion.LookRotation(facing, Vector3.up);
        SendRotation(dog, (short)dog.transform.eulerAngles.y);
        DeepPlugin.Log.LogInfo($"无眼狗 · 通道 {lane / 2 + 1} 登乘 · 约 {crossingDuration:0.0} 秒 · 狗 #{slot + 1}。");
    }
    /// <summary>
    /// Each frame adds at most 0.25 s, so a hitch cannot jump the dog far along the path. The
    /// animator speed is the squared step, capped at 1, over a quarter of the frame time: a 0.01 m²
    /// step at 0.02 s gives 0.01 / 0.005 = 2. Positions go to clients at most every 0.08 s.
    /// </summary>
    void TickCrossing() {
        crossingElapsed += Mathf.Min(Time.deltaTime, 0.25f);
        var animationPosition = DeepRingPath.Sample(crossingStart, crossingEnd,
            Mathf.Clamp01(crossingElapsed / crossingDuration));
        var moved = (animationPosition - dog.transform.position).sqrMagnitude;
        dog.transform.position = animationPosition;
        dog.creatureAnimator.SetFloat("speedMultiplier", Mathf.Clamp01(moved)
            / Mathf.Max(0.001f, Time.deltaTime / 4));
        if (crossingElapsed < crossingDuration) { Sync(false); return; }
        var finished = crossingLane;
        var landing = LaneTarget(finished);
        crossingLane = -1;
        // The finished lane travels into recovery, so CompleteCrossing only runs once the dog is
        // back on the NavMesh.
        BeginNavigationRecovery(landing, finished);
    }
    /// <summary>
    /// Reaching the tour island ends the tour and sets the next one 12 to 20 s out, which sends the
    /// dog back to the main island. Reaching the main island with no tour waits 65 to 105 s.
    /// </summary>
    void CompleteCrossing(int island, int lane) {
        if (testBridge == lane / 2) testBridge = -1;
        if (followLane == lane) ClearBoardingFollow();
        if (island == tourIsland) {
            tourIsland = -1;
            nextTour = Now + UnityEngine.Random.Range(12f, 20f);
        } else if (island == MainIsland && tourIsland < 0) {
            nextTour = Now + UnityEngine.Random.Range(65f, 105f);
        }
        DeepPlugin.Log.LogInfo($"无眼狗 · 通道 {lane / 2 + 1} 到岸 · 岛 {island} · 狗 #{slot + 1}。");
    }
    /// <summary>
    /// flight maps to islands as tours do: 0 to 0, others to flight + 1. Riding starts when the
    /// island is above rest and the dog stands on it or is recovering onto it. The dog then rises
    /// by each delta, and once height is back to about zero it recovers onto the island, passing
    /// recoveryLane so an interrupted landing still completes.
    /// </summary>
    internal void CarryWithIsland(int flight, float delta, float height) {
        if (!Adopt() || crossingLane >= 0) return;
        var island = flight == 0 ? 0 : flight + 1;
        if (ridingIsland < 0 && height > 0 && (recoveryIsland == island
            || FindIsland(dog.transform.position) == island)) {
            StopApproach();
            dog.StopSearch(dog.roamPlanet);
            ridingIsland = island;
            dog.agent.enabled = false;
            dog.creatureAnimator.SetFloat("speedMultiplier", 0f);
            DeepPlugin.Log.LogInfo($"无眼狗 · 随岛 {island} 升空 · 狗 #{slot + 1}。");
        }
        if (ridingIsland != island) return;
        dog.transform.position += Vector3.up * delta;
        if (height <= 0.0001f) {
            ridingIsland = -1;
            BeginNavigationRecovery(island, recoveryLane);
        } else Sync(false);
    }
    /// <summary>
    /// If the first reattach fails, Tick retries every 0.5 s while recoveryIsland stays set.
    /// </summary>
    void BeginNavigationRecovery(int island, int lane) {
        recoveryIsland = island;
        recoveryLane = lane;
        if (TryResumeNavigation()) return;
        DeepPlugin.Log.LogWarning($"无眼狗 · 岛 {island} 未能恢复寻路，等待同岛导航落脚点 · {dog.transform.position} · 狗 #{slot + 1}。");
    }
    /// <summary>
    /// Tries the dog's own spot, then four spots 1.4 m away. On success the patrol nodes become the
    /// landing island's. The dog then goes on toward a still-live noise on that island (guess
    /// first, then the heard point) or holds position, and its position is pushed to clients at
    /// once.
    /// </summary>
    bool TryResumeNavigation() {
        nextRecovery = Now + RecoveryInterval;
        var origin = dog.transform.position;
        var attached = TryReattach(origin);
        for (var offset = 0; !attached && offset < RecoveryOffsets.Length; offset++)
            attached = TryReattach(origin + RecoveryOffsets[offset] * 1.4f);
        if (!attached) return false;
        var island = recoveryIsland;
        var lane = recoveryLane;
        recoveryIsland = recoveryLane = -1;
        dog.allAINodes = DeepDogSpawn.PatrolNodes(island);
        Vector3 preserved;
        if (island == heardIsland && Now < hearUntil && (TryGround(
            heardGuess, island, out preserved) || TryGround(heardPoint, island, out preserved)))
            dog.SetDestinationToPosition(preserved);
        else dog.SetDestinationToPosition(dog.transform.position, false);
        // previousPosition is moved to the landing spot so it no longer holds a position from
        // before the crossing.
        PreviousPosition(dog) = dog.transform.position;
        Sync(true);
        if (lane >= 0) CompleteCrossing(island, lane);
        else DeepPlugin.Log.LogInfo($"无眼狗 · 岛 {island} 落稳，恢复寻路 · 狗 #{slot + 1}。");
        return true;
    }
    /// <summary>
    /// Tentatively moves the dog and enables the agent. If the warp fails, the agent ends off the
    /// NavMesh, or the dog lands on another island, both the agent state and the position are
    /// restored. The 0.75 m radius is tighter than the other samples.
    /// </summary>
    bool TryReattach(Vector3 candidate) {
        if (!TryGround(candidate, recoveryIsland, out var grounded, 0.75f)) return false;
        var previous = dog.transform.position;
        dog.transform.position = grounded;
        dog.agent.enabled = true;
        if (dog.agent.Warp(grounded) && dog.agent.isOnNavMesh
            && FindIsland(dog.transform.position) == recoveryIsland) return true;
        dog.agent.enabled = false;
        dog.transform.position = previous;
        return false;
    }
    /// <summary>
    /// updatePositionThreshold is zero for the duration of the sync call and restored even if it
    /// throws. Unforced calls run at most once per 0.08 s.
    /// </summary>
    void Sync(bool force) {
        if (!force && Now < nextSync) return;
        nextSync = Now + 0.08f;
        var threshold = dog.updatePositionThreshold;
        dog.updatePositionThreshold = 0;
        try { dog.SyncPositionToClients(); }
        finally { dog.updatePositionThreshold = threshold; }
    }
    /// <summary>
    /// Gets the position a noise enraged the dog toward, plus the vanilla guess, and ignores both
    /// during a test order. The island comes from the target, else from the NavMesh within 1.8 m of
    /// it, else from the guess if the guess lies within 2 m. During a follow, only the followed
    /// player heard on the lane's target refreshes memory.
    /// </summary>
    void Heard(Vector3 target, Vector3 guess) {
        if (testBridge >= 0) return;
        var island = FindIsland(target);
        if (island < 0 && NavMesh.SamplePosition(
            target, out var nearby, 1.8f, NavigationFilter)) island = FindIsland(nearby.position);
        if (island < 0 && (guess - target).sqrMagnitude <= 2f * 2f) island = FindIsland(guess);
        if (island < 0) {
            ReportTravelProblem("接受了声音，但没有找到声音附近的岸台。");
            return;
        }
        // A noise on the dog's own island records its source for FollowBoarding.
        if (island == FindIsland(dog.transform.position))
            (heardPlayer, heardPlayerIsland, heardPlayerAt) = (noiseSource, island, Now);
        if (followLane >= 0) {
            if (noiseSource == followingPlayer && island == LaneTarget(followLane)) {
                heardPoint = target;
                heardGuess = guess;
                hearUntil = Now + HearMemory;
            }
            return;
        }
        // A noise on the dog's own island drops the ring approach and restores the destination the
        // AI already holds. A noise on a new island cancels the walk and replans at once.
        if (approachLane >= 0 && island == FindIsland(dog.transform.position)) {
            approachLane = -1;
            if (dog.moveTowardsDestination && dog.agent.enabled && dog.agent.isOnNavMesh)
                dog.agent.SetDestination(dog.destination);
        } else if (island != heardIsland) {
            StopApproach();
            nextPlan = Now;
        }
        heardPoint = target;
        heardGuess = guess;
        heardIsland = island;
        hearUntil = Now + HearMemory;
        tourIsland = -1;
    }
    /// <summary>
    /// Returns the single living, controlled player outside the factory within 0.75 m; no such
    /// player, or more than one, gives null.
    /// </summary>
    static PlayerControllerB FindNoiseSource(Vector3 position) {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) return null;
        PlayerControllerB result = null;
        foreach (var player in players) {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead
                || player.isInsideFactory || (player.transform.position - position).sqrMagnitude
                > 0.75f * 0.75f) continue;
            if (result != null) return null;
            result = player;
        }
        return result;
    }
    /// <summary>
    /// Handles a non-local player touching the owner's dog. Contact is skipped when the hangar
    /// doors are closed and exactly one of dog and player is in the ship, or when the player rides
    /// a vehicle with its back door shut. States below 2 enrage the dog toward the player; higher
    /// states turn the dog to face the player and start a lunge.
    /// </summary>
    void RemotePlayerContact(PlayerControllerB player) {
        var round = StartOfRound.Instance;
        if (MovementSuspended || dog.currentBehaviourStateIndex >= 3 || dog.isEnemyDead
            || !dog.ventAnimationFinished || dog.stunNormalizedTimer >= 0 || InKill(dog) || InLunge(dog)
            || !dog.PlayerIsTargetable(player) || round == null || player.gameplayCamera == null
                || round.hangarDoorsClosed && dog.isInsidePlayerShip != player.isInHangarShipRoom
                || player.physicsParent != null && player.physicsParent.TryGetComponent(
                    out VehicleController ship) && !ship.backDoorOpen) return;
        // Vector from 1 m above the dog to the camera; it must be within 3 m, with no collider or
        // room geometry on a line starting 0.5 m back from that point.
        var toPlayer = player.gameplayCamera.transform.position - dog.transform.position - Vector3.up;
        if (toPlayer.sqrMagnitude > 3f * 3f || Physics.Linecast(
            dog.transform.position + Vector3.up - toPlayer.normalized * 0.5f,
            player.gameplayCamera.transform.position, round.collidersAndRoomMask,
            QueryTriggerInteraction.Ignore)) return;
        StopApproach();
        if (dog.currentBehaviourStateIndex < 2) {
            Enrage(dog, player.transform.position, toPlayer.magnitude, false, true);
            return;
        }
        var facing = Vector3.ProjectOnPlane(toPlayer, Vector3.up);
        if (facing.sqrMagnitude < 0.001f) return;
        dog.transform.rotation = Quaternion.LookRotation(facing, Vector3.up);
        // inLunge is set before EnterLunge runs.
        InLunge(dog) = true;
        EnterLunge(dog);
    }
    /// <summary>
    /// Null if the round, its travel registry or the Find result is missing.
    /// </summary>
    static DeepDogTravelState For(MouthDogAI candidate) =>
        DeepRound.Current?.DogTravel?.Find(candidate);

    /// <summary>
    /// Skips the whole vanilla Update while the dog is crossing, riding or recovering.
    /// </summary>
    [HarmonyPatch(typeof(MouthDogAI), nameof(MouthDogAI.Update))]
    static class SuspendedMovement {
        static bool Prefix(MouthDogAI __instance) =>
            For(__instance)?.MovementSuspended != true;
        /// <summary>
        /// Looks for exactly one sequence that loads noisePositionGuess, calls Vector3.Distance and
        /// then loads 4. It replaces the call with LungeDistance and inserts ldarg.0 before it, so
        /// the dog becomes the third argument. No match, or several, leaves the method as it was.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions) {
            var sequence = new List<CodeInstruction>(instructions);
            var guessField = AccessTools.Field(
                typeof(MouthDogAI), "noisePositionGuess");
            var distance = AccessTools.Method(typeof(Vector3), nameof(Vector3.Distance));
            var match = -1;
            for (var index = 1; index + 1 < sequence.Count; index++) {
                if (sequence[index - 1].opcode != OpCodes.Ldfld
                    || !Equals(sequence[index - 1].operand, guessField)
                    || !sequence[index].Calls(distance)
                    || sequence[index + 1].opcode != OpCodes.Ldc_R4
                    || !Equals(sequence[index + 1].operand, 4f)) continue;
                if (match >= 0) {
                    DeepPlugin.Log.LogWarning("无眼狗 · 原版扑咬距离有多个匹配，保留原逻辑。");
                    return sequence;
                }
                match = index;
            }
            if (match < 0) {
                DeepPlugin.Log.LogWarning("无眼狗 · 未找到原版扑咬距离，保留原逻辑。");
                return sequence;
            }
            sequence[match].operand = AccessTools.Method(
                typeof(SuspendedMovement), nameof(LungeDistance));
            sequence.Insert(match, new CodeInstruction(OpCodes.Ldarg_0));
            return sequence;
        }
        /// <summary>
        /// While the dog is approaching or following, the result is positive infinity, which
        /// exceeds the 4 loaded right after; otherwise it is the real distance.
        /// </summary>
        static float LungeDistance(Vector3 position, Vector3 target, MouthDogAI candidate) {
            var state = For(candidate);
            return state == null || state.approachLane < 0 && state.followLane < 0
                ? Vector3.Distance(position, target) : float.PositiveInfinity;
        }
    }

    /// <summary>
    /// Blocks StartSearch only for a MouthDogAI whose state is Controlled; other enemies pass.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.StartSearch))]
    static class RingApproachSearch {
        static bool Prefix(EnemyAI __instance) => __instance is not MouthDogAI candidate
            || For(candidate)?.Controlled != true;
    }

    /// <summary>
    /// Labels a noise with a player for the length of DetectNoise. Footstep and voice IDs use a
    /// relayed player if there is one. Otherwise they use the local owning player within 0.75 m,
    /// and failing that a unique nearby player. Other IDs name nobody. The prior value is kept in
    /// __state and restored by the finalizer, even if DetectNoise throws.
    /// </summary>
    [HarmonyPatch(typeof(MouthDogAI), nameof(MouthDogAI.DetectNoise))]
    static class IdentifyPlayerNoise {
        /// <summary>
        /// First priority, so any later prefix already sees the label.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(MouthDogAI __instance, Vector3 noisePosition, int noiseID,
            out (DeepDogTravelState State, PlayerControllerB Source) __state) {
            var state = For(__instance);
            __state = default;
            if (state == null) return;
            __state = (state, state.noiseSource);
            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            state.noiseSource = (noiseID == FootstepNoise || noiseID == VoiceNoise)
                ? DeepDogNoise.RelayedPlayer ?? (localPlayer != null
                    && localPlayer.IsOwner && !localPlayer.isPlayerDead
                    && !localPlayer.isInsideFactory && (localPlayer.transform.position
                    - noisePosition).sqrMagnitude <= 0.75f * 0.75f
                    ? localPlayer : FindNoiseSource(noisePosition)) : null;
        }
        static void Finalizer(
            (DeepDogTravelState State, PlayerControllerB Source) __state) {
            if (__state.State != null) __state.State.noiseSource = __state.Source;
        }
    }

    /// <summary>
    /// The prefix captures the target argument before the call. The postfix passes it to Heard
    /// along with the guess field as it stands after the call.
    /// </summary>
    [HarmonyPatch(typeof(MouthDogAI), nameof(MouthDogAI.EnrageDogOnLocalClient))]
    static class HeardNoise {
        static void Prefix(Vector3 targetPosition, out Vector3 __state) {
            __state = targetPosition;
        }
        static void Postfix(MouthDogAI __instance, Vector3 __state,
            Vector3 ___noisePositionGuess) =>
            For(__instance)?.Heard(__state, ___noisePositionGuess);
    }

    /// <summary>
    /// While the dog approaches a ring, each AI interval starts with the ring mouth as its
    /// destination.
    /// </summary>
    [HarmonyPatch(typeof(MouthDogAI), nameof(MouthDogAI.DoAIInterval))]
    static class KeepRoute {
        static void Prefix(MouthDogAI __instance) {
            var state = For(__instance);
            if (state != null && state.approachLane >= 0)
                __instance.SetDestinationToPosition(state.approachPoint, false);
        }
    }

    /// <summary>
    /// Acts only on an active Deep level for spawned dogs. On non-owners the vanilla handler runs
    /// only if the owner is not client 0 or the dog is in state 3. On the owner, carried dogs
    /// ignore contact, and a non-local player goes through RemotePlayerContact before the vanilla
    /// handler runs.
    /// </summary>
    [HarmonyPatch(typeof(MouthDogAI), nameof(MouthDogAI.OnCollideWithPlayer))]
    static class DogContact {
        static bool Prefix(MouthDogAI __instance, Collider other) {
            if (!DeepLevel.IsActive || !__instance.IsSpawned) return true;
            if (!__instance.IsOwner) return __instance.OwnerClientId != 0
                || __instance.currentBehaviourStateIndex == 3;
            var state = For(__instance);
            if (state == null) return true;
            if (state.MovementSuspended) return false;
            if (other.GetComponent<PlayerControllerB>() is { } player
                && player != GameNetworkManager.Instance?.localPlayerController)
                state.RemotePlayerContact(player);
            return true;
        }
    }

    /// <summary>
    /// Replaces the single inKillAnimation load in KillPlayerServerRpc with a call on the dog
    /// reference the load would consume. On an active Deep level, a dead or carried dog then also
    /// reads as killing. Any other match count leaves the method unchanged and logs a warning.
    /// </summary>
    [HarmonyPatch(typeof(MouthDogAI), "KillPlayerServerRpc")]
    static class RejectCarriedBite {
        static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> original) {
            var instructions = new List<CodeInstruction>(original);
            var field = AccessTools.Field(typeof(MouthDogAI), "inKillAnimation");
            var matches = instructions.FindAll(code =>
                code.LoadsField(field));
            if (matches.Count == 1) {
                matches[0].opcode = OpCodes.Call;
                matches[0].operand = AccessTools.Method(
                    typeof(RejectCarriedBite), nameof(IsKillingOrCarried));
            } else DeepPlugin.Log?.LogWarning(
                $"深巨星无眼狗扑咬保护 · 原版调用匹配 {matches.Count}/1。");
            return instructions;
        }
        static bool IsKillingOrCarried(MouthDogAI dog) =>
            InKill(dog) || DeepLevel.IsActive && (dog.isEnemyDead
                || (For(dog)?.MovementSuspended ?? false));
    }

    /// <summary>
    /// On an active Deep level, a slotted dog may only pass ownership to client 0; other transfers
    /// are skipped. Other enemies and unslotted dogs pass through.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.ChangeOwnershipOfEnemy))]
    static class DogOwnership {
        static bool Prefix(EnemyAI __instance, ulong newOwnerClientId) =>
            __instance is not MouthDogAI { } dog || !DeepLevel.IsActive
            || DeepDogSpawn.SlotOf(dog) < 0 || newOwnerClientId == 0;
    }
}
