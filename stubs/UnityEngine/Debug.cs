// Stand-in for the engine's Debug: log calls print to the console and reach Application.logMessageReceived.
using System;

namespace UnityEngine;

/// <summary>
/// Unity's LogType also has Assert, with the value 1, between Error and Warning. This stub leaves
/// it out, though the other values keep Unity's numbers.
/// </summary>
public enum LogType { Error, Warning = 2, Log, Exception }

public static class Debug
{
    static void Write(LogType type, object message, string stackTrace = "")
    {
        var text = message?.ToString() ?? "Null";
        Console.WriteLine(type == LogType.Log ? text : $"[{type}] {text}");
        Application.Raise(text, stackTrace, type);
    }

    public static void Log(object message) => Write(LogType.Log, message);
    public static void LogWarning(object message) => Write(LogType.Warning, message);
    public static void LogError(object message) => Write(LogType.Error, message);
    public static void LogException(Exception exception) => Write(LogType.Exception, exception, exception?.StackTrace ?? "");
}
