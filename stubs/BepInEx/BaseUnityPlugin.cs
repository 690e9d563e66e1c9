// Stand-in for the plug-in loader's plug-in base: a MonoBehaviour whose Logger and Config exist before Awake.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public sealed class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    /// <summary>Runs when the component is created, before AddComponent calls Awake.</summary>
    protected BaseUnityPlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
        Info = new PluginInfo
        {
            Metadata = metadata,
        };
        Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
