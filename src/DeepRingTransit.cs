/*
 * Carries the locally owned player along a ring route on a scripted path. Tick runs each frame: it
 * either boards a player who walks into an admitting mouth or moves the current rider one sample
 * further through the CharacterController. When the controller keeps missing the sampled point,
 * the ride tries to set the player on a checked shore, and otherwise ends in place. The static
 * localRider lets the Harmony patches below block movement and jumping for the rider.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace GiantsDeep;

/// <summary>
/// Ring travel is a bounded script path; it never bestows free flight beyond the counted lift rise.
/// </summary>
internal sealed class DeepRingTransit
{
    /// <summary>
    /// One ring direction. Start and End are the mouths used in the boarding test, EndLanding is
    /// the goal, StartLanding is kept as the fallback shore, and Admits gates boarding.
    /// </summary>
    internal readonly struct Route
    {
        internal readonly int Index;
        internal readonly Vector3 Start;
        internal readonly Vector3 End;
        internal readonly Vector3 StartLanding;
        internal readonly Vector3 EndLanding;
        internal readonly bool Admits;

        internal Route(int index, Vector3 start, Vector3 end, Vector3 startLanding, Vector3 endLanding, bool admits)
        {
            Index = index;
            Start = start;
            End = end;
            StartLanding = startLanding;
            EndLanding = endLanding;
            Admits = admits;
        }
    }

    /// <summary>
    /// This is the largest gap between the player and a sampled point that still counts as reaching
    /// it.
    /// </summary>
    private const float ArrivalError = 0.28f;
    /// <summary>
    /// Seconds of continuous misses before recovery starts; RecoveryLimit is the point at which the
    /// ride is dropped in place.
    /// </summary>
    private const float StallLimit = 0.85f;
    private const float RecoveryLimit = 2.5f;
    private const int GroundMask = 1 << 8;
    private const float ExternalDisplacement = 4f;
    /// <summary>
    /// This is static so that the patches, which receive only a PlayerControllerB, can tell who is
    /// riding, and each instance clears it only when it holds its own rider.
    /// </summary>
    private static PlayerControllerB? localRider;
    private readonly Collider[] clearance = new Collider[12];
    private PlayerControllerB? rider;
    private Vector3 origin;
    private Vector3 landing;
    private Vector3 home;
    private Vector3 lastPosition;
    private float duration;
    private float elapsed;
    private float stalled;
    private float reboardAt;
    private bool reportedStall;
    private bool searchedShore;
    /// <summary>
    /// Holds Route.Index of the current ride, not the route's position in the list.
    /// </summary>
    internal int ActiveRoute { get; private set; } = -1;

    /// <summary>Returns the boarded route index, or -1.</summary>
    internal int Tick(PlayerControllerB player, IReadOnlyList<Route> routes)
    {
        // While riding, Tick returns -1 on every frame, so a route number comes back only on the
        // boarding frame.
        if (ActiveRoute >= 0)
        {
            // A move of more than ExternalDisplacement since the last carried frame means something else
            // moved the player, so the ride ends.
            if (rider != player || !CanRide(rider!) || (rider!.transform.position - lastPosition).sqrMagnitude > ExternalDisplacement * ExternalDisplacement)
            {
                Cancel();
                return -1;
            }
            CarryRider();
            AlignVisor(player);
            return -1;
        }
        // No boarding while a lift holds the player, input is disabled, a jump is falling, within
        // 0.55 s of the last ride ending, or while airborne and falling faster than 12.
        if (!CanRide(player) || DeepLiftRider.SuppressesNativeGravity(player)
            || player.disableMoveInput || player.isFallingFromJump || Time.unscaledTime < reboardAt
            || (!player.thisController.isGrounded && player.fallValue < -12f))
        {
            return -1;
        }
        Vector2 stick = player.moveInputVector;
        // The stick must exceed about 0.22, and the walk vector built in the player's own frame
        // must also push toward the far mouth.
        if (stick.sqrMagnitude < 0.05f)
        {
            return -1;
        }
        Vector3 walk = player.transform.right * stick.x + player.transform.forward * stick.y;
        Vector3 playerPosition = player.transform.position;
        for (int i = 0; i < routes.Count; i++)
        {
            Route route = routes[i];
            if (route.Admits && DeepRingPath.IsBoarding(playerPosition, walk, route.Start, route.End))
            {
                Board(player, route.Index, route.StartLanding, route.EndLanding);
                // The first admitting route in list order wins; its list position is returned
                // while ActiveRoute takes route.Index.
                return i;
            }
        }
        return -1;
    }

    internal void Cancel()
    {
        if (ReferenceEquals(localRider, rider)) localRider = null;
        rider = null;
        ActiveRoute = -1;
        // This cooldown, together with the check in Tick, stops a player still standing in a mouth
        // from being boarded again at once.
        reboardAt = Time.unscaledTime + 0.55f;
    }

    private void Board(PlayerControllerB player, int route, Vector3 departure, Vector3 destination)
    {
        rider = player;
        localRider = player;
        // The ride starts where the player stands rather than at the mouth, and its duration comes
        // from the straight distance to the landing.
        origin = lastPosition = player.transform.position;
        home = departure;
        landing = destination;
        ActiveRoute = route;
        duration = DeepRingPath.CrossingSeconds(Vector3.Distance(origin, landing));
        elapsed = stalled = 0f;
        reportedStall = searchedShore = false;
        player.ResetFallGravity();
        AlignVisor(player);
        DeepPlugin.Log?.LogDebug($"圆环通道 {route + 1} 登乘 · 玩家 {player.actualClientId} · 约 {duration:0.0} 秒。");
    }

    private static void AlignVisor(PlayerControllerB player)
    {
        Transform visor = player.localVisor, anchor = player.localVisorTargetPoint;
        if (visor != null && anchor != null)
        {
            visor.SetPositionAndRotation(anchor.position, anchor.rotation);
        }
    }

    private void CarryRider()
    {
        // The frame time is capped at 0.25 s so a hitch moves only a bounded step along the path,
        // and a zero step does nothing.
        float delta = Mathf.Min(Time.deltaTime, 0.25f);
        if (delta <= 0f)
        {
            return;
        }
        float next = Mathf.Min(elapsed + delta, duration);
        Vector3 target = DeepRingPath.Sample(origin, landing, next / duration);
        // Moving through the controller keeps collisions, so walls can stop the rider. elapsed
        // advances only when the rider ends within ArrivalError of the target; otherwise the same
        // target is tried again next frame.
        rider!.thisController.Move(target - rider.transform.position);
        lastPosition = rider.transform.position;
        rider.ResetFallGravity();
        if ((lastPosition - target).sqrMagnitude <= ArrivalError * ArrivalError)
        {
            elapsed = next;
            stalled = 0f;
            searchedShore = false;
            if (elapsed < duration)
            {
                return;
            }
            DeepPlugin.Log?.LogDebug($"圆环通道 {ActiveRoute + 1} 到岸 · 玩家 {rider.actualClientId}。");
            Cancel();
        }
        else if ((stalled += delta) >= StallLimit)
        {
            // This uses committed progress: past half the duration the landing is tried first and
            // the departure second, and before that the reverse.
            bool pastMidpoint = elapsed >= duration * 0.5f;
            Vector3 intended = pastMidpoint ? landing : home;
            Vector3 fallback = pastMidpoint ? home : landing;
            if (TryRecover(intended) || TryRecover(fallback))
            {
                DeepPlugin.Log?.LogWarning($"圆环通道 {ActiveRoute + 1} 遇阻，已把玩家 {rider.actualClientId} 送回可用岸台。");
                Cancel();
            }
            else
            {
                if (!reportedStall)
                {
                    reportedStall = true;
                    DeepPlugin.Log?.LogWarning($"圆环通道 {ActiveRoute + 1} 遇阻，两岸落脚点暂未清空。");
                }
                // The 32-point search runs on the first stalled frame and again at 2.5 s, while
                // direct landings are retried every frame in between; the ride's own start point
                // is the last resort.
                if (!searchedShore || stalled >= RecoveryLimit)
                {
                    searchedShore = true;
                    if (TryNearbyShore(intended) || TryNearbyShore(fallback) || TryRecover(origin))
                    {
                        DeepPlugin.Log?.LogWarning($"圆环通道 {ActiveRoute + 1} 已找到备用岸台 · 玩家 {rider.actualClientId}。");
                        Cancel();
                        return;
                    }
                }
                // After 2.5 s of stalling with no landing found, the ride ends wherever the player
                // is.
                if (stalled >= RecoveryLimit)
                {
                    DeepPlugin.Log?.LogWarning($"圆环通道 {ActiveRoute + 1} 两岸均无法安全落脚，原地解除牵引 · 玩家 {rider.actualClientId}。");
                    Cancel();
                }
            }
        }
    }

    private bool TryNearbyShore(Vector3 shore)
    {
        // Radii 2, 4, 6 and 8 with eight directions 45° apart, nearest ring first, give 32
        // candidates.
        for (int ring = 2; ring <= 8; ring += 2)
        {
            for (int step = 0; step < 8; step++)
            {
                float angle = step * Mathf.PI * 0.25f;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring;
                if (TryRecover(shore + offset))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private bool TryRecover(Vector3 shore)
    {
        // The ray covers 1.5 above to 1.5 below the candidate on layer 8 only. The hit must have
        // normal.y of at least 0.65 (a tilt of about 49° at most), and IsSafeRingShore must return
        // true, so a missing round rejects every spot.
        if (!Physics.Raycast(shore + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 3f, GroundMask, QueryTriggerInteraction.Ignore)
            || hit.normal.y < 0.65f || DeepRound.Current?.IsSafeRingShore(hit.point) != true)
        {
            return false;
        }
        CharacterController controller = rider!.thisController;
        Vector3 target = hit.point + Vector3.up * 0.32f;
        Vector3 scale = rider.transform.lossyScale;
        // The capsule matches the scaled controller, with its radius shrunk by 0.04 but never
        // below 0.12, and it sits 0.32 above the hit point.
        float radius = Mathf.Max(0.12f, controller.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)) - 0.04f);
        float half = Mathf.Max(0f, controller.height * Mathf.Abs(scale.y) * 0.5f - radius);
        Vector3 centre = target + rider.transform.TransformVector(controller.center);
        int mask = StartOfRound.Instance?.allPlayersCollideWithMask ?? Physics.DefaultRaycastLayers;
        int count = Physics.OverlapCapsuleNonAlloc(centre - Vector3.up * half, centre + Vector3.up * half, radius,
            clearance, mask, QueryTriggerInteraction.Ignore);
        // A full buffer may hide further colliders, so the spot counts as blocked.
        if (count >= clearance.Length)
        {
            return false;
        }
        for (int i = 0; i < count; i++)
        {
            Collider found = clearance[i];
            // Colliders in the rider's own hierarchy are ignored, and any other collider blocks
            // the spot.
            if (found != null && !found.transform.IsChildOf(rider.transform))
            {
                return false;
            }
        }
        // The controller is disabled during the move because an enabled CharacterController can
        // override a direct position change, and finally re-enables it even if the write throws.
        controller.enabled = false;
        try
        {
            rider.transform.position = target;
        }
        finally
        {
            controller.enabled = true;
        }
        rider.ResetFallGravity();
        return true;
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
    private static class RideInput
    {
        [HarmonyPrefix]
        private static void BeforeUpdate(PlayerControllerB __instance, out bool? __state)
        {
            __state = null;
            if (!IsRiding(__instance))
            {
                return;
            }
            __state = __instance.disableMoveInput;
            __instance.disableMoveInput = true;
            __instance.ResetFallGravity();
        }

        [HarmonyFinalizer]
        private static void AfterUpdate(PlayerControllerB __instance, bool? __state)
        {
            if (__state.HasValue)
            {
                __instance.disableMoveInput = __state.Value;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
    private static class RideJump
    {
        [HarmonyPrefix]
        private static bool BeforeJump(PlayerControllerB __instance) => !IsRiding(__instance);
    }

    /// <summary>
    /// Only the rider an instance recorded counts, and only while it still passes CanRide, so an
    /// ended or invalid ride stops blocking input at once.
    /// </summary>
    private static bool IsRiding(PlayerControllerB player) => ReferenceEquals(localRider, player) && CanRide(player);

    /// <summary>
    /// Riding requires the owner's living, controlled player outside the factory, elevator and ship
    /// room, not in any animation, on a ladder, using a jetpack or free camera, sinking or
    /// underwater, with an enabled controller.
    /// </summary>
    private static bool CanRide(PlayerControllerB player) =>
        player != null && player.IsOwner && player.isPlayerControlled && !player.isPlayerDead && !player.isInsideFactory
        && !player.isInElevator && !player.isInHangarShipRoom && !player.inSpecialInteractAnimation
        && player.inAnimationWithEnemy == null && !player.inVehicleAnimation && !player.isClimbingLadder
        && !player.isFreeCamera && !player.jetpackControls && !player.disablingJetpackControls
        && !player.isSinking && !player.isUnderwater && player.thisController != null && player.thisController.enabled;
}
