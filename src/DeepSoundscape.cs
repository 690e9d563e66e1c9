/*
 * Plays two looping stereo ambience beds, a storm and a wind, read from raw 16-bit PCM resources
 * embedded in the assembly. The constructor builds both sources at zero volume. Tick is meant to
 * be called every frame: it binds a mixer group once one is found, then moves each volume and the
 * storm's low-pass cutoff toward targets set by moon state, indoor/outdoor state, orbit blend and
 * wind intensity. Loops start when audible and stop when silent. Dispose stops both loops and
 * destroys their clips and objects.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace GiantsDeep;

// Looping exterior ambience: a distant storm and a close wind, both faded every tick.
internal sealed class DeepSoundscape : IDisposable
{
    private const int SampleRate = 24_000;
    private const int Channels = 2;
    /// <summary>
    /// One stereo frame is two channels of 2-byte samples.
    /// </summary>
    private const int FrameBytes = 4;
    private readonly AudioSource storm;
    private readonly AudioSource wind;
    private readonly AudioLowPassFilter shelter;
    private AudioMixerGroup mixer;

    internal DeepSoundscape(Transform root)
    {
        storm = CreateLoop(root, "深巨星 · 远海风暴", "StormAmbience", 150);
        wind = CreateLoop(root, "岛屿飞行 · 贴耳阵风", "IslandWind", 85);
        // Only the storm loop gets a low-pass filter for shelter.
        if (storm != null)
        {
            shelter = storm.gameObject.AddComponent<AudioLowPassFilter>();
            shelter.cutoffFrequency = 20_000f;
        }
        DeepPlugin.Log.LogInfo(
            $"深巨星声音自检 · 远海风暴 {storm?.clip.length ?? 0f:0.0}s · 贴耳阵风 {wind?.clip.length ?? 0f:0.0}s。");
    }

    internal void Tick(StartOfRound round, bool activeMoon, bool outside, float orbitBlend,
        float windIntensity)
    {
        // Bind the mixer group late, once the moon is loaded.
        if (activeMoon && mixer == null)
        {
            mixer = SoundManager.Instance?.tempAudio2?.outputAudioMixerGroup
                    ?? round?.ship3DAudio?.outputAudioMixerGroup;
            if (storm != null) storm.outputAudioMixerGroup = mixer;
            if (wind != null) wind.outputAudioMixerGroup = mixer;
        }
        var orbit = Mathf.Clamp01(orbitBlend);
        // The storm drops indoors and fades as the orbit blend rises; the wind follows its intensity.
        var stormTarget = activeMoon ? 0.46f * (outside ? 1f : 0.27f) * Mathf.Lerp(1f, 0.09f, orbit) : 0f;
        var windTarget = activeMoon ? 0.72f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(windIntensity)) : 0f;
        // Unscaled time keeps fades running when timeScale changes, and the 0.05 s cap stops a
        // long frame hitch from jumping the volume.
        var dt = Mathf.Min(Time.unscaledDeltaTime, .05f);
        if (shelter != null)
        {
            // Muffle the storm indoors and while in orbit.
            var targetCutoff = outside ? Mathf.Lerp(20_000f, 1_200f, orbit) : 650f;
            // Moving at 52,000 Hz per second, a full drop from 20,000 Hz to 650 Hz takes about
            // 0.37 s.
            shelter.cutoffFrequency = Mathf.MoveTowards(shelter.cutoffFrequency, targetCutoff, 52_000f * dt);
        }
        // The storm moves at 0.7 volume per second, so it takes about 0.66 s to go from silence to
        // 0.46.
        FadeLoop(storm, stormTarget, .7f * dt);
        FadeLoop(wind, windTarget, 1.65f * dt);
    }

    private static void FadeLoop(AudioSource source, float volume, float maxDelta)
    {
        if (source == null) return;
        source.volume = Mathf.MoveTowards(source.volume, volume, maxDelta);
        // Stopping below 0.001 frees the voice while the loop is effectively silent.
        if (source.volume > .001f) { if (!source.isPlaying) source.Play(); }
        else if (source.isPlaying) source.Stop();
    }

    private static AudioSource CreateLoop(Transform root, string name, string asset, int priority)
    {
        // Load the 16-bit stereo PCM loop embedded in the assembly.
        var clip = LoadLoop(name, asset);
        if (clip == null) return null;
        var holder = new GameObject(name);
        holder.transform.SetParent(root, false);
        var source = holder.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        source.playOnAwake = false;
        // Non-spatial bed: the loops are heard the same wherever the listener is.
        source.spatialBlend = 0f;
        source.dopplerLevel = 0f;
        source.priority = priority;
        source.volume = 0f;
        return source;
    }

    private static AudioClip LoadLoop(string name, string asset)
    {
        using var stream = typeof(DeepSoundscape).Assembly
            .GetManifestResourceStream("GiantsDeep.Art." + asset + ".pcm");
        // Rejects missing or empty resources and any whose length is not a whole number of stereo
        // frames.
        if (stream == null || stream.Length == 0L || stream.Length % FrameBytes != 0L)
        {
            DeepPlugin.Log.LogWarning($"深巨星循环音频数据无效（{asset}）。");
            return null;
        }
        using var reader = new BinaryReader(stream);
        // For example, 96,000 bytes gives 48,000 samples, which is 24,000 frames, or 1 s at 24
        // kHz.
        var data = new float[stream.Length / 2L];
        // Dividing by 32,768 maps signed 16-bit values into the range [-1, 1).
        for (var i = 0; i < data.Length; i++) data[i] = reader.ReadInt16() / 32_768f;
        var clip = AudioClip.Create(name, data.Length / Channels, Channels, SampleRate,
            stream: false);
        if (clip.SetData(data, 0)) return clip;
        Object.Destroy(clip);
        DeepPlugin.Log.LogWarning($"深巨星循环音频载入失败（{asset}）。");
        return null;
    }

    public void Dispose()
    {
        DestroyLoop(storm);
        DestroyLoop(wind);
    }

    private static void DestroyLoop(AudioSource source)
    {
        if (source == null) return;
        // The low-pass filter sits on the storm's GameObject, so destroying that object removes it
        // as well.
        source.Stop();
        Object.Destroy(source.clip);
        Object.Destroy(source.gameObject);
    }
}
