/*
 * Computes a water tornado's timing curves, moves nearby players with its suction, and runs the
 * scripted throw of a player caught in its core. DeepTornadoMotion holds pure timing functions for
 * fade, warning, launch and the throw's rise and fall. DeepTornadoSchedule decides when a new
 * tornado draw is due. DeepTornadoSuction pulls the locally owned player toward the eye each frame
 * without moving them off their island. DeepTornadoRider uses DeepTornadoThrowPlan to pick a
 * landing spot, then moves the player up, sideways and back down. A static field shared by every
 * rider instance lets only one player be thrown at a time.
 */
using System;
using System.Runtime.CompilerServices;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using WindZone = UnityEngine.WindZone;

namespace GiantsDeep;

/// <summary>
/// Every method here is stateless and computes only from its arguments, with times in seconds since
/// a tornado or a throw began.
/// </summary>
internal static class DeepTornadoMotion
{
    internal const double LifeSeconds = 28;
    internal const double WarningSeconds = 4;
    internal const double FormationSeconds = 4.5;
    internal const double FadeSeconds = 4;
    /// <summary>
    /// Fading starts here only under the default 28 s life (28 - 4 = 24 s); Sample works out its
    /// own departure time from the lifetime it is given.
    /// </summary>
    internal const double FadeAt = LifeSeconds - FadeSeconds;
    internal const float CoreRadius = 4f;
    internal const float ThrowHeight = 24f;
    /// <summary>
    /// The throw reaches its 24 m peak at 1.18 s, hangs there until 1.43 s, then falls under 28
    /// m/s² gravity.
    /// </summary>
    internal const float ThrowRiseSeconds = 1.18f;
    internal const float ThrowFallAt = 1.43f;
    private const float ThrowFallGravity = 28f;
    /// <summary>
    /// Gives the height above launch as an ease-out parabola. At 0.59 s the phase is 0.5, so the
    /// height is 24 × 0.75 = 18 m, and from 1.18 s on it stays at 24 m. Callers difference two
    /// samples to get one frame's rise.
    /// </summary>
    internal static float ThrowRiseAt(double elapsed)
    {
        double phase = 1 - Math.Clamp(elapsed / ThrowRiseSeconds, 0, 1);
        return (float)(ThrowHeight * (1 - phase * phase));
    }
    /// <summary>
    /// Gives the distance fallen since ThrowFallAt. It is zero before 1.43 s, and one second later
    /// it is 0.5 × 28 × 1² = 14 m.
    /// </summary>
    internal static float ThrowDropAt(double elapsed)
    {
        double span = Math.Max(0, elapsed - ThrowFallAt);
        return (float)(0.5 * ThrowFallGravity * span * span);
    }
    /// <summary>
    /// True when no flight has started (flightStart is negative), or when the started flight,
    /// offset by DeepLift.End, ends no later than contact.
    /// </summary>
    internal static bool ShouldPrepareVisit(double contact, double flightStart)
    {
        return flightStart < 0 || flightStart + DeepLift.End <= contact;
    }
    /// <summary>
    /// Returns at least the 4 s warning; longer crossings get 0.85 s on top, so a 6 s crossing
    /// gives 6.85 s.
    /// </summary>
    internal static double BoardingCloseLead(double maxCrossing)
    {
        return maxCrossing <= WarningSeconds ? WarningSeconds : maxCrossing + 0.85;
    }
    /// <summary>
    /// The window is half-open: it runs from 4 s before contact up to, but not including, contact,
    /// which is the moment CanLaunch can begin.
    /// </summary>
    internal static bool InWarningWindow(double now, double contact)
    {
        return now >= contact - WarningSeconds && now < contact;
    }
    internal static bool CanLaunch(double now, double contact, bool alreadyFlying, bool passageClear)
    {
        return !alreadyFlying && passageClear && now >= contact;
    }
    /// <summary>
    /// The timeout is tested first, so once contact + DrainTimeout has passed the result is Cancel
    /// even when a launch would be allowed. Before that it is Begin when CanLaunch holds and Wait
    /// otherwise.
    /// </summary>
    internal static DeepLift.DrainAction AfterWeatherContact(double now, double contact, bool alreadyFlying, bool passageClear)
    {
        return now >= contact + DeepLift.DrainTimeout ? DeepLift.DrainAction.Cancel
            : CanLaunch(now, contact, alreadyFlying, passageClear) ? DeepLift.DrainAction.Begin : DeepLift.DrainAction.Wait;
    }
    internal static bool CanLift(double elapsed, double lifetime = LifeSeconds)
    {
        return elapsed >= FormationSeconds && elapsed < lifetime - FadeSeconds;
    }
    /// <summary>
    /// Returns opacity, share of lifetime used, and whether lifting is possible. A non-positive
    /// elapsed gives zeros and false. With the default 28 s: alpha is Ease(0.5) = 0.5 at 2.25 s, 1
    /// from 4.5 s to 24 s, and 1 - Ease(0.5) = 0.5 at 26 s.
    /// </summary>
    internal static (float alpha, float progress, bool canLift) Sample(double elapsed, double lifetime = LifeSeconds)
    {
        if (elapsed <= 0) return default;
        if (elapsed >= lifetime) return (0, 1, false);
        double departure = lifetime - FadeSeconds;
        double alpha = elapsed < FormationSeconds ? Ease(elapsed / FormationSeconds) :
            elapsed < departure ? 1 : 1 - Ease((elapsed - departure) / FadeSeconds);
        return ((float)alpha, (float)(elapsed / lifetime), CanLift(elapsed, lifetime));
    }
    /// <summary>
    /// Smoothstep 3p² - 2p³ has zero slope at 0 and 1, so fades start and finish gently.
    /// </summary>
    private static double Ease(double phase)
    {
        return phase * phase * (3 - 2 * phase);
    }
}

