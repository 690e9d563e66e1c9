// Stand-in for the engine's yield instructions that coroutines wait on.
using System.Collections;

namespace UnityEngine;

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

// An IEnumerator that keeps the coroutine waiting while keepWaiting is true.
public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}

public class WaitForSecondsRealtime : CustomYieldInstruction
{
    double until = -1;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) => waitTime = time;
    public override bool keepWaiting
    {
        get
        {
            if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
            if (Time.realtimeSinceStartupAsDouble < until - 1e-5) return true;
            until = -1;
            return false;
        }
    }
    public override void Reset() => until = -1;
}
