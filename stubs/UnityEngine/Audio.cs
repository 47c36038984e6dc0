// Stand-in for Unity's audio (host stand-in, not the engine): clips hold their samples and a
// source records what it plays; no sound is output.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        /// <summary>
        /// Always returns one new group named after the path, where Unity returns only the mixer's
        /// existing groups that match it.
        /// </summary>
        public AudioMixerGroup[] FindMatchingGroups(string path) => new[] { new AudioMixerGroup { name = path, audioMixer = this } };
    }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
}

namespace UnityEngine
{
    using UnityEngine.Audio;

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
    }

    public class AudioClip : Object
    {
        private float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float _startedAt = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public int timeSamples { get; set; }
        /// <summary>Every clip played through any source, for the host to read back.</summary>
        public static event Action<AudioSource, AudioClip> Played;
        public bool isPlaying => clip != null && _startedAt >= 0f && (loop || Time.time - _startedAt < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        public void Play() { _startedAt = Time.time; Played?.Invoke(this, clip); }
        /// <summary>
        /// The scale argument is ignored here, where Unity multiplies the source volume by it.
        /// </summary>
        public void PlayOneShot(AudioClip c, float scale = 1f) => Played?.Invoke(this, c);
        public void Stop() => _startedAt = -1f;
        /// <summary>
        /// Acts as Stop here, so a later Play starts over, whereas Unity's Pause keeps the playback
        /// position.
        /// </summary>
        public void Pause() => _startedAt = -1f;
    }
}
