/*
 * Drives a timed lift sequence and moves the local player through it. DeepLift is pure math over
 * elapsed seconds: the platform height curve, a weightless blend, cloud, bull and ship blend
 * weights taken from the height fraction, phase labels, and the decision to start or abandon the
 * lift after a drain. DeepLiftRider applies those times on the owning client. Tick floats the
 * player on the island collider through CharacterController moves, or runs a free fall that
 * BeginLanding arms. A static rider reference is shared with Harmony patches that block native
 * jump, crouch, walking and fall gravity while a player floats.
 */
namespace GiantsDeep;

using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using Math = System.Math;

/// <summary>
/// Timing and height profile of the lift sequence.
/// </summary>
internal static class DeepLift
{
    /// <summary>
    /// AfterDrain returns one of these each time it is asked: keep waiting, start the lift, or
    /// abandon it.
    /// </summary>
    internal enum DrainAction { Wait, Begin, Cancel }

    /// <summary>
    /// Phase boundaries in seconds of elapsed time, in increasing order; Sample, Phase and Flight
    /// test them in sequence, so reordering them breaks the piecewise curve.
    /// </summary>
    internal const double WarningEnd = 2.0;
    internal const double RetractEnd = 4.0;
    internal const double ReleaseAt = 4.75;
    internal const double ApexAt = 8.35;
    internal const double TouchAt = 14.4;
    internal const double WaterBrakeEnd = TouchAt + 0.14;
    internal const double LandAt = 17.2;
    internal const double End = 19.2;
    internal const double DrainTimeout = 15.0;
    internal const float RiseHeight = 200f;
    internal const float ImpactClearance = 1.6f;
    internal const float ImpactSpeed = 6f;
    internal const float ImpactGravity = 22f;

    /// <summary>
    /// Push lasts 0.75 s, coast 3.6 s, fall 6.05 s and the water stroke 0.14 s.
    /// </summary>
    private const double PushDuration = ReleaseAt - RetractEnd;
    private const double CoastDuration = ApexAt - ReleaseAt;
    private const double FallDuration = TouchAt - ApexAt;
    private const double WaterStrokeDuration = WaterBrakeEnd - TouchAt;
    /// <summary>
    /// About 91.95 m/s, chosen so the push and the coast meet at equal speed: the push climbs 34.48
    /// m and the coast 165.52 m, 200 m in total.
    /// </summary>
    private const double ReleaseSpeed = 2.0 * RiseHeight / (PushDuration + CoastDuration);
    private const double TouchHeight = 4.0;
    private const double LowHeight = 0.04;
    /// <summary>
    /// About 10.71 m/s², so the fall from 200 m reaches TouchHeight of 4 m exactly at TouchAt;
    /// TouchSpeed, about 64.79 m/s, is the speed at that moment and lets the water cubic start with
    /// the same slope.
    /// </summary>
    private const double FallAcceleration = 2f * (RiseHeight - TouchHeight) / (FallDuration * FallDuration);
    private const double TouchSpeed = 2.0 * (RiseHeight - TouchHeight) / FallDuration;
    private const double ReboundHeight = 0.7;
    private const double WaterFrequency = 5.2;
    private const double WaterDamping = 0.75;

    internal static DrainAction AfterDrain(
        bool shipLeaving, double elapsed, bool localAshore, IReadOnlyList<ulong> clients,
        ulong localClient, ISet<ulong> ashore)
    {
        // A leaving ship or the 15 s timeout cancels even when everyone is ashore.
        if (shipLeaving || elapsed >= DrainTimeout) return DrainAction.Cancel;
        if (!localAshore) return DrainAction.Wait;
        // The local client is judged by localAshore rather than the set, so it is skipped here; an
        // empty list with the local player ashore gives Begin.
        foreach (var client in clients)
        {
            if (client != localClient && !ashore.Contains(client)) return DrainAction.Wait;
        }
        return DrainAction.Begin;
    }

