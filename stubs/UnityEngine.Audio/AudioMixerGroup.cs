// Stand-in for the engine's AudioMixerGroup: a named asset that sources route into.
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object
{
}
