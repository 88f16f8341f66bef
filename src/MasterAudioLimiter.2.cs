/*
 * Limits the summed audio reaching the main listener and reports loud peaks for an on-screen
 * alert. One instance is tracked statically so that RefreshEnabled can toggle it when either
 * feature's config changes. Each buffer's peak sets a smoothed gain toward ceiling/peak, and
 * samples still above the ceiling are soft-clipped.
 */
using System;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>
    /// Adjunto en el AudioListener de la cámara principal para aplicar un limitador suave anti-jumpscare a toda la mezcla.
    /// </summary>
    internal sealed class MasterAudioLimiter : MonoBehaviour
    {
        /// <summary>
        /// Last instance to wake; only that same instance clears it in OnDestroy.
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

        /// <summary>
        /// Sincroniza si el limitador global debe estar encendido según las configuraciones.
        /// </summary>
        public static void RefreshEnabled()
        {
            if (_active == null) return;
            bool want = (ModConfig.MasterLimiter != null && ModConfig.MasterLimiter.Value) ||
                        (ModConfig.ShowLoudSoundAlert != null && ModConfig.ShowLoudSoundAlert.Value);
            if (_active.enabled != want)
            {
                // Resetting the gain on each toggle keeps the limiter from resuming with a stale
                // reduction.
                _active._gain = 1f;
                _active.enabled = want;
            }
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (data == null || data.Length == 0) return;
            bool limiter = ModConfig.MasterLimiter != null && ModConfig.MasterLimiter.Value;
            bool loud = ModConfig.ShowLoudSoundAlert != null && ModConfig.ShowLoudSoundAlert.Value;
            if (!limiter && !loud)
            {
                _gain = 1f;
                return;
            }

            float peak = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float a = data[i] < 0f ? -data[i] : data[i];
                if (a > peak) peak = a;
            }
            if (loud && peak > 0.5f) HudOverlay.ReportMasterPeak(peak);

            if (!limiter)
            {
                _gain = 1f;
                return;
            }

            float ceiling = Mathf.Clamp(ModConfig.MasterLimiterCeiling.Value, 0.25f, 0.95f);
            float want = peak > ceiling ? ceiling / peak : 1f;
            // Fast attack, slow release: with a ceiling of 0.65 and a peak of 1.0, want is 0.65,
            // so the gain falls from 1 to 0.7725 to 0.693 over two buffers. It then recovers by 4%
            // of the remaining gap per buffer.
            float speed = want < _gain ? 0.65f : 0.04f;
            _gain += (want - _gain) * speed;

            if (_gain < 0.999f || peak > ceiling)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    float s = data[i] * _gain;
                    // Above the ceiling, tanh compresses the overshoot so output stays below the
                    // ceiling plus half the headroom, for example 0.825 for a ceiling of 0.65.
                    if (s > ceiling) s = ceiling + (float)Math.Tanh((s - ceiling) * 2f) * (1f - ceiling) * 0.5f;
                    else if (s < -ceiling) s = -ceiling + (float)Math.Tanh((s + ceiling) * 2f) * (1f - ceiling) * 0.5f;
                    data[i] = s;
                }
            }
        }
    }
}
