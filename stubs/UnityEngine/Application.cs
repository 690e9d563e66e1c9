// Stand-in for the engine's Application: a playing standalone player.
namespace UnityEngine;

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    /// <summary>
    /// These are fixed values; Unity reports the actual play and editor state.
    /// </summary>
    public static bool isPlaying => true;
    public static bool isEditor => false;
    public static string unityVersion => "2022.3.9f1";

    public static event LogCallback logMessageReceived;
    internal static void Raise(string text, string stackTrace, LogType type) => logMessageReceived?.Invoke(text, stackTrace, type);
}
