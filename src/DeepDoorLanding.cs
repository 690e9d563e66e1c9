/*
 * Probes a candidate landing point for a player capsule. It derives the capsule's feet from a
 * marker plus a center offset, casts a ray down from just above the feet for the nearest allowed
 * floor, and overlaps a slightly shrunk capsule to find anything the body would sit inside.
 * Callers supply the layer mask and two predicates: one filters which colliders count at all, and
 * the other decides whether a floor belongs to the facility. The result bundles these hits and
 * judges whether the point is near a usable floor and unobstructed.
 */
namespace GiantsDeep;

using System;
using UnityEngine;

internal static class DeepDoorLanding
{
    internal const float FloorProbeDepth = 2.2f;
    internal const float CapsuleContactTolerance = 0.015f;

    /// <summary>
    /// Starting the ray above the feet lets it hit a floor the feet already touch or sink slightly
    /// into. The cast length adds this offset back, so the probe still reaches FloorProbeDepth
    /// below the feet.
    /// </summary>
    private const float RayStartAboveFeet = 0.18f;

    internal readonly struct ProbeResult
    {
        internal readonly Vector3 Feet;
        internal readonly RaycastHit Floor;
        internal readonly bool FloorInFacility;
        internal readonly Collider CapsuleOverlap;

        internal ProbeResult(Vector3 feet, RaycastHit floor, bool floorInFacility, Collider capsuleOverlap)
        {
            Feet = feet;
            Floor = floor;
            FloorInFacility = floorInFacility;
            CapsuleOverlap = capsuleOverlap;
        }

        internal bool HitFloor => Floor.collider != null;
        internal float FloorGap => Feet.y - Floor.point.y;

        /// <summary>
        /// The point is accepted only on a facility floor no steeper than about 41 degrees (normal
        /// Y at least 0.75), with the feet between 2 cm below and 35 cm above it and nothing
        /// overlapping. For example, feet at y 10.2 over a floor at 10.0 give a gap of 0.2 and
        /// pass.
        /// </summary>
        internal bool NearFloorAndClear => HitFloor
            && FloorInFacility
            && Floor.normal.y >= 0.75f
            && FloorGap >= -0.02f
            && FloorGap <= 0.35f
            && CapsuleOverlap == null;
    }

    internal static ProbeResult Inspect(
        Vector3 marker,
        Vector3 capsuleCenter,
        float capsuleHeight,
        float capsuleRadius,
        int geometryMask,
        Func<Collider, bool> canCollide,
        Func<Collider, bool> isFacilityFloor)
    {
        // halfSegment is never smaller than the radius, so a capsule shorter than its diameter
        // becomes a sphere with a zero segment. For example, height 2 and radius 0.4 give
        // halfSegment 1, feet 1 below the center and a segment of 0.6 each way.
        float halfSegment = Mathf.Max(capsuleRadius, capsuleHeight * 0.5f);
        Vector3 center = marker + capsuleCenter;
        Vector3 feet = center - Vector3.up * halfSegment;
        Vector3 segment = Vector3.up * (halfSegment - capsuleRadius);
        Vector3 rayStart = feet + Vector3.up * RayStartAboveFeet;
        RaycastHit floor = default;
        RaycastHit[] floorHits = Physics.RaycastAll(
            rayStart,
            Vector3.down,
            FloorProbeDepth + RayStartAboveFeet,
            geometryMask,
            QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in floorHits)
        {
            if (!canCollide(hit.collider))
                continue;
            // RaycastAll returns hits in no set order, so the closest allowed hit is kept by
            // distance. With no allowed hit, floor stays default and HitFloor is false.
            if (floor.collider == null || hit.distance < floor.distance)
                floor = hit;
        }

        Collider capsuleOverlap = null;
        // The shrunk radius keeps a capsule that merely touches a wall from counting as
        // overlapping. The 0.001 minimum keeps the radius positive for very thin capsules.
        float contactRadius = Mathf.Max(0.001f, capsuleRadius - CapsuleContactTolerance);
        Collider[] overlaps = Physics.OverlapCapsule(
            center - segment,
            center + segment,
            contactRadius,
            geometryMask,
            QueryTriggerInteraction.Ignore);
        foreach (Collider overlap in overlaps)
        {
            if (!canCollide(overlap))
                continue;
            // Only the first allowed overlap is reported.
            capsuleOverlap = overlap;
            break;
        }

        return new ProbeResult(
            feet,
            floor,
            floor.collider != null && isFacilityFloor(floor.collider),
            capsuleOverlap);
    }
}
