using HarmonyLib;
using System;
using Photon.Voice;
using UnityEngine;
using Zorro.Recorder;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Voice mic pipeline.
/// Order: capture -> gain -> noise gate (silence sub-threshold hiss) -> soft limiter
/// (stop clipping on loud input) -> transmit.
/// The noise gate is keyed off the pre-gain level, so raising Mic Gain won't re-open the gate.
/// </summary>
internal struct NoiseGateState
{
    /// <summary>
    /// This is a mutable struct, so its state lives only in the field that holds it. Calling
    /// Evaluate on a copy would not advance the real gate.
    /// </summary>
    private float _envelope;
    private int _holdFrames;

    /// <summary>
    /// Computes the gate envelope [0..1] from the chunk's peak level (absolute amplitude,
    /// 0..1 scale) vs the threshold. Opening takes ~3 chunks; hold (6 chunks) prevents chatter on
    /// quiet syllables; afterwards the envelope closes over ~9 chunks.
    /// </summary>
    public float Evaluate(float peak, float threshold)
    {
        // Thresholds at or below 0.0001 mean the gate is off; every caller uses the same cutoff.
        if (threshold <= 0.0001f)
        {
            // Gate disabled; ensure envelope is open so we don't reuse stale released state.
            _envelope = 1f;
            return 1f;
        }

        if (peak >= threshold)
        {
            // Every chunk at or above the threshold restarts the 6-chunk hold.
            _holdFrames = 6;
            // From closed, the envelope goes 0.35, 0.70, then 1.0, so it is fully open on the
            // third loud chunk.
            _envelope = Mathf.Min(1f, _envelope + 0.35f); // attack ~3 chunks
        }
        else if (_holdFrames > 0)
        {
            _holdFrames--; // hold open 6 chunks after last speech
        }
        else
        {
            // From fully open, it drops 0.88, 0.76 and so on, reaching 0 on the ninth quiet chunk
            // after the hold runs out.
            _envelope = Mathf.Max(0f, _envelope - 0.12f); // release ~9 chunks
        }

        return _envelope;
    }
}

/// <summary>
/// Each local voice gets its own instance, so gate state is never shared between voices.
/// </summary>
internal sealed class MicGainFloatProcessor : IProcessor<float>
{
    private NoiseGateState _gate;

    /// <summary>
    /// Photon audio processor pipeline stage; called per chunk.
    /// Allocates no new float[] — mutates `buf` in place for unmuted chunks; muted path clears in place.
    /// Gain/gate/limiter/meter are read into locals up front so config changes evaluate consistently across the chunk.
    /// </summary>
    public float[] Process(float[] buf)
    {
        // A null or empty chunk is returned as it is.
        if (buf == null || buf.Length == 0) return buf;

        bool meter = ModConfig.ShowMicMeter != null && ModConfig.ShowMicMeter.Value;

        // Instant mic mute: zero the whole chunk before any other processing, so the
        // muted mic contributes complete silence from the very next audio frame.
        if (MicMuteController.IsMuted)
        {
            Array.Clear(buf, 0, buf.Length);
            if (meter) HudOverlay.ReportMicPeak(0f);
            return buf;
        }

        float gain = ModConfig.MicGain.Value;
        float gateThreshold = ModConfig.MicNoiseGate.Value;
        bool limiter = ModConfig.MicSoftLimiter.Value;

        // Fast path: meter off, gate off, gain ~1.0.
        if (!meter && gateThreshold <= 0.0001f && Mathf.Approximately(gain, 1f))
            return buf;

        float gateEnvelope = 1f;
        if (gateThreshold > 0.0001f)
        {
            // The peak is taken from the raw input, before any gain is applied.
            float chunkPeak = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                float a = buf[i] < 0f ? -buf[i] : buf[i];
                if (a > chunkPeak) chunkPeak = a;
            }
            gateEnvelope = _gate.Evaluate(chunkPeak, gateThreshold);
        }

        // Gain and gate merge into one multiplier. For example, gain 2.0 with envelope 0.35 gives
        // 0.7.
        float pipelineGain = gain * gateEnvelope;
        float peak = 0f;
        // When false, samples are left unwritten and the meter reads the input level. With the gate
        // off and gain ~1.0 the limiter is skipped too, so the meter never changes the voice.
        bool needProcessing = !Mathf.Approximately(pipelineGain, 1f) || (limiter && (gateThreshold > 0.0001f || !Mathf.Approximately(gain, 1f)));

