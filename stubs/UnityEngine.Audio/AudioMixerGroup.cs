// Stand-in for the engine's AudioMixer and AudioMixerGroup: named assets that sources route into.
namespace UnityEngine.Audio;

public class AudioMixer : Object { }

public class AudioMixerGroup : Object
{
    public AudioMixer audioMixer { get; set; }
}
