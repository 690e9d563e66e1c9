// Stand-in for the engine's SceneManager: scenes are built in code by SceneBuilder (the stand-in host) on load.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement;

public static class SceneManager
{
    static int nextHandle = 1;
    static readonly List<SceneData> scenes = new();
    static SceneData bootstrap, dontDestroy, active;

    /// <summary>Stand-in only: the host builds the content of a scene when it loads.</summary>
    public static Action<Scene> SceneBuilder;

    public static event Action<Scene, LoadSceneMode> sceneLoaded;
    public static event Action<Scene> sceneUnloaded;

    internal static SceneData ActiveData
    {
        get
        {
            if (active == null) { bootstrap = NewScene("Bootstrap"); active = bootstrap; }
            return active;
        }
    }

    static SceneData NewScene(string name)
    {
        var s = new SceneData { handle = nextHandle++, name = name };
        scenes.Add(s);
        return s;
    }

    public static Scene GetSceneByName(string name)
    {
        _ = ActiveData;
        foreach (var s in scenes) if (s.name == name) return new(s);
        return default;
    }
    public static bool SetActiveScene(Scene scene)
    {
        if (!scene.IsValid()) return false;
        active = scene.data;
        return true;
    }

    public static void LoadScene(string sceneName, LoadSceneMode mode)
    {
        _ = ActiveData;
        if (mode == LoadSceneMode.Single)
            foreach (var s in scenes.ToArray())
                if (s != bootstrap) UnloadScene(new Scene(s));
        // The scene is built and sceneLoaded is raised before LoadScene returns; Unity finishes a
        // LoadScene call on the next frame.
        var scene = new Scene(NewScene(sceneName));
        SetActiveScene(scene);
        SceneBuilder?.Invoke(scene);
        sceneLoaded?.Invoke(scene, mode);
    }

    /// <summary>Destroys the scene's root objects and raises sceneUnloaded.</summary>
    public static bool UnloadScene(Scene scene)
    {
        var data = scene.data;
        // Unity refuses to unload the last loaded scene, but this stub refuses only scenes that
        // are null, already unloaded or the DontDestroyOnLoad scene.
        if (data == null || !data.loaded || data == dontDestroy) return false;
        foreach (var root in data.roots.ToArray()) UnityEngine.Object.DestroyNow(root);
        data.roots.Clear();
        data.loaded = false;
        scenes.Remove(data);
        if (active == data) SetActiveScene(new Scene(bootstrap != data ? bootstrap : scenes.Find(s => s != dontDestroy)));
        sceneUnloaded?.Invoke(scene);
        return true;
    }
    public static bool UnloadScene(string sceneName) => UnloadScene(GetSceneByName(sceneName));

    public static void MoveGameObjectToScene(GameObject go, Scene scene)
    {
        if (go == null || !scene.IsValid()) throw new ArgumentException("Invalid GameObject or scene.");
        if (go.transform.parent != null) throw new ArgumentException("Only root GameObjects can be moved to a scene.");
        RemoveRoot(go);
        AddRoot(go, scene.data);
    }

    // ---- root bookkeeping used by GameObject/Transform ----
    internal static void MoveToDontDestroy(GameObject root)
    {
        if (dontDestroy == null) { _ = ActiveData; dontDestroy = new SceneData { handle = nextHandle++, name = "DontDestroyOnLoad" }; }
        if (root.sceneData == dontDestroy) return;
        RemoveRoot(root);
        AddRoot(root, dontDestroy);
    }
    internal static void AddRoot(GameObject go, SceneData scene)
    {
        go.sceneData = scene;
        scene.roots.Add(go);
    }
    internal static void RemoveRoot(GameObject go)
    {
        go.sceneData?.roots.Remove(go);
        go.sceneData = null;
    }
}
