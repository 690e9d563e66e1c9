/*
 * Plays an impact sound at a contact point through an AudioSource created under the given root.
 * The clip is built once, in the constructor, from an embedded resource of raw 16-bit mono samples
 * at 32 kHz; if that fails, Play falls back to the game's own sounds. Dispose destroys the
 * source's object and the built clip.
 */
using System;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace GiantsDeep;

// 入水瞬间播放独立的撞击声。
internal sealed class DeepWaterImpact : IDisposable
{
    private const int SampleRate = 32000;
    private readonly AudioSource source;
    private readonly AudioClip impact;
    internal DeepWaterImpact(Transform root)
    {
        GameObject soundRoot = new("岛 1 · 触水撞击声");
        soundRoot.transform.SetParent(root, false);
        source = soundRoot.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 30f;
        source.maxDistance = 155f;
        source.dopplerLevel = 0f;
        source.priority = 48;
        impact = LoadClip();
    }
    internal void Play(Vector3 contact, bool onboard, double dspStart)
    {
        StartOfRound round = StartOfRound.Instance;
        SoundManager sounds = SoundManager.Instance;
        source.transform.position = contact;
        // Onboard listeners hear the sound unpositioned; others hear it fade linearly from 30 m
        // out to 155 m.
        source.spatialBlend = onboard ? 0f : 1f;
        source.outputAudioMixerGroup = sounds?.tempAudio2?.outputAudioMixerGroup ?? round?.ship3DAudio?.outputAudioMixerGroup;
        AudioClip clip = impact;
        // Falls back to the first water-splash sound, then to the hard-landing sound; with
        // neither, nothing plays.
        if (clip == null) clip = sounds?.waterSplashSFX is { Length: > 0 } splashes ? splashes[0] : round?.playerHitGroundHard;
        if (clip == null) return;
        // A positive dspStart starts playback on the audio DSP clock; otherwise the clip plays at
        // once.
        if (dspStart > 0)
        {
            source.clip = clip;
            source.PlayScheduled(dspStart);
        }
        else source.PlayOneShot(clip);
    }
    internal void Stop()
    {
        source.Stop();
    }
    private static AudioClip LoadClip()
    {
        using var stream = typeof(DeepWaterImpact).Assembly.GetManifestResourceStream("GiantsDeep.Art.IslandWaterImpact.pcm");
        // Each sample is two bytes, so an empty or odd-length stream is rejected.
        if (stream == null || stream.Length == 0 || stream.Length % 2 != 0)
        {
            DeepPlugin.Log.LogWarning("岛 1 触水音效数据无效，将使用原版音效。");
            return null;
        }
        using var reader = new BinaryReader(stream);
        var samples = new float[stream.Length / 2];
        // Dividing each Int16 by 32768 maps it into [-1, 1).
        for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
        AudioClip audio = AudioClip.Create("岛 1 · 岩体砸水", samples.Length, 1, SampleRate, false);
        if (audio.SetData(samples, 0)) return audio;
        UnityEngine.Object.Destroy(audio);
        DeepPlugin.Log.LogWarning("岛 1 触水音效载入失败，将使用原版音效。");
        return null;
    }
    public void Dispose()
    {
        if (source != null) UnityEngine.Object.Destroy(source.gameObject);
        if (impact != null) UnityEngine.Object.Destroy(impact);
    }
}
