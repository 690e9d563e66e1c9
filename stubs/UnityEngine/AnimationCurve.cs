// Stand-in for the engine's AnimationCurve and Keyframe: Hermite curves through keys, clamped outside the key range.
using System.Collections.Generic;

namespace UnityEngine;

public struct Keyframe
{
    public float time, value, inTangent, outTangent;

    public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
}

public class AnimationCurve
{
    private readonly List<Keyframe> keyList = new();

    public AnimationCurve() { }
    public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

    public Keyframe[] keys
    {
        get => keyList.ToArray();
        set
        {
            keyList.Clear();
            if (value != null) keyList.AddRange(value);
            keyList.Sort((a, b) => a.time.CompareTo(b.time));
        }
    }

    /// <summary>The curve's value at time: 0 without keys, the end values outside the key range.</summary>
    public float Evaluate(float time)
    {
        int count = keyList.Count;
        if (count == 0) return 0f;
        if (count == 1 || time <= keyList[0].time) return keyList[0].value;
        if (time >= keyList[count - 1].time) return keyList[count - 1].value;
        int i = 1;
        while (keyList[i].time < time) i++;
        Keyframe a = keyList[i - 1], b = keyList[i];
        float dt = b.time - a.time;
        if (dt <= 0f) return b.value;
        if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
        // Keys carry no tangent weights, so every segment is a plain cubic Hermite, unlike Unity
        // keys that use weighted tangents.
        float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
        float h00 = 2f * t3 - 3f * t2 + 1f, h10 = t3 - 2f * t2 + t, h01 = -2f * t3 + 3f * t2, h11 = t3 - t2;
        return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
    }
}