/// <summary>
/// Runs one throw for the local owner. TryStart plans it, then Tick must be called each frame with
/// the same player until it returns true or the throw ends. Cancel hands the player back to normal
/// movement.
/// </summary>
internal sealed class DeepTornadoRider
{
    private const float DescentTimeout = 1.8f;
    private const float ExternalDisplacement = 4.5f;
    /// <summary>
    /// Shared across instances so that only one throw can hold a player; it is cleared only by the
    /// instance that set it.
    /// </summary>
    private static PlayerControllerB controlled;
    private readonly System.Random throwRandom = new();
    private PlayerControllerB rider;
    private Transform island;
    private Vector3 lastPosition;
    private Vector3 launchPosition;
    /// <summary>
    /// The planned total horizontal offset. It is zeroed once the way ahead is blocked or not over
    /// dry ground, which stops any further sideways motion.
    /// </summary>
    private Vector3 lateralThrow;
    /// <summary>
    /// Its y is passed as the water level to every dry-floor check during the flight.
    /// </summary>
    private Vector3 releaseCenter;
    private float age;
    private float apexFootHeight;
    private float clearanceRadius;
    private bool obstructed;
    /// <summary>
    /// Landing counts as a success only when cleared is set (the player rose at least 18 m) and
    /// obstructed is not (no ceiling was hit).
    /// </summary>
    private bool cleared;

