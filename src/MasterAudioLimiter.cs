/*
 * Attaches a limiter component to the audio listener on the main camera when that camera wakes,
 * then processes every mixed audio buffer in OnAudioFilterRead. Each buffer's absolute peak drives
 * a smoothed gain that pulls peaks above the configured ceiling down, and a tanh curve softens
 * whatever still exceeds it. The same peak also feeds the on-screen loud-sound alert. The
 * component stays disabled while both the limiter and the alert settings are off, and
 * RefreshEnabled re-evaluates that after a settings change.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Compresor / limitador suave anti-jumpscare sobre la salida del <see cref="AudioListener"/>
/// usando <see cref="MonoBehaviour.OnAudioFilterRead"/>.
/// Suaviza el ataque/relajacion para bajar picos repentinos por encima del techo configurado
/// sin afectar pasos ni voces a volumen normal.
/// </summary>
internal sealed class MasterAudioLimiter : MonoBehaviour
{
    /// <summary>
    /// Only the most recently awakened instance is tracked, and RefreshEnabled does nothing until
    /// one exists.
    /// </summary>
    private static MasterAudioLimiter _active;
        private float _gain = 1f;

    private void Awake()
    {
        _active = this;
        RefreshEnabled();
    }

    private void OnDestroy()
    {
        if (_active == this) _active = null;
    }

    public static void RefreshEnabled()
    {
        if (_active == null) return;
        var want = (ModConfig.MasterLimiter != null && ModConfig.MasterLimiter.Value)
                   || (ModConfig.ShowLoudSoundAlert != null && ModConfig.ShowLoudSoundAlert.Value);
        if (_active.enabled != want)
        {
            // Resetting the gain on every toggle keeps a stale reduction from quieting the first
            // buffers after the component is re-enabled.
            _active._gain = 1f;
            _active.enabled = want;
        }
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (data == null || data.Length == 0) return;

        var limiterOn = ModConfig.MasterLimiter != null && ModConfig.MasterLimiter.Value;
        var alertOn = ModConfig.ShowLoudSoundAlert != null && ModConfig.ShowLoudSoundAlert.Value;
        if (!limiterOn && !alertOn)
        {
            _gain = 1f;
            return;
        }

        float peak = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            var a = data[i] < 0f ? -data[i] : data[i];
            if (a > peak) peak = a;
        }

        // Loud-sound visual warning (independent of the soft attenuation)
        if (alertOn && peak > 0.5f)
            HudOverlay.ReportMasterPeak(peak);

        if (!limiterOn)
        {
            _gain = 1f;
            return;
        }

        var ceiling = Mathf.Clamp(ModConfig.MasterLimiterCeiling.Value, 0.25f, 0.95f);

        // Example: with ceiling 0.65 and peak 1.3 the target is 0.5, and from gain 1 the fast step
        // lands at 1 + (0.5 - 1) * 0.65 = 0.675.
        float target = peak > ceiling ? (ceiling / peak) : 1f;

        // Attack is fast (clears jumpscares), release is slow (no pumping / sudden volume jumps).
        float k = target < _gain ? 0.65f : 0.04f;
        _gain += (target - _gain) * k;

        // The write-back is skipped when the gain has recovered and nothing exceeds the ceiling,
        // so the buffer stays untouched.
        if (_gain >= 0.999f && peak <= ceiling) return;

        for (int i = 0; i < data.Length; i++)
        {
            float x = data[i] * _gain;

            // Tanh shaper tames residual overs above the ceiling.
            if (x > ceiling) x = ceiling + (float)System.Math.Tanh((x - ceiling) * 2f) * (1f - ceiling) * 0.5f;
            else if (x < -ceiling) x = -ceiling + (float)System.Math.Tanh((x + ceiling) * 2f) * (1f - ceiling) * 0.5f;

            data[i] = x;
        }
    }
}

[HarmonyPatch(typeof(MainCamera), "Awake")]
internal static class MainCameraAttachAudioLimiterPatch
{
    private static void Postfix(MainCamera __instance)
    {
        if (__instance == null) return;
        try
        {
            var listener = __instance.GetComponent<AudioListener>()
                        ?? __instance.GetComponentInChildren<AudioListener>();
            // Checking first keeps one limiter per listener.
            if (listener != null && listener.GetComponent<MasterAudioLimiter>() == null)
                listener.gameObject.AddComponent<MasterAudioLimiter>();
        }
        catch (System.Exception ex)
        {
            NativeOptionsAudioVideoPlugin.Log?.LogWarning("MasterAudioLimiter attach: " + ex.Message);
        }
    }
}