        for (int i = 0; i < buf.Length; i++)
        {
            float v = buf[i];
            if (needProcessing)
            {
                v *= pipelineGain;
                // tanh bends peaks below 1 (tanh 1 ≈ 0.76, tanh 2 ≈ 0.96). It already stays inside
                // ±1, so the clamp only bites when the limiter is off.
                if (limiter) v = (float)Math.Tanh(v);
                v = Mathf.Clamp(v, -1f, 1f);
                buf[i] = v; // write processed back to outgoing buffer
            }
            if (meter)
            {
                // The meter reports the level after gain, gate and limiter.
                float a = v < 0f ? -v : v;
                if (a > peak) peak = a;
            }
        }

        if (meter) HudOverlay.ReportMicPeak(peak);
        return buf;
    }

    public void Dispose() { }
}

internal sealed class MicGainShortProcessor : IProcessor<short>
{
    private NoiseGateState _gate;

    /// <summary>
    /// Same pipeline as MicGainFloatProcessor but operating on short (16-bit PCM) samples.
    /// Converts to/from float for gain/gate/limiter math. Same in-place + no-allocation guarantee.
    /// </summary>
    public short[] Process(short[] buf)
    {
        if (buf == null || buf.Length == 0) return buf;

        bool meter = ModConfig.ShowMicMeter != null && ModConfig.ShowMicMeter.Value;

        // Instant mic mute: zero the whole chunk before any other processing.
        if (MicMuteController.IsMuted)
        {
            Array.Clear(buf, 0, buf.Length);
            if (meter) HudOverlay.ReportMicPeak(0f);
            return buf;
        }

        float gain = ModConfig.MicGain.Value;
        float gateThreshold = ModConfig.MicNoiseGate.Value;
        bool limiter = ModConfig.MicSoftLimiter.Value;

        // Fast path: meter off, gate off, gain ~1.0.
        if (!meter && gateThreshold <= 0.0001f && Mathf.Approximately(gain, 1f))
            return buf;

        float gateEnvelope = 1f;
        if (gateThreshold > 0.0001f)
        {
            float chunkPeak = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                // Samples are scaled by 32767, so -32768 comes out as about 1.00003.
                float f = Mathf.Abs(buf[i] / 32767f);
                if (f > chunkPeak) chunkPeak = f;
            }
            gateEnvelope = _gate.Evaluate(chunkPeak, gateThreshold);
        }

        float pipelineGain = gain * gateEnvelope;
        float peak = 0f;
        bool needProcessing = !Mathf.Approximately(pipelineGain, 1f) || (limiter && (gateThreshold > 0.0001f || !Mathf.Approximately(gain, 1f)));

        for (int i = 0; i < buf.Length; i++)
        {
            float v = buf[i] / 32767f;
            if (needProcessing)
            {
                v *= pipelineGain;
                if (limiter) v = (float)Math.Tanh(v);
                v = Mathf.Clamp(v, -1f, 1f);
                // The clamp keeps v × 32767 inside [-32767, 32767], so the cast can't overflow.
                // The cast truncates toward zero.
                buf[i] = (short)(v * 32767f);
            }
            if (meter)
            {
                float a = v < 0f ? -v : v;
                if (a > peak) peak = a;
            }
        }

        if (meter) HudOverlay.ReportMicPeak(peak);
        return buf;
    }

    public void Dispose() { }
}

/// <summary>
/// Registers our processor on every local mic voice, as a postfix on the voice creation.
/// </summary>
[HarmonyPatch(typeof(Photon.Voice.Unity.Recorder), "CreateLocalVoiceAudioAndSource")]
internal static class PhotonLocalVoiceCreatedPatch
{
    /// <summary>
    /// Voices that are neither float nor short are only logged and pass through unprocessed.
    /// </summary>
    private static void Postfix(LocalVoice __result)
    {
        try
        {
            if (__result is LocalVoiceAudioFloat f)
                f.AddPostProcessor(new MicGainFloatProcessor());
            else if (__result is LocalVoiceAudioShort s)
                s.AddPostProcessor(new MicGainShortProcessor());
            else if (__result != null)
                NativeOptionsAudioVideoPlugin.Log.LogWarning(
                    "LocalVoice no soportado para boost: " + __result.GetType().Name);
        }
        catch (Exception e)
        {
            // Errors are logged and not rethrown, so voice creation still completes.
            NativeOptionsAudioVideoPlugin.Log.LogWarning(
                "No se pudo enganchar procesador de mic: " + e.Message);
        }
    }
}

