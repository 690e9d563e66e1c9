// Stand-in for the engine's UnityEngine.Rendering basics: render state enums, GraphicsSettings.currentRenderPipeline
// (set by the stand-in host: null = built-in pipeline), RenderPipelineAsset, RenderPipelineManager camera events,
// ScriptableRenderContext and BitArray128.
using System;

namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On }
public enum LightProbeUsage { Off, BlendProbes }
public enum ReflectionProbeUsage { Off, BlendProbes }
public enum CullMode { Off, Back = 2 }
public enum CompareFunction { Equal = 3, LessEqual }
public enum BlendMode { One = 1, OneMinusSrcAlpha = 10 }
public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
public enum IndexFormat { UInt32 = 1 }
[Flags] public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }
public enum GraphicsDeviceType { Null = 4 }

public static class GraphicsSettings
{
    // The stand-in host sets defaultRenderPipeline (e.g. to ScriptableObject.CreateInstance<HDRenderPipelineAsset>()).
    public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    /// <summary>
    /// This always returns defaultRenderPipeline; in Unity, a render pipeline set on the current
    /// quality level takes precedence over the default one.
    /// </summary>
    public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
}

public abstract class RenderPipelineAsset : ScriptableObject
{
    /// <summary>Stand-in hook: the pipeline's own work for one camera, run between begin/endCameraRendering.</summary>
    internal virtual void RenderCamera(Camera camera) { }
}

public struct ScriptableRenderContext { }

public static class RenderPipelineManager
{
    public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    internal static void RaiseBeginCamera(ScriptableRenderContext context, Camera camera) => beginCameraRendering?.Invoke(context, camera);
    internal static void RaiseEndCamera(ScriptableRenderContext context, Camera camera) => endCameraRendering?.Invoke(context, camera);
}

[Serializable]
public struct BitArray128 : IEquatable<BitArray128>
{
    public ulong data1, data2;
    public BitArray128(ulong initValue1, ulong initValue2) { data1 = initValue1; data2 = initValue2; }
    public bool this[uint index]
    {
        get => index < 64 ? (data1 & (1UL << (int)index)) != 0 : (data2 & (1UL << (int)(index - 64))) != 0;
        set
        {
            if (index < 64) data1 = value ? data1 | (1UL << (int)index) : data1 & ~(1UL << (int)index);
            else data2 = value ? data2 | (1UL << (int)(index - 64)) : data2 & ~(1UL << (int)(index - 64));
        }
    }
    public bool Equals(BitArray128 other) => data1 == other.data1 && data2 == other.data2;
    public override bool Equals(object obj) => obj is BitArray128 b && Equals(b);
    public override int GetHashCode() => HashCode.Combine(data1, data2);
}