    internal static bool IsControlling(PlayerControllerB player)
    {
        return controlled == player && CanRide(player);
    }
    /// <summary>
    /// Refuses while another throw is active, or when the player is airborne, has input disabled,
    /// is held by a lift, or does not stand on this island. Clearance is the release radius plus a
    /// 0.45 m margin. If planning fails, no state changes.
    /// </summary>
    internal bool TryStart(PlayerControllerB player, Transform ground, Vector3 stormAtRelease, float releaseRadius)
    {
        if (controlled != null || !CanRide(player) || player.disableMoveInput ||
            player.isFallingFromJump || DeepLiftRider.SuppressesNativeGravity(player) ||
            ground == null || !HasFloor(player, ground)) return false;
        Vector3 foot = FootPosition(player);
        float clearance = Mathf.Max(0f, releaseRadius) + DeepTornadoThrowPlan.EscapeMargin;
        if (!DeepTornadoThrowPlan.TryPlan(foot, ground, stormAtRelease, clearance, throwRandom, out Vector3 lateral))
        {
            return false;
        }
        rider = controlled = player;
        island = ground;
        launchPosition = lastPosition = player.transform.position;
        lateralThrow = lateral;
        releaseCenter = stormAtRelease;
        clearanceRadius = clearance;
        // Uses the same apex formula as TryPlan, so the floor checks during flight cast from the
        // height the plan was tested at.
        apexFootHeight = foot.y + DeepTornadoMotion.ThrowHeight - 0.12f;
        age = 0;
        obstructed = cleared = false;
        player.ResetFallGravity();
        DeepPlugin.Log?.LogInfo($"水龙卷 · 玩家 {player.actualClientId} 被卷起 · 计划抛升 {DeepTornadoMotion.ThrowHeight:0}m、横抛 {lateral.magnitude:0.0}m。");
        return true;
    }
    /// <summary>
    /// Returns true only on the frame the player lands back on the island after a full,
    /// unobstructed rise. The first 1.43 s are the rise; after that only the fall runs.
    /// </summary>
    internal bool Tick(PlayerControllerB player)
    {
        if (rider == null) return false;
        // Move refreshes lastPosition, so a jump over ExternalDisplacement (4.5 m)
        // means something else moved the player, and the throw is dropped.
        if (rider != player || !IsControlling(player) || island == null ||
            (player.transform.position - lastPosition).sqrMagnitude > ExternalDisplacement * ExternalDisplacement)
        {
            Cancel();
            return false;
        }
        // The frame time is capped at 0.1 s so a hitch cannot skip most of the curve; a zero step,
        // as when paused, does nothing.
        float requested = Mathf.Min(Time.deltaTime, 0.1f);
        if (requested <= 0) return false;
        float before = age;
        age += requested;
        if (before < DeepTornadoMotion.ThrowFallAt)
        {
            // Each frame moves by the difference between curve samples at the new and the old age,
            // so the rise adds up to 24 m at any frame rate.
            float rise = DeepTornadoMotion.ThrowRiseAt(age) - DeepTornadoMotion.ThrowRiseAt(before);
            Vector3 sideways = lateralThrow * (DeepTornadoThrowPlan.LateralProgress(age) -
                                               DeepTornadoThrowPlan.LateralProgress(before));
            Vector3 previous = lastPosition;
            // Sideways motion goes ahead only while the next foot position is still above dry
            // island ground; otherwise it is dropped for the rest of the throw.
            if (sideways != Vector3.zero && !DeepTornadoThrowPlan.HasDryFloor(
                FootPosition(player) + sideways, apexFootHeight, island, releaseCenter.y, 0.15f))
            {
                sideways = lateralThrow = Vector3.zero;
            }
            CollisionFlags movement = Move(sideways + Vector3.up * rise);
            if (sideways != Vector3.zero && (movement & CollisionFlags.Sides) != 0)
            {
                // 抛物线已经进入海岛上方；侧向碰撞后不依赖当前浇筑气候形状重算方向。
                lateralThrow = Vector3.zero;
                // previous was read before Move refreshed lastPosition, so this step returns the
                // player horizontally to where this frame started.
                if (!DeepTornadoThrowPlan.HasDryFloor(FootPosition(player), apexFootHeight, island, releaseCenter.y, 0.15f))
                {
                    Move(DeepTornadoThrowPlan.Horizontal(previous - lastPosition));
                }
            }
            cleared |= lastPosition.y - launchPosition.y >= DeepTornadoMotion.ThrowHeight - 6f;
            // Hitting a ceiling ends the rise. Age jumps to ThrowFallAt so the fall starts from
            // the current height next frame.
            if ((movement & CollisionFlags.Above) != 0)
            {
                obstructed = true;
                age = DeepTornadoMotion.ThrowFallAt;
                DeepPlugin.Log?.LogDebug("水龙卷 · 上方遇阻，立即安全回落。");
                return false;
            }
            // Runs once, on the frame the rise ends.
            if (age >= DeepTornadoMotion.ThrowFallAt)
            {
                Vector3 along = DeepTornadoThrowPlan.Horizontal(lastPosition - launchPosition);
                float length = along.magnitude;
                Vector3 fromCenter = DeepTornadoThrowPlan.Horizontal(lastPosition - releaseCenter);
                bool clear = fromCenter.sqrMagnitude >= clearanceRadius * clearanceRadius;
                DeepPlugin.Log?.LogDebug($"水龙卷 · 横抛 {length:0.0}m · 离开预计风柱 {clear}。");
            }
            return false;
        }
        float drop = DeepTornadoMotion.ThrowDropAt(age) - DeepTornadoMotion.ThrowDropAt(before);
        // Any ground contact ends the throw, and Cancel runs before returning whether or not the
        // landing counts.
        if ((Move(Vector3.down * drop) & CollisionFlags.Below) != 0)
        {
            // 回落包络可能短于假身体脊椎的惯性；仍要求 Below 后验证本岛可继续安全步行。
            bool success = cleared && !obstructed && HasFloor(player, island);
            Cancel();
            return success;
        }
        // If 1.8 s of falling (about 0.5 × 28 × 1.8² = 45 m) pass without ground contact, control
        // is handed back to normal movement.
        if (age - DeepTornadoMotion.ThrowFallAt >= DescentTimeout)
        {
            DeepPlugin.Log?.LogWarning("水龙卷 · 回落未检测到岛面支撑，已交回原版移动。");
            Cancel();
        }
        return false;
    }
    /// <summary>
    /// Can be called repeatedly; the shared field is cleared only when this instance holds it.
    /// </summary>
    internal void Cancel()
    {
        if (CanRide(rider)) rider.ResetFallGravity();
        if (controlled == rider) controlled = null;
        rider = null;
        island = null;
    }
    /// <summary>
    /// Every scripted move goes through here so that lastPosition tracks only this class's own
    /// motion, which the displacement check in Tick relies on.
    /// </summary>
    private CollisionFlags Move(Vector3 displacement)
    {
        CollisionFlags flags = rider.thisController.Move(displacement);
        lastPosition = rider.transform.position;
        rider.ResetFallGravity();
        if (rider.localVisor != null && rider.localVisorTargetPoint != null)
            rider.localVisor.position = rider.localVisorTargetPoint.position;
        return flags;
    }
    /// <summary>
    /// Casts from 0.35 m above the foot to probe below it; a skin width of 0.08 m gives a probe of
    /// 0.24 m. The surface must be within about 58° of level (normal y ≥ 0.53) and belong to
    /// ground's hierarchy.
    /// </summary>
    private static bool HasFloor(PlayerControllerB player, Transform ground)
    {
        CharacterController controller = player.thisController;
        Vector3 foot = FootPosition(player);
        float probe = Mathf.Max(0.22f, controller.skinWidth * 2 + 0.08f);
        return Physics.Raycast(foot + Vector3.up * 0.35f, Vector3.down, out RaycastHit floor,
                0.35f + probe, DeepTornadoThrowPlan.GroundMask, QueryTriggerInteraction.Ignore) &&
               floor.normal.y >= 0.53f && Mathf.Abs(foot.y - floor.point.y) <= probe &&
               floor.collider.transform.IsChildOf(ground);
    }
    private static Vector3 FootPosition(PlayerControllerB player)
    {
        CharacterController controller = player.thisController;
        return player.transform.TransformPoint(controller.center - Vector3.up * (controller.height * 0.5f));
    }
    private static bool CanRide(PlayerControllerB player)
    {
        return player != null && player.IsOwner && player.isPlayerControlled && !player.isPlayerDead &&
               !player.isInsideFactory && !player.isInElevator && !player.isInHangarShipRoom &&
               !player.inSpecialInteractAnimation && player.inAnimationWithEnemy == null && !player.inVehicleAnimation &&
               !player.isClimbingLadder && !player.isFreeCamera && !player.jetpackControls &&
               !player.disablingJetpackControls && !player.isSinking && !player.isUnderwater &&
               player.thisController != null && player.thisController.enabled;
    }

}

