// Stand-in for the engine's Random: one seeded static xorshift128 generator whose state can be saved and restored.
using System;

namespace UnityEngine;

public static class Random
{
    /// <summary>The generator's whole state (copy it to restore the sequence later).</summary>
    [Serializable]
    public struct State
    {
        internal uint s0, s1, s2, s3;
    }

    private static State current = Seeded(0);

    public static State state { get => current; set => current = value; }

    private static State Seeded(int seed)
    {
        var s = new State { s0 = (uint)seed };
        s.s1 = s.s0 * 1812433253u + 1u;
        s.s2 = s.s1 * 1812433253u + 1u;
        s.s3 = s.s2 * 1812433253u + 1u;
        if ((s.s0 | s.s1 | s.s2 | s.s3) == 0) s.s3 = 1u;
        return s;
    }

    private static uint NextUInt()
    {
        uint t = current.s0 ^ (current.s0 << 11);
        current.s0 = current.s1; current.s1 = current.s2; current.s2 = current.s3;
        current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
        return current.s3;
    }

    /// <summary>Uniform in 0..1, both ends included.</summary>
    public static float value => (NextUInt() & 0x7FFFFFu) / (float)0x7FFFFF;

    /// <summary>Float in min..max, both ends included.</summary>
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

    /// <summary>Int in min..max-1 (min when they are equal; from max+1..min when max is below min).</summary>
    public static int Range(int minInclusive, int maxExclusive)
    {
        if (minInclusive < maxExclusive)
            return (int)(minInclusive + (long)(NextUInt() % (uint)((long)maxExclusive - minInclusive)));
        if (minInclusive > maxExclusive)
            return (int)(minInclusive - (long)(NextUInt() % (uint)((long)minInclusive - maxExclusive)));
        return minInclusive;
    }
}
