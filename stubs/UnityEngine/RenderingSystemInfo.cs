// Stand-in for the engine's SystemInfo: the graphics device of a headless host.
namespace UnityEngine;

public static class SystemInfo
{
    public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
}
