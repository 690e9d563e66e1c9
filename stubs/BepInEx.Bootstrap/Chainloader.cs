// Stand-in for the plug-in loader's chainloader: finds [BepInPlugin] classes, orders them by dependency and starts each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
    private static bool listening;

    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    public static GameObject ManagerObject { get; private set; }

    /// <summary>
    /// Starts every plug-in class found in the assemblies, dependencies first: each becomes a component of the
    /// loader's kept object, so its Awake runs with Logger and Config ready. A plug-in whose hard dependency is
    /// neither loaded nor found is skipped; an id that is already loaded is not started again.
    /// Returns the plug-ins started by this call.
    /// </summary>
    public static List<BaseUnityPlugin> Start(params Assembly[] assemblies)
    {
        if (!listening)
        {
            listening = true;
            // The engine's own log reaches the loader's log under "Unity Log" (the engine already printed it).
            Application.logMessageReceived += (text, stack, type) => BepInEx.Logging.Logger.Write(
                type switch { LogType.Log => LogLevel.Info, LogType.Warning => LogLevel.Warning, _ => LogLevel.Error },
                "Unity Log", string.IsNullOrEmpty(stack) ? text : text + "\n" + stack, false);
        }
        if (ManagerObject == null)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
        }
        var found = assemblies.Distinct()
            .SelectMany(assembly => assembly.GetTypes())
            .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null)
            .Select(type => (Type: type, Meta: type.GetCustomAttribute<BepInPlugin>(), Needs: type.GetCustomAttributes<BepInDependency>().ToArray()))
            .ToList();
        Log.LogMessage($"{found.Count} plugins to load");
        var started = new List<BaseUnityPlugin>();
        var pending = found.Where(plugin => !PluginInfos.ContainsKey(plugin.Meta.GUID)).ToList();
        foreach (var skipped in found.Except(pending)) Log.LogWarning($"Skipping [{skipped.Meta.Name}] because a plugin with the same GUID is already loaded");
        while (pending.Count > 0)
        {
            // A plug-in is ready once every hard dependency is loaded; soft ones only order it when present.
            var next = pending.FirstOrDefault(plugin => plugin.Needs.All(need =>
                PluginInfos.ContainsKey(need.DependencyGUID)
                || (need.Flags.HasFlag(BepInDependency.DependencyFlags.SoftDependency) && pending.All(other => other.Meta.GUID != need.DependencyGUID))));
            if (next.Type == null)
            {
                foreach (var blocked in pending)
                {
                    var missing = blocked.Needs.Where(need => !PluginInfos.ContainsKey(need.DependencyGUID)).Select(need => need.DependencyGUID);
                    Log.LogError($"Could not load [{blocked.Meta.Name} {blocked.Meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                }
                break;
            }
            pending.Remove(next);
            Log.LogInfo($"Loading [{next.Meta.Name} {next.Meta.Version}]");
            try
            {
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(next.Type);
                PluginInfos[next.Meta.GUID] = plugin.Info;
                started.Add(plugin);
            }
            catch (Exception error)
            {
                Log.LogError($"Error loading [{next.Meta.Name} {next.Meta.Version}]: {error}");
            }
        }
        Log.LogMessage("Chainloader startup complete");
        return started;
    }
}
