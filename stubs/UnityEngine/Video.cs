// Stand-in for the game engine (Unity): the video player (no decoding; state and audio routing only).
using System.Collections.Generic;

namespace UnityEngine.Video;

public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

public sealed class VideoPlayer : Behaviour
{
    readonly Dictionary<ushort, AudioSource> targets = new();
    readonly Dictionary<ushort, float> directVolumes = new();

    public string url { get; set; }
    public bool playOnAwake { get; set; } = true;
    public bool isPlaying { get; private set; }
    public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
    // No media is read; the track count is what the owner says it is.
    public ushort audioTrackCount { get; set; } = 1;

    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;

    public AudioSource GetTargetAudioSource(ushort trackIndex) => targets.TryGetValue(trackIndex, out var s) ? s : null;
    public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => targets[trackIndex] = source;
    public float GetDirectAudioVolume(ushort trackIndex) => directVolumes.TryGetValue(trackIndex, out var v) ? v : 1f;
    public void SetDirectAudioVolume(ushort trackIndex, float volume) => directVolumes[trackIndex] = Mathf.Clamp01(volume);
}
