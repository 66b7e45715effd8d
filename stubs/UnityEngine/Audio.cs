// Stand-in for Unity's audio types (AudioSource, AudioClip, AudioListener, Audio.AudioMixerGroup) (not Unity's code); it plays nothing.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        /// <summary>Stand-in constructor: a blank clip with a name and a length in seconds.</summary>
        public AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        public float length { get; }
    }

    public class AudioSource : Behaviour
    {
        bool _playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>True from Play until Stop (the stand-in does not time the clip).</summary>
        public bool isPlaying => _playing;

        public void Play()
        {
            _playing = true;
        }

        public void Stop()
        {
            _playing = false;
        }

        public void PlayOneShot(AudioClip clip)
        {
        }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