    /// <summary>
    /// True only on the single step that crosses TouchAt from an in-flight sample: 14.39 to 14.41
    /// gives true, the next 14.41 to 14.45 gives false, and a jump from 3.0 straight to 15.0 also
    /// gives false.
    /// </summary>
    internal static bool CrossedTouchdown(double previousElapsed, double elapsed) =>
        previousElapsed >= RetractEnd && previousElapsed < TouchAt && elapsed >= TouchAt;

    /// <summary>
    /// Hull clearance beneath the rider's feet during the flight. On the way down
    /// the gap eases to 1.55 m and then closes to zero at touchdown.
    /// </summary>
    internal static float ShipClearance(double elapsed)
    {
        if (elapsed >= TouchAt) return 0f;
        // The base gap wobbles between 1.65 m and 2.05 m.
        float baseGap = 1.85f + 0.20f * (float)Math.Sin(elapsed * 0.85);
        if (elapsed < ApexAt)
        {
            // Before the apex the gap grows with the square of the ship weight, so it is zero
            // below 46% of the rise height and full from 58.7%, about 117 m, upward.
            float remaining = Flight(elapsed).ship;
            return baseGap * remaining * remaining;
        }
        float returnGap = baseGap + (1.55f - baseGap) * Ease(elapsed, ApexAt, 14.06);
        if (elapsed < 14.06) return returnGap;
        // From 14.06 s the gap shrinks quadratically from 1.55 m; halfway, at 14.23 s, it is 1.55
        // × 0.75 ≈ 1.16 m.
        double impact = (elapsed - 14.06) / (TouchAt - 14.06);
        return (float)(returnGap * (1.0 - impact * impact));
    }

    internal static bool HoldsRiderForImpact(double elapsed) => elapsed >= ApexAt && elapsed < TouchAt;

    /// <summary>
    /// Keeps at least the impact clearance above the floor; upward motion is kept.
    /// </summary>
    internal static float HoldImpactClearance(float proposedVerticalMotion, float currentClearance) =>
        Math.Max(proposedVerticalMotion, ImpactClearance - currentClearance);

    /// <summary>
    /// Seconds since touchdown, never negative; MoveLanding caps it at its own timeout.
    /// </summary>
    internal static float RiderLandingAge(double elapsed) => (float)Math.Max(0.0, elapsed - TouchAt);

    /// <summary>
    /// Distance fallen over one step, starting at the impact speed under constant gravity.
    /// </summary>
    internal static float LandingDisplacement(float elapsed, float duration) =>
        (ImpactSpeed + ImpactGravity * (elapsed + 0.5f * duration)) * duration;

