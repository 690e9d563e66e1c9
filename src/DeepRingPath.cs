/*
 * Geometry for ring crossings: how long a crossing lasts, a box test for stepping into a ring
 * mouth, and the lifted path a carried player follows from start to landing.
 */
using UnityEngine;

namespace GiantsDeep;

internal static class DeepRingPath
{
    internal const float BoardingHalfWidth = 1.45f;
    private const float BoardingBehind = 0.8f;
    private const float BoardingAhead = 0.7f;
    private const float BoardingVerticalTolerance = 0.65f;
    private const float LiftHeight = 0.8f;
    private const float RampDistance = 3f;

    /// <summary>
    /// The time is 0.65 s plus 1 s per 9 units, and never less than 2 s: 20 units gives about 2.87
    /// s and 10 units gives 2 s.
    /// </summary>
    internal static float CrossingSeconds(float distance) =>
        Mathf.Max(2f, 0.65f + distance / 9f);

    internal static float LongestCrossingSeconds(float mouthToLanding)
    {
        // This is the distance from the mouth to the farthest corner of the boarding box, about
        // 1.78. Any start inside the box is therefore no farther from the landing than this bound.
        float ramp = Mathf.Sqrt(BoardingBehind * BoardingBehind + BoardingHalfWidth * BoardingHalfWidth
                                + BoardingVerticalTolerance * BoardingVerticalTolerance);
        return CrossingSeconds(mouthToLanding + ramp);
    }

    internal static bool IsBoarding(Vector3 position, Vector3 movement, Vector3 mouth, Vector3 otherMouth)
    {
        Vector3 forward = Horizontal(otherMouth - mouth).normalized;
        Vector3 offset = position - mouth;
        float along = Vector3.Dot(offset, forward);
        float across = Vector3.Dot(offset, Vector3.Cross(Vector3.up, forward));
        bool inPortal = along >= -BoardingBehind && along <= BoardingAhead
                        && Mathf.Abs(across) <= BoardingHalfWidth
                        && offset.y >= -0.6f && offset.y <= BoardingVerticalTolerance;
        // movement is not normalised, so a slow push must point more directly toward the other
        // mouth.
        bool willingToEnter = Vector3.Dot(movement, forward) > 0.2f;
        return inPortal && willingToEnter;
    }

    internal static Vector3 Sample(Vector3 origin, Vector3 landing, float progress)
    {
        float eased = Mathf.SmoothStep(0f, 1f, progress);
        Vector3 horizontal = Horizontal(landing - origin);
        // edge is the horizontal distance to the nearer end, and the lift eases in and out over 3
        // units. The path therefore starts and ends exactly at origin and landing, and at the
        // middle of a 12-unit crossing it is 0.8 up.
        float edge = Mathf.Min(eased, 1f - eased) * horizontal.magnitude;
        float arc = Mathf.SmoothStep(0f, 1f, edge / RampDistance);
        return Vector3.Lerp(origin, landing, eased) + Vector3.up * (LiftHeight * arc);
    }

    private static Vector3 Horizontal(Vector3 vector) => new(vector.x, 0f, vector.z);
}
