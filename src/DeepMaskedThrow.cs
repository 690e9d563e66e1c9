/*
 * Simulates a capsule-shaped body thrown up off an island, optionally drifting sideways, then
 * dropping onto a floor or the sea. The constructor checks the starting floor and plans a sideways
 * throw. Tick advances age, splitting each step between a rise phase before ThrowFallAt and a
 * descent phase. Both phases use DeepTornadoMotion curves as cumulative profiles whose differences
 * become per-step moves. Each move is swept against layer mask 256, so the body stops at
 * obstacles. A blocked rise forfeits the landed result, and a long fall snaps back to the start in
 * the island's frame.
 */
using UnityEngine;

namespace GiantsDeep
{
    /// <summary>Lifts a capsule off the island, carries it sideways where the footing allows, then drops it onto ground or water.</summary>
    internal sealed class DeepMaskedThrow
    {
        /// <summary>
        /// This gap is kept between the capsule and colliders so that casts do not start inside
        /// geometry.
        /// </summary>
        private const float Skin = 0.035f;
        /// <summary>
        /// Floors steeper than about 58 degrees are not accepted.
        /// </summary>
        private const float MinimumFloorNormal = 0.53f;
        private const float DescentTimeout = 1.8f;
        private readonly Transform ground;
        private readonly Vector3 start, startOnIsland;
        private readonly float sea, radius, height, footOffset;
        private static readonly System.Random ThrowRandom = new System.Random();
        private Vector3 position, lateralThrow;
        private float age;
        private bool obstructed;

        internal bool Finished { get; private set; }
        internal bool LandedOnWater { get; private set; }

        internal DeepMaskedThrow(Vector3 start, Transform ground, Vector3 releaseCenter, float releaseRadius, float seaY,
            float capsuleRadius = 0.24f, float capsuleHeight = 1.75f)
        {
            this.start = position = start; this.ground = ground;
            // The start is stored in island-local coordinates so the timeout fallback still lands
            // on the same spot after the island moves.
            startOnIsland = ground != null ? ground.InverseTransformPoint(start) : start; sea = seaY;
            radius = Mathf.Clamp(capsuleRadius, 0.15f, 0.45f);
            // Height is at least two radii plus skin so the capsule ends stay ordered; radius 0.45
            // gives at least 0.935.
            height = Mathf.Max(capsuleHeight, 2 * radius + Skin);
            // The throw ends at once with no ground, no walkable floor within 1.25 below, a floor
            // at or under sea level, or a floor not part of the island.
            if (ground == null || !Physics.Raycast(start + Vector3.up * 0.35f, Vector3.down, out RaycastHit floor, 1.25f, 256, QueryTriggerInteraction.Ignore)
                || floor.normal.y < MinimumFloorNormal || floor.point.y <= sea || !floor.collider.transform.IsChildOf(ground)) { Finished = true; return; }
            // footOffset keeps Foot at the capsule base while position moves.
            footOffset = start.y - floor.point.y;
            releaseCenter.y = sea;
            DeepTornadoThrowPlan.TryPlan(Foot, ground, releaseCenter, Mathf.Max(0f, releaseRadius) + DeepTornadoThrowPlan.EscapeMargin, ThrowRandom, out lateralThrow);
        }

        internal (Vector3 position, bool landed) Tick(float deltaTime)
        {
            if (Finished || deltaTime <= 0f) return (position, false);
            if (ground == null) { Finished = true; return (position = start, false); }
            // Steps are capped at 0.1 s so a frame hitch does not turn into one long sweep.
            float remaining = Mathf.Min(deltaTime, 0.1f);
            bool landed;
            if (age < DeepTornadoMotion.ThrowFallAt)
            {
                // The rise slice stops at ThrowFallAt and the rest goes to Descend in the same
                // tick: 0.05 s before it with a 0.08 s step gives 0.05 rise and 0.03 descent.
                float slice = Mathf.Min(remaining, DeepTornadoMotion.ThrowFallAt - age), next = age + slice;
                // An obstruction jumps age to the fall point so descent starts at once.
                Rise(next); age = obstructed ? DeepTornadoMotion.ThrowFallAt : next; remaining -= slice;
            }
            landed = remaining > 0.0001f && Descend(age + remaining);
            return (position, landed);
        }

