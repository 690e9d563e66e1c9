// Stand-in for the engine's high definition pipeline pieces src/ uses: the pipeline asset (its per-camera work
// refreshes HDCamera's frame settings and volume stack), light/camera additional data, frame settings with override
// masks, the volume components Fog, Exposure, Tonemapping, HDShadowSettings, VisualEnvironment, GradientSky, HDMaterial.
using System.Collections.Generic;

namespace UnityEngine.Rendering.HighDefinition;

public enum LightUnit { Lumen, Lux = 2 }
public enum SurfaceType { Transparent = 1 }
public enum BlendMode { Alpha }
public enum FogColorMode { ConstantColor, SkyColor }
public enum ExposureMode { Fixed = 0 }
public enum TonemappingMode { None, Neutral }
public enum SkyType { Gradient = 3 }
public enum FrameSettingsField
{
    None = -1,
    ShadowMaps = 20,
    Volumetrics = 28, AtmosphericScattering = 27, ExposureControl = 32,
    Tonemapping = 92,
}

public sealed class HDRenderPipelineAsset : RenderPipelineAsset
{
    internal override void RenderCamera(Camera camera) => HDCamera.GetOrCreate(camera).Refresh();
}

public struct FrameSettings
{
    public BitArray128 bitDatas;
    internal static FrameSettings AllEnabled => new() { bitDatas = new BitArray128(ulong.MaxValue, ulong.MaxValue) };
    public bool IsEnabled(FrameSettingsField field) => field != FrameSettingsField.None && bitDatas[(uint)field];
    public void SetEnabled(FrameSettingsField field, bool value) { if (field != FrameSettingsField.None) bitDatas[(uint)field] = value; }
}

public struct FrameSettingsOverrideMask { public BitArray128 mask; }

public sealed class HDAdditionalLightData : MonoBehaviour
{
    public float intensity { get; set; } = 1f;
    public LightUnit lightUnit { get; set; } = LightUnit.Lux;
    public float shadowDimmer { get; set; } = 1f;

    public void SetIntensity(float intensity, LightUnit unit) { lightUnit = unit; this.intensity = intensity; }
}

public sealed class HDAdditionalCameraData : MonoBehaviour
{
    public LayerMask volumeLayerMask = 1;
    public Transform volumeAnchorOverride;
    public bool customRenderingSettings;
    public FrameSettings renderingPathCustomFrameSettings = FrameSettings.AllEnabled;
    public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
}

public sealed class HDCamera
{
    static readonly Dictionary<Camera, HDCamera> cameras = new();
    HDCamera(Camera camera) { this.camera = camera; }

    public Camera camera { get; }
    public FrameSettings frameSettings { get; private set; } = FrameSettings.AllEnabled;
    public VolumeStack volumeStack { get; private set; }

    public static HDCamera GetOrCreate(Camera camera, int xrMultipassId = 0)
    {
        HDCamera hd;
        lock (cameras)
        {
            foreach (var dead in new List<Camera>(cameras.Keys)) if (dead == null) { cameras[dead].volumeStack?.Dispose(); cameras.Remove(dead); }
            if (cameras.TryGetValue(camera, out hd)) return hd;
            cameras[camera] = hd = new HDCamera(camera);
        }
        hd.Refresh();
        return hd;
    }

    // The camera's effective frame settings (defaults with its custom overrides) and its evaluated volume stack.
    internal void Refresh()
    {
        var data = camera.GetComponent<HDAdditionalCameraData>();
        var settings = FrameSettings.AllEnabled;
        if (data != null && data.customRenderingSettings)
            for (uint bit = 0; bit < 128; bit++)
                if (data.renderingPathCustomFrameSettingsOverrideMask.mask[bit]) settings.bitDatas[bit] = data.renderingPathCustomFrameSettings.bitDatas[bit];
        frameSettings = settings;
        volumeStack ??= VolumeManager.instance.CreateStack();
        VolumeManager.instance.Update(volumeStack, data != null && data.volumeAnchorOverride != null ? data.volumeAnchorOverride : camera.transform,
            data != null ? data.volumeLayerMask : (LayerMask)1);
    }
}

public static class HDMaterial
{
    /// <summary>Rebuilds the keywords that follow from the material's float settings.</summary>
    public static void ValidateMaterial(Material material)
    {
        void Keyword(string keyword, bool on) { if (on) material.EnableKeyword(keyword); else material.DisableKeyword(keyword); }
        // Only these three keywords are set here; HDRP's own ValidateMaterial also sets up the
        // render queue, shader passes and the other keywords that follow from the material's
        // properties.
        if (material.HasProperty("_SurfaceType")) Keyword("_SURFACE_TYPE_TRANSPARENT", material.GetFloat("_SurfaceType") == 1f);
        if (material.HasProperty("_AlphaCutoffEnable")) Keyword("_ALPHATEST_ON", material.GetFloat("_AlphaCutoffEnable") > 0f);
        if (material.HasProperty("_DoubleSidedEnable")) Keyword("_DOUBLESIDED_ON", material.GetFloat("_DoubleSidedEnable") > 0f);
    }
}

public sealed class Fog : VolumeComponent
{
    public BoolParameter enabled = new(false);
    public BoolParameter enableVolumetricFog = new(false);
    public VolumeParameter<FogColorMode> colorMode = new(FogColorMode.SkyColor);
    public ColorParameter color = new(Color.grey);
    public FloatParameter baseHeight = new(0f);
    public FloatParameter maximumHeight = new(50f);
    public FloatParameter maxFogDistance = new(5000f);
    public FloatParameter meanFreePath = new(400f);
}

public sealed class Exposure : VolumeComponent
{
    public VolumeParameter<ExposureMode> mode = new(ExposureMode.Fixed);
    public FloatParameter fixedExposure = new(0f);
    public FloatParameter compensation = new(0f);
}

public sealed class Tonemapping : VolumeComponent
{
    public VolumeParameter<TonemappingMode> mode = new(TonemappingMode.None);
}

public sealed class HDShadowSettings : VolumeComponent
{
    public FloatParameter maxShadowDistance = new(500f);
    public IntParameter cascadeShadowSplitCount = new(4);
    public FloatParameter cascadeShadowSplit0 = new(0.05f);
    public FloatParameter cascadeShadowSplit1 = new(0.15f);
}

public sealed class VisualEnvironment : VolumeComponent
{
    public IntParameter skyType = new(0);
    public IntParameter cloudType = new(0);
}

public sealed class GradientSky : VolumeComponent
{
    public ColorParameter top = new(Color.blue);
    public ColorParameter middle = new(new Color(0.3f, 0.7f, 1f));
    public ColorParameter bottom = new(Color.white);
}
