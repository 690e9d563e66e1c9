// Stand-in for the engine's CharacterController and CollisionFlags: an upright capsule collider whose Move sweeps
// against the other colliders (up for the step, sideways with sliding, then down), returns what it touched, and sets
// isGrounded and velocity.
using System;
using System.Collections.Generic;

namespace UnityEngine;

[Flags]
public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

public class CharacterController : Collider
{
    Vector3 c; float r = 0.5f, h = 2f;
    public Vector3 center { get => c; set { c = value; Invalidate(); } }
    public float radius { get => r; set { r = value; Invalidate(); } }
    public float height { get => h; set { h = value; Invalidate(); } }
    public float slopeLimit { get; set; } = 45f;
    public float stepOffset { get; set; } = 0.3f;
    public float skinWidth { get; set; } = 0.08f;
    public float minMoveDistance { get; set; } = 0.001f;
    public bool enableOverlapRecovery { get; set; } = true;
    public bool isGrounded { get; private set; }
    public Vector3 velocity { get; private set; }

    internal override Shape Build(Matrix4x4 m) => Capsule(transform.position);

    /// <summary>World-scaled capsule: centre offset from the transform, radius, and half the segment length.</summary>
    void Frame(out Vector3 offset, out float radiusW, out float half)
    {
        var scale = transform.lossyScale;
        radiusW = Math.Abs(r) * Math.Max(Math.Abs(scale.x), Math.Abs(scale.z));
        half = Math.Max(0f, Math.Abs(h * scale.y) * 0.5f - radiusW);
        offset = transform.TransformVector(c);
    }
    CapsuleShape Capsule(Vector3 position)
    {
        Frame(out var offset, out float rw, out float half);
        var mid = position + offset;
        return new CapsuleShape(mid - Vector3.up * half, mid + Vector3.up * half, rw);
    }

    /// <summary>
    /// Move never sends OnControllerColliderHit in this stub, unlike Unity, which calls it on the
    /// object's scripts for each collider the capsule touches during the move.
    /// </summary>
    public CollisionFlags Move(Vector3 motion)
    {
        // A disabled controller or an inactive object makes Move return None without a message
        // here, while Unity also logs an error that Move was called on an inactive controller.
        if (destroyed || !enabledField || gameObject is null || !gameObject.activeInHierarchy) return CollisionFlags.None;
        var start = transform.position;
        if (motion.sqrMagnitude < minMoveDistance * minMoveDistance) return CollisionFlags.None;
        Frame(out var offset, out float rw, out float half);
        float skin = Math.Max(0.001f, skinWidth);
        float step = Math.Max(0f, stepOffset);

        // Everything the capsule could touch on the way.
        float reach = motion.magnitude + step + skin + 0.1f;
        var mid = start + offset;
        var ext = new Vector3(rw + reach, half + rw + reach, rw + reach);
        var near = new List<Shape>();
        foreach (var col in Physics.Candidates(mid - ext, mid + ext, Physics.AllLayers, QueryTriggerInteraction.Ignore, this))
            near.Add(col.GetShape());

        float cosLimit = (float)Math.Cos(slopeLimit * Math.PI / 180.0);
        var side = new Vector3(motion.x, 0f, motion.z);
        bool stepping = side.sqrMagnitude > 1e-10f && motion.y <= 0f && step > 0f;
        var pos = Attempt(near, start, offset, half, rw, motion, stepping ? step : 0f, skin, cosLimit, out var flags, out var floor);
        // A step that ends on a face too steep to stand on is not taken.
        if (stepping && pos.y > start.y + 1e-3f && floor.y < cosLimit)
            pos = Attempt(near, start, offset, half, rw, motion, 0f, skin, cosLimit, out flags, out floor);

        // Overlap recovery.
        if (enableOverlapRecovery)
            for (int iter = 0; iter < 3; iter++)
            {
                var m = pos + offset;
                var push = Vector3.zero;
                foreach (var s in near)
                    if (s.Penetration(m - Vector3.up * half, m + Vector3.up * half, rw, out var p) && p.sqrMagnitude > push.sqrMagnitude) push = p;
                if (push.sqrMagnitude < 1e-10f) break;
                pos += push;
            }

        transform.position = pos;
        Invalidate();
        float dt = Time.deltaTime;
        velocity = dt > 0f ? (pos - start) / dt : Vector3.zero;
        isGrounded = (flags & CollisionFlags.Below) != 0;
        return flags;
    }

    /// <summary>Up by the rise and step room, sideways with sliding, then down by the fall and the step room.</summary>
    static Vector3 Attempt(List<Shape> near, Vector3 pos, Vector3 offset, float half, float rw, Vector3 motion, float lift, float skin, float cosLimit, out CollisionFlags flags, out Vector3 floor)
    {
        flags = CollisionFlags.None;
        floor = Vector3.up;
        var side = new Vector3(motion.x, 0f, motion.z);
        float up = Math.Max(0f, motion.y), down = Math.Max(0f, -motion.y);

        float raised = 0f;
        if (up + lift > 0f)
        {
            if (Sweep(near, pos + offset, half, rw, Vector3.up, up + lift + skin, out var hit))
            {
                raised = Math.Max(0f, hit.T - skin);
                if (raised < up) flags |= CollisionFlags.Above;
            }
            else raised = up + lift;
            pos += Vector3.up * raised;
        }
        float stepped = Math.Max(0f, raised - up);

        // Sliding: gentle faces are climbed, steep faces only steer horizontally.
        var rest = side;
        for (int i = 0; i < 4 && rest.sqrMagnitude > 1e-10f; i++)
        {
            float len = rest.magnitude;
            var dir = rest / len;
            if (!Sweep(near, pos + offset, half, rw, dir, len + skin, out var hit)) { pos += rest; break; }
            float moved = Math.Max(0f, hit.T - skin);
            pos += dir * moved;
            var n = hit.N;
            bool walkable = n.y >= cosLimit;
            if (!walkable) flags |= n.y < -0.5f ? CollisionFlags.Above : CollisionFlags.Sides;
            rest = dir * (len - moved);
            var plane = walkable ? n : new Vector3(n.x, 0f, n.z);
            if (plane.sqrMagnitude < 1e-8f) break;
            plane = plane.normalized;
            float into = Vector3.Dot(rest, plane);
            if (into < 0f) rest -= plane * into;
        }

        float drop = down + stepped;
        if (drop > 0f)
        {
            if (Sweep(near, pos + offset, half, rw, Vector3.down, drop + skin, out var hit))
            {
                pos += Vector3.down * Math.Max(0f, hit.T - skin);
                flags |= CollisionFlags.Below;
                floor = hit.N;
                // A steep contact may be a step's edge: then the face right under the capsule is what it stands on.
                if (floor.y < cosLimit)
                {
                    var foot = pos + offset - Vector3.up * half;
                    float best = rw / Math.Max(hit.N.y, 0.2f) + skin + 0.05f;
                    foreach (var s in near)
                        if (s.Ray(foot, Vector3.down, best, out var under)) { best = under.T; floor = under.N; }
                }
            }
            else pos += Vector3.down * drop;
        }
        return pos;
    }

    static bool Sweep(List<Shape> near, Vector3 mid, float half, float rw, Vector3 dir, float dist, out ShapeHit best)
    {
        best = default; best.T = dist;
        bool found = false;
        var p = mid - Vector3.up * half; var q = mid + Vector3.up * half;
        foreach (var s in near)
            if (s.Sweep(p, q, rw, dir, best.T, true, out var hit) && (!found || hit.T < best.T)) { best = hit; found = true; }
        return found;
    }
}