internal sealed class DeepTornadoSchedule
{
    internal const double DrawInterval = 25;
    internal const double Cooldown = 20;
    internal const double ShortCooldown = 10;
    internal const double SpawnChance = 0.8;
    internal const double PairChance = 0.2;
    internal const double LongChance = 0.2;
    private double nextDraw = -1;
    /// <summary>
    /// The first call only arms the timer 25 s ahead. While the draw is ineligible the due time
    /// stays put, so a draw fires on the first eligible call after it falls due, and the next one
    /// is then re-armed 25 s later.
    /// </summary>
    internal bool TryTakeDraw(double now, bool eligible)
    {
        if (nextDraw < 0) nextDraw = now + DrawInterval;
        if (!eligible || now < nextDraw) return false;
        nextDraw = now + DrawInterval;
        return true;
    }
    /// <summary>
    /// Routes 1 through ShortRouteCount wait 10 s and all others wait 20 s; for example, route 1 at
    /// now = 100 sets the next draw to 110.
    /// </summary>
    internal double OnDispersed(double now, int route)
    {
        double delay = route > 0 && route <= DeepTornadoRoutes.ShortRouteCount ? ShortCooldown : Cooldown;
        nextDraw = now + delay;
        return delay;
    }
    internal void Reset() => nextDraw = -1;
}

