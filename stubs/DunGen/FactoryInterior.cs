// Stand-in for the factory flow's room set: a plain factory interior with floors, doors paired by id, AI nodes, scrap spots and lights.
using System;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace DunGen;

/// <summary>
/// Lays out a start room with the main entrance (inside door id 0), a hallway with a storage room and a machine
/// room (breaker box), a cross corridor and one small room per fire exit (inside doors ids 1..FireExitCount, at most
/// five). Floors top at the interior root's height; every room has AI nodes tagged "AINode", scrap spawn spots and
/// a ceiling light tagged "PoweredLight" with an Animator; the interior bakes its own navigation.
/// </summary>
internal static class FactoryInterior
{
    private const int RoomLayer = 8;

    // Fire exit rooms: centre, size (x, z), where the door stands in the room and which way it faces (yaw).
    private static readonly (Vector3 Centre, Vector2 Size, Vector3 Door, float Yaw)[] FireExitRooms =
    {
        (new Vector3(-38f, 0f, 51f), new Vector2(12f, 10f), new Vector3(-5.8f, 0f, 0f), 90f),
        (new Vector3(38f, 0f, 51f), new Vector2(12f, 10f), new Vector3(5.8f, 0f, 0f), -90f),
        (new Vector3(0f, 0f, 59f), new Vector2(10f, 12f), new Vector3(0f, 0f, 5.8f), 180f),
        (new Vector3(-18f, 0f, 59f), new Vector2(10f, 12f), new Vector3(0f, 0f, 5.8f), 180f),
        (new Vector3(18f, 0f, 59f), new Vector2(10f, 12f), new Vector3(0f, 0f, 5.8f), 180f),
    };

    internal static Dungeon Build(DungeonFlow flow, GameObject parent, int seed)
    {
        var random = new System.Random(seed);
        var root = new GameObject("Dungeon");
        if (parent != null) root.transform.SetParent(parent.transform, false);
        else root.transform.position = new Vector3(0f, -200f, 0f);
        var dungeon = root.AddComponent<Dungeon>();

        var start = Room(dungeon, "StartRoom", Vector3.zero, new Vector2(14f, 14f), random);
        Door(start, "EntranceTeleportA", 0, new Vector3(0f, 0f, -6.8f), 0f);
        Room(dungeon, "Hallway", new Vector3(0f, 0f, 27f), new Vector2(4f, 40f), random);
        Room(dungeon, "StorageRoom", new Vector3(-12f, 0f, 20f), new Vector2(20f, 12f), random);
        var machine = Room(dungeon, "MachineRoom", new Vector3(12f, 0f, 20f), new Vector2(20f, 12f), random);
        var breaker = new GameObject("BreakerBox");
        breaker.transform.SetParent(machine.transform, false);
        breaker.transform.localPosition = new Vector3(9.5f, 1.2f, 0f);
        breaker.AddComponent<BreakerBox>();
        Room(dungeon, "Crossway", new Vector3(0f, 0f, 51f), new Vector2(64f, 4f), random);

        int exits = Math.Clamp(flow.FireExitCount, 0, FireExitRooms.Length);
        for (int id = 1; id <= exits; id++)
        {
            var spot = FireExitRooms[id - 1];
            var room = Room(dungeon, $"FireExitRoom{id}", spot.Centre, spot.Size, random);
            Door(room, $"FireExitDoor{id}", id, spot.Door, spot.Yaw);
        }

        // The interior's own navigation for the enemies inside.
        var navigation = root.AddComponent<NavMeshSurface>();
        navigation.collectObjects = CollectObjects.Children;
        navigation.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
        navigation.BuildNavMesh();
        return dungeon;
    }

    private static Tile Room(Dungeon dungeon, string name, Vector3 centre, Vector2 size, System.Random random)
    {
        var room = new GameObject(name);
        room.transform.SetParent(dungeon.transform, false);
        room.transform.localPosition = centre;
        var tile = room.AddComponent<Tile>();
        dungeon.tiles.Add(tile);

        Block(room.transform, "Floor", new Vector3(0f, -0.2f, 0f), new Vector3(size.x, 0.4f, size.y));

        var lamp = new GameObject("Light") { tag = "PoweredLight" };
        lamp.transform.SetParent(room.transform, false);
        lamp.transform.localPosition = new Vector3(0f, 4f, 0f);
        var light = lamp.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = Mathf.Max(size.x, size.y);
        lamp.AddComponent<Animator>();

        // AI nodes near the corners, scrap spots scattered inside (seeded).
        float hx = Mathf.Max(0.5f, size.x / 2f - 1.5f), hz = Mathf.Max(0.5f, size.y / 2f - 1.5f);
        int node = 0;
        foreach (var corner in new[] { new Vector3(-hx, 0f, -hz), new Vector3(hx, 0f, hz), new Vector3(-hx, 0f, hz), new Vector3(hx, 0f, -hz) })
        {
            var ai = new GameObject($"AINode{node++}") { tag = "AINode" };
            ai.transform.SetParent(room.transform, false);
            ai.transform.localPosition = corner;
        }
        for (int i = 0; i < 2; i++)
        {
            var scrap = new GameObject($"ScrapSpawn{i}");
            scrap.transform.SetParent(room.transform, false);
            scrap.transform.localPosition = new Vector3((float)(random.NextDouble() * 2 - 1) * hx, 0.2f, (float)(random.NextDouble() * 2 - 1) * hz);
            scrap.AddComponent<RandomScrapSpawn>();
        }
        return tile;
    }

    /// <summary>An inside door at a wall of the room facing into it, its entrance point 1.5 m in front, on the floor.</summary>
    private static void Door(Tile room, string name, int id, Vector3 local, float yaw)
    {
        var door = new GameObject(name);
        door.transform.SetParent(room.transform, false);
        door.transform.localPosition = local;
        door.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        Block(door.transform, "DoorPanel", new Vector3(0f, 1.5f, -0.2f), new Vector3(2f, 3f, 0.2f));
        var point = new GameObject("entrancePoint");
        point.transform.SetParent(door.transform, false);
        point.transform.localPosition = new Vector3(0f, 0f, 1.5f);
        // Keyed apart from the moon's outside doors (both main doors are "EntranceTeleportA"), so a client binds each
        // host notice to the right door.
        door.AddComponent<NetworkObject>().PrefabKey = name + " (inside)";
        var teleport = door.AddComponent<EntranceTeleport>();
        teleport.isEntranceToBuilding = false;
        teleport.entranceId = id;
        teleport.entrancePoint = point.transform;
        door.AddComponent<InteractTrigger>();
    }

    private static void Block(Transform parent, string name, Vector3 local, Vector3 size) => MarchScene.Block(parent, name, local, size, RoomLayer);
}
