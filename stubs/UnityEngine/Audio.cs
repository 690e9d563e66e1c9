// Stand-in for the engine's audio: AudioClip (Create/SetData keep samples), AudioSource (settings kept; playback
// time advances with frames, a clip that is not looping stops at its end, one-shots play out), AudioLowPassFilter,
// AudioSettings.dspTime (the audio clock: unscaled time).
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine;

public enum AudioRolloffMode { Linear = 1 }

public sealed class AudioClip : Object
{
    float[] data;
    AudioClip() { }

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public bool streamed { get; private set; }
    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
        if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
        if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
        return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, streamed = stream, data = new float[lengthSamples * channels] };
    }

    // offsetSamples counts sample frames; data wraps around the end of the clip, as the engine does.
    public bool SetData(float[] data, int offsetSamples)
    {
        if (data == null || streamed || offsetSamples < 0 || offsetSamples >= samples) return false;
        for (int i = 0; i < data.Length && i < this.data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
        return true;
    }
}

public static class AudioSettings
{
    public static double dspTime => Time.unscaledTime;
}

public sealed class AudioSource : Behaviour
{
    static readonly List<AudioSource> playing = new();
    static AudioSource() => EngineLoop.AfterFrame += Advance;

    readonly List<(AudioClip clip, float left)> oneShots = new();
    bool started;
    double startAt;

    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public float dopplerLevel { get; set; } = 1f;
    public int priority { get; set; } = 128;
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public AudioRolloffMode rolloffMode { get; set; }
    public AudioMixerGroup outputAudioMixerGroup { get; set; }
    public float time { get; set; }
    public bool isPlaying => started || oneShots.Count > 0;

    void Awake() { if (playOnAwake && clip != null) Play(); }

    public void Play() => PlayScheduled(0d);
    public void PlayScheduled(double time)
    {
        if (clip == null || !Playable()) return;
        this.time = 0f;
        Resume(time);
    }
    void Resume(double at)
    {
        started = true; startAt = at;
        lock (playing) if (!playing.Contains(this)) playing.Add(this);
    }
    public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
    public void PlayOneShot(AudioClip clip, float volumeScale)
    {
        if (clip == null || !Playable()) return;
        // volumeScale is ignored here, while Unity scales the one-shot's volume by it; the clip
        // length only decides how long isPlaying stays true.
        oneShots.Add((clip, clip.length));
        lock (playing) if (!playing.Contains(this)) playing.Add(this);
    }
    bool Playable()
    {
        if (isActiveAndEnabled) return true;
        Debug.LogWarning("Can not play a disabled audio source");
        return false;
    }
    public void Stop() { started = false; time = 0f; oneShots.Clear(); }

    static void Advance()
    {
        AudioSource[] sources;
        lock (playing) { playing.RemoveAll(s => s is null || s.destroyed || !s.isPlaying); sources = playing.ToArray(); }
        float dt = Time.deltaTime;
        foreach (var s in sources)
        {
            if (!s.isActiveAndEnabled) continue;
            float step = dt * Math.Abs(s.pitch);
            for (int i = s.oneShots.Count - 1; i >= 0; i--)
                if ((s.oneShots[i] = (s.oneShots[i].clip, s.oneShots[i].left - step)).left <= 0f) s.oneShots.RemoveAt(i);
            if (!s.started || AudioSettings.dspTime < s.startAt) continue;
            if (s.clip == null) { s.started = false; continue; }
            s.time += step;
            if (s.time < s.clip.length) continue;
            if (s.loop && s.clip.length > 0f) s.time %= s.clip.length;
            else { s.started = false; s.time = 0f; }
        }
    }
}

public sealed class AudioLowPassFilter : Behaviour
{
    public float cutoffFrequency { get; set; } = 5000f;
}
