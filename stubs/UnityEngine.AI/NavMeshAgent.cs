// Stand-in for the engine's NavMeshAgent: keeps its settings, plans paths on the added navigation data and moves
// along them by speed each frame (ticked after each frame by the frame driver), following the walkable surface.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI;

public class NavMeshAgent : Behaviour
{
    static readonly List<NavMeshAgent> agents = new();
    static NavMeshAgent() { EngineLoop.AfterFrame += TickAll; }

    public NavMeshAgent() { agents.Add(this); }

    public float speed { get; set; } = 3.5f;
    public float angularSpeed { get; set; } = 120f;
    public float stoppingDistance { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public float baseOffset { get; set; }
    public int areaMask { get; set; } = NavMesh.AllAreas;
    public int agentTypeID { get; set; }
    public bool updatePosition { get; set; } = true;
    public bool updateRotation { get; set; } = true;
    public bool isStopped { get; set; }
    public Vector3 velocity { get; set; }

    [NonSerialized] Vector3[] corners = Array.Empty<Vector3>();
    [NonSerialized] int next;
    [NonSerialized] NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    [NonSerialized] Vector3 target, sim;
    [NonSerialized] bool simSet;

    Vector3 Offset => Vector3.up * baseOffset;
    Vector3 Current => updatePosition || !simSet ? transform.position - Offset : sim;

    public bool hasPath => corners.Length > 0;
    public float remainingDistance
    {
        get
        {
            if (!hasPath) return 0f;
            float sum = 0f; var at = Current;
            for (int i = next; i < corners.Length; i++) { sum += (corners[i] - at).magnitude; at = corners[i]; }
            return sum;
        }
    }

    public bool isOnNavMesh => isActiveAndEnabled && NavMesh.Locate(Current, Math.Max(1f, height * 0.5f), areaMask, out _, out _, out _, out _);

    public bool SetDestination(Vector3 target)
    {
        if (!isOnNavMesh) return false;
        if (hasPath && (target - this.target).sqrMagnitude < 0.01f && OnTrack()) return true;
        // Plans the whole path at once, so it is ready when this returns. Unity's agent instead
        // computes paths over later frames and reports pathPending until then.
        if (!NavMesh.Plan(Current, target, areaMask, 5f, out var found, out var st)) return false;
        Adopt(found, st);
        this.target = target;
        return true;
    }

    public bool SetPath(NavMeshPath path)
    {
        if (path == null || path.status == NavMeshPathStatus.PathInvalid || path.cornerList.Length == 0) { ResetPath(); return false; }
        Adopt(path.cornerList, path.status);
        target = path.cornerList[path.cornerList.Length - 1];
        return true;
    }

    /// <summary>Still within a metre of the current path leg (not carried or teleported away from it).</summary>
    bool OnTrack()
    {
        var at = Current;
        if (next >= corners.Length) return (at - corners[corners.Length - 1]).sqrMagnitude < 1f;
        var a = next > 0 ? corners[next - 1] : at;
        var b = corners[next];
        var ab = b - a;
        float t = ab.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(at - a, ab) / ab.sqrMagnitude) : 0f;
        return (a + ab * t - at).sqrMagnitude < 1f;
    }

    void Adopt(Vector3[] found, NavMeshPathStatus st)
    {
        corners = (Vector3[])found.Clone();
        next = corners.Length > 1 ? 1 : 0;
        status = st;
    }

    public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
    {
        path.ClearCorners();
        if (!isOnNavMesh) return false;
        return NavMesh.CalculatePath(Current, targetPosition, areaMask, path) && path.status != NavMeshPathStatus.PathInvalid;
    }

    public void ResetPath() { corners = Array.Empty<Vector3>(); next = 0; status = NavMeshPathStatus.PathInvalid; velocity = Vector3.zero; }

    /// <summary>Places the agent on the walkable surface nearest newPosition.</summary>
    public bool Warp(Vector3 newPosition)
    {
        if (!NavMesh.Locate(newPosition, 2f, areaMask, out _, out _, out var at, out _)) return false;
        ResetPath();
        sim = at; simSet = true;
        transform.position = at + Offset;
        return true;
    }

    /// <summary>Relative move that stays on the walkable surface.</summary>
    public void Move(Vector3 offset)
    {
        var from = Current;
        if (!NavMesh.Locate(from, 1f, areaMask, out var g, out int node, out var on, out _)) return;
        g.Walk(node, on, from + offset, out _, out var at);
        Place(at);
    }

    void Place(Vector3 at)
    {
        sim = at; simSet = true;
        if (updatePosition) transform.position = at + Offset;
    }

    static void TickAll()
    {
        float dt = Time.deltaTime;
        for (int i = 0; i < agents.Count; i++)
        {
            var a = agents[i];
            if (a.destroyed) { agents.RemoveAt(i--); continue; }
            if (a.gameObject is not null && a.isActiveAndEnabled) a.Tick(dt);
        }
    }

    void Tick(float dt)
    {
        if (dt <= 0f) return;
        var pos = Current;
        if (!hasPath || isStopped || next >= corners.Length || !NavMesh.Locate(pos, Math.Max(1f, height * 0.5f), areaMask, out _, out _, out _, out _))
        { velocity = Vector3.zero; return; }
        float left = remainingDistance - stoppingDistance;
        if (left <= 1e-4f) { velocity = Vector3.zero; return; }
        // Moves at full speed from the first frame, with no acceleration or braking. Unity's agent
        // ramps its velocity by an acceleration setting, which this stub does not have.
        float step = Math.Min(speed * dt, left);
        var start = pos;
        while (step > 1e-6f && next < corners.Length)
        {
            var to = corners[next] - pos;
            float d = to.magnitude;
            if (d <= step) { pos = corners[next]; step -= d; next++; }
            else { pos += to / d * step; step = 0f; }
        }
        if (NavMesh.Locate(pos, 1.5f, areaMask, out _, out _, out var ground, out _)) pos.y = ground.y;
        velocity = (pos - start) / dt;
        Place(pos);
        var flat = new Vector3(velocity.x, 0f, velocity.z);
        if (updateRotation && flat.sqrMagnitude > 1e-6f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
    }
}
