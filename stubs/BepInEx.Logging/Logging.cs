// Stand-in for the plug-in loader's logging: log sources that print "[Level  :Source] text" lines to the console.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

public sealed class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data?.ToString() ?? "Null", true);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}

/// <summary>
/// Every line that reaches the log is kept in <see cref="Lines"/> so callers can read what was logged.
/// </summary>
public static class Logger
{
    private static readonly object Gate = new();
    private static readonly List<string> lines = new();

    /// <summary>Set to false to keep log lines off the console (they are still kept).</summary>
    public static bool WriteToConsole { get; set; } = true;

    /// <summary>A snapshot of every formatted line logged so far.</summary>
    public static IReadOnlyList<string> Lines { get { lock (Gate) return lines.ToArray(); } }

    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

    public static string Format(LogLevel level, string source, string text) => $"[{level,-7}:{source}] {text}";

    internal static void Write(LogLevel level, string source, string text, bool console)
    {
        string line = Format(level, source, text);
        lock (Gate)
        {
            lines.Add(line);
            if (console && WriteToConsole) Console.WriteLine(line);
        }
    }
}
