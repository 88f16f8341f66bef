// Stand-in for the game engine (Unity): the video player (no decoding; state and audio routing only).
using System.Collections.Generic;

namespace UnityEngine.Video;

public enum VideoAudioOutputMode { AudioSource = 1, Direct }

public sealed class VideoPlayer : Behaviour
{
    readonly Dictionary<ushort, float> directVolumes = new();

    public string url { get; set; }
    public bool playOnAwake { get; set; } = true;
    public bool isPlaying { get; private set; }
    public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
    // No media is read; the track count is what the owner says it is.
    public ushort audioTrackCount { get; set; } = 1;

    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;

    // No target source is ever set here.
    public AudioSource GetTargetAudioSource(ushort trackIndex) => null;
    public float GetDirectAudioVolume(ushort trackIndex) => directVolumes.TryGetValue(trackIndex, out var v) ? v : 1f;
    public void SetDirectAudioVolume(ushort trackIndex, float volume) => directVolumes[trackIndex] = Mathf.Clamp01(volume);
}