    /// <summary>Platform height above rest in meters, with the weightless blend.</summary>
    internal static (float motion, float weightless) Sample(double elapsed)
    {
        // At rest the weightless blend is 1; it eases to 0 while the ring retracts.
        if (elapsed < WarningEnd) return (0f, 1f);
        if (elapsed < RetractEnd) return (0f, 1f - Ease(elapsed, WarningEnd, RetractEnd));
        if (elapsed < ReleaseAt)
        {
            // Constant acceleration of about 122.6 m/s² from rest, reaching ReleaseSpeed and 34.48
            // m at ReleaseAt.
            double t = elapsed - RetractEnd;
            return ((float)(0.5 * ReleaseSpeed / PushDuration * t * t), 0f);
        }
        if (elapsed < ApexAt)
        {
            // Measured backwards from the apex: a parabola that peaks at RiseHeight with zero
            // speed, decelerating at about 25.5 m/s² and matching the push height and speed at
            // ReleaseAt.
            double t = ApexAt - elapsed;
            return ((float)(RiseHeight - 0.5 * ReleaseSpeed / CoastDuration * t * t), 0f);
        }
        if (elapsed < TouchAt)
        {
            // Free fall from the apex at FallAcceleration, reaching 4 m at TouchAt.
            double t = elapsed - ApexAt;
            return ((float)(RiseHeight - 0.5 * FallAcceleration * t * t), 0f);
        }
        if (elapsed < WaterBrakeEnd)
        {
            // Cubic from the touchdown height and speed down to rest at the low height.
            double u = (elapsed - TouchAt) / (WaterBrakeEnd - TouchAt);
            // At u = 0 this gives TouchHeight with slope −TouchSpeed, and at u = 1 LowHeight with
            // zero slope because r² has a double root there, so the brake joins the fall with no
            // jump in height or speed.
            double r = 1.0 - u;
            double depth = TouchHeight - LowHeight;
            double value = r * r * (depth + u * (2.0 * depth - TouchSpeed * WaterStrokeDuration));
            return ((float)(LowHeight + value), 0f);
        }
        if (elapsed < LandAt)
        {
            // The oscillator is zero at the start, so the rebound begins at LowHeight; the first
            // peak comes about 0.6 s later at roughly 0.49 m, the period is about 1.21 s, and the
            // whole rebound fades to zero between 16.65 s and LandAt.
            double t = elapsed - WaterBrakeEnd;
            double oscillator = 0.5 * (1.0 - Math.Cos(WaterFrequency * t));
            double heightOffset = LowHeight + ReboundHeight * oscillator * Math.Exp(-WaterDamping * t);
            return ((float)heightOffset * (1f - Ease(elapsed, 16.65, LandAt)), 0f);
        }
        // The weightless blend eases back to 1 over the last two seconds.
        if (elapsed < End) return (0f, Ease(elapsed, LandAt, End));
        return (0f, 1f);
    }

    /// <summary>
    /// Cloud, bull and ship blend weights sampled from the height fraction of the flight.
    /// </summary>
    internal static (float cloud, float bull, float ship) Flight(double elapsed)
    {
        if (elapsed <= RetractEnd || elapsed >= TouchAt) return default;
        // Weights follow height rather than time, so the rise and the fall pass the same
        // thresholds; at 100 m, h = 0.5 gives bull 1, cloud 0 and ship about 0.24.
        double h = Sample(elapsed).motion / RiseHeight;
        float cloud = Ease(h, 0.50, 0.64);
        float bull = Ease(h, 0.36, 0.50) * (1f - Ease(h, 0.50, 0.65));
        float ship = Ease(h, 0.46, 0.587);
        return (cloud, bull, ship);
    }

    /// <summary>
    /// Blend weights used for rendering only; phase thresholds use <see cref="Flight"/>.
    /// </summary>
    internal static (float cloud, float bull, float ship) FlightVisuals(double elapsed)
    {
        // Same shape as Flight but with wider bands; it also returns all zeros outside the flight
        // window.
        if (elapsed <= RetractEnd || elapsed >= TouchAt) return default;
        double h = Sample(elapsed).motion / RiseHeight;
        float cloud = Ease(h, 0.52, 0.75);
        float bull = Ease(h, 0.24, 0.47) * (1f - Ease(h, 0.515, 0.72));
        float ship = Ease(h, 0.34, 0.83);
        return (cloud, bull, ship);
    }

    internal static string Phase(double elapsed)
    {
        if (elapsed < WarningEnd) return "预警";
        if (elapsed < RetractEnd) return "牵引环熄灯";
        if (elapsed < ReleaseAt) return "起升加速";
        // In the air the label is picked by a full cloud weight of at least 0.999 or, on the way
        // down, a visible bull weight above 0.01.
        if (elapsed < ApexAt) return Flight(elapsed).cloud >= 0.999f ? "云上失重" : "穿云上冲";
        if (elapsed < TouchAt)
        {
            var (cloud, bull, _) = Flight(elapsed);
            return cloud >= 0.999f ? "云上回落" : bull > 0.01f ? "重新入云" : "回落";
        }
        if (elapsed < WaterBrakeEnd) return "触水急沉";
        if (elapsed < LandAt) return "触水回浮";
        if (elapsed < End) return "牵引环对齐复亮";
        return "完成";
    }

