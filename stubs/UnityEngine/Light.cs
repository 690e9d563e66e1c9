// Stand-in for the engine's Light, LightType, LightShadows and WindZone: plain holders of what is set.
namespace UnityEngine;

public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
public enum LightShadows { None, Hard, Soft }
public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
public enum WindZoneMode { Directional, Spherical }

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float bounceIntensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public float spotAngle { get; set; } = 30f;
    public float innerSpotAngle { get; set; } = 21.8f;
    public LightShadows shadows { get; set; } = LightShadows.None;
    public float shadowStrength { get; set; } = 1f;
    public float shadowBias { get; set; } = 0.05f;
    public float shadowNormalBias { get; set; } = 0.4f;
    public int cullingMask { get; set; } = -1;
    public LightRenderMode renderMode { get; set; }
    public bool useColorTemperature { get; set; }
    public float colorTemperature { get; set; } = 6570f;
}

public sealed class WindZone : Component
{
    public WindZoneMode mode { get; set; }
    public float radius { get; set; } = 20f;
    public float windMain { get; set; } = 1f;
    public float windTurbulence { get; set; } = 1f;
    public float windPulseMagnitude { get; set; } = 0.5f;
    public float windPulseFrequency { get; set; } = 0.01f;
}
