// Stand-in for the game engine (Unity): audio clips, sources, the listener and mixers. Nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20
    }

    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples < 0) throw new ArgumentException("Invalid clip format");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        // offsetSamples counts sample frames (one value per channel).
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - start);
            if (start < 0 || n < 0) return false;
            Array.Copy(data, 0, this.data, start, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        bool playing;
        float startTime;
        AudioClip oneShot;
        float oneShotStart;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool ignoreListenerPause { get; set; }
        public bool bypassListenerEffects { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // A clip plays for its length (forever when looping), counted in unscaled time.
        public bool isPlaying =>
            playing && clip != null && (loop || Time.unscaledTime - startTime < clip.length / Mathf.Max(pitch, 0.01f))
            || oneShot != null && Time.unscaledTime - oneShotStart < oneShot.length;

        public void Play() => StartPlaying();
        /// <summary>
        /// The delay is ignored and playback starts at once, while Unity starts it that many
        /// samples later, counted at 44100 Hz.
        /// </summary>
        public void Play(ulong delay) => StartPlaying();

        void StartPlaying()
        {
            if (clip == null) return;
            playing = true;
            startTime = Time.unscaledTime;
        }

        public void Stop() { playing = false; oneShot = null; }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// Here volumeScale is ignored and a new one-shot replaces the last one, while Unity scales
        /// the shot's volume and lets one-shots overlap.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            oneShot = clip;
            oneShotStart = Time.unscaledTime;
        }

        internal override void HierarchyChanged(bool nowActive)
        {
            if (nowActive && enabled && playOnAwake && !playing) Play();
            if (!nowActive) playing = false;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        // Driver API: hands a buffer to OnAudioFilterRead on the enabled scripts of this object, as the audio thread would.
        public void Feed(float[] data, int channels)
        {
            foreach (var mb in gameObject.GetComponents<MonoBehaviour>())
                if (mb.enabled) Messages.Send(mb, "OnAudioFilterRead", data, channels);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new();
        readonly Dictionary<string, AudioMixerGroup> groups = new();

        /// <summary>
        /// Any name is stored and gives true, where Unity returns false for a name that is not an
        /// exposed parameter.
        /// </summary>
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);

        /// <summary>
        /// Each sub-path gets a group on first request, so one always comes back, while Unity
        /// returns only the mixer's matching groups, which may be none.
        /// </summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            if (!groups.TryGetValue(subPath, out var g))
                groups[subPath] = g = new AudioMixerGroup { name = subPath, audioMixer = this };
            return new[] { g };
        }
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}
