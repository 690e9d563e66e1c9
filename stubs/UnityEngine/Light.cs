// Stand-in for the engine's Light, LightType, LightShadows and WindZone: plain holders of what is set.
namespace UnityEngine;

public enum LightType { Directional = 1, Point }
public enum LightShadows { None, Soft = 2 }

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; } = LightShadows.None;
    public float shadowStrength { get; set; } = 1f;
}

public sealed class WindZone : Component
{
}