/// <summary>
/// Recording mic path (Zorro.Recorder). The native amplitude is parked at 1.0 and our own
/// gain + gate/limiter is applied here instead, so the gain can go past the native level without clipping.
/// </summary>
[HarmonyPatch(typeof(RecordingSession), "PushMicAudio")]
internal static class RecordingSessionMicBoostPatch
{
    // Reused per thread; rebuilt when `_scratch.Length != data.Length`.
    [ThreadStatic] private static float[] _scratch;
    /// <summary>
    /// One gate state per thread, separate from the per-voice processors' gates.
    /// </summary>
    [ThreadStatic] private static NoiseGateState _gate;

    /// <summary>
    /// Resolved once when the type initialises. It is null if the field can't be found, and that
    /// selects the fallback below.
    /// </summary>
    private static readonly AccessTools.FieldRef<RecordingSession, float> AmplitudeRef = TryGetAmpRef();

    private static AccessTools.FieldRef<RecordingSession, float> TryGetAmpRef()
    {
        try { return AccessTools.FieldRefAccess<RecordingSession, float>("amplitude"); }
        catch { return null; }
    }

    /// <summary>
    /// Per-call pipeline:
    ///   1. Gain from the Recording Mic Gain setting.
    ///   2. The native amplitude field is set to 1.0 so it doesn't stack with our gain;
    ///      if the field can't be reached, the gain is divided by 1.5 instead.
    ///   3. Noise gate with its own per-thread state, using the same Noise Gate threshold as the voice path.
    ///   4. Result written into `_scratch` (thread-static), rebuilt only on length mismatch,
    ///      and clamped to [-1, 1].
    /// </summary>
    private static void Prefix(RecordingSession __instance, ref float[] data)
    {
        if (data == null || data.Length == 0 || __instance == null) return;

        // The caller's array is never written. The original method gets this thread's scratch
        // buffer instead, and the next call on the same thread overwrites it.
        if (_scratch == null || _scratch.Length != data.Length)
            _scratch = new float[data.Length];

        if (MicMuteController.IsMuted)
        {
            // When muted, the amplitude field is not touched.
            Array.Clear(_scratch, 0, _scratch.Length);
            data = _scratch;
            return;
        }

        float mul = ModConfig.RecordingMicGain.Value;
        float gateThreshold = ModConfig.MicNoiseGate.Value;
        bool limiter = ModConfig.MicSoftLimiter.Value;

        if (AmplitudeRef != null)
        {
            // Our gain is applied on `_scratch` below, so neutralise the native amplitude.
            AmplitudeRef(__instance) = 1f;
        }
        else
        {
            // For example, a gain of 3.0 becomes 2.0.
            mul /= 1.5f; // fallback if reflection failed
        }

        float gateEnvelope = 1f;
        if (gateThreshold > 0.0001f)
        {
            float chunkPeak = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float a = data[i] < 0f ? -data[i] : data[i];
                if (a > chunkPeak) chunkPeak = a;
            }
            gateEnvelope = _gate.Evaluate(chunkPeak, gateThreshold);
        }

        // Worked example: gain 1.5 with a fully open gate gives 1.5, and a sample of 0.5 becomes
        // 0.75 before the limiter.
        float pipelineGain = mul * gateEnvelope;
        for (int i = 0; i < data.Length; i++)
        {
            float v = data[i] * pipelineGain;
            if (limiter) v = (float)Math.Tanh(v);
            _scratch[i] = Mathf.Clamp(v, -1f, 1f);
        }

        data = _scratch;
    }
}

/// <summary>
/// Recording game-audio path (Zorro.Recorder): scales by the Recording Game Audio Gain
/// setting, clamped to [-1, 1]. Skipped when the gain is ~1.0.
/// </summary>
[HarmonyPatch(typeof(RecordingSession), "PushAudio")]
internal static class RecordingSessionGameAudioPatch
{
    /// <summary>
    /// This buffer is separate from the mic patch's buffer, so mic and game audio never share one.
    /// </summary>
    [ThreadStatic] private static float[] _scratch;

    private static void Prefix(ref float[] data)
    {
        if (data == null || data.Length == 0) return;

        float gain = ModConfig.RecordingGameAudioGain.Value;
        // With a gain of about 1.0, data is passed through untouched and no buffer is allocated.
        if (Mathf.Approximately(gain, 1f)) return;

        if (_scratch == null || _scratch.Length != data.Length)
            _scratch = new float[data.Length];

        for (int i = 0; i < data.Length; i++)
            _scratch[i] = Mathf.Clamp(data[i] * gain, -1f, 1f);

        data = _scratch;
    }
}