internal static class DeepTornadoSuction
{
    private const int GroundMask = 1 << 8;
    /// <summary>
    /// Cosine of 20°: sprinting within 20° of straight outward gives the full escape blend.
    /// </summary>
    private const float SprintConeCosine = 0.93969f;
    private const float SprintBlendStart = 0.82f;
    private const float ShoreClearance = 0.08f;

    internal static Transform FindSupport(PlayerControllerB player)
    {
        return CanPull(player) && TryFloor(FootPosition(player), out RaycastHit floor)
            ? floor.collider.transform : null;
    }
    /// <summary>
    /// Tests, ignoring height, whether point lies within 4 m of the segment the eye swept this
    /// frame, so a fast core cannot skip past a player. Example: with previous at (0,0,0), center
    /// at (10,0,0) and point at (5,0,3), along is 0.5 and the distance is 3, so the result is true.
    /// </summary>
    internal static bool InSweptCore(Vector3 point, Vector3 previous, Vector3 center)
    {
        Vector3 track = Horizontal(center - previous), target = Horizontal(point - previous);
        float along = track.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(target, track) / track.sqrMagnitude) : 0f;
        return (target - along * track).sqrMagnitude <= DeepTornadoMotion.CoreRadius * DeepTornadoMotion.CoreRadius;
    }
    internal static void Pull(PlayerControllerB player, Transform ground, Vector3 eye, Vector3 eyeDelta, float shellRadius)
    {
        if (ground == null || !CanPull(player)) return;
        Vector3 foot = FootPosition(player), horizontal = Horizontal(foot - eye), outward = horizontal / horizontal.magnitude;
        float radius = horizontal.magnitude, interval = Mathf.Min(Time.deltaTime, 0.1f);
        // Pulls only between the core edge and shellRadius; at the core edge proximity is 1, and
        // at the shell edge it is 0.
        if (radius <= DeepTornadoMotion.CoreRadius || radius > shellRadius || interval <= 0f) return;
        float proximity = 1f - Mathf.InverseLerp(DeepTornadoMotion.CoreRadius, shellRadius, radius);
        // The budget is the player's own walking distance this frame, reduced by carry weight,
        // with weights below 1 treated as 1.
        float speed = Mathf.Max(0.2f, player.movementSpeed) / Mathf.Max(1f, player.carryWeight),
            budget = speed * interval, escape = SprintEscape(player, outward);
        float outwardSpeed = Vector3.Dot(player.thisController.velocity, outward);
        // Enough speed to overcome and slowly escape the active core.
        float suction = Mathf.Max(Mathf.Lerp(1.15f, 1.6f, proximity), Mathf.Clamp(outwardSpeed / speed, 0f, 1.85f) + 0.22f);
        float release = Mathf.Lerp(0.35f, 0.6f, proximity);
        // Escape blends from suction toward the weaker release. With a 0.1 m budget at proximity
        // 0.5, a standing player moves 0.1375 m inward, while one sprinting straight out moves
        // 0.0475 m.
        float pull = Mathf.Lerp(suction, release, escape) * budget;
        float outbound = Vector3.Dot(eyeDelta, outward);
        // Only a player already moving outward faster than a quarter of their speed gets pushed
        // along by the eye's motion toward them.
        float push = outwardSpeed > 0.25f * speed
            ? Mathf.Max(0f, outbound) * escape
            : 0f;
        // When the eye moves away from the player, they are dragged after it at 52% of its motion,
        // capped at 0.75 budget, and the eye's sideways motion is followed at 34%; sprinting out
        // fades both.
        float drag = Mathf.Clamp(-outbound * 0.52f, 0f, budget * 0.75f) * (1f - escape);
        Vector3 drift = Vector3.ClampMagnitude((Horizontal(eyeDelta) - outward * outbound) * 0.34f, budget * 0.45f) *
            (1f - escape);
        Vector3 displacement = outward * (push - pull - drag) + drift;
        // Both the midpoint and the end of the step must land on this island's walkable ground;
        // otherwise the whole step is skipped.
        if (!IsSafeFloor(ground, foot + 0.5f * displacement) || !IsSafeFloor(ground, foot + displacement)) return;
        player.thisController.Move(displacement);
        if (player.localVisor != null && player.localVisorTargetPoint != null)
            player.localVisor.SetPositionAndRotation(player.localVisorTargetPoint.position, player.localVisorTargetPoint.rotation);
    }
    /// <summary>
    /// Returns 0 unless the player sprints uncrouched with input magnitude of about 0.85 or more.
    /// It then smoothsteps from 0 at 35° off outward to 1 within 20°.
    /// </summary>
    private static float SprintEscape(PlayerControllerB player, Vector3 outward)
    {
        Vector2 input = player.moveInputVector;
        if (!player.isSprinting || player.isCrouching || player.disableMoveInput || input.sqrMagnitude < 0.72f) return 0f;
        Vector3 desired = Horizontal(player.transform.right * input.x + player.transform.forward * input.y).normalized;
        float forward = Vector3.Dot(desired, outward);
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(SprintBlendStart, SprintConeCosine, forward));
    }
    private static bool IsSafeFloor(Transform island, Vector3 foot)
    {
        // Also rejects floor points more than 0.67 m below the origin height of the island's
        // parent.
        return TryFloor(foot, out RaycastHit floor) && floor.collider.transform.IsChildOf(island) && island.parent.InverseTransformPoint(floor.point).y >= -0.67f;
    }
    private static bool TryFloor(Vector3 foot, out RaycastHit floor)
    {
        // The ray starts 0.48 m above the foot and reaches 3 m below it, checking layer 8 only and
        // ignoring triggers.
        return Physics.Raycast(foot + Vector3.up * 0.48f, Vector3.down, out floor, 3f + 0.48f, GroundMask, QueryTriggerInteraction.Ignore) && floor.normal.y >= 0.53f;
    }
    private static Vector3 FootPosition(PlayerControllerB player)
    {
        CharacterController controller = player.thisController;
        return player.transform.TransformPoint(controller.center - Vector3.up * (controller.height * 0.5f));
    }
    private static Vector3 Horizontal(Vector3 vector) => new(vector.x, 0, vector.z);
    private static bool CanPull(PlayerControllerB player)
    {
        return player != null && player.IsOwner && player.isPlayerControlled && !player.isPlayerDead &&
               !player.isInsideFactory && !player.isInElevator && !player.isInHangarShipRoom &&
               !player.inSpecialInteractAnimation && player.inAnimationWithEnemy == null && !player.inVehicleAnimation &&
               !player.isClimbingLadder && !player.isFreeCamera && !player.jetpackControls &&
               !player.disablingJetpackControls && !player.isSinking && !player.isUnderwater &&
               player.thisController != null && player.thisController.enabled;
    }
}