        private Vector3 Foot => position - Vector3.up * footOffset;

        private void Rise(float next)
        {
            float up = DeepTornadoMotion.ThrowRiseAt(next) - DeepTornadoMotion.ThrowRiseAt(age);
            float swept = Sweep(Vector3.up, up); position.y += swept;
            // A blocked rise marks the throw obstructed and skips the sideways move.
            if (swept < up - 0.001f) { obstructed = true; return; }
            Vector3 lateral = lateralThrow * (DeepTornadoThrowPlan.LateralProgress(next) - DeepTornadoThrowPlan.LateralProgress(age));
            float distance = lateral.magnitude;
            if (distance <= 0.0001f) return;
            float apexFootHeight = start.y - footOffset + DeepTornadoMotion.ThrowHeight - 0.12f, dryNormal = 0.15f;
            // A failed dry-floor check or a blocked sweep cancels the sideways throw for the rest
            // of the flight.
            if (!DeepTornadoThrowPlan.HasDryFloor(Foot + lateral, apexFootHeight, ground, sea, dryNormal) || Sweep(lateral / distance, distance) < distance - 0.001f) lateralThrow = Vector3.zero;
            else position += lateral;
        }

        private float Sweep(Vector3 direction, float distance)
        {
            if (distance <= 0f) return 0f;
            // The bottom sphere centre sits radius plus skin above the foot and the top one radius
            // below the crown.
            Vector3 foot = Foot, bottom = foot + Vector3.up * (radius + Skin), top = foot + Vector3.up * (height - radius);
            // The cast reaches Skin further, then Skin is subtracted, so the reported travel
            // leaves that gap.
            return Physics.CapsuleCast(bottom, top, radius, direction, out RaycastHit hit, distance + Skin, 256, QueryTriggerInteraction.Ignore)
                ? Mathf.Clamp(hit.distance - Skin, 0f, distance) : distance;
        }

        private bool Descend(float next)
        {
            float down = DeepTornadoMotion.ThrowDropAt(next) - DeepTornadoMotion.ThrowDropAt(age); age = next; if (down <= 0f) return false;
            // The fall is capped at the height above sea so no cast reaches below the water
            // surface.
            Vector3 foot = Foot; float aboveSea = Mathf.Max(0f, foot.y - sea), fall = Mathf.Min(down, aboveSea);
            // A capsule-wide sphere cast catches ledges first; a landing reports true only if the
            // rise was not blocked.
            if (Physics.SphereCast(foot + Vector3.up * (radius + Skin), radius, Vector3.down, out RaycastHit hit, fall + Skin, 256, QueryTriggerInteraction.Ignore)
                && hit.normal.y >= MinimumFloorNormal) { position.y -= Mathf.Clamp(hit.distance - Skin, 0f, fall); Finished = true; return !obstructed; }
            // A thin ray catches floors the sphere cast missed.
            if (Physics.Raycast(foot + Vector3.up * Skin, Vector3.down, out hit, fall + Skin, 256, QueryTriggerInteraction.Ignore) && hit.normal.y >= MinimumFloorNormal)
            {
                position.y = hit.point.y + footOffset; Finished = true; return !obstructed;
            }
            // Reaching sea level ends the throw on the water.
            if (aboveSea <= down) { position.y = sea + footOffset; LandedOnWater = Finished = true; return !obstructed; }
            position.y -= down;
            // After the timeout, return to the starting point on the island.
            if (age - DeepTornadoMotion.ThrowFallAt < DescentTimeout) return false;
            position = ground.TransformPoint(startOnIsland); Finished = true;
            return false;
        }
    }
}