    private static float Ease(double elapsed, double begin, double end)
    {
        // Clamped smoothstep: Ease(3, 2, 4) is 0.5, and inputs outside the range give 0 or 1.
        float x = (float)Math.Max(0.0, Math.Min(1.0, (elapsed - begin) / (end - begin)));
        return x * x * (3f - 2f * x);
    }
}

/// <summary>
/// Client-side floating and landing of the local player on the island's moving collider.
/// </summary>
internal sealed class DeepLiftRider
{
    /// <summary>
    /// Shared across all instances and read by SuppressesNativeGravity, which the Harmony patches
    /// consult; Cancel clears it only when it holds this instance's rider.
    /// </summary>
    private static PlayerControllerB localRider;
    /// <summary>
    /// Buffers reused by every query: 12 ray hits and 16 overlap colliders.
    /// </summary>
    private readonly RaycastHit[] floorHits = new RaycastHit[12];
    private readonly Collider[] overlaps = new Collider[16];
    private PlayerControllerB rider;
    private Transform island;
    /// <summary>
    /// Island-local start position; horizontal drift is limited to a radius around it.
    /// </summary>
    private Vector3 anchor;
    /// <summary>
    /// Island-local position recorded after each move this class makes, so KeepsIslandFrame can
    /// spot movement caused by anything else.
    /// </summary>
    private Vector3 lastLocal;
    /// <summary>
    /// Island-local point of the last floor found, used to put the rider back when no floor is
    /// below.
    /// </summary>
    private Vector3 lastSupport;
    private Vector3 velocity;
    private bool landing;
    private float landingAge;
    internal bool HasPendingLanding => landing;
    /// <summary>
    /// The frame is kept only while the same player can still ride and has moved no more than 4.5 m
    /// in island space since the last recorded move.
    /// </summary>
    internal bool KeepsIslandFrame(PlayerControllerB player) =>
        rider != null && ReferenceEquals(rider, player) && CanRide(player) && island != null &&
        (island.InverseTransformPoint(player.transform.position) - lastLocal).sqrMagnitude <=
        ExternalDisplacement * ExternalDisplacement;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the tornado check stands on its own.
    /// </summary>
    internal static bool SuppressesNativeGravity(PlayerControllerB player) =>
        localRider != null && ReferenceEquals(localRider, player) && CanRide(player) ||
        DeepTornadoRider.IsControlling(player);

    private const float ExternalDisplacement = 4.5f;
    private const int GroundMask = 256;
    /// <summary>
    /// A rider is picked up only while the weightless blend is at least 0.8.
    /// </summary>
    private const float BoardWeightless = 0.8f;
    /// <summary>
    /// The ray starts 0.35 m above the foot, so floors up to 4.85 m below it are found.
    /// </summary>
    private const float FloorProbe = 5.2f;
    private const float RecoveryClearance = 0.85f;
    private const float LandingTimeout = 0.8f;

    /// <summary>Returns true when a pending landing has settled on the floor.</summary>
    internal bool Tick(PlayerControllerB player, Transform islandRoot, bool onboard,
        float weightless, double elapsed)
    {
        // The frame check runs first so a stale rider is dropped before landing or floating uses
        // it.
        if (rider != null && !KeepsIslandFrame(player)) Cancel();
        if (landing) return MoveLanding(elapsed);
        // Past touchdown with no landing pending, the rider is released and settled onto the
        // floor.
        if (elapsed >= DeepLift.TouchAt)
        {
            Cancel(true);
            return false;
        }
        // A new float starts only without a current rider, with an initial upward velocity of 1.3
        // m/s.
        if (rider == null &&
            (!onboard || weightless < BoardWeightless ||
            !TryBeginOrbit(player, islandRoot, Vector3.up * 1.3f))) return false;

        // Frame time is capped at 0.1 s so a hitch can't throw the rider far in one step.
        float delta = Mathf.Min(Time.deltaTime, 0.1f);
        bool held = DeepLift.HoldsRiderForImpact(elapsed);
        if (delta > 0f) MoveRider(Mathf.Clamp01(weightless), delta, held);
        return false;
    }