/// <summary>
/// Casts every check from the apex straight down to the water level, so only dry ground of the same
/// island counts.
/// </summary>
internal static class DeepTornadoThrowPlan
{
    internal const int GroundMask = 1 << 8;
    internal const float EscapeMargin = 0.45f;
    private const float LateralStart = 0.66f;
    private const float PreferredMin = 3f;
    private const float PreferredMax = 8f;
    private const float LongestThrow = 18f;
    private const int DirectionAttempts = 16;
    /// <summary>
    /// Stepping by the golden angle in radians spreads the 16 tried directions around the circle
    /// without repeats.
    /// </summary>
    private const float GoldenAngle = 2.399963f;

    /// <summary>
    /// Tries 16 directions with a random preferred length of 3–8 m. The landing must leave the
    /// circle of radius around center, and if the preferred length fails, the shortest escaping
    /// length is tried. An outward direction returns at once, while an inward one is kept only as a
    /// fallback.
    /// </summary>
    internal static bool TryPlan(Vector3 foot, Transform ground, Vector3 center, float radius, System.Random random, out Vector3 displacement)
    {
        displacement = Vector3.zero;
        Vector3 radial = Horizontal(foot - center);
        float radiusSquared = radius * radius, distanceSquared = radial.sqrMagnitude;
        float preferred = Mathf.Lerp(PreferredMin, PreferredMax, (float)random.NextDouble());
        float start = (float)random.NextDouble() * 2f * Mathf.PI;
        float apex = foot.y + DeepTornadoMotion.ThrowHeight - 0.12f;
        for (int attempt = 0; attempt < DirectionAttempts; attempt++)
        {
            float angle = start + attempt * GoldenAngle;
            Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            float outward = Vector3.Dot(radial, direction);
            // 已有备选落点时，只再尝试背离风柱的方向。
            if (outward < 0f && displacement != Vector3.zero) continue;
            // Solves |radial + t·direction|² = radius² for the exit distance and adds 0.08 m.
            // Example: 2 m out with radius 4.45, going straight out gives 4.45 - 2 + 0.08 = 2.53,
            // so shortest becomes 3 m; going straight in gives 6.53 m.
            float escape = distanceSquared >= radiusSquared ? 0f
                : Mathf.Sqrt(outward * outward + radiusSquared - distanceSquared) - outward + 0.08f;
            float shortest = Mathf.Max(PreferredMin, escape);
            float length = Mathf.Max(preferred, shortest);
            Vector3 candidate = direction * length;
            if (!CanLandAfterThrow(foot, candidate, radial, radiusSquared, apex, ground, center.y))
            {
                if (shortest == length) continue;
                candidate = direction * shortest;
                if (!CanLandAfterThrow(foot, candidate, radial, radiusSquared, apex, ground, center.y)) continue;
            }
            displacement = candidate;
            if (outward >= 0f) return true;
        }
        return displacement != Vector3.zero;
    }
    /// <summary>
    /// Rejects throws over 18 m or landings inside the circle. The landing needs walkable slope,
    /// while path samples about every 1.5 m need only normal y ≥ 0.15; a 6 m throw checks at 25%,
    /// 50% and 75%.
    /// </summary>
    private static bool CanLandAfterThrow(Vector3 foot, Vector3 displacement, Vector3 radial, float radiusSquared, float apex, Transform ground, float sea)
    {
        float length = displacement.magnitude;
        if (length > LongestThrow || (radial + displacement).sqrMagnitude < radiusSquared ||
            !HasDryFloor(foot + displacement, apex, ground, sea, 0.53f)) return false;
        int steps = Mathf.CeilToInt(length / 1.5f);
        for (int step = 1; step < steps; step++)
        {
            if (!HasDryFloor(foot + displacement * ((float)step / steps), apex, ground, sea, 0.15f)) return false;
        }
        return true;
    }
    /// <summary>
    /// Fails when the apex is not above the water, when nothing is hit, or when the hit is under
    /// 0.12 m above the water, too steep, or not part of ground.
    /// </summary>
    internal static bool HasDryFloor(Vector3 point, float apex, Transform ground, float sea, float minimumNormal)
    {
        point.y = apex;
        return apex > sea &&
               Physics.Raycast(point, Vector3.down, out RaycastHit floor, apex - sea, GroundMask, QueryTriggerInteraction.Ignore) &&
               floor.point.y >= sea + 0.12f && floor.normal.y >= minimumNormal &&
               floor.collider.transform.IsChildOf(ground);
    }
    internal static Vector3 Horizontal(Vector3 value) => new(value.x, 0f, value.z);
    /// <summary>
    /// Stays 0 until 0.66 s, then smoothsteps to 1 at 1.43 s, so sideways travel ends exactly as
    /// the fall begins.
    /// </summary>
    internal static float LateralProgress(float elapsed)
    {
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(LateralStart, DeepTornadoMotion.ThrowFallAt, elapsed));
    }
}
