/*
 * Silences ambient audio loops while the upload-complete screen's video plays in the surface
 * lobby. Postfixes on PlayVideo, PlayVideos and RPCA_Replay store that UI's VideoPlayer in
 * ActiveTvPlayer. A postfix on AudioLoopHandler.LateUpdate reads it and zeroes every loop source's
 * volume while the player is playing and the option is on.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;

namespace CW_NativeOptionsAudioVideo;

// Silencia los loops de ambiente mientras el VideoPlayer del TV reproduce
internal static class TvAudioDucking
{
    private static readonly AccessTools.FieldRef<UploadCompleteUI, VideoPlayer> VideoPlayerRef =
        AccessTools.FieldRefAccess<UploadCompleteUI, VideoPlayer>("m_videoPlayer");

    /// <summary>
    /// Shared between the tracking patches and the mute patch. Each Track call overwrites it with
    /// the latest UI's player.
    /// </summary>
    internal static VideoPlayer ActiveTvPlayer;

    public static void Track(UploadCompleteUI ui)
    {
        if (ui != null)
        {
            ActiveTvPlayer = VideoPlayerRef(ui);
        }
    }

    public static void Clear()
    {
        ActiveTvPlayer = null;
    }
}

[HarmonyPatch(typeof(UploadCompleteUI), "PlayVideo")]
internal static class TvTrackPlayVideoPatch
{
    private static void Postfix(UploadCompleteUI __instance)
    {
        TvAudioDucking.Track(__instance);
    }
}

[HarmonyPatch(typeof(UploadCompleteUI), "PlayVideos")]
internal static class TvTrackPlayVideosPatch
{
    private static void Postfix(UploadCompleteUI __instance)
    {
        TvAudioDucking.Track(__instance);
    }
}

[HarmonyPatch(typeof(UploadCompleteUI), "RPCA_Replay")]
internal static class TvTrackReplayPatch
{
    private static void Postfix(UploadCompleteUI __instance)
    {
        TvAudioDucking.Track(__instance);
    }
}

[HarmonyPatch(typeof(AudioLoopHandler), "LateUpdate")]
internal static class TvMuteAmbientLoopsPatch
{
    private static readonly AccessTools.FieldRef<AudioLoopHandler, Dictionary<AudioLoop, AudioSource>> AudioSourcesRef =
        AccessTools.FieldRefAccess<AudioLoopHandler, Dictionary<AudioLoop, AudioSource>>("audioSources");

    private static void Postfix(AudioLoopHandler __instance)
    {
        if (ModConfig.MuteAmbientOnTv == null || !ModConfig.MuteAmbientOnTv.Value) return;
        if (!LobbyHelper.IsInSurfaceLobby()) return;

        VideoPlayer player = TvAudioDucking.ActiveTvPlayer;
        // Unity's == treats a destroyed player as null, so a torn-down TV stops the muting even if
        // Clear is never called.
        if (player == null || !player.isPlaying) return;

        var sources = AudioSourcesRef(__instance);
        if (sources == null || sources.Count == 0) return;

        // This runs after the handler's LateUpdate on every frame, so its zero is the last volume
        // written in that call. This code never restores the volumes.
        foreach (var kv in sources)
        {
            if (kv.Value != null) kv.Value.volume = 0f;
        }
    }
}
