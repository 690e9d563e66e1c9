// Stand-in for the engine's AssetBundle: LoadFromMemory accepts only bytes with a bundle signature ("UnityFS",
// "UnityWeb", "UnityRaw"); no bundle content can be built here, so a loaded bundle holds no assets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine;

public sealed class AssetBundle : Object
{
    readonly Dictionary<string, Object> assets = new(StringComparer.OrdinalIgnoreCase);
    AssetBundle() { }

    public static AssetBundle LoadFromMemory(byte[] binary)
    {
        if (binary == null || binary.Length < 16) return null;
        string head = Encoding.ASCII.GetString(binary, 0, 8);
        return head.StartsWith("UnityFS\0") || head.StartsWith("UnityWeb") || head.StartsWith("UnityRaw") ? new AssetBundle() : null;
    }

    public string[] GetAllAssetNames() => assets.Keys.ToArray();
    public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;
    public T[] LoadAllAssets<T>() where T : Object => assets.Values.OfType<T>().ToArray();
    public void Unload(bool unloadAllLoadedObjects)
    {
        if (unloadAllLoadedObjects) foreach (var asset in assets.Values) Destroy(asset);
        assets.Clear();
        Destroy(this);
    }
}
