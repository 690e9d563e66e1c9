/*
 * Drives masked enemies owned by this client across the deep level's islands without their navmesh
 * agent: riding a ring lane toward a player on another island, being flung by a water tornado, or
 * being lifted with a rising island. Each enemy gets a Movement record whose Phase decides what
 * Tick, TickStorm and CarryWithIsland do with it. While an enemy is off its agent, its network id
 * sits in the transported set, which the Harmony prefixes at the end read to hold off the game's
 * own Update, AI interval and grab logic. The server mirrors changes to that set to the other
 * ready clients through a named message, and non-server clients apply them in ReceiveActivity.
 * Every off-agent phase ends in Recover, which puts the enemy back on the navmesh of a known
 * island before returning it to Native.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.AI.Navigation;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace GiantsDeep;

/// <summary>
/// Holds per-enemy travel state for one round; the round object exposes an instance as
/// MaskedTravel, which the patches reach through Active.
/// </summary>
internal sealed class DeepMaskedTravel
{
    /// <summary>
    /// Single-bit physics layer mask for layer 8, used only by TryFloor's downward raycast.
    /// </summary>
    private const int GroundMask = 1 << 8;
    /// <summary>
    /// Channel name shared by Bind's handler registration and SendActivity, so both sides must use
    /// this same constant.
    /// </summary>
    private const string ActivityMessage = "com.selsarel.giantsdeep.masked.transport.v2";
    /// <summary>
    /// Reflection accessors for private members of the game's enemy classes, resolved once when the
    /// type loads; the delegates below call the private methods directly on a given instance.
    /// </summary>
    private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> InKill =
        AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("inKillAnimation");
    private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> EnemyEnabled =
        AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("enemyEnabled");
    private static readonly Action<MaskedPlayerEnemy, float> AnimateMovement =
        AccessTools.MethodDelegate<Action<MaskedPlayerEnemy, float>>(
            AccessTools.Method(typeof(MaskedPlayerEnemy), "CalculateAnimationDirection"));
    /// <summary>
    /// Sends a yaw through the base EnemyAI rotation RPC; Sync calls it only when the yaw has
    /// changed enough.
    /// </summary>
    private static readonly Action<EnemyAI, short> SendRotation =
        AccessTools.MethodDelegate<Action<EnemyAI, short>>(
            AccessTools.Method(typeof(EnemyAI), "UpdateEnemyRotationClientRpc"));
    /// <summary>
    /// Native leaves the game's AI in control; Approach still uses the agent but heads for a ring
    /// entry; Ring, Thrown and Island move the transform with the agent disabled; Recover keeps
    /// retrying to get back onto the navmesh.
    /// </summary>
    private enum Phase { Native, Approach, Ring, Thrown, Island, Recover }
    private sealed class Movement
    {
        internal readonly ulong Id;
        internal Phase Phase;
        /// <summary>
        /// Lane indexes the routes array and stays -1 until an approach starts; FollowLane is a
        /// lane a chased player boarded, -1 when not following; Island indexes islandRoots, or -1.
        /// </summary>
        internal int Lane = -1, FollowLane = -1, Island = -1;
        internal Vector3 Entry;
        /// <summary>
        /// Position when the enemy last left its agent; ring crossings start here, and Interrupt
        /// snaps the enemy back to it.
        /// </summary>
        internal Vector3 Origin;
        internal Vector3 Landing;
        internal PlayerControllerB Target;
        /// <summary>
        /// Unscaled time until which FollowBoarding's lane preference holds, set 20 seconds ahead.
        /// </summary>
        internal float FollowUntil;
        /// <summary>
        /// The approach gives up at this time, 24 seconds after TryApproach starts it.
        /// </summary>
        internal float Deadline;
        /// <summary>
        /// Seconds into the current ring crossing, clamped to Duration by TickRing.
        /// </summary>
        internal float Age;
        internal float Duration;
        /// <summary>
        /// Throttle timestamps for position sync, recovery attempts and approach target checks.
        /// </summary>
        internal float NextSync;
        internal float NextRecovery;
        internal float NextTargetCheck;
        /// <summary>
        /// Last yaw in whole degrees sent to clients.
        /// </summary>
        internal short LastYaw;
        /// <summary>
        /// Set when a ring crossing ends so Recover logs the arrival exactly once.
        /// </summary>
        internal bool RingArrival;
        /// <summary>
        /// Storm value that last picked this enemy up; -1 before any throw, so one storm throws an
        /// enemy at most once.
        /// </summary>
        internal double LastStorm = -1;
        internal DeepMaskedThrow Throw;
        internal Movement(ulong id) { Id = id; }
    }

    private NetworkManager net;
    private float nextPlan;
    /// <summary>
    /// One flag per flight index given to CarryWithIsland, true from the first frame with height
    /// above 0.001 until it falls back.
    /// </summary>
    private readonly bool[] islandMoving = new bool[3];
    /// <summary>
    /// Records are created lazily by GetMovement; removal goes through expired because the
    /// dictionary cannot change while it is enumerated.
    /// </summary>
    private readonly Dictionary<MaskedPlayerEnemy, Movement> movements = new();
    private readonly List<MaskedPlayerEnemy> expired = new();
    /// <summary>
    /// Network ids of enemies currently off their agent; filled by SetActivity locally and by
    /// ReceiveActivity on clients.
    /// </summary>
    private readonly HashSet<ulong> transported = new();
    private readonly DeepTerrain terrain;
    private readonly Func<Transform, Transform> tornadoGround;
    /// <summary>
    /// The index order here is the island numbering used by every Island field, FindIsland result
    /// and lane endpoint.
    /// </summary>
    private readonly Transform[] islandRoots;
    /// <summary>
    /// Island pair of each bridge; bridge b gives lane 2b running Source to Target and lane 2b+1
    /// the reverse.
    /// </summary>
    private readonly (int Source, int Target)[] bridges;
    /// <summary>
    /// Single reused path: TryShore fills it and TryApproach hands the last filled path to the
    /// agent.
    /// </summary>
    private readonly NavMeshPath path = new();

    internal DeepMaskedTravel(DeepTerrain terrain, Func<Transform, Transform> tornadoGround)
    {
        this.terrain = terrain;
        this.tornadoGround = tornadoGround;
        islandRoots = new Transform[] { terrain.LandingIsland, terrain.MainIsland, terrain.Island1, terrain.ObservationIsland };
        bridges = new (int, int)[terrain.BridgeCount];
        for (var i = 0; i < bridges.Length; i++) bridges[i] = terrain.DogBridgeIslands(i);
    }

    /// <summary>
    /// Rebinding to the same manager does nothing; otherwise tracked state is torn down first, and
    /// only a non-server manager registers the handler, since the server is the one that sends.
    /// </summary>
    internal void Bind(NetworkManager manager)
    {
        if (net == manager) return;
        Reset();
        if (net != null && !net.IsServer) net.CustomMessagingManager?.UnregisterNamedMessageHandler(ActivityMessage);
        net = manager;
        if (net != null && !net.IsServer) net.CustomMessagingManager?.RegisterNamedMessageHandler(ActivityMessage, ReceiveActivity);
    }

    /// <summary>
    /// Replays every id currently in transported to one client, one add message each.
    /// </summary>
    internal void SendActiveTo(ulong client)
    {
        foreach (var id in transported) SendActivity(client, id, true);
    }

    /// <summary>
    /// Accepted only from the server id, while the round is live with a nonzero session, and only
    /// when the message's session matches. The kind is told by the remaining length: 17 bytes is
    /// session (8) + id (8) + flag (1); 29 adds a 12-byte Vector3 landing position.
    /// </summary>
    private void ReceiveActivity(ulong sender, FastBufferReader reader)
    {
        var round = DeepRound.Current;
        if (round?.NetworkLive != true || round.Session == 0 || sender != NetworkManager.ServerClientId) return;
        switch (reader.Length - reader.Position)
        {
            case 17:
                reader.ReadValueSafe(out ulong carrySession);
                if (carrySession != round.Session) return;
                reader.ReadValueSafe(out ulong carriedId);
                reader.ReadValueSafe(out bool active);
                if (active) transported.Add(carriedId);
                else transported.Remove(carriedId);
                break;
            case 29:
                reader.ReadValueSafe(out ulong landedSession);
                if (landedSession != round.Session) return;
                reader.ReadValueSafe(out ulong landedId);
                reader.ReadValueSafe(out bool landedActive);
                if (landedActive)
                {
                    transported.Add(landedId);
                    break;
                }
                // The position is read only for an inactive landing message; if the object is not
                // spawned here, only the set changes. Both serverPosition and the transform are
                // set so the local copy starts from the landing point.
                transported.Remove(landedId);
                if (!net.SpawnManager.SpawnedObjects.TryGetValue(landedId, out var networkObject) ||
                    !networkObject.TryGetComponent(out MaskedPlayerEnemy enemy)) return;
                reader.ReadValueSafe(out Vector3 position);
                enemy.serverPosition = position;
                enemy.transform.position = position;
                break;
        }
    }

    /// <summary>
    /// Skipped unless the round is live, the client is ready and messaging exists. The buffer is
    /// sized exactly 17 or 29 bytes to match ReceiveActivity's switch, and sequenced delivery keeps
    /// add and remove for one id in order.
    /// </summary>
    private void SendActivity(ulong client, ulong id, bool active, Vector3? landing = null)
    {
        var round = DeepRound.Current;
        if (round?.NetworkLive != true || !round.IsReady(client) || net?.CustomMessagingManager == null) return;
        using var writer = new FastBufferWriter(17 + (landing.HasValue ? 12 : 0), Allocator.Temp);
        var session = round.Session;
        writer.WriteValueSafe(session);
        writer.WriteValueSafe(id);
        writer.WriteValueSafe(active);
        if (landing is { } value) writer.WriteValueSafe(value);
        net.CustomMessagingManager.SendNamedMessage(ActivityMessage, client, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// The local set is always updated; a broadcast happens only when the set actually changed and
    /// this is a listening server, so a repeated add or remove sends nothing. The local client is
    /// skipped because it already holds the change.
    /// </summary>
    private void SetActivity(ulong id, bool active, Vector3? landing = null)
    {
        if (!(active ? transported.Add(id) : transported.Remove(id)) || net?.IsServer != true || !net.IsListening) return;
        foreach (var client in net.ConnectedClientsIds) if (client != net.LocalClientId) SendActivity(client, id, active, landing);
    }

    private Movement GetMovement(MaskedPlayerEnemy enemy)
    {
        if (!movements.TryGetValue(enemy, out var state))
            movements.Add(enemy, state = new Movement(enemy.NetworkObjectId));
        return state;
    }

    /// <summary>
    /// Every condition this code needs before driving an enemy, including owning it; when it fails,
    /// Tick interrupts the record and usually drops it.
    /// </summary>
    private static bool IsAvailable(MaskedPlayerEnemy enemy) =>
        enemy != null && enemy.IsSpawned && enemy.IsOwner && !enemy.isEnemyDead &&
        enemy.isOutside && EnemyEnabled(enemy) && enemy.ventAnimationFinished && !enemy.inSpecialAnimation &&
        !enemy.startingKillAnimationLocalClient && !InKill(enemy) && enemy.agent != null;

    private static bool IsTarget(PlayerControllerB player) =>
        player != null && player.isPlayerControlled && !player.isPlayerDead && !player.isInsideFactory;

    private static bool IsNavigating(MaskedPlayerEnemy enemy) =>
        enemy.agent != null && enemy.agent.enabled && enemy.agent.isOnNavMesh;

    /// <summary>
    /// When a player boards a lane, each available masked enemy chasing that player (by its
    /// Approach target or by the game's own chase fields) and standing on the lane's source island
    /// is told to prefer that lane for 20 seconds. An enemy already approaching a different lane is
    /// released first so the next plan can choose the followed lane.
    /// </summary>
    internal void FollowBoarding(PlayerControllerB player, int lane)
    {
        var spawned = RoundManager.Instance?.SpawnedEnemies;
        if (spawned == null || !IsTarget(player)) return;
        foreach (var entry in spawned)
        {
            if (entry is not MaskedPlayerEnemy enemy || !IsAvailable(enemy)) continue;
            movements.TryGetValue(enemy, out var state);
            var intending = state switch
            {
                { Phase: Phase.Approach } => state.Target == player,
                { Phase: Phase.Native } or null => enemy.movingTowardsTargetPlayer && enemy.targetPlayer == player,
                _ => false
            };
            if (!intending || FindIsland(enemy.transform.position) != LaneSource(lane)) continue;
            state ??= GetMovement(enemy);
            if (state.Phase == Phase.Approach && state.Lane != lane) ReleaseApproach(enemy, state);
            state.Target = player;
            state.FollowLane = lane;
            state.FollowUntil = Time.unscaledTime + 20f;
        }
    }

    /// <summary>
    /// Called each frame: with leaving set it only resets. Otherwise it first advances every
    /// tracked record, then at most every 0.25 unscaled seconds plans new approaches for Native or
    /// untracked enemies.
    /// </summary>
    internal void Tick(DeepRingTransit.Route[] routes, bool leaving)
    {
        if (leaving)
        {
            if (movements.Count > 0) Reset();
            return;
        }
        foreach (var (enemy, state) in movements)
        {
            if (!IsAvailable(enemy))
            {
                if (enemy != null && enemy.IsSpawned && enemy.IsOwner && !enemy.isEnemyDead)
                {
                    Interrupt(enemy, state);
                    // A recovering enemy that is still outside with an agent keeps its record so
                    // Recover can keep retrying; every other unavailable enemy clears its activity
                    // and is dropped.
                    if (state.Phase == Phase.Recover && enemy.isOutside && enemy.agent != null) continue;
                }
                SetActivity(state.Id, false);
                expired.Add(enemy);
                continue;
            }
            switch (state.Phase)
            {
                case Phase.Approach: TickApproach(enemy, state, routes); break;
                case Phase.Ring: TickRing(enemy, state); break;
                case Phase.Thrown: TickThrow(enemy, state); break;
                case Phase.Recover: Recover(enemy, state); break;
            }
        }
        foreach (var enemy in expired) movements.Remove(enemy);
        expired.Clear();
        if (Time.unscaledTime < nextPlan) return;
        nextPlan = Time.unscaledTime + 0.25f;
        var spawned = RoundManager.Instance?.SpawnedEnemies;
        if (spawned == null) return;
        foreach (var entry in spawned)
        {
            // Enemies with a non-negative stunNormalizedTimer are left alone, as are those not on
            // the navmesh.
            if (entry is not MaskedPlayerEnemy enemy || !IsAvailable(enemy) || !IsNavigating(enemy) || enemy.stunNormalizedTimer >= 0f) continue;
            movements.TryGetValue(enemy, out var state);
            if (state is { Phase: not Phase.Native }) continue;
            // Following needs a live lane preference, a window not yet past and a target still
            // valid; a lapsed preference is cleared here.
            var following = state != null && state.FollowLane >= 0 && state.FollowUntil > Time.unscaledTime && IsTarget(state.Target);
            if (!following && state != null) state.FollowLane = -1;
            var target = following ? state.Target : enemy.movingTowardsTargetPlayer ? enemy.targetPlayer : null;
            if (!IsTarget(target)) continue;
            var source = FindIsland(enemy.transform.position);
            // A target in the elevator or hangar ship room counts as being on island 0.
            var goal = target.isInElevator || target.isInHangarShipRoom ? 0 : FindIsland(target.transform.position);
            var preferred = following ? state.FollowLane : -1;
            // The followed lane is taken only if it starts from the enemy's island; otherwise
            // FindLane picks the first lane of a route over admitting lanes.
            var lane = preferred >= 0 && source == LaneSource(preferred) ? preferred : FindLane(source, goal, routes);
            if (lane < 0 || !routes[lane].Admits) continue;
            TryApproach(enemy, state ?? GetMovement(enemy), target, lane, routes[lane]);
        }
    }

    /// <summary>
    /// The landing point is found first on the target island, the entry second on the source island
    /// with a complete path, so path is left holding the route to the entry for SetPath. If any
    /// step fails, the state is left untouched. The boarding point sits 58% of the way from
    /// StartLanding to Start, and both shore searches step away from the ring end toward its
    /// landing.
    /// </summary>
    private void TryApproach(MaskedPlayerEnemy enemy, Movement state, PlayerControllerB target, int lane, DeepRingTransit.Route route)
    {
        var boardingPoint = Vector3.Lerp(route.StartLanding, route.Start, 0.58f);
        if (!TryShore(enemy, route.EndLanding, route.EndLanding - route.End, LaneTarget(lane), false, out var landing) ||
            !TryShore(enemy, boardingPoint, route.StartLanding - route.Start, LaneSource(lane), true, out var entry) ||
            !enemy.agent.SetPath(path)) return;
        // The game's search and chase flags are cleared; the DoAIInterval prefix keeps the game's
        // AI from running while Phase is not Native.
        if (enemy.searchForPlayers?.inProgress == true) enemy.StopSearch(enemy.searchForPlayers);
        enemy.movingTowardsTargetPlayer = false;
        enemy.moveTowardsDestination = false;
        state.Phase = Phase.Approach;
        state.Lane = lane;
        state.Target = target;
        state.Entry = entry;
        state.Landing = landing;
        state.Deadline = Time.unscaledTime + 24f;
        state.NextTargetCheck = 0f;
        DeepPlugin.Log?.LogInfo($"假人 {state.Id} · 追向牵引环 {lane / 2 + 1} · 岛 {LaneSource(lane)} → {LaneTarget(lane)}。");
    }

    /// <summary>
    /// Each frame: the approach is released when the lane stops admitting, the target becomes
    /// invalid, the agent is lost, the enemy is stunned or the 24-second deadline passes. It boards
    /// once the enemy is close to the entry point.
    /// </summary>
    private void TickApproach(MaskedPlayerEnemy enemy, Movement state, DeepRingTransit.Route[] routes)
    {
        if (!routes[state.Lane].Admits || !IsTarget(state.Target) || !IsNavigating(enemy) ||
            enemy.stunNormalizedTimer >= 0f || Time.unscaledTime >= state.Deadline)
        {
            ReleaseApproach(enemy, state);
            return;
        }
        if (Time.unscaledTime >= state.NextTargetCheck)
        {
            state.NextTargetCheck = Time.unscaledTime + 0.4f;
            // FollowBoarding sets FollowUntil to t+20, so this holds until t+5.5; for those first
            // seconds the enemy keeps going even when the target appears to be back on the source
            // island.
            var follow = state.FollowLane == state.Lane && Time.unscaledTime < state.FollowUntil - 14.5f;
            var goal = state.Target.isInElevator || state.Target.isInHangarShipRoom ? 0 : FindIsland(state.Target.transform.position);
            if (!follow && goal == LaneSource(state.Lane))
            {
                state.FollowLane = -1;
                ReleaseApproach(enemy, state);
                return;
            }
        }
        Sync(enemy, state);
        var toEntry = enemy.transform.position - state.Entry;
        // Compares squared distance with 0.64 to avoid a square root, boarding within 0.8 units of
        // the entry.
        if (toEntry.sqrMagnitude > 0.8f * 0.8f) return;
        state.Phase = Phase.Ring;
        state.Island = LaneSource(state.Lane);
        state.Origin = enemy.transform.position;
        state.Age = 0f;
        // Crossing time comes from the straight distance between the boarding position and the
        // landing point.
        state.Duration = DeepRingPath.CrossingSeconds(Vector3.Distance(state.Origin, state.Landing));
        Suspend(enemy, state);
        DeepPlugin.Log?.LogInfo($"假人 {state.Id} · 登乘牵引环 {state.Lane / 2 + 1}。");
    }

    private static void ReleaseApproach(MaskedPlayerEnemy enemy, Movement state)
    {
        if (IsNavigating(enemy)) enemy.agent.ResetPath();
        RestoreTarget(enemy, state);
        state.Phase = Phase.Native;
    }

    /// <summary>
    /// Re-aims the game's chase only when the enemy's behaviour state index is 1 and it is not in a
    /// special animation.
    /// </summary>
    private static void RestoreTarget(MaskedPlayerEnemy enemy, Movement state)
    {
        if (IsTarget(state.Target) && !enemy.inSpecialAnimation && enemy.currentBehaviourStateIndex == 1)
            enemy.SetMovingTowardsTargetPlayer(state.Target);
    }

    /// <summary>
    /// With the agent disabled, Move sets the transform directly; marking the id active is what
    /// lets the Update and grab prefixes hold off the game's logic.
    /// </summary>
    private void Suspend(MaskedPlayerEnemy enemy, Movement state)
    {
        if (enemy.searchForPlayers?.inProgress == true) enemy.StopSearch(enemy.searchForPlayers);
        enemy.agent.enabled = false;
        SetActivity(state.Id, true);
    }

    /// <summary>
    /// A frame's advance is capped at 0.25 seconds so a long frame cannot skip far along the arc,
    /// and Age is clamped so the last sample is exactly at the landing point.
    /// </summary>
    private void TickRing(MaskedPlayerEnemy enemy, Movement state)
    {
        state.Age = Mathf.Min(state.Age + Mathf.Min(Time.deltaTime, 0.25f), state.Duration);
        var position = DeepRingPath.Sample(state.Origin, state.Landing, state.Age / state.Duration);
        Move(enemy, state, position, true);
        if (state.Age < state.Duration) return;
        state.Island = LaneTarget(state.Lane);
        if (state.FollowLane == state.Lane) state.FollowLane = -1;
        state.Phase = Phase.Recover;
        state.RingArrival = true;
        state.NextRecovery = 0f;
        Recover(enemy, state);
    }

    /// <summary>
    /// Picks up owned enemies standing on a tornado-carried ground above the tornado's center
    /// height and inside its sweep, outside the ship bounds. Enemies inside the outer shell but not
    /// yet in the swept core are pulled inward first; those in the core are thrown.
    /// </summary>
    internal void TickStorm(Vector3 center, Vector3 previous, Vector3 releaseCenter, double storm)
    {
        var spawned = RoundManager.Instance?.SpawnedEnemies;
        if (spawned == null) return;
        // Sweep radius is at least the center's movement this frame plus 4, so a fast-moving
        // tornado does not pass over an enemy unnoticed.
        var drift = (center - previous).magnitude + 4f;
        foreach (var entry in spawned)
        {
            if (entry is not MaskedPlayerEnemy enemy || !IsAvailable(enemy) || !IsNavigating(enemy)) continue;
            var position = enemy.transform.position;
            var lateral = position - center;
            lateral.y = 0f;
            var outer = DeepWaterTornadoVisual.OuterShellRadius(position.y - center.y);
            var sweep = Mathf.Max(outer, drift);
            if (lateral.sqrMagnitude > sweep * sweep ||
                (StartOfRound.Instance?.shipBounds != null && StartOfRound.Instance.shipBounds.bounds.Contains(position)) ||
                !TryFloor(position, out var under)) continue;
            var ground = tornadoGround(under.collider.transform);
            if (ground == null || under.point.y <= center.y) continue;
            movements.TryGetValue(enemy, out var state);
            // Enemies already in Ring, Thrown, Island or Recover, or already thrown by this storm,
            // are skipped.
            if (state != null && (state.Phase is not (Phase.Native or Phase.Approach) || state.LastStorm == storm)) continue;
            var sweptCore = DeepTornadoSuction.InSweptCore(position, previous, center);
            if (!sweptCore && lateral.sqrMagnitude <= outer * outer)
            {
                // Pull of 4.5 units per second with the frame time capped at 0.1, applied only if
                // the stepped point still lies on the same ground above the center.
                var step = -lateral.normalized * (4.5f * Mathf.Min(Time.deltaTime, 0.1f));
                if (TryFloor(position + step, out var moved) && moved.point.y > center.y && moved.collider.transform.IsChildOf(ground))
                {
                    enemy.agent.Move(step);
                    position = enemy.transform.position;
                    sweptCore = DeepTornadoSuction.InSweptCore(position, previous, center);
                }
            }
            if (!sweptCore) continue;
            // Release radius is the shell radius at the floor's height relative to releaseCenter,
            // raised by ThrowHeight.
            var releaseRadius = DeepWaterTornadoVisual.OuterShellRadius(under.point.y - releaseCenter.y + DeepTornadoMotion.ThrowHeight, true);
            var thrown = new DeepMaskedThrow(position, ground, releaseCenter, releaseRadius, center.y, enemy.agent.radius, enemy.agent.height);
            // A throw that is finished from the start is ignored and no record is created.
            if (thrown.Finished) continue;
            state ??= GetMovement(enemy);
            state.LastStorm = storm;
            state.Phase = Phase.Thrown;
            // IndexOf gives -1 when the ground is not an island root; TryGround then rejects every
            // point, so Recover keeps retrying.
            state.Island = Array.IndexOf(islandRoots, ground);
            state.Origin = position;
            state.Throw = thrown;
            Suspend(enemy, state);
            DeepPlugin.Log?.LogInfo($"水龙卷 · 假人 {state.Id} 被卷起。");
        }
    }

    /// <summary>
    /// A landed throw forces a sync, clears activity with the landing point and kills the enemy. If
    /// the enemy survives the kill, it is marked active again and recovers like a throw that ended
    /// without landing.
    /// </summary>
    private void TickThrow(MaskedPlayerEnemy enemy, Movement state)
    {
        var motion = state.Throw.Tick(Time.deltaTime);
        Move(enemy, state, motion.position, true);
        if (!state.Throw.Finished) return;
        var landedOnWater = state.Throw.LandedOnWater;
        state.Throw = null;
        if (motion.landed)
        {
            Sync(enemy, state, true);
            SetActivity(state.Id, false, motion.position);
            enemy.KillEnemyOnOwnerClient();
            DeepPlugin.Log?.LogInfo($"水龙卷 · 假人 {state.Id} {(landedOnWater ? "落水" : "摔地")} · 死亡 {enemy.isEnemyDead}。");
            if (enemy == null || enemy.isEnemyDead) return;
            SetActivity(state.Id, true);
        }
        state.Phase = Phase.Recover;
        state.NextRecovery = 0f;
    }

    /// <summary>
    /// Lane / 2 is the bridge index, so takeoff waits while any enemy rides a ring on a bridge
    /// touching that island.
    /// </summary>
    internal bool BlocksTakeoff(int flight)
    {
        foreach (var state in movements.Values)
        {
            if (state.Phase == Phase.Ring && terrain.BridgeTouchesIsland(state.Lane / 2, flight)) return true;
        }
        return false;
    }

    /// <summary>
    /// Flight index maps to island 0, 2 or 3 for flights 0, 1 and 2. On the first frame the height
    /// rises above 0.001, enemies on that island not already riding or thrown are captured,
    /// including any mid-Approach. Each later frame lifts them by delta; on the frame height drops
    /// back they get this last lift and move to Recover.
    /// </summary>
    internal void CarryWithIsland(int flight, float delta, float nextHeight)
    {
        var island = flight == 0 ? 0 : flight + 1;
        if (!islandMoving[flight] && nextHeight > 0.001f)
        {
            islandMoving[flight] = true;
            var spawned = RoundManager.Instance?.SpawnedEnemies;
            if (spawned != null)
                foreach (var entry in spawned)
                {
                    if (entry is not MaskedPlayerEnemy enemy || !IsAvailable(enemy) || FindIsland(enemy.transform.position) != island) continue;
                    var state = GetMovement(enemy);
                    if (state.Phase is not (Phase.Ring or Phase.Thrown or Phase.Island))
                    {
                        state.Island = island;
                        state.Origin = enemy.transform.position;
                        state.Phase = Phase.Island;
                        Suspend(enemy, state);
                    }
                }
        }
        if (!islandMoving[flight]) return;
        if (nextHeight <= 0.001f) islandMoving[flight] = false;
        foreach (var (enemy, state) in movements)
        {
            if (state.Phase != Phase.Island || state.Island != island || !IsAvailable(enemy)) continue;
            Move(enemy, state, enemy.transform.position + Vector3.up * delta, false);
            if (!islandMoving[flight]) { state.Phase = Phase.Recover; state.NextRecovery = 0f; }
        }
    }

    /// <summary>
    /// Turns toward horizontal travel at up to 260 degrees per second only when asked and when the
    /// move is not near zero; island lifts keep the current facing.
    /// </summary>
    private static void Move(MaskedPlayerEnemy enemy, Movement state, Vector3 position, bool faceTravel)
    {
        var forward = position - enemy.transform.position;
        forward.y = 0f;
        if (faceTravel && forward.sqrMagnitude > 0.0001f)
            enemy.transform.rotation = Quaternion.RotateTowards(enemy.transform.rotation, Quaternion.LookRotation(forward), 260f * Time.deltaTime);
        enemy.transform.position = position;
        AnimateMovement(enemy, 1f);
        Sync(enemy, state);
    }

    /// <summary>
    /// Throttled to once per 0.075 seconds unless forced. The position threshold is zeroed around
    /// the sync call and restored in finally even if the call throws. Yaw is cast to whole degrees
    /// and sent only past 5 degrees of change: from 10, a yaw of 14 is not sent; from 359, a yaw of
    /// 2 is 3 degrees away and also not sent.
    /// </summary>
    private static void Sync(MaskedPlayerEnemy enemy, Movement state, bool force = false)
    {
        if (!force && Time.unscaledTime < state.NextSync) return;
        state.NextSync = Time.unscaledTime + 0.075f;
        var threshold = enemy.updatePositionThreshold;
        enemy.updatePositionThreshold = 0f;
        try { enemy.SyncPositionToClients(); }
        finally { enemy.updatePositionThreshold = threshold; }
        var yaw = (short)enemy.transform.eulerAngles.y;
        if (Mathf.Abs(Mathf.DeltaAngle(state.LastYaw, yaw)) <= 5f) return;
        state.LastYaw = yaw;
        SendRotation(enemy, yaw);
    }

    /// <summary>
    /// Retried every 0.45 seconds: samples the navmesh on the recorded island within 1.8 units,
    /// then 4. If the agent is still off the navmesh after a warp, the agent is disabled again and
    /// the old position restored for the next try.
    /// </summary>
    private void Recover(MaskedPlayerEnemy enemy, Movement state)
    {
        if (Time.unscaledTime < state.NextRecovery) return;
        state.NextRecovery = Time.unscaledTime + 0.45f;
        var position = enemy.transform.position;
        if (!TryGround(enemy, position, state.Island, 1.8f, out var ground) &&
            !TryGround(enemy, position, state.Island, 4f, out ground)) return;
        enemy.transform.position = ground;
        enemy.agent.enabled = true;
        if (!enemy.agent.isOnNavMesh) enemy.agent.Warp(ground);
        if (!enemy.agent.isOnNavMesh)
        {
            enemy.agent.enabled = false;
            enemy.transform.position = position;
            return;
        }
        state.Phase = Phase.Native;
        Sync(enemy, state, true);
        SetActivity(state.Id, false, ground);
        RestoreTarget(enemy, state);
        // Only a ring crossing sets RingArrival, so throws and island lifts finish without this
        // log.
        if (state.RingArrival)
        {
            state.RingArrival = false;
            DeepPlugin.Log?.LogInfo($"假人 {state.Id} · 牵引环 {state.Lane / 2 + 1} 到岸 · 岛 {state.Island}。");
        }
    }

    /// <summary>
    /// Approach just releases; the off-agent phases snap back to Origin, and a ring rider is
    /// assigned its lane's source island because Origin lies there. Then one recovery attempt runs
    /// at once.
    /// </summary>
    private void Interrupt(MaskedPlayerEnemy enemy, Movement state)
    {
        if (state.Phase == Phase.Approach) { ReleaseApproach(enemy, state); return; }
        if (state.Phase == Phase.Native || enemy.agent == null) return;
        if (state.Phase is Phase.Ring or Phase.Thrown or Phase.Island)
        {
            enemy.transform.position = state.Origin;
            if (state.Phase == Phase.Ring) state.Island = LaneSource(state.Lane);
        }
        if (state.Phase != Phase.Recover) { state.Phase = Phase.Recover; state.NextRecovery = 0f; }
        Recover(enemy, state);
    }

    /// <summary>
    /// Interrupts every owned living enemy. A full teardown drops all records and the transported
    /// set; otherwise only records still recovering on an available enemy survive. Island lift
    /// flags are cleared either way.
    /// </summary>
    internal void Reset(bool teardown = true)
    {
        foreach (var (enemy, state) in movements)
        {
            if (enemy != null && enemy.IsSpawned && enemy.IsOwner && !enemy.isEnemyDead) Interrupt(enemy, state);
            if (teardown || !IsAvailable(enemy) || state.Phase != Phase.Recover)
            {
                SetActivity(state.Id, false);
                expired.Add(enemy);
            }
        }
        foreach (var enemy in expired) movements.Remove(enemy);
        expired.Clear();
        if (teardown) transported.Clear();
        Array.Clear(islandMoving, 0, islandMoving.Length);
    }

    /// <summary>
    /// Tries the preferred point and four further points stepped 1.05 units inward, up to 4.2 units
    /// in all; with needsPath, a point counts only when the agent can reach it completely.
    /// </summary>
    private bool TryShore(MaskedPlayerEnemy enemy, Vector3 preferred, Vector3 inward, int island, bool needsPath, out Vector3 point)
    {
        inward.y = 0f;
        var step = inward.normalized * 1.05f;
        for (var i = 0; i < 5; i++)
        {
            if (TryGround(enemy, preferred + step * i, island, 1.45f, out point) &&
                (!needsPath || enemy.agent.CalculatePath(point, path) && path.status == NavMeshPathStatus.PathComplete))
                return true;
        }
        point = default;
        return false;
    }

    /// <summary>
    /// A navmesh hit counts only if it lies on the requested island, using the agent's own type and
    /// area mask.
    /// </summary>
    private bool TryGround(MaskedPlayerEnemy enemy, Vector3 point, int island, float radius, out Vector3 ground)
    {
        var filter = new NavMeshQueryFilter { agentTypeID = enemy.agent.agentTypeID, areaMask = enemy.agent.areaMask };
        if (island >= 0 && NavMesh.SamplePosition(point, out var hit, radius, filter) && FindIsland(hit.position) == island)
        {
            ground = hit.position;
            return true;
        }
        ground = default;
        return false;
    }

    /// <summary>
    /// Ray starts 0.5 above the point and runs 1.7 down, so it finds floors between 0.5 above and
    /// 1.2 below; a normal y of at least 0.53 rejects surfaces steeper than about 58 degrees.
    /// </summary>
    private static bool TryFloor(Vector3 point, out RaycastHit hit) =>
        Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out hit, 1.7f,
            GroundMask, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.53f;

    /// <summary>
    /// Trusts the terrain's own lookup first, and falls back to the floor collider's ancestry under
    /// islandRoots only when that lookup returns a negative index.
    /// </summary>
    private int FindIsland(Vector3 point)
    {
        var known = terrain.DogIslandAt(point);
        if (known >= 0 || !TryFloor(point, out var hit)) return known;
        for (var i = 0; i < islandRoots.Length; i++)
            if (hit.collider.transform.IsChildOf(islandRoots[i])) return i;
        return -1;
    }

    /// <summary>
    /// Example: lane 3 is odd on bridge 1, so it starts at bridges[1].Target and ends at
    /// bridges[1].Source.
    /// </summary>
    private int LaneSource(int lane) => lane % 2 == 0 ? bridges[lane / 2].Source : bridges[lane / 2].Target;
    private int LaneTarget(int lane) => lane % 2 == 0 ? bridges[lane / 2].Target : bridges[lane / 2].Source;

    /// <summary>
    /// Breadth-first search over the island indices, with buffers of four slots. previous holds the
    /// first lane taken from source toward each island: -1 unvisited, -2 for the source. Example:
    /// source 0, goal 2, lane 0 runs 0 to 1 and lane 2 runs 1 to 2; island 1 records lane 0, island
    /// 2 inherits it, and 0 is returned. Only that first lane is used; the enemy plans again after
    /// landing.
    /// </summary>
    private int FindLane(int source, int goal, DeepRingTransit.Route[] routes)
    {
        if (source < 0 || goal < 0 || source == goal) return -1;
        Span<int> queue = stackalloc int[4], previous = stackalloc int[4];
        previous.Fill(-1);
        queue[0] = source;
        previous[source] = -2;
        for (int tail = 1, head = 0; head < tail; head++)
        {
            for (var lane = 0; lane < routes.Length; lane++)
            {
                if (!routes[lane].Admits || LaneSource(lane) != queue[head]) continue;
                var target = LaneTarget(lane);
                if (previous[target] != -1) continue;
                previous[target] = head == 0 ? lane : previous[queue[head]];
                if (target == goal) return previous[target];
                queue[tail++] = target;
            }
        }
        return -1;
    }

    private static DeepMaskedTravel Active => DeepLevel.IsActive ? DeepPlugin.Round?.MaskedTravel : null;

    /// <summary>
    /// Skips the game's Update for an owned living enemy whose id is transported, so the pose set
    /// by Move is not overwritten.
    /// </summary>
    [HarmonyPatch(typeof(MaskedPlayerEnemy), "Update")]
    private static class PreserveTransportPose
    {
        private static bool Prefix(MaskedPlayerEnemy __instance) =>
            !__instance.IsOwner || __instance.isEnemyDead || Active?.transported.Contains(__instance.NetworkObjectId) != true;
    }

    [HarmonyPatch(typeof(MaskedPlayerEnemy), "DoAIInterval")]
    private static class PreserveRingApproach
    {
        /// <summary>
        /// Runs first and ahead of the named patch; the game's AI interval is skipped while a
        /// tracked enemy is in any phase other than Native.
        /// </summary>
        [HarmonyPriority(Priority.First), HarmonyBefore("butterystancakes.lethalcompany.maskfixes")]
        private static bool Prefix(MaskedPlayerEnemy __instance) =>
            Active == null || !Active.movements.TryGetValue(__instance, out var state) || state.Phase == Phase.Native;
    }

    /// <summary>
    /// A transported enemy ignores player collisions, so it cannot start a grab mid-transport.
    /// </summary>
    [HarmonyPatch(typeof(MaskedPlayerEnemy), "OnCollideWithPlayer")]
    private static class PreventGrabDuringTransport
    {
        private static bool Prefix(MaskedPlayerEnemy __instance) =>
            Active?.transported.Contains(__instance.NetworkObjectId) != true;
    }

    [HarmonyPatch(typeof(MaskedPlayerEnemy), "KillPlayerAnimationServerRpc")]
    private static class RejectLateGrabWhileCarried
    {
        /// <summary>
        /// Replaces the inKillAnimation read; on the deep level a dead or transported enemy also
        /// counts as already killing.
        /// </summary>
        private static bool IsKillingOrCarried(MaskedPlayerEnemy enemy) =>
            InKill(enemy) || DeepLevel.IsActive && (enemy.isEnemyDead || Active?.transported.Contains(enemy.NetworkObjectId) == true);

        /// <summary>
        /// The ldfld consumes the instance and pushes a bool, just as the static call does, so the
        /// stack is unchanged. The swap is made only when exactly one read is found; otherwise the
        /// method is left as is and a warning logged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
        {
            var code = new List<CodeInstruction>(original);
            var killField = AccessTools.Field(typeof(MaskedPlayerEnemy), "inKillAnimation");
            var hits = 0;
            CodeInstruction target = null;
            foreach (var instruction in code)
                if (instruction.LoadsField(killField)) { target = instruction; hits++; }
            if (hits == 1)
            {
                target.opcode = OpCodes.Call;
                target.operand = AccessTools.Method(typeof(RejectLateGrabWhileCarried), nameof(IsKillingOrCarried));
            }
            else DeepPlugin.Log?.LogWarning($"深巨星假人抓人保护 · 原版调用匹配 {hits}/1。");
            return code;
        }
    }
}
