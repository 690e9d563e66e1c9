// Stand-in for the engine's Time: advanced only by EngineLoop.Step.
namespace UnityEngine;

/// <summary>
/// Advanced only by EngineLoop.Step. While BeginFixed is in effect, time and deltaTime report the
/// fixed clock and step.
/// </summary>
public static class Time
{
    static double now, unscaledNow, fixedNow;
    static float delta, unscaledDelta;
    static bool inFixed;

    internal static void Advance(float deltaTime)
    {
        frameCount++;
        unscaledDelta = deltaTime;
        delta = deltaTime * timeScale;
        now += delta;
        unscaledNow += deltaTime;
    }
    // Inside FixedUpdate, time and deltaTime read the fixed step as in the engine.
    internal static void BeginFixed() { inFixed = true; fixedNow += fixedDeltaTime; }
    internal static void EndFixed() => inFixed = false;

    public static float time => (float)timeAsDouble;
    public static double timeAsDouble => inFixed ? fixedNow : now;
    public static float deltaTime => inFixed ? fixedDeltaTime : delta;
    public static float unscaledTime => (float)unscaledNow;
    public static float unscaledDeltaTime => inFixed ? fixedDeltaTime : unscaledDelta;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    internal static double fixedTimeAsDouble => fixedNow;
    public static int frameCount { get; private set; }
    internal static double realtimeSinceStartupAsDouble => unscaledNow;
    public static float timeScale { get; set; } = 1f;
}