    internal bool TryBeginDoorDrift(PlayerControllerB player, Transform islandRoot, Vector3 outward)
    {
        // The outward vector must be at least 0.1 m long.
        if (outward.sqrMagnitude < 0.01f || !CanRide(player) || islandRoot == null) return false;
        // Cancel comes first because TryBeginOrbit refuses any player whose native gravity is
        // already suppressed, which includes this instance's own rider.
        if (rider != null) Cancel();
        return TryBeginOrbit(player, islandRoot, outward.normalized * 0.55f + Vector3.up * 0.45f);
    }

    private bool TryBeginOrbit(PlayerControllerB player, Transform islandRoot, Vector3 initialVelocity)
    {
        if (!CanRide(player) || islandRoot == null || SuppressesNativeGravity(player)) return false;
        // The island is set before TryFloor because TryFloor keeps only hits inside this island's
        // hierarchy; it is cleared again on failure.
        island = islandRoot;
        Vector3 foot = player.transform.position + Vector3.up * FootOffset(player);
        if (!TryFloor(foot, out var floor))
        {
            island = null;
            return false;
        }
        rider = localRider = player;
        anchor = lastLocal = island.InverseTransformPoint(player.transform.position);
        lastSupport = island.InverseTransformPoint(floor.point);
        velocity = initialVelocity;
        // Fall gravity is reset at the start and after every move so native falling speed does not
        // build up.
        player.ResetFallGravity();
        DeepPlugin.Log?.LogInfo($"{island.name} 失重 · 玩家 {player.actualClientId} 开始漂浮。");
        return true;
    }

    internal void BeginLanding(PlayerControllerB player)
    {
        if (!KeepsIslandFrame(player)) return;
        Vector3 foot = player.transform.position + Vector3.up * FootOffset(player);
        if (!TryFloor(foot, out var floor))
        {
            // With no floor below, the rider is put back at impact clearance above the last
            // support and the probe is retried once.
            if (!TryRestoreSupport(DeepLift.ImpactClearance)) return;
            foot = rider.transform.position + Vector3.up * FootOffset(rider);
            if (!TryFloor(foot, out floor)) return;
        }
        float distance = foot.y - floor.point.y;
        // A landing is armed only when the gap exceeds the floor tolerance; otherwise nothing is
        // pending and the next Tick at or after TouchAt releases the rider with settling.
        landing = distance > FloorTolerance(player.thisController);
        DeepPlugin.Log?.LogDebug(
            $"{island.name} 触水时脚底净空 {distance:0.00}m · 启动自由落体 {landing}。");
    }

    internal void Cancel(bool settle = false)
    {
        if (rider != null)
        {
            // Settling is tried only while the island frame is still valid.
            if (settle && KeepsIslandFrame(rider)) TrySettle();
            if (CanRide(rider)) rider.ResetFallGravity();
            string name = island != null ? island.name : "岛屿";
            DeepPlugin.Log?.LogDebug($"{name} 失重结束 · 玩家 {rider.actualClientId}。");
        }
        // The shared reference is cleared only if it is ours, so a rider owned by another instance
        // stays suppressed.
        if (ReferenceEquals(localRider, rider)) localRider = null;
        rider = null;
        island = null;
        velocity = Vector3.zero;
        landing = false;
        landingAge = 0f;
    }

