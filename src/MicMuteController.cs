using BepInEx.Configuration;
using System;
using Photon.Voice;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Instant mic mute toggle. Flips a flag the voice and recording audio processors read,
/// so muting takes effect from the next audio chunk. Also plays a two-tone chime on every
/// hotkey toggle so mute state is obvious even without looking.
/// </summary>
internal static class MicMuteController
{
    // Read from the audio threads every voice frame.
    public static volatile bool IsMuted;

    /// <summary>
    /// Created on first chime and reused for the rest of the session.
    /// </summary>
    private static AudioSource _sfxSource;
    private static AudioClip _muteClip;
    private static AudioClip _unmuteClip;

    public static void SetMuted(bool muted, bool playSound = false)
    {
        // If the state already matches, nothing happens: no HUD refresh and no chime.
        if (IsMuted == muted) return;
        IsMuted = muted;
        HudOverlay.RefreshVisibility();
        if (playSound) PlayChime(muted);
    }

    // Two-tone chime: muting falls 560->390 Hz, unmuting rises 400->600 Hz,
    // so the state is unmistakable. Generated once, played as a non-spatial 2D OneShot.
    private static void PlayChime(bool muted)
    {
        // Any failure building or playing the chime is swallowed. The mute flag was already set
        // before this runs, so muting still works without sound.
        try
        {
            if (_sfxSource == null)
            {
                // DontDestroyOnLoad keeps the chime source alive across scene changes.
                var go = new GameObject("CWMod_MicMuteAudio");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _sfxSource = go.AddComponent<AudioSource>();
                _sfxSource.playOnAwake = false;
                _sfxSource.spatialBlend = 0f;
                // ignoreListenerPause lets the chime play even while AudioListener.pause is set.
                _sfxSource.ignoreListenerPause = true;
                _sfxSource.bypassListenerEffects = true;
                _sfxSource.volume = 0.28f;
            }
            // The null check also rebuilds a clip if Unity has destroyed it.
            if (_muteClip == null) _muteClip = BuildTwoToneClip("CWMod_MuteChime", 560f, 390f);
            if (_unmuteClip == null) _unmuteClip = BuildTwoToneClip("CWMod_UnmuteChime", 400f, 600f);
            _sfxSource.PlayOneShot(muted ? _muteClip : _unmuteClip);
        }
        catch { }
    }

    private static AudioClip BuildTwoToneClip(string name, float freqA, float freqB)
    {
        // At 44100 Hz, each tone of 2998 samples lasts about 68 ms and the 793-sample gap about 18
        // ms. The whole clip is 6789 samples, about 154 ms.
        const int sr = 44100, halfSamples = 2998, gap = 793;
        int total = halfSamples * 2 + gap;
        var data = new float[total];
        WriteTone(data, 0, halfSamples, sr, freqA);
        WriteTone(data, halfSamples + gap, halfSamples, sr, freqB);
        var clip = AudioClip.Create(name, total, 1, sr, false);
        clip.SetData(data, 0);
        // HideAndDontSave keeps the generated clip out of the hierarchy and stops scene unloads
        // from destroying it.
        clip.hideFlags = HideFlags.HideAndDontSave;
        return clip;
    }

    private static void WriteTone(float[] dst, int offset, int count, int sr, float freq)
    {
        float w = 2f * Mathf.PI * freq / sr;
        for (int i = 0; i < count; i++)
        {
            float t = (float)i / count;
            // The attack reaches full level at t = 1/14, about 214 of 2998 samples. The tail
            // reaches 0 at the end, which avoids a click. The peak is about 0.905 × 0.8 ≈ 0.72.
            float env = Mathf.Min(t * 14f, 1f) * Mathf.Pow(1f - t, 1.35f); // fast attack, soft tail
            // Sine + 2nd harmonic: bell-like, avoids a harsh buzz.
            float raw = Mathf.Sin(i * w) * 0.85f + Mathf.Sin(i * w * 2f) * 0.15f;
            dst[offset + i] = raw * env * 0.8f;
        }
    }

    // Polled every frame. Uses Input.GetKeyDown so it fires on the frame the key is pressed.
    public static void Tick()
    {
        if (ModConfig.QuickMicMuteEnabled == null || !ModConfig.QuickMicMuteEnabled.Value)
            return;

        // If the config entry isn't bound, the key falls back to M.
        KeyCode key = (ModConfig.MicMuteKey != null)
            ? ModConfig.MicMuteKey.Value
            : KeyCode.M;

        // Setting the key to None turns the hotkey off.
        if (key == KeyCode.None || !Input.GetKeyDown(key)) return;

        // Don't act while the cursor is visible (alt-tabbed or in a menu).
        if (Cursor.visible) return;

        // Don't act while locked out of gameplay.
        var player = Player.localPlayer;
        if (player == null || player.HasLockedInput()) return;

        // Don't act while typing in a chat or input field.
        var es = EventSystem.current;
        if (es != null && es.currentSelectedGameObject != null)
        {
            var go = es.currentSelectedGameObject;
            if (go.GetComponent<TMP_InputField>() != null ||
                go.GetComponent<InputField>() != null)
                return;
        }

        SetMuted(!IsMuted, playSound: true);
    }
}
