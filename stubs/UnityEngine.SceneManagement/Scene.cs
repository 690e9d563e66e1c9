// Stand-in for the engine's Scene handle and LoadSceneMode.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single, Additive }

// The scene's state behind the handle: name, loaded flag and root objects in order.
internal sealed class SceneData
{
    public int handle;
    public string name;
    public bool loaded = true;
    public readonly List<GameObject> roots = new();
}

public struct Scene
{
    internal readonly SceneData data;
    internal Scene(SceneData data) => this.data = data;

    public int handle => data?.handle ?? 0;
    public string name => data?.name;
    public bool IsValid() => data != null && data.loaded;

    public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.roots.FindAll(g => !g.destroyed).ToArray();

    public override bool Equals(object other) => other is Scene s && s.handle == handle;
    public override int GetHashCode() => handle;
    public override string ToString() => name ?? "(invalid scene)";
}
