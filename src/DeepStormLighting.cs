/*
 * Tints and rescales the stock sun and indirect lights, adds a directional fill light, and drives
 * a global Volume with fixed exposure, neutral tonemapping, a gradient sky, height fog and a
 * shadow budget, while the caller reports being outdoors. SetOutdoors is the repeated entry point:
 * on entering it captures light baselines, then on each call it recomputes energies from sun
 * height, orbit blend and cloud pass. It then scopes the Volume to one camera by placing it on a
 * volume layer that only that camera includes. Camera frame-setting overrides and other cameras'
 * masks are snapshotted and put back by ReleaseCamera, which both leaving outdoors and Dispose
 * reach. SetOrbit stores the orbit blend and cloud pass that the next SetOutdoors call reads, and
 * endCameraRendering callbacks refresh the shadow budget and emit optional diagnostic reports
 * after the scoped camera renders.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace GiantsDeep
{
    /// <summary>Scope the storm's local lighting, cloud fog, and exposure to the game's own outdoor camera.</summary>
    internal sealed class DeepStormLighting : System.IDisposable
    {
        /// <summary>
        /// Exposure in EV at orbit blend 0; SetOrbit lerps toward OrbitFixedExposure at blend 1, so
        /// a blend of 0.5 gives 1.36 EV.
        /// </summary>
        private const float FixedExposure = 1.2f;
        private const float OrbitFixedExposure = 1.52f;
        /// <summary>
        /// Upper limits used by RefreshShadowBudget, which takes the minimum with the native
        /// values, so the storm budget can only lower distance and cascade count.
        /// </summary>
        private const float MaxStormShadowDistance = 245f;
        private const int MaxStormCascades = 3;
        /// <summary>
        /// Seconds between re-evaluations of the native shadow stack.
        /// </summary>
        private const float ShadowBudgetRefreshSeconds = 2f;

        /// <summary>
        /// Frame-settings fields forced on for the scoped camera; previousFlags and
        /// previousOverrides are indexed in the same order.
        /// </summary>
        private static readonly FrameSettingsField[] ScopedFields =
        {
            FrameSettingsField.ExposureControl,
            FrameSettingsField.Tonemapping,
            FrameSettingsField.AtmosphericScattering
        };

        /// <summary>
        /// Index-aligned with originalDiscVisibility, so indoors each renderer gets back its own
        /// recorded hidden state.
        /// </summary>
        private readonly Renderer[] sunDisc;
        private readonly bool[] originalDiscVisibility;
        /// <summary>
        /// Either wrapper may hold a null Light when the hierarchy lookup fails; its Capture, Apply
        /// and Restore then return without doing anything.
        /// </summary>
        private readonly NativeLight direct;
        private readonly NativeLight indirect;
        private readonly Light fill;
        private readonly HDAdditionalLightData fillData;
        private readonly GameObject weather;
        private readonly Volume volume;
        /// <summary>
        /// Created empty and assigned as Volume.sharedProfile, while profile holds the storm
        /// components; Dispose detaches and destroys both.
        /// </summary>
        private readonly VolumeProfile sharedProfile;
        private readonly VolumeProfile profile;
        private readonly Fog fog;
        private readonly Exposure exposure;
        /// <summary>
        /// Stays inactive until RefreshShadowBudget has read a native shadow setup to clamp.
        /// </summary>
        private readonly HDShadowSettings shadowBudget;
        private readonly System.Action<string> report;
        private Camera scopedCamera;
        /// <summary>
        /// Private stack evaluated without the storm layer, so the budget is derived from what the
        /// camera would get on its own rather than from the storm's own override.
        /// </summary>
        private VolumeStack nativeShadowStack;
        private float refreshShadowAfter;
        /// <summary>
        /// These two flags record whether a handler is subscribed to endCameraRendering, so
        /// ReleaseCamera removes only what was added and a handler is never added twice.
        /// </summary>
        private bool awaitingShadowCamera;
        private bool awaitingFogCamera;
        private bool reportedCloudFog;
        private HDAdditionalCameraData scopedData;
        /// <summary>
        /// Snapshot of the scoped camera taken by ScopeCamera before KeepCameraSettings changes
        /// anything, and written back by ReleaseCamera.
        /// </summary>
        private BitArray128 previousFrameMask;
        private bool previousCustom;
        private bool previouslyIncluded;
        /// <summary>
        /// reportAfter is the next time the exposure report is attempted; reportDeadline is when it
        /// is emitted even without a match. After a report, reportAfter becomes infinity until the
        /// next scoping.
        /// </summary>
        private float reportAfter;
        private float reportDeadline;
        /// <summary>
        /// Both are set by SetOrbit and clamped to 0..1.
        /// </summary>
        private float orbitBlend;
        private float inCloud;
        /// <summary>
        /// Needed because a null target equals a null scopedCamera; without this flag a first call
        /// with no camera would never scope at all.
        /// </summary>
        private bool scopePrepared;
        private bool outdoors;
        private bool disposed;
        private readonly bool[] previousFlags = new bool[ScopedFields.Length];
        private readonly bool[] previousOverrides = new bool[ScopedFields.Length];
        private readonly List<HDAdditionalCameraData> camerasExcludingStormLayer = new List<HDAdditionalCameraData>();
        /// <summary>
        /// -1 means no layer is claimed, which disables KeepCameraSettings, the shadow budget and
        /// the layer restore.
        /// </summary>
        private int scopeLayer = -1;

        internal DeepStormLighting(Transform root, Transform lighting, System.Action<string> report = null)
        {
            // Stock lights are found by fixed paths under lighting; the null-conditional lookups
            // turn missing parts into an empty disc array and null-wrapped lights instead of
            // exceptions, but root must be non-null.
            this.report = report;
            Transform sunContainer = lighting?.Find("BrightDay/Sun/SunAnimContainer");
            sunDisc = sunContainer?.Find("SunTexture")?.GetComponentsInChildren<Renderer>(true)
                      ?? System.Array.Empty<Renderer>();
            // Records each renderer's forceRenderingOff before this class ever changes it.
            originalDiscVisibility = sunDisc.Select(renderer => renderer.forceRenderingOff).ToArray();
            direct = new NativeLight(sunContainer?.Find("SunWithShadows")?.GetComponent<Light>());
            indirect = new NativeLight(sunContainer?.Find("Indirect")?.GetComponent<Light>());

            GameObject fillObject = new GameObject("深巨星 · 云下散射光");
            fillObject.transform.SetParent(root, false);
            // Fixed rotation relative to root; the light casts no shadows and starts disabled
            // until SetOutdoors decides to enable it.
            fillObject.transform.localRotation = Quaternion.Euler(42f, 61f, 0f);
            fill = fillObject.AddComponent<Light>();
            fill.type = LightType.Directional;
            fill.color = new Color(0.68f, 0.81f, 0.9f);
            fill.shadows = LightShadows.None;
            fill.enabled = false;
            fillData = fillObject.AddComponent<HDAdditionalLightData>();
            // 3.55 lux equals the full-daylight end of fillEnergy in SetOutdoors.
            fillData.SetIntensity(3.55f, LightUnit.Lux);

            weather = new GameObject("深巨星 · 室外相机暴雨曝光");
            weather.transform.SetParent(root, false);
            volume = weather.AddComponent<Volume>();
            volume.isGlobal = true;
            // Global with priority 72; it only reaches a camera whose volume mask includes
            // weather's layer, which ScopeCamera arranges.
            volume.priority = 72f;
            profile = ScriptableObject.CreateInstance<VolumeProfile>();

            // Overrides are set, but the component stays inactive until SetOrbit sees a cloud pass
            // above its threshold.
            fog = profile.Add<Fog>(false);
            fog.active = false;
            fog.enabled.Override(true);
            fog.enableVolumetricFog.Override(false);
            fog.colorMode.Override(FogColorMode.ConstantColor);
            fog.color.Override(new Color(0.069f, 0.098f, 0.055f));
            // Fog heights are fixed from root's Y at construction; moving root later does not
            // shift them.
            fog.baseHeight.Override(root.position.y + 250f);
            fog.maximumHeight.Override(root.position.y + 275f);
            // Initial value only; SetOrbit overwrites meanFreePath whenever the fog is active.
            fog.maxFogDistance.Override(430f);
            fog.meanFreePath.Override(430f);

            // Forces the sky type to gradient, colored by the GradientSky component added next.
            VisualEnvironment environment = profile.Add<VisualEnvironment>(false);
            environment.skyType.Override((int)SkyType.Gradient);
            environment.cloudType.Override(0);

            GradientSky gradientSky = profile.Add<GradientSky>(false);
            gradientSky.top.Override(new Color(0.14f, 0.21f, 0.19f));
            gradientSky.middle.Override(new Color(0.25f, 0.33f, 0.29f));
            gradientSky.bottom.Override(new Color(0.11f, 0.18f, 0.19f));

            // Fixed mode; SetOrbit changes only fixedExposure afterwards.
            exposure = profile.Add<Exposure>(false);
            exposure.mode.Override(ExposureMode.Fixed);
            exposure.fixedExposure.Override(FixedExposure);
            exposure.compensation.Override(0f);

            profile.Add<Tonemapping>(false).mode.Override(TonemappingMode.Neutral);

            shadowBudget = profile.Add<HDShadowSettings>(false);
            shadowBudget.active = false;

            // Everything is built disabled; nothing affects rendering until ScopeCamera enables
            // the Volume.
            sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            volume.sharedProfile = sharedProfile;
            volume.profile = profile;
            volume.enabled = false;
        }

        /// <summary>
        /// Zero when the sun disc lookup found nothing.
        /// </summary>
        internal int StockSunRenderers => sunDisc.Length;

        /// <summary>
        /// Written only while outdoors; after going indoors it keeps the last outdoor value.
        /// </summary>
        internal float SkyBrightness { get; private set; } = 1f;

        /// <summary>
        /// ReportAfterFirstRender compares the rendered exposure against this value.
        /// </summary>
        internal float OrbitExposure => exposure.fixedExposure.value;

        internal bool CloudFogActive => fog.active;

        /// <param name="cloudPass">0 在云下；1 完全位于中层云内。</param>
        internal void SetOrbit(float orbitBlend, float cloudPass = 0f)
        {
            // Stores the blend and cloud pass for the next SetOutdoors call and updates exposure
            // and fog at once; ignored after Dispose.
            if (disposed) return;
            this.orbitBlend = Mathf.Clamp01(orbitBlend);
            exposure.fixedExposure.value = Mathf.Lerp(FixedExposure, OrbitFixedExposure, this.orbitBlend);
            inCloud = Mathf.Clamp01(cloudPass);
            // The 0.002 threshold keeps a barely-started cloud pass from switching fog on.
            fog.active = inCloud > 0.002f;
            if (fog.active)
            {
                // Extinction follows inCloud to the power 3.4, so fog stays thin until deep in
                // cloud: inCloud 0.5 gives 0.5^3.4 ≈ 0.095, extinction ≈ 0.0163, a mean free path
                // of about 61 m, while inCloud 1 gives 5.8 m and near 0 about 240000 m.
                const float nearFogExtinction = 1f / 240000f;
                const float farFogExtinction = 1f / 5.8f;
                float extinction = Mathf.Lerp(nearFogExtinction, farFogExtinction,
                    Mathf.Pow(inCloud, 3.4f));
                fog.meanFreePath.value = 1f / extinction;
            }
        }

        /// <summary>Apply outdoor-only storm light. Restore all native light and camera settings indoors.</summary>
        internal void SetOutdoors(bool active, Camera camera = null)
        {
            // Transition work runs only when active changes; the energy, camera and shadow steps
            // below run on every call.
            if (disposed) return;
            if (outdoors != active)
            {
                outdoors = active;
                for (int r = 0; r < sunDisc.Length; r++)
                    if (sunDisc[r] != null) sunDisc[r].forceRenderingOff = active || originalDiscVisibility[r];
                // Capture on entering takes the game's current values as the baseline that Apply
                // scales; Restore writes that baseline back.
                if (active) { direct.Capture(); indirect.Capture(); }
                else { direct.Restore(); indirect.Restore(); }
            }

            if (!active)
            {
                // Resets exposure and fog and clears orbitBlend and inCloud, so the next outdoor
                // entry starts from zero until the caller calls SetOrbit again.
                SetOrbit(0f, 0f);
                if (fill != null) fill.enabled = false;
                ReleaseCamera();
                return;
            }
            // -forward.y is 1 when the sun points straight down and negative below the horizon;
            // without a sun light it defaults to 1, meaning full daylight.
            float sunHeight = direct.Light != null ? -direct.Light.transform.forward.y : 1f;
            // For example, sunHeight 0.22 sits halfway through the -0.16..0.6 range, giving
            // daylight 0.5 and SkyBrightness about 0.66.
            float daylight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.16f, 0.6f, sunHeight));
            // Ranges 0.02..1, so direct light is never scaled fully to zero: at sunHeight -0.14 or
            // lower it is 0.02.
            float groundLight = Mathf.SmoothStep(0.02f, 1f, Mathf.InverseLerp(-0.14f, 0.56f, sunHeight));
            SkyBrightness = Mathf.Lerp(0.31f, 1f, daylight);

            Color sunrise = new Color(0.98f, 0.82f, 0.68f);
            Color day = new Color(1f, 0.96f, 0.88f);
            // Blends sunrise to day by daylight, then up to 60% toward warm orange at full orbit,
            // then up to 86% toward green-grey at full cloud.
            Color tint = Color.Lerp(Color.Lerp(sunrise, day, daylight), new Color(1f, 0.82f, 0.65f), orbitBlend * 0.6f);
            tint = Color.Lerp(tint, new Color(0.68f, 0.77f, 0.61f), inCloud * 0.86f);
            float energy = Mathf.Lerp(0.66f, 1.04f, daylight);
            // Rises only over the last tenth of orbitBlend: 0 up to 0.9, 1 at 1, and 0.5 at 0.95.
            float compositionRaise = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.9f, 1f, orbitBlend));
            // Pre-apply compensation for the raised orbit fixed exposure to sunlight and sky.
            float directEnergy = 0.62f * groundLight * Mathf.Lerp(1f, 0.74f, orbitBlend)
                                 * Mathf.Lerp(1f, 0.46f, inCloud);
            // Intensity scale is relative to the captured native value: full daylight with no
            // orbit or cloud gives 0.62, while full orbit and cloud give 0.62 × 0.74 × 0.46 × 0.48
            // ≈ 0.10. The third argument scales the shadow dimmer by energy, clamped to 1.
            direct.Apply(tint, directEnergy * Mathf.Lerp(1f, 0.48f, compositionRaise), energy);
            float compositionEnergy = Mathf.Lerp(1f, 0.76f, compositionRaise);

            // Same pattern for the indirect light, scaled by compositionEnergy; its shadow dimmer
            // is halved.
            float indirectEnergy = Mathf.Lerp(0.78f, 1.18f, daylight) * Mathf.Lerp(1f, 0.72f, orbitBlend)
                                   * Mathf.Lerp(1f, 0.74f, inCloud) * compositionEnergy;
            indirect.Apply(Color.Lerp(new Color(0.7f, 0.82f, 0.89f), new Color(0.62f, 0.76f, 0.65f), inCloud),
                indirectEnergy, 0.5f);
            if (fill != null)
            {
                // The fill follows the stock lighting: it is on when the sun light is missing or
                // enabled, or when the indirect light is enabled, and goes off if the game
                // disables both.
                bool lightEnvironment = direct.Light == null || direct.Light.isActiveAndEnabled
                                        || (indirect.Light != null && indirect.Light.isActiveAndEnabled);
                if (fill.enabled != lightEnvironment) fill.enabled = lightEnvironment;
                fill.color = Color.Lerp(new Color(0.68f, 0.81f, 0.9f), new Color(0.55f, 0.69f, 0.58f), inCloud);
                float fillEnergy = Mathf.Lerp(1.8f, 3.55f, daylight) * Mathf.Lerp(1f, 0.61f, orbitBlend)
                                   * Mathf.Lerp(1f, 0.73f, inCloud) * compositionEnergy;
                // Skips SetIntensity when the value is unchanged, so the same intensity is not
                // rewritten on every call.
                if (!Mathf.Approximately(fillData.intensity, fillEnergy)) fillData.SetIntensity(fillEnergy, LightUnit.Lux);
            }

            Camera target = camera != null ? camera : Camera.main;
            // Scoping must come first so KeepCameraSettings and RefreshShadowBudget see the
            // current scopedData and scopeLayer; a change of camera releases the old one inside
            // ScopeCamera.
            if (!scopePrepared || target != scopedCamera) ScopeCamera(target);
            KeepCameraSettings();
            RefreshShadowBudget();
            ReportAfterFirstRender();
        }

        private void ScopeCamera(Camera target)
        {
            // Releasing first restores the previous camera's masks and frame settings before the
            // new camera is snapshotted.
            ReleaseCamera();
            scopePrepared = true;
            scopedCamera = target;
            scopedData = target != null
                ? target.GetComponent<HDAdditionalCameraData>()
                : null;
            if (scopedData != null)
            {
                // Prefers a layer no camera or Volume touches; the fallback strips a layer from
                // other cameras' masks and records them for restore.
                scopeLayer = FindUnusedVolumeLayer(scopedData);
                if (scopeLayer < 0)
                    scopeLayer = IsolateEmptyVolumeLayer(scopedData);
                if (scopeLayer >= 0)
                {
                    // The storm Volume lives on an isolated layer that only this camera includes.
                    weather.layer = scopeLayer;
                    // Snapshot taken before KeepCameraSettings forces the mask and fields, so
                    // ReleaseCamera can tell what was the camera's own.
                    previouslyIncluded = (scopedData.volumeLayerMask.value & (1 << scopeLayer)) != 0;
                    previousCustom = scopedData.customRenderingSettings;
                    previousFrameMask = scopedData.renderingPathCustomFrameSettingsOverrideMask.mask;
                    for (int i = 0; i < ScopedFields.Length; i++)
                    {
                        FrameSettingsField field = ScopedFields[i];
                        previousFlags[i] = scopedData.renderingPathCustomFrameSettings.IsEnabled(field);
                        previousOverrides[i] = previousFrameMask[(uint)field];
                    }
                    volume.enabled = true;
                    // The shadow budget waits for this camera's first render; RefreshShadowBudget
                    // returns early while the flag is set.
                    awaitingShadowCamera = true;
                    RenderPipelineManager.endCameraRendering += OnShadowCameraRendered;
                }
            }
            else if (target == null)
            {
                // With no camera at all, the Volume goes on layer 0 and acts for any camera
                // including that layer; a camera without HDAdditionalCameraData leaves the Volume
                // disabled.
                weather.layer = 0;
                volume.enabled = true;
            }
            // The exposure report is first tried 0.4 s after scoping and forced at 2.3 s.
            reportAfter = Time.unscaledTime + 0.4f;
            reportDeadline = Time.unscaledTime + 2.3f;
        }

        /// <summary>
        /// Find a layer that no camera other than the target includes in its volume mask and on which no Volume lives.
        /// </summary>
        private static int FindUnusedVolumeLayer(HDAdditionalCameraData target)
        {
            // Seeding with the target's own mask means the returned layer is outside every
            // camera's mask, the target included, so previouslyIncluded is false in that case.
            int usedMask = target.volumeLayerMask.value;
            foreach (var cameraData in UnityEngine.Object.FindObjectsByType<HDAdditionalCameraData>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (cameraData != target) usedMask |= cameraData.volumeLayerMask.value;
            }
            foreach (var sceneVolume in UnityEngine.Object.FindObjectsByType<Volume>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                usedMask |= 1 << sceneVolume.gameObject.layer;
            }
            // Scans from 30 downward and returns the first free layer: with 30 and 29 used it
            // returns 28, and it never returns 0.
            for (int layer = 30; layer > 0; layer--) // leave Unity layer 31/default mask range untouched
                if ((usedMask & (1 << layer)) == 0) return layer;
            return -1;
        }

        /// <summary>
        /// If no layer is entirely free, take the highest layer without another Volume and remove it from the volume
        /// mask of every other camera, remembering those cameras for restoration.
        /// </summary>
        private int IsolateEmptyVolumeLayer(HDAdditionalCameraData target)
        {
            // Only Volumes other than the storm's own count here; camera masks are ignored because
            // matching cameras are stripped below.
            int usedMask = 0;
            foreach (var sceneVolume in UnityEngine.Object.FindObjectsByType<Volume>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (sceneVolume != volume) usedMask |= 1 << sceneVolume.gameObject.layer;
            }

            int layer = 30;
            for (; layer > 0 && (usedMask & (1 << layer)) != 0; layer--) { }
            // -1 when every layer from 1 to 30 already holds some other Volume.
            if (layer == 0) return -1;

            int layerMask = 1 << layer;
            foreach (var cameraData in UnityEngine.Object.FindObjectsByType<HDAdditionalCameraData>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // The target and cameras already lacking the layer are left alone, and inactive
                // cameras are included in the search.
                if (cameraData == target || (cameraData.volumeLayerMask.value & layerMask) == 0)
                    continue;
                cameraData.volumeLayerMask = (LayerMask)(cameraData.volumeLayerMask.value & ~layerMask);
                camerasExcludingStormLayer.Add(cameraData);
            }
            return layer;
        }

        private void KeepCameraSettings()
        {
            // Reapplied on every outdoor call, so changes others make to the mask or these fields
            // are overridden again on the next call.
            if (scopedData == null || scopeLayer < 0) return;
            scopedData.volumeLayerMask = (LayerMask)(scopedData.volumeLayerMask.value | (1 << scopeLayer));
            scopedData.customRenderingSettings = true;
            for (int i = 0; i < ScopedFields.Length; i++)
            {
                FrameSettingsField field = ScopedFields[i];
                // Exposure and tonemapping are forced on; atmospheric scattering is forced only
                // while cloud fog is active. The OR keeps any field the camera already had
                // overridden or enabled.
                bool scoped = field != FrameSettingsField.AtmosphericScattering || CloudFogActive;
                scopedData.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field] = scoped || previousOverrides[i];
                scopedData.renderingPathCustomFrameSettings.SetEnabled(field, scoped || previousFlags[i]);
            }
            // Queues a one-shot fog report on reaching deep cloud (inCloud of 0.9 or more) when
            // none has been reported, or when fog turns off after one was; only one subscription
            // exists at a time.
            if (report != null && !awaitingFogCamera
                && (reportedCloudFog ? !CloudFogActive : inCloud >= 0.9f))
            {
                awaitingFogCamera = true;
                RenderPipelineManager.endCameraRendering += OnFogCameraRendered;
            }
        }

        private void OnFogCameraRendered(ScriptableRenderContext context, Camera camera)
        {
            // Other cameras are ignored; the handler unsubscribes itself, and reportedCloudFog
            // records the state so the next report waits for the opposite transition.
            if (camera != scopedCamera) return;
            RenderPipelineManager.endCameraRendering -= OnFogCameraRendered;
            awaitingFogCamera = false;
            reportedCloudFog = CloudFogActive;
            // Reads HDRP's per-camera state after rendering so the log shows the fog the camera
            // actually resolved, not just the values set here.
            HDCamera readback = HDCamera.GetOrCreate(camera, 0);
            Fog activeFog = readback.volumeStack?.GetComponent<Fog>();
            bool fogFrame = readback.frameSettings.IsEnabled(FrameSettingsField.AtmosphericScattering);
            string fogLog = activeFog == null ? "未读取"
                : $"启用 {fogFrame && activeFog.enabled.value} · 体积雾 {readback.frameSettings.IsEnabled(FrameSettingsField.Volumetrics) && activeFog.enableVolumetricFog.value} · 衰减距离 {activeFog.meanFreePath.value:F1}m";
            report.Invoke(
                $"深巨星穿云雾 · 相机 {camera.name} · 地图雾 {reportedCloudFog} · 实际 {fogLog}。");
        }

        private void OnShadowCameraRendered(ScriptableRenderContext context, Camera camera)
        {
            if (camera != scopedCamera) return;
            RenderPipelineManager.endCameraRendering -= OnShadowCameraRendered;
            awaitingShadowCamera = false;
            // Zeroing the timer lets the budget be computed immediately instead of after the
            // refresh interval.
            refreshShadowAfter = 0f;
            RefreshShadowBudget();
        }

        private void RefreshShadowBudget()
        {
            // Throttled to once per ShadowBudgetRefreshSeconds and skipped until the scoped camera
            // has rendered.
            if (awaitingShadowCamera || scopedData == null || scopeLayer < 0
                || Time.unscaledTime < refreshShadowAfter) return;
            refreshShadowAfter = Time.unscaledTime + ShadowBudgetRefreshSeconds;
            // Without a shadow-casting sun there is nothing to budget, so the override is dropped.
            if (direct.Light == null || direct.Light.shadows == LightShadows.None)
            {
                shadowBudget.active = false;
                return;
            }
            VolumeManager manager = VolumeManager.instance;
            // Created lazily once and destroyed in Dispose.
            if (nativeShadowStack == null) nativeShadowStack = manager.CreateStack();
            Transform anchor = scopedData.volumeAnchorOverride != null
                ? scopedData.volumeAnchorOverride
                : scopedCamera.transform;
            // Evaluated at the camera's volume anchor with its mask minus the storm layer, giving
            // the shadow settings the camera would have without this Volume.
            manager.Update(nativeShadowStack, anchor,
                (LayerMask)(scopedData.volumeLayerMask.value & ~(1 << scopeLayer)));
            HDShadowSettings nativeShadows = nativeShadowStack.GetComponent<HDShadowSettings>();
            // With no native shadow settings or a non-positive distance, the native values are
            // left untouched.
            if (nativeShadows == null || nativeShadows.maxShadowDistance.value <= 0f)
            {
                shadowBudget.active = false;
                return;
            }
            // Example: native 500 m, 4 cascades, split0 0.05 gives 245 m and 3 cascades; second =
            // Clamp(48 / 245 ≈ 0.196, 0.19, 0.59) ≈ 0.196. A native 60 m gives 48 / 60 = 0.8,
            // clamped to 0.59.
            float maxDistance = Mathf.Min(nativeShadows.maxShadowDistance.value, MaxStormShadowDistance);
            int cascades = Mathf.Min(nativeShadows.cascadeShadowSplitCount.value, MaxStormCascades);
            shadowBudget.maxShadowDistance.Override(maxDistance);
            shadowBudget.cascadeShadowSplitCount.Override(cascades);
            if (cascades == MaxStormCascades)
            {
                float first = Mathf.Clamp(nativeShadows.cascadeShadowSplit0.value, 0.035f, 0.16f);
                float second = Mathf.Clamp(48f / maxDistance, first + 0.14f, 0.59f);
                shadowBudget.cascadeShadowSplit0.Override(first);
                shadowBudget.cascadeShadowSplit1.Override(second);
            }
            else
            {
                // With fewer than three cascades the split overrides are released, so the native
                // split values apply.
                shadowBudget.cascadeShadowSplit0.overrideState = false;
                shadowBudget.cascadeShadowSplit1.overrideState = false;
            }
            shadowBudget.active = true;
        }

        private void ReleaseCamera()
        {
            // Unsubscribes pending handlers, disables the Volume and budget, puts back other
            // cameras' masks and the scoped camera's snapshot, then clears the scope; it is a
            // no-op beyond flag resets when nothing was scoped.
            if (awaitingFogCamera)
            {
                RenderPipelineManager.endCameraRendering -= OnFogCameraRendered;
                awaitingFogCamera = false;
            }
            reportedCloudFog = false;
            if (awaitingShadowCamera)
            {
                RenderPipelineManager.endCameraRendering -= OnShadowCameraRendered;
                awaitingShadowCamera = false;
            }
            if (volume != null) volume.enabled = false;
            shadowBudget.active = false;
            if (scopeLayer >= 0)
            {
                foreach (var camera in camerasExcludingStormLayer)
                {
                    // The null check skips cameras destroyed since they were stripped.
                    if (camera != null)
                        camera.volumeLayerMask = (LayerMask)(camera.volumeLayerMask.value | (1 << scopeLayer));
                }
            }
            camerasExcludingStormLayer.Clear();
            if (scopedData != null && scopeLayer >= 0)
            {
                // The storm layer is removed only if the camera did not include it before scoping.
                if (!previouslyIncluded)
                {
                    scopedData.volumeLayerMask = (LayerMask)(scopedData.volumeLayerMask.value & ~(1 << scopeLayer));
                }
                for (int i = 0; i < ScopedFields.Length; i++)
                {
                    FrameSettingsField field = ScopedFields[i];
                    scopedData.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field] = previousOverrides[i];
                    scopedData.renderingPathCustomFrameSettings.SetEnabled(field, previousFlags[i]);
                }
                // customRenderingSettings is switched off only if it was off before and the
                // override mask is back to its snapshot.
                if (!previousCustom
                    && scopedData.renderingPathCustomFrameSettingsOverrideMask.mask.Equals(previousFrameMask))
                {
                    scopedData.customRenderingSettings = false;
                }
            }
            scopedCamera = null;
            scopedData = null;
            scopeLayer = -1;
            scopePrepared = false;
        }

        private void ReportAfterFirstRender()
        {
            // Polls every 0.5 s until the rendered exposure is Fixed and within 0.01 EV of
            // OrbitExposure, or until the deadline; it then reports once and stops until the next
            // scoping resets reportAfter.
            if (report == null || scopedCamera == null
                || Time.unscaledTime < reportAfter) return;
            reportAfter = Time.unscaledTime + 0.5f;
            HDCamera readback = HDCamera.GetOrCreate(scopedCamera, 0);
            Exposure renderedExposure = readback.volumeStack?.GetComponent<Exposure>();
            bool exposureFrame = readback.frameSettings.IsEnabled(FrameSettingsField.ExposureControl);
            bool exposureMatches = exposureFrame && (object)renderedExposure != null
                && renderedExposure.mode.value == ExposureMode.Fixed
                && Mathf.Abs(renderedExposure.fixedExposure.value - OrbitExposure) < 0.01f;
            if (!exposureMatches && Time.unscaledTime < reportDeadline) return;
            reportAfter = float.PositiveInfinity;
            string exposureLog = renderedExposure == null
                ? "未读取"
                : $"{renderedExposure.mode.value} {renderedExposure.fixedExposure.value:F2} EV";
            var shadow = readback.volumeStack?.GetComponent<HDShadowSettings>();
            string shadowLog = shadow == null
                ? "未读取"
                : $"{readback.frameSettings.IsEnabled(FrameSettingsField.ShadowMaps)} · {shadow.maxShadowDistance.value:F0}m / "
                  + $"{shadow.cascadeShadowSplitCount.value} 级 · 主灯 {direct.Light?.shadows ?? LightShadows.None}";
            report.Invoke(
                $"深巨星室外曝光 · 相机 {scopedCamera.name} · 隔离层 {scopeLayer}（其他相机隔离 {camerasExcludingStormLayer.Count}） · "
                + $"曝光功能 {exposureFrame} · 实际 {exposureLog} · 匹配 {exposureMatches} · 主光 {direct.Diagnostics} · "
                + $"间接 {indirect.Diagnostics} · 散射 {fillData.intensity:F1} lux · 阴影 {shadowLog}。");
        }

        public void Dispose()
        {
            // SetOutdoors(false) runs before disposed is set, because SetOutdoors returns early
            // once disposed, so lights and cameras are restored first.
            if (disposed) return;
            SetOutdoors(false);
            disposed = true;
            if (volume != null)
            {
                // Profiles are detached from the Volume before their components and the profiles
                // themselves are destroyed.
                volume.profile = null;
                volume.sharedProfile = null;
            }
            if (nativeShadowStack != null) VolumeManager.instance.DestroyStack(nativeShadowStack);
            foreach (var component in profile.components) UnityEngine.Object.Destroy(component);
            UnityEngine.Object.Destroy(profile);
            UnityEngine.Object.Destroy(sharedProfile);
        }

        /// <summary>Tracks a stock light's own values so storm changes can be layered on top and undone.</summary>
        private sealed class NativeLight
        {
            /// <summary>
            /// native holds the game's own values; applied holds what was read right after the last
            /// Apply, and comparing against it reveals game writes made in between.
            /// </summary>
            private readonly HDAdditionalLightData data;
            private LightState native;
            private LightState applied;
            private bool captured;
            private bool hasApplied;

            internal NativeLight(Light light)
            {
                Light = light;
                data = light != null ? light.GetComponent<HDAdditionalLightData>() : null;
            }

            internal Light Light { get; }

            internal string Diagnostics => Light == null
                ? "缺失"
                : $"{native.Intensity:F1} → {Read().Intensity:F1}";

            /// <summary>
            /// Resets hasApplied so the new baseline is not compared against values applied in an
            /// earlier outdoor session.
            /// </summary>
            internal void Capture()
            {
                if (Light == null) return;
                captured = true;
                hasApplied = false;
                native = Read();
            }

            internal void Apply(Color tint, float intensityScale, float shadowScale)
            {
                // Absorbs game changes into native first, then scales from native, so storm
                // factors never compound on their own output.
                if (!captured || Light == null) return;
                LightState current = ObserveNativeWrites();
                // Example: native 10 lux with scale 0.62 gives 6.2 lux; a shadow dimmer of 1
                // scaled by 1.04 is clamped to 1.
                LightState target = new LightState(native.Color * tint, native.Intensity * intensityScale,
                    Mathf.Clamp01(native.Shadow * shadowScale), native.Unit);
                Write(current, target);
                applied = Read();
                hasApplied = true;
            }

            internal void Restore()
            {
                // Writes back the native baseline, including any game writes adopted since
                // Capture.
                if (!captured || Light == null) return;
                LightState current = ObserveNativeWrites();
                Write(current, native);
                captured = false;
                hasApplied = false;
            }

            private LightState Read()
            {
                // Reads from HDAdditionalLightData when present, otherwise from Light, with the
                // unit taken as Lux.
                return new LightState(Light.color,
                    data != null ? data.intensity : Light.intensity,
                    data != null ? data.shadowDimmer : Light.shadowStrength,
                    data != null ? data.lightUnit : LightUnit.Lux);
            }

            /// <summary>Adopt values the game wrote since the last apply as the new native baseline.</summary>
            private LightState ObserveNativeWrites()
            {
                // Each field differing from applied is treated as a game write and becomes native;
                // intensity and unit move together. Example: native 10, applied 6.2, the game sets
                // 8, so native becomes 8 and the next Apply scales 8.
                LightState current = Read();
                if (!hasApplied) return current;
                bool intensityChanged = current.Unit != applied.Unit
                                        || !Mathf.Approximately(current.Intensity, applied.Intensity);
                native = new LightState(
                    current.Color != applied.Color ? current.Color : native.Color,
                    intensityChanged ? current.Intensity : native.Intensity,
                    !Mathf.Approximately(current.Shadow, applied.Shadow) ? current.Shadow : native.Shadow,
                    intensityChanged ? current.Unit : native.Unit);
                return current;
            }

            private void Write(LightState current, LightState target)
            {
                // Only fields that differ are written; with HD data, intensity goes through
                // SetIntensity together with its unit.
                if (current.Color != target.Color) Light.color = target.Color;
                bool intensityChanged = current.Unit != target.Unit
                                        || !Mathf.Approximately(current.Intensity, target.Intensity);
                bool shadowChanged = !Mathf.Approximately(current.Shadow, target.Shadow);
                if (data != null)
                {
                    if (intensityChanged) data.SetIntensity(target.Intensity, target.Unit);
                    if (shadowChanged) data.shadowDimmer = target.Shadow;
                }
                else
                {
                    if (intensityChanged) Light.intensity = target.Intensity;
                    if (shadowChanged) Light.shadowStrength = target.Shadow;
                }
            }

            /// <summary>
            /// Immutable snapshot of the color, intensity, shadow strength and unit that the light
            /// wrappers compare and write.
            /// </summary>
            private readonly struct LightState
            {
                internal readonly Color Color;
                internal readonly float Intensity;
                internal readonly float Shadow;
                internal readonly LightUnit Unit;

                internal LightState(Color color, float intensity, float shadow, LightUnit unit)
                {
                    Color = color;
                    Intensity = intensity;
                    Shadow = shadow;
                    Unit = unit;
                }
            }
        }
    }
}
