// Stand-in for Unity's audio: sources with their mixer group, and mixer groups.
// Nothing is played.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