    private void MoveRider(float weightless, float step, bool holdForLanding)
    {
        CharacterController controller = rider.thisController;
        float footOffset = FootOffset(rider);
        Vector3 foot = rider.transform.position + Vector3.up * footOffset;
        if (!TryFloor(foot, out var floor))
        {
            // No floor below: put the rider back above the last sampled support point.
            float restoreClearance = holdForLanding ? DeepLift.ImpactClearance : RecoveryClearance;
            if (TryRestoreSupport(restoreClearance) || holdForLanding && TryRestoreSupport(RecoveryClearance))
            {
                velocity = Vector3.zero;
                DeepPlugin.Log?.LogDebug($"{island.name} · 已回到最后有效支撑点上方，继续漂浮。");
                return;
            }
            // No floor and no room above the last support: drop the rider onto whatever is below
            // and end the float.
            bool settled = TrySettle();
            DeepPlugin.Log?.LogWarning(
                $"{island.name} 漂浮失去下方支撑且上方空间不足 · 玩家 {rider.actualClientId} · 安全回落 {settled}。");
            Cancel();
            return;
        }
        lastSupport = island.InverseTransformPoint(floor.point);
        velocity = DeepOrbitMotion.AdvanceVelocity(velocity, ReadInput(rider), weightless, step);
        Vector3 delta = velocity * step;
        Vector3 horizontal = new(delta.x, 0f, delta.z);
        Vector3 nextLocal = island.InverseTransformPoint(foot + horizontal) - anchor;
        nextLocal.y = 0f;
        // 42.25 is 6.5²: a horizontal step is refused if it leaves a 6.5 m radius around the
        // anchor, finds no floor, or climbs a step of more than 0.55 m.
        if (nextLocal.sqrMagnitude > 42.25f ||
            !TryFloor(foot + horizontal, out var next) || next.point.y - floor.point.y > 0.55f)
        {
            delta.x = delta.z = 0f;
            velocity.x = velocity.z = 0f;
            next = floor;
        }

        // Keep the rider above the hull while the impact is pending.
        float clearance = foot.y - next.point.y;
        // Downward motion stops at 1.6 m of clearance: with a 1.0 m gap a proposed −0.2 becomes
        // +0.6, while with a 2.0 m gap −0.2 is kept.
        if (holdForLanding) delta.y = DeepLift.HoldImpactClearance(delta.y, clearance);
        else
        {
            // Outside the hold the rider can't sink below 0.85 m or below the current gap if
            // smaller: a 2.0 m gap allows at most −1.15, and a 0.5 m gap allows no sinking.
            float recovery = Mathf.Clamp(foot.y - floor.point.y, 0f, RecoveryClearance);
            delta.y = Mathf.Max(delta.y, recovery - clearance);
        }
        // The foot may rise at most 3.2 m above the floor; upward velocity is dropped when capped.
        float maximumFoot = next.point.y + 3.2f;
        if (foot.y + delta.y > maximumFoot && delta.y > 0f)
        {
            delta.y = Mathf.Max(0f, maximumFoot - foot.y);
            velocity.y = 0f;
        }

        CollisionFlags flags = controller.Move(delta);
        lastLocal = island.InverseTransformPoint(rider.transform.position);
        rider.ResetFallGravity();
        // Hitting a ceiling or the floor stops vertical velocity.
        if ((flags & (CollisionFlags.Above | CollisionFlags.Below)) != 0) velocity.y = 0f;
    }

    private bool MoveLanding(double elapsed)
    {
        // Landing age is capped at 0.8 s, and each step covers only the time since the previous
        // call.
        float next = Mathf.Min(DeepLift.RiderLandingAge(elapsed), LandingTimeout);
        float elapsedStep = next - landingAge;
        // With no new time, such as a second call in one frame or after the cap, nothing moves.
        if (elapsedStep <= 0f) return false;

        CharacterController controller = rider.thisController;
        float footOffset = FootOffset(rider);
        Vector3 foot = rider.transform.position + Vector3.up * footOffset;
        if (!TryFloor(foot, out var floor))
        {
            // Losing the floor mid-fall drops the rider without settling.
            Cancel();
            return false;
        }
        float tolerance = FloorTolerance(controller);
        // The fall step is capped at the remaining gap plus tolerance; the first 0.1 s step from
        // impact speed is (6 + 22 × 0.05) × 0.1 = 0.71 m.
        float remaining = Mathf.Max(0f, foot.y - floor.point.y) + tolerance;
        float displacement = Mathf.Min(DeepLift.LandingDisplacement(landingAge, elapsedStep), remaining);
        landingAge = next;

        CollisionFlags flags = controller.Move(Vector3.down * displacement);
        lastLocal = island.InverseTransformPoint(rider.transform.position);
        rider.ResetFallGravity();

        foot = rider.transform.position + Vector3.up * footOffset;
        // Settled needs both a below contact from the controller and the foot within tolerance of
        // the floor.
        bool settled = (flags & CollisionFlags.Below) != 0 &&
            TryFloor(foot, out floor) && Mathf.Abs(foot.y - floor.point.y) <= tolerance;
        if (settled || next >= LandingTimeout)
        {
            // On timeout Cancel(true) still tries to settle the rider onto the floor.
            Cancel(!settled);
        }
        return settled;
    }

