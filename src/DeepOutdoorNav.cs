/*
 * Bakes a navigation mesh from the map's ground colliders and measures walking routes over it.
 * Bake gathers physics colliders on layer 8 under the map root and builds the mesh inside a fixed
 * box. PlayerRouteLengths makes graph nodes of the origin, each target and both ends of every lane
 * on an open bridge. It links them by mesh path lengths or one-way bridge hops, then runs a
 * shortest-path search from the origin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace GiantsDeep;

internal static class DeepOutdoorNav
{
    internal static NavMeshData Bake(Transform map, NavMeshBuildSettings settings, out int colliderCount)
    {
        List<NavMeshBuildSource> colliders = new();
        NavMeshBuilder.CollectSources(map, 1 << 8, NavMeshCollectGeometry.PhysicsColliders, 0, new List<NavMeshBuildMarkup>(), colliders);
        colliderCount = colliders.Count;
        // With no colliders no mesh is built, so the caller gets null together with a count of
        // zero.
        if (colliderCount == 0) return null;

        // The box is centred on map-local (0, 4, 72) moved into world space, and its 316 by 76 by
        // 316 size lies on the world axes.
        Bounds bounds = new(map.TransformPoint(0f, 4f, 72f), new Vector3(316f, 76f, 316f));
        return NavMeshBuilder.BuildNavMeshData(settings, colliders, bounds, Vector3.zero, Quaternion.identity);
    }

    internal static float[] PlayerRouteLengths(DeepTerrain terrain, Vector3 origin, Vector3[] targets, NavMeshQueryFilter filter)
    {
        List<Vector3> points = new() { origin };
        points.AddRange(targets);
        // Keys are (Up index, Side index) into points, so a hop runs only from a lane's Up end to
        // its Side end. With two targets and one open bridge, the lanes become nodes 3-4 and 5-6.
        Dictionary<(int, int), float> activeBridgeEdges = new();
        for (int bridge = 0; bridge < terrain.BridgeCount; bridge++)
        {
            if (!terrain.BridgeOpen(bridge))
            {
                continue;
            }
            for (int lane = 0; lane < 2; lane++)
            {
                var geometry = terrain.BridgeLane(bridge, lane == 1);
                activeBridgeEdges.Add((points.Count, points.Count + 1), Vector3.Distance(geometry.Up, geometry.Side));
                points.Add(geometry.Up);
                points.Add(geometry.Side);
            }
        }

        int nodeCount = points.Count;
        Vector3[] samples = new Vector3[nodeCount];
        bool[] onMesh = new bool[nodeCount];
        float[] distance = new float[nodeCount];
        bool[] settled = new bool[nodeCount];
        for (int i = 0; i < nodeCount; i++)
        {
            // A node with no mesh point within 2 units is never relaxed and stays at infinity, and
            // an origin off the mesh makes every result infinity.
            onMesh[i] = NavMesh.SamplePosition(points[i], out NavMeshHit hit, 2f, filter);
            samples[i] = hit.position;
            distance[i] = float.PositiveInfinity;
        }

        distance[0] = onMesh[0] ? 0f : float.PositiveInfinity;
        NavMeshPath path = new();
        // This is Dijkstra with a linear scan for the nearest unsettled node. Each settled node
        // asks for a mesh path to every remaining node, so the cost grows with the square of the
        // node count.
        for (int completed = 0; completed < nodeCount; completed++)
        {
            int current = -1;
            float currentDistance = float.PositiveInfinity;
            for (int i = 0; i < nodeCount; i++)
            {
                if (!settled[i] && distance[i] < currentDistance)
                {
                    current = i;
                    currentDistance = distance[i];
                }
            }
            if (current < 0)
            {
                break;
            }

            settled[current] = true;
            for (int destination = 0; destination < nodeCount; destination++)
            {
                if (settled[destination] || !onMesh[destination])
                {
                    continue;
                }
                if (activeBridgeEdges.TryGetValue((current, destination), out float bridgeLength))
                {
                    distance[destination] = Mathf.Min(distance[destination], currentDistance + bridgeLength);
                }
                // Only complete paths count, and their length is the sum of the straight segments
                // between corners.
                if (NavMesh.CalculatePath(samples[current], samples[destination], filter, path)
                    && path.status == NavMeshPathStatus.PathComplete)
                {
                    float pathLength = 0f;
                    Vector3[] corners = path.corners;
                    for (int corner = 1; corner < corners.Length; corner++)
                    {
                        pathLength += Vector3.Distance(corners[corner - 1], corners[corner]);
                    }
                    distance[destination] = Mathf.Min(distance[destination], currentDistance + pathLength);
                }
            }
        }

        float[] results = new float[targets.Length];
        // Node 0 is the origin, so the targets sit at 1..targets.Length and the bridge nodes are
        // dropped; an unreachable target reads positive infinity.
        Array.Copy(distance, 1, results, 0, results.Length);
        return results;
    }
}
