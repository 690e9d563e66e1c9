/*
 * Integrates one step of a floating body's velocity. The weightless factor, clamped to 0..1,
 * blends from heavily damped walking under gravity to slow drift driven by input thrust.
 * Horizontal speed is capped at 2.1 and vertical speed at -2.8..1.65.
 */
using UnityEngine;

namespace GiantsDeep;

internal static class DeepOrbitMotion
{
    internal const float DriftRadius = 6.5f;
    internal const float MaxClearance = 3.2f;
    internal const float EntryLift = 1.3f;

    internal static Vector3 AdvanceVelocity(Vector3 velocity, Vector3 input, float weightless, float step)
    {
        weightless = Mathf.Clamp01(weightless);
        input = Vector3.ClampMagnitude(input, 1f);
        float drive = Mathf.Lerp(0f, 3.1f, weightless);
        Vector3 planar = new(velocity.x, 0f, velocity.z);
        planar += new Vector3(input.x, 0f, input.z) * (drive * step);
        // With weightless 1 and step 0.1, input adds up to 0.31 of planar speed and damping keeps
        // about 93% of it.
        planar *= Mathf.Exp(-Mathf.Lerp(5f, 0.75f, weightless) * step);
        planar = Vector3.ClampMagnitude(planar, 2.1f);

        float thrust = input.y * 2.9f * weightless;
        float gravity = -9f * (1f - weightless);
        float vertical = (velocity.y + (thrust + gravity) * step) * Mathf.Exp(-0.53f * step);
        return new Vector3(planar.x, Mathf.Clamp(vertical, -2.8f, 1.65f), planar.z);
    }
}
