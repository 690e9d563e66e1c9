// Stand-in for the engine's player loop: a frame driver (stand-in only) that the host and tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class EngineLoop
{
    public static event Action BeforeFrame;
    public static event Action AfterFrame;

    static readonly List<MonoBehaviour> behaviours = new();
    static readonly List<MonoBehaviour> pendingStart = new();
    static readonly List<Coroutine> routines = new();
    static readonly Dictionary<(Type, string, int), MethodInfo> methods = new();

    /// <summary>Runs frames of deltaTime until the given seconds have passed.</summary>
    public static void Run(float seconds, float deltaTime = 0.02f)
    {
        double remaining = seconds;
        while (remaining > 1e-6)
        {
            float d = (float)Math.Min(deltaTime, remaining);
            Step(d);
            remaining -= d;
        }
    }

    /// <summary>One frame: time advances, Start, FixedUpdate steps, Update, coroutines, LateUpdate, pending destroys.</summary>
    public static void Step(float deltaTime)
    {
        Time.Advance(deltaTime);
        BeforeFrame?.Invoke();
        StartPass();
        while (Time.fixedTimeAsDouble + Time.fixedDeltaTime <= Time.timeAsDouble + 1e-7)
        {
            Time.BeginFixed();
            try { Phase("FixedUpdate"); }
            finally { Time.EndFixed(); }
        }
        StartPass();
        Phase("Update");
        ResumeRoutines();
        Phase("LateUpdate");
        Object.ProcessPendingDestroys();
        behaviours.RemoveAll(b => b.destroyed);
        GameObject.Compact();
        AfterFrame?.Invoke();
    }

    // Behaviours stay sorted by [DefaultExecutionOrder] (stable: equal orders keep creation order).
    internal static void Register(MonoBehaviour mb)
    {
        int order = Order(mb.GetType()), i = behaviours.Count;
        while (i > 0 && Order(behaviours[i - 1].GetType()) > order) i--;
        behaviours.Insert(i, mb);
        pendingStart.Add(mb);
    }

    static readonly Dictionary<Type, int> orders = new();
    static int Order(Type type)
    {
        if (!orders.TryGetValue(type, out var o))
            orders[type] = o = (Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true) as DefaultExecutionOrder)?.order ?? 0;
        return o;
    }

    // Start runs once, before the first Update, for enabled behaviours on active objects; the others wait.
    static void StartPass()
    {
        if (pendingStart.Count == 0) return;
        var snapshot = pendingStart.ToArray();
        pendingStart.Clear();
        var waiting = new List<MonoBehaviour>();
        foreach (var mb in snapshot)
        {
            if (mb.destroyed || mb.started) continue;
            if (!mb.onEnableCalled) { waiting.Add(mb); continue; }
            mb.started = true;
            if (Call(mb, "Start") is IEnumerator routine && !mb.destroyed && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
        }
        pendingStart.InsertRange(0, waiting);
    }

    static void Phase(string name)
    {
        var snapshot = behaviours.ToArray();
        foreach (var mb in snapshot)
        {
            if (mb.destroyed || !mb.onEnableCalled || !mb.started) continue;
            var m = Find(mb.GetType(), name, 0);
            if (m != null) Invoke(m, mb, null);
        }
    }

    // ---- reflective calls (via the real MethodInfo, so Harmony patches run) ----
    internal static MethodInfo Find(Type type, string name, int args)
    {
        var key = (type, name, args);
        lock (methods)
        {
            if (methods.TryGetValue(key, out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                foreach (var candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (candidate.Name == name && candidate.GetParameters().Length == args && !candidate.IsGenericMethodDefinition) { m = candidate; break; }
            return methods[key] = m;
        }
    }

    /// <summary>Calls the instance method with this name (any access, up the class chain) if it exists.</summary>
    public static object Call(object target, string name, params object[] args)
    {
        args ??= new object[] { null };
        var m = Find(target.GetType(), name, args.Length) ?? (args.Length == 1 ? Find(target.GetType(), name, 0) : null);
        if (m == null) return null;
        return Invoke(m, target, m.GetParameters().Length == 0 ? null : args);
    }
    internal static object Call(object target, string name) => Call(target, name, Array.Empty<object>());

    static object Invoke(MethodInfo m, object target, object[] args)
    {
        try { return m.Invoke(target, args); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
    }

    // ---- coroutines ----
    internal enum Wait { None, Frame, Seconds, Routine }

    internal static void StartRoutine(Coroutine co)
    {
        routines.Add(co);
        Advance(co);
    }

    internal static void StopAll(MonoBehaviour mb)
    {
        if (mb.coroutines.Count == 0) return;
        foreach (var co in mb.coroutines.ToArray()) co.Stop();
    }

    static void ResumeRoutines()
    {
        if (routines.Count == 0) return;
        foreach (var co in routines.ToArray())
        {
            if (co.done) continue;
            var owner = co.owner;
            if (owner.destroyed || !owner.gameObject.activeInHierarchy) { co.Stop(); continue; }
            bool ready = co.wait switch
            {
                Wait.Frame => Time.frameCount > co.yieldFrame,
                Wait.Seconds => Time.timeAsDouble >= co.resumeAt - 1e-5,
                Wait.Routine => co.target.done,
                _ => false,
            };
            if (ready) Advance(co);
        }
        routines.RemoveAll(c => c.done);
    }

    static void Advance(Coroutine co)
    {
        co.wait = Wait.None;
        while (!co.done)
        {
            var top = co.stack.Peek();
            bool moved;
            try { moved = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); co.Stop(); return; }
            if (co.done) return;
            if (!moved)
            {
                co.stack.Pop();
                if (co.stack.Count == 0) { co.Stop(); return; }
                continue;
            }
            switch (top.Current)
            {
                case WaitForSeconds w: co.wait = Wait.Seconds; co.resumeAt = Time.timeAsDouble + w.seconds; return;
                case Coroutine c: if (c.done) continue; co.wait = Wait.Routine; co.target = c; return;
                case IEnumerator nested: co.stack.Push(nested); continue;
                // Any other yielded value just waits for the next frame's resume pass after
                // Update. In Unity, WaitForFixedUpdate and WaitForEndOfFrame resume at their own
                // points in the frame.
                default: co.wait = Wait.Frame; co.yieldFrame = Time.frameCount; return;
            }
        }
    }
}

// Stand-in for the engine's coroutine handle.
public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new();
    internal bool done;
    internal EngineLoop.Wait wait;
    internal int yieldFrame;
    internal double resumeAt;
    internal Coroutine target;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        stack.Push(routine);
    }

    internal void Stop()
    {
        done = true;
        owner.coroutines.Remove(this);
    }
}
