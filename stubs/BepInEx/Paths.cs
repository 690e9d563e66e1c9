// Stand-in for the plug-in loader's folder list: where plug-in config files live (settable).
using System;
using System.IO;

namespace BepInEx;

public static class Paths
{
    public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
}
