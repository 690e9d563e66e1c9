// Stand-in for the host game's plain March level scene: the objects the level's code and the round look up by name, built in code.
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

/// <summary>
/// The stand-in host wires <see cref="Build"/> as SceneManager.SceneBuilder; it fills the scene "Level4March" and
/// ignores every other scene. Layout: flat stock ground around the ship landing spot at the origin, four outside
/// doors (main entrance id 0 and fire exits 1..3) each with its visual container next to it, the stock lighting,
/// stock props, outside AI nodes and the stock navigation, and the item dropship's landing container under "Systems".
/// </summary>
public static class MarchScene
{
    public const string SceneName = "Level4March";

    // Door id, door name, its visual container, position and facing (yaw, the way the entrance point lies).
    private static readonly (int Id, string Door, string Visual, Vector3 Position, float Yaw)[] Doors =
    {
        (0, "EntranceTeleportA", "OutsideEntranceVisualDoorsContainer", new Vector3(62f, 0f, 24f), 250f),
        (1, "EntranceTeleportB", "FireExitDoorContainer", new Vector3(-48f, 0f, 56f), 140f),
        (2, "EntranceTeleportC", "FireExitDoorContainerC", new Vector3(30f, 0f, -74f), 340f),
        (3, "EntranceTeleportD", "FireExitDoorContainer (1)", new Vector3(-86f, 0f, -38f), 70f),
    };

    public static void Build(Scene scene)
    {
        if (scene.name != SceneName) return;

        var environment = Root("Environment");
        Block(environment.transform, "MarchTerrain", new Vector3(0f, -1f, 0f), new Vector3(400f, 2f, 400f), 0);
        var props = Child(environment.transform, "TreesAndRocks", Vector3.zero);
        Block(props.transform, "Rock", new Vector3(20f, 1f, 30f), new Vector3(4f, 2f, 3f), 0);
        Block(props.transform, "Tree", new Vector3(-25f, 4f, 12f), new Vector3(1f, 8f, 1f), 0);
        var nodes = Child(environment.transform, "OutsideAINodes", Vector3.zero);
        for (int i = 0; i < 6; i++)
        {
            float angle = i * Mathf.PI / 3f;
            var node = new GameObject("OutsideAINode") { tag = "OutsideAINode" };
            node.transform.SetParent(nodes.transform, false);
            node.transform.localPosition = new Vector3(Mathf.Cos(angle) * 45f, 0f, Mathf.Sin(angle) * 45f);
        }

        var sun = Child(environment.transform, "Lighting/BrightDay/Sun/SunAnimContainer", Vector3.zero);
        sun.transform.localRotation = Quaternion.Euler(50f, -30f, 0f);
        Child(sun.transform, "SunTexture", new Vector3(0f, 0f, 400f)).AddComponent<MeshRenderer>();
        var direct = Child(sun.transform, "SunWithShadows", Vector3.zero).AddComponent<Light>();
        direct.type = LightType.Directional;
        direct.shadows = LightShadows.Soft;
        Child(sun.transform, "Indirect", Vector3.zero).AddComponent<Light>().type = LightType.Directional;

        var teleports = Child(environment.transform, "Teleports", Vector3.zero);
        foreach (var (id, doorName, visualName, position, yaw) in Doors)
        {
            var rotation = Quaternion.Euler(0f, yaw, 0f);
            var door = Child(teleports.transform, doorName, position);
            door.transform.rotation = rotation;
            door.layer = 9;
            var point = Child(door.transform, "entrancePoint", new Vector3(0f, 0f, 1.5f));
            door.AddComponent<NetworkObject>();
            var teleport = door.AddComponent<EntranceTeleport>();
            teleport.isEntranceToBuilding = true;
            teleport.entranceId = id;
            teleport.entrancePoint = point.transform;
            var trigger = door.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.center = new Vector3(0f, 1.5f, 0f);
            trigger.size = new Vector3(2f, 3f, 1f);
            door.AddComponent<InteractTrigger>();

            // The visible door frame stands just behind the door.
            var visual = Child(environment.transform, visualName, position - rotation * Vector3.forward * 0.3f);
            visual.transform.rotation = rotation;
            Block(visual.transform, "DoorFrame", new Vector3(0f, 1.75f, 0f), new Vector3(2.6f, 3.5f, 0.4f), 0);
        }

        // The stock outdoor navigation, baked over the stock ground around the ship (the level code removes it).
        var stockNav = environment.AddComponent<NavMeshSurface>();
        stockNav.collectObjects = CollectObjects.Volume;
        stockNav.size = new Vector3(60f, 10f, 60f);
        stockNav.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
        stockNav.BuildNavMesh();

        // Stock pieces outside "Environment" that the level code hides by name.
        Block(Root("OutOfBoundsTerrain").transform, "Cliffs", new Vector3(0f, 10f, 260f), new Vector3(600f, 20f, 40f), 0);
        Block(Root("StoryLogs").transform, "StoryLog", new Vector3(8f, 0.5f, -20f), new Vector3(0.4f, 0.1f, 0.3f), 0);
        Block(Root("PicnicTable").transform, "Table", new Vector3(-12f, 0.4f, -18f), new Vector3(2f, 0.8f, 1f), 0);

        var systems = Root("Systems");
        Child(systems.transform, "Audio", Vector3.zero).AddComponent<AudioSource>();
        Child(systems.transform, "NavMesh", Vector3.zero);
        var landing = Child(systems.transform, "ShipLandingPosition", Vector3.zero);
        var itemShip = Child(systems.transform, "ItemShipAnimContainer", new Vector3(24f, 0f, -16f));
        itemShip.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
        Child(itemShip.transform, "ItemShipLandingPosition", new Vector3(0f, 0.5f, 2f));

        if (StartOfRound.Instance != null) StartOfRound.Instance.shipLandingPosition = landing.transform;
    }

    private static GameObject Root(string name) => new(name);

    /// <summary>Makes the object at a "a/b/c" path under the parent (creating each step), at a local position.</summary>
    private static GameObject Child(Transform parent, string path, Vector3 local)
    {
        foreach (string step in path.Split('/'))
        {
            var next = parent.Find(step);
            if (next == null)
            {
                next = new GameObject(step).transform;
                next.SetParent(parent, false);
            }
            parent = next;
        }
        parent.localPosition = local;
        return parent.gameObject;
    }

    internal static void Block(Transform parent, string name, Vector3 local, Vector3 size, int layer)
    {
        var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        block.name = name;
        block.layer = layer;
        block.transform.SetParent(parent, false);
        block.transform.localPosition = local;
        block.transform.localScale = size;
    }
}