    /// <summary>
    /// At least 0.22 m; a skin width of 0.08 gives 0.24 m.
    /// </summary>
    private static float FloorTolerance(CharacterController controller) =>
        Mathf.Max(0.22f, controller.skinWidth * 2f + 0.08f);

    private bool TryFloor(Vector3 foot, out RaycastHit floor)
    {
        floor = default;
        int count = Physics.RaycastNonAlloc(foot + Vector3.up * 0.35f, Vector3.down,
            floorHits, FloorProbe, GroundMask, QueryTriggerInteraction.Ignore);
        float best = float.PositiveInfinity;
        // Ray hits come unordered, so the loop keeps the nearest hit that belongs to the island
        // and has normal.y of at least 0.53, rejecting surfaces steeper than about 58°.
        for (int i = 0; i < count; i++)
        {
            var hit = floorHits[i];
            if (hit.collider == null || !hit.collider.transform.IsChildOf(island) ||
                hit.normal.y < 0.53f || hit.distance >= best) continue;
            best = hit.distance;
            floor = hit;
        }
        return floor.collider != null;
    }

    private bool TrySettle()
    {
        CharacterController controller = rider.thisController;
        float footOffset = FootOffset(rider);
        Vector3 foot = rider.transform.position + Vector3.up * footOffset;
        if (TryFloor(foot, out var floor))
        {
            // The extra 0.06 m makes the move reach the floor and report a below contact.
            float distance = Mathf.Max(0f, foot.y - floor.point.y) + 0.06f;
            if ((controller.Move(Vector3.down * distance) & CollisionFlags.Below) != 0) return true;
        }

        // Fallback: restore 0.16 m above the last support and push down 0.23 m, reporting success
        // without checking contact.
        if (!TryRestoreSupport(0.16f)) return false;
        controller.Move(Vector3.down * 0.23f);
        return true;
    }

