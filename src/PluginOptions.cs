/*
 * Adds user clips to soundboard items, sets the audio level of the TV video player, can mute
 * surface ambient loops while a TV video plays, zeroes doppler on voice sources, and defers
 * framerate application. A prefix on ConfigItem rebuilds each soundboard item's sounds from a
 * cached copy of its original array every time, so repeated calls never stack injected entries.
 * For the TV, PlayVideo, PlayVideos and RPCA_Replay store the current VideoPlayer in
 * TvAudioDucking's static state. ApplyTvVolume and the AudioLoopHandler LateUpdate postfix then
 * read that state each frame, and Clear resets it.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Video;

namespace CW_NativeOptionsAudioVideo
{
    // ---------------------------------------------------------------------------
    // Custom soundboard clips.
    // A clip name may start with a slot number (1_Sound, 24_Sound) to replace
    // that slot; other clips are appended after the base sounds.
    // Each custom clip gets its own cloned SFX_Instance wrapper so it is a
    // distinct soundboard entry.
    // ---------------------------------------------------------------------------
    internal static class SoundboardInjector
    {
        /// <summary>
        /// Reflection handle to the private selection entry; the null-conditional use below
        /// tolerates the field being absent.
        /// </summary>
        private static readonly FieldInfo SelectionEntryField =
            AccessTools.Field(typeof(SoundPlayerItem), "selectionEntry");

        /// <summary>
        /// Keyed weakly by item, so a cached array lives only as long as its item, and holds the
        /// sounds seen on first contact.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SoundPlayerItem, SFX_Instance[]> BaseSounds = new System.Runtime.CompilerServices.ConditionalWeakTable<SoundPlayerItem, SFX_Instance[]>();

        /// <summary>
        /// Keeps the selector in line with the rebuilt array, e.g. 30 sounds gives maxValue 30 and
        /// clamps the selection to 0..29; an empty array clamps it to 0.
        /// </summary>
        private static void SyncSelectionRange(SoundPlayerItem item)
        {
            if (SelectionEntryField?.GetValue(item) is IntRangeEntry range)
            {
                range.maxValue = item.sounds.Length;
                range.selectedValue = Mathf.Clamp(range.selectedValue, 0, Mathf.Max(0, item.sounds.Length - 1));
            }
        }

        public static void Apply(SoundPlayerItem item)
        {
            var mod = NativeOptionsAudioVideoPlugin.Instance;
            if (mod == null || item == null || item.sounds == null || item.sounds.Length == 0)
                return;

            if (!BaseSounds.TryGetValue(item, out var baseSounds))
            {
                // Cloned so later writes to item.sounds cannot alter the cached originals.
                baseSounds = (SFX_Instance[])item.sounds.Clone();
                BaseSounds.Add(item, baseSounds);
            }

            // Restoring a fresh copy of the originals means switching the option off or removing
            // all clips undoes earlier injection.
            if (!ModConfig.CustomSoundboard.Value || mod.SoundboardClips.Count == 0)
            {
                item.sounds = (SFX_Instance[])baseSounds.Clone();
                SyncSelectionRange(item);
                return;
            }

            // Each custom entry is a clone of the first base sound with only its clips replaced,
            // so it inherits that sound's other settings.
            var template = baseSounds[0];
            var merged = new System.Collections.Generic.List<SFX_Instance>(baseSounds);

            for (int i = 0; i < mod.SoundboardClips.Count; i++)
            {
                var clip = mod.SoundboardClips[i];
                if (clip == null) continue;

                ParseSlotAndLabel(clip.name, out int zeroBasedSlot, out string label);

                var sfx = Object.Instantiate(template);
                sfx.name = label;
                sfx.clips = new[] { clip };
                // Clones are created on every Apply and all are recorded in CreatedSoundboardSfx.
                sfx.hideFlags = HideFlags.DontSave | HideFlags.DontSaveInEditor;
                mod.CreatedSoundboardSfx.Add(sfx);

                // E.g. "3_Boom" gives slot 2, replacing merged[2]; slot 23 with only 20 entries is
                // out of range and is appended. If two clips name the same slot, the later one
                // wins.
                if (zeroBasedSlot >= 0 && zeroBasedSlot < merged.Count)
                    merged[zeroBasedSlot] = sfx;
                else
                    merged.Add(sfx);
            }

            item.sounds = merged.ToArray();
            SyncSelectionRange(item);
        }

        /// <summary>
        /// Examples: "7" gives slot 6 and label "Custom 7"; "12-Airhorn" gives slot 11 and
        /// "Airhorn"; "7__" trims to empty and gives "Custom 7". "123_X" (three digits), "0_A" (out
        /// of 1..24) and "5x" (no separator) keep slot -1 and the raw name.
        /// </summary>
        private static void ParseSlotAndLabel(string rawName, out int zeroBasedSlot, out string label)
        {
            zeroBasedSlot = -1;
            label = rawName;
            if (string.IsNullOrEmpty(rawName))
                return;

            int i = 0;
            while (i < rawName.Length && char.IsDigit(rawName[i])) i++;

            if (i == 0 || i > 2 || !int.TryParse(rawName.Substring(0, i), out int slot) || slot < 1 || slot > 24)
                return;

            if (i == rawName.Length)
            {
                zeroBasedSlot = slot - 1;
                label = $"Custom {slot}";
                return;
            }

            char sep = rawName[i];
            if (sep != '_' && sep != '-' && sep != ' ' && sep != '.')
                return;

            zeroBasedSlot = slot - 1;
            string rest = rawName.Substring(i).TrimStart('_', '-', ' ', '.');
            label = string.IsNullOrEmpty(rest) ? $"Custom {slot}" : rest;
        }
    }

    [HarmonyPatch(typeof(SoundPlayerItem), "ConfigItem")]
    internal static class SoundPlayerItemConfigPatch
    {
        private static void Prefix(SoundPlayerItem __instance)
        {
            // Failures are only logged, so the game's ConfigItem still runs.
            try { SoundboardInjector.Apply(__instance); }
            catch (System.Exception e) { NativeOptionsAudioVideoPlugin.Log.LogWarning("Soundboard: " + e.Message); }
        }
    }
    // ---------------------------------------------------------------------------
    // TV Volume — controls video player audio level.
    // Applies the player setting to the TV video player at video start,
    // replay, and per frame from the ambient loop patch.
    //
    // Optional MuteAmbientOnTv — silences the surface ambient loops whenever a video
    // is playing on the TV. Global (one room).
    // ---------------------------------------------------------------------------
    internal static class TvAudioDucking
    {
        /// <summary>
        /// Shared between Track, ApplyTvVolume and the ambient loop patch; null means no TV video
        /// is tracked.
        /// </summary>
        internal static VideoPlayer ActiveTvPlayer;

        public static void Track(UploadCompleteUI ui)
        {
            if (ui != null)
            {
                ActiveTvPlayer = VideoPlayerRef(ui);
                // The tracked source keeps its base volume, so a replay or the next video on the same
                // TV is not scaled twice; another TV's source has its base captured afresh.
                ApplyTvVolume();
            }
        }

        private static readonly AccessTools.FieldRef<UploadCompleteUI, VideoPlayer> VideoPlayerRef = AccessTools.FieldRefAccess<UploadCompleteUI, VideoPlayer>("m_videoPlayer");

        public static void ApplyTvVolume()
        {
            var player = ActiveTvPlayer;
            if (player == null) return;

            // A missing config entry means 1; the setting is limited to 0..2.
            float vol = ModConfig.TvVolume != null ? Mathf.Clamp(ModConfig.TvVolume.Value, 0f, 2f) : 1f;

            try
            {
                AudioSource source = null;
                if (player.audioOutputMode == VideoAudioOutputMode.AudioSource)
                    source = player.GetTargetAudioSource(0);
                if (source == null)
                    source = player.GetComponent<AudioSource>();

                if (source != null)
                {
                    if (_trackedTvSource != source)
                    {
                        _trackedTvSource = source;
                        // A base below 0.01 is taken as 1 so a silent start cannot pin the result
                        // at zero. Example: base 0.8 with TvVolume 1.5 gives 1.2, clamped to 1.
                        _baseTvSourceVol = source.volume > 0.01f ? source.volume : 1f;
                    }
                    source.volume = Mathf.Clamp01(_baseTvSourceVol * vol);
                }

                // Direct output sets only track 0, clamped to 0..1, so settings above 1 have no
                // extra effect there.
                if (player.audioOutputMode == VideoAudioOutputMode.Direct && player.audioTrackCount > 0)
                    player.SetDirectAudioVolume(0, Mathf.Clamp01(vol));
            }
            catch { }
        }

        /// <summary>
        /// After this no player is touched and the next source has its base volume captured afresh.
        /// </summary>
        public static void Clear()
        {
            ActiveTvPlayer = null;
            _trackedTvSource = null;
            _baseTvSourceVol = 1f;
        }

        /// <summary>
        /// Volume _trackedTvSource had when first seen, used as the reference for scaling.
        /// </summary>
        private static float _baseTvSourceVol = 1f;
        private static AudioSource _trackedTvSource;
    }

    [HarmonyPatch(typeof(UploadCompleteUI), "PlayVideo")]
    internal static class TvTrackPlayVideoPatch
    {
        private static void Postfix(UploadCompleteUI __instance) => TvAudioDucking.Track(__instance);
    }

    [HarmonyPatch(typeof(UploadCompleteUI), "PlayVideos")]
    internal static class TvTrackPlayVideosPatch
    {
        private static void Postfix(UploadCompleteUI __instance) => TvAudioDucking.Track(__instance);
    }

    [HarmonyPatch(typeof(UploadCompleteUI), "RPCA_Replay")]
    internal static class TvTrackReplayPatch
    {
        private static void Postfix(UploadCompleteUI __instance) => TvAudioDucking.Track(__instance);
    }

    // Surface ambient loops are cached in AudioLoopHandler.audioSources per instance; while a video
    // plays we zero them after LateUpdate.
    // When no video is playing we don't touch anything: the loops keep their normal volume.
    [HarmonyPatch(typeof(AudioLoopHandler), "LateUpdate")]
    internal static class TvMuteAmbientLoopsPatch
    {
        private static readonly AccessTools.FieldRef<AudioLoopHandler, System.Collections.Generic.Dictionary<AudioLoop, AudioSource>> AudioSourcesRef = AccessTools.FieldRefAccess<AudioLoopHandler, System.Collections.Generic.Dictionary<AudioLoop, AudioSource>>("audioSources");

        private static void Postfix(AudioLoopHandler __instance)
        {
            if (!LobbyHelper.IsInSurfaceLobby())
                return;

            var player = TvAudioDucking.ActiveTvPlayer;
            if (player == null || !player.isPlaying) return;
            // At the default of 1 (within 0.005) the source is not rewritten every frame;
            // otherwise the volume is reapplied each frame.
            if (ModConfig.TvVolume != null && Mathf.Abs(ModConfig.TvVolume.Value - 1f) > 0.005f)
                TvAudioDucking.ApplyTvVolume();
            if (ModConfig.MuteAmbientOnTv == null || !ModConfig.MuteAmbientOnTv.Value) return;

            var sources = AudioSourcesRef(__instance);
            if (sources == null || sources.Count == 0) return;
            // This runs after the handler's own LateUpdate each frame, and every cached loop of
            // this handler is zeroed.
            foreach (var kv in sources)
                if (kv.Value != null) kv.Value.volume = 0f;
        }
    }

    [HarmonyPatch(typeof(PlayerVoiceHandler))]
    internal static class PlayerVoiceDopplerFixPatch
    {
        private static readonly AccessTools.FieldRef<PlayerVoiceHandler, AudioSource> AudioSourceRef = AccessTools.FieldRefAccess<PlayerVoiceHandler, AudioSource>("audioSource");

        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void OnAwake(PlayerVoiceHandler __instance) => ZeroDoppler(__instance);

        [HarmonyPatch("OnEnable")]
        [HarmonyPostfix]
        private static void OnEnable(PlayerVoiceHandler __instance) => ZeroDoppler(__instance);

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void OnUpdate(PlayerVoiceHandler __instance) => ZeroDoppler(__instance);

        /// <summary>
        /// Hooked at Awake, OnEnable and every Update, so any later change to doppler on the voice
        /// source is undone within a frame; the source is written only when its doppler is
        /// non-zero.
        /// </summary>
        private static void ZeroDoppler(PlayerVoiceHandler handler)
        {
            if (handler == null) return;
            var source = AudioSourceRef(handler);
            if (source != null && source.dopplerLevel != 0f)
                source.dopplerLevel = 0f;
        }
    }
    // ---------------------------------------------------------------------------
    // Debounce MaxFramerate ApplyValue: unless a deferred flush is running, the
    // direct call is cancelled and a deferred update is requested instead.
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(MaxFramerateSetting), "ApplyValue")]
    internal static class MaxFramerateDebouncePatch
    {
        private static bool Prefix(MaxFramerateSetting __instance)
        {
            // Letting the call through while Deferred.FlushingFps is set lets the deferred flush
            // run the game's ApplyValue without being queued again.
            if (Deferred.FlushingFps) return true;
            Deferred.RequestFps(__instance);
            return false;
        }
    }
}
