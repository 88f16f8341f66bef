// Stand-in for the game: audio loops, radio, soundboard, SFX, voice (Photon.Voice) and the audio mixer.
using System.Collections.Generic;
using System.Linq;
using Photon.Voice;
using UnityEngine;
using UnityEngine.Audio;

// The game's mixer: one group per volume setting.
public static class GameAudioMixer
{
    private static AudioMixer mixer;

    public static AudioMixerGroup Group(string name)
    {
        // In Unity an AudioMixer is an asset from the project and has no public constructor; this
        // stub builds a mixer on first use instead.
        if (mixer == null) mixer = new AudioMixer { name = "GameMixer" };
        return mixer.FindMatchingGroups(name)[0];
    }
}

public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips;

    public AudioClip GetClip()
        => clips == null || clips.Length == 0 ? null : clips[Random.Range(0, clips.Length)];
}

public class AudioLoop : MonoBehaviour
{
    public float volume = 1f;
    public AudioClip clip;
    public AudioMixerGroup mixerGroup;
    public float pitch = 1f;
    public float minDistance = 1f;
    public float maxDistance = 30f;
    public float obstrability = 1f;
    public float blend = 1f;
}

// Plays every AudioLoop through its own source and rewrites the sources each frame.
public class AudioLoopHandler : MonoBehaviour
{
    private Dictionary<AudioLoop, AudioSource> audioSources = new Dictionary<AudioLoop, AudioSource>();

    private void LateUpdate()
    {
        foreach (var loop in FindObjectsByType<AudioLoop>(FindObjectsSortMode.None))
        {
            if (audioSources.ContainsKey(loop)) continue;
            var source = loop.gameObject.AddComponent<AudioSource>();
            source.clip = loop.clip;
            source.loop = true;
            source.outputAudioMixerGroup = loop.mixerGroup;
            source.Play();
            audioSources[loop] = source;
        }
        foreach (var kv in audioSources.ToList())
        {
            if (kv.Key == null || kv.Value == null) { audioSources.Remove(kv.Key); continue; }
            kv.Value.volume = kv.Key.isActiveAndEnabled ? kv.Key.volume : 0f;
            kv.Value.pitch = kv.Key.pitch;
            kv.Value.spatialBlend = kv.Key.blend;
        }
    }
}

public class ArtifactRadio : MonoBehaviour
{
    public AudioLoop music;

    // Picks one of the radio's loops as the music and turns it on.
    public void ConfigItem()
    {
        var loops = GetComponents<AudioLoop>();
        if (loops.Length == 0) return;
        music = loops[Random.Range(0, loops.Length)];
        music.enabled = true;
    }
}

public class IntRangeEntry
{
    public int maxValue;
    public int selectedValue;
}

public class SoundPlayerItem : MonoBehaviour
{
    public SFX_Instance[] sounds;
    private IntRangeEntry selectionEntry;

    // The selection range is the number of sounds.
    public void ConfigItem()
    {
        selectionEntry ??= new IntRangeEntry();
        selectionEntry.maxValue = sounds == null ? 0 : sounds.Length;
        selectionEntry.selectedValue = Mathf.Clamp(selectionEntry.selectedValue, 0, Mathf.Max(0, selectionEntry.maxValue - 1));
    }
}

public class PlayerVoiceHandler : MonoBehaviour
{
    private AudioSource audioSource;

    private void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        if (audioSource == null) audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.spatialBlend = 1f;
    }

    private void OnEnable() { }

    private void Update() { }
}

namespace Photon.Voice
{
    public interface IProcessor<T> : System.IDisposable
    {
        T[] Process(T[] buf);
    }

    public class LocalVoice { }

    public class LocalVoiceFramed<T> : LocalVoice
    {
        private readonly List<IProcessor<T>> processors = new List<IProcessor<T>>();

        public void AddPostProcessor(params IProcessor<T>[] processors) => this.processors.AddRange(processors);

        // Runs one captured buffer through the processors; returns what would be sent (null: dropped).
        public T[] PushData(T[] buf)
        {
            foreach (var p in processors)
            {
                if (buf == null) break;
                buf = p.Process(buf);
            }
            return buf;
        }
    }

    public class LocalVoiceAudioFloat : LocalVoiceFramed<float> { }

    public class LocalVoiceAudioShort : LocalVoiceFramed<short> { }
}

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public LocalVoice Voice { get; private set; }

        public void StartRecording() => Voice = CreateLocalVoiceAudioAndSource();

        /// <summary>
        /// This stub always makes a float voice, while Photon Voice's Recorder can also make a
        /// short-sample voice, depending on its audio source.
        /// </summary>
        private LocalVoice CreateLocalVoiceAudioAndSource() => new LocalVoiceAudioFloat();
    }
}