    private bool TryRestoreSupport(float clearance)
    {
        CharacterController controller = rider.thisController;
        float footOffset = FootOffset(rider);
        // FootOffset is the vertical offset from the transform to the capsule bottom, so
        // subtracting it puts the capsule bottom at the given clearance above the support point.
        Vector3 foot = island.TransformPoint(lastSupport) + Vector3.up * (clearance - footOffset);
        Vector3 center = foot + rider.transform.TransformVector(controller.center);
        Vector3 scale = rider.transform.lossyScale;
        // The test capsule is slightly thinner than the player's so surfaces merely touching it
        // are less likely to count.
        float radius = Mathf.Max(0.12f,
            controller.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)) - 0.035f);
        float half = Mathf.Max(0f, controller.height * Mathf.Abs(scale.y) * 0.5f - radius);
        int mask = StartOfRound.Instance?.allPlayersCollideWithMask ?? -5;
        int count = Physics.OverlapCapsuleNonAlloc(center - Vector3.up * half, center + Vector3.up * half,
            radius, overlaps, mask, QueryTriggerInteraction.Ignore);
        // A full buffer may have missed colliders, so the spot is refused.
        if (count >= overlaps.Length) return false; // Never trust a saturated query.
        for (int i = 0; i < count; i++)
        {
            // Any collider outside the rider's own hierarchy blocks the move.
            if (overlaps[i] != null && !overlaps[i].transform.IsChildOf(rider.transform)) return false;
        }

        // An enabled CharacterController overrides direct position writes, so it is disabled for
        // the write and re-enabled in finally even if the write throws.
        controller.enabled = false;
        try { rider.transform.position = foot; }
        finally { controller.enabled = true; }
        lastLocal = island.InverseTransformPoint(rider.transform.position);
        rider.ResetFallGravity();
        return true;
    }

    /// <summary>
    /// Vertical world offset from the player's transform to the bottom of its controller capsule,
    /// with scale applied.
    /// </summary>
    private static float FootOffset(PlayerControllerB player) =>
        player.transform.TransformVector(
            player.thisController.center - Vector3.up * (player.thisController.height * 0.5f)).y;

    private static Vector3 ReadInput(PlayerControllerB player)
    {
        // No input is read while the player is typing, in a terminal, in a menu or has movement
        // disabled.
        if (player.disableMoveInput || player.isTypingChat || player.inTerminalMenu ||
            player.quickMenuManager?.isMenuOpen == true) return Vector3.zero;
        InputActionAsset actions = InputSystem.actions;
        if (actions == null) return Vector3.zero;
        Vector2 input = actions.FindAction("Move", false)?.ReadValue<Vector2>() ?? Vector2.zero;
        Vector3 right = Vector3.ProjectOnPlane(player.transform.right, Vector3.up).normalized;
        Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        // Jump raises and crouch lowers; holding both cancels out.
        float vertical = actions.FindAction("Jump", false)?.IsPressed() == true ? 1f : 0f;
        if (actions.FindAction("Crouch", false)?.IsPressed() == true) vertical -= 1f;
        return right * input.x + forward * input.y + Vector3.up * vertical;
    }

    /// <summary>
    /// Requires ownership, so only the local client's own player floats, and excludes states where
    /// another system moves the player.
    /// </summary>
    private static bool CanRide(PlayerControllerB player) =>
        player != null && player.IsOwner && player.isPlayerControlled && !player.isPlayerDead &&
        !player.isInsideFactory && !player.isInElevator && !player.isInHangarShipRoom &&
        !player.inSpecialInteractAnimation && player.inAnimationWithEnemy == null &&
        !player.inVehicleAnimation && !player.isClimbingLadder && !player.isFreeCamera &&
        !player.jetpackControls && !player.disablingJetpackControls && !player.isSinking &&
        !player.isUnderwater && player.thisController != null && player.thisController.enabled;

    [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
    private static class OrbitJumpPatch
    {
        /// <summary>
        /// Returning false skips the native jump while the player floats.
        /// </summary>
        [HarmonyPrefix]
        private static bool BeforeJump(PlayerControllerB __instance) => !SuppressesNativeGravity(__instance);
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed")]
    private static class OrbitCrouchPatch
    {
        [HarmonyPrefix]
        private static bool BeforeCrouch(PlayerControllerB __instance) => !SuppressesNativeGravity(__instance);
    }

    /// <summary>
    /// While the rider floats, native movement input and fall gravity are suppressed
    /// for the frame and the previous input state is restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    private static class OrbitInputPatch
    {
        [HarmonyPrefix]
        private static void BeforeUpdate(PlayerControllerB __instance, ref Vector3 ___walkForce,
            out bool? __state)
        {
            // Null marks that nothing was changed, so the finalizer leaves the flag alone.
            __state = null;
            if (!SuppressesNativeGravity(__instance)) return;
            __state = __instance.disableMoveInput;
            __instance.disableMoveInput = true;
            ___walkForce = Vector3.zero;
            __instance.ResetFallGravity();
        }

        /// <summary>
        /// A finalizer runs even if Update throws, so the saved movement flag is always restored.
        /// </summary>
        [HarmonyFinalizer]
        private static void AfterUpdate(PlayerControllerB __instance, bool? __state)
        {
            if (__state != null) __instance.disableMoveInput = __state.Value;
        }
    }
}
