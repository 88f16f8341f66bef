using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Perceptually smoother volume slider curve.
/// Replaces the game's slider-to-dB conversion for the Master/SFX/Voice sliders: values at or
/// below the Volume Floor are silenced, and the rest of the slider is remapped from the floor
/// to 100% and eased by t^1.75 before converting to dB, so 100% is still 0 dB.
/// Only the applied mixer volume changes: the slider itself is visually unchanged.
/// </summary>
internal static class VolumeCurveHelper
{
    /// <summary>
    /// Returning true means the mixer was set here and the native conversion must be skipped.
    /// Returning false leaves it to the game.
    /// </summary>
    public static bool TryApply(float rawValue, AudioMixerGroup grp, string paramName)
    {
        if (!ModConfig.SmoothVolumeCurves.Value || grp == null || grp.audioMixer == null)
            return false;

        // Slider values at or below this floor are fully silenced.
        float floor = Mathf.Clamp(ModConfig.VolumeFloor.Value, 0.0005f, 0.03f);

        float db;
        // Example with floor 0.01 and slider 0.5: u ≈ 0.495, u^1.75 ≈ 0.29, giving about -10.7 dB.
        if (rawValue <= floor)
        {
            // -80 dB is treated as silence and is the same lower bound used in the clamp below.
            db = -80f;
        }
        else
        {
            float u = Mathf.InverseLerp(floor, 1f, Mathf.Clamp01(rawValue)); // 0 -> floor, 1 -> 100%
            // Power easing: t^1.75. It still hits 0 dB at the very top, while the halfway point
            // is about -10.5 dB instead of -6 dB.
            float easedT = Mathf.Max(Mathf.Pow(u, 1.75f), 0.0001f);
            db = Mathf.Clamp(Mathf.Log10(easedT) * 20f, -80f, 0f);
        }

        // paramName must match the mixer's exposed parameter name.
        grp.audioMixer.SetFloat(paramName, db);
        return true;
    }

    /// <summary>
    /// Re-applies the native Master/SFX/Voice volume settings currently stored in the game
    /// settings, so a change of the curve takes effect without moving a slider.
    /// </summary>
    public static void ReapplyNativeVolumes()
    {
        try
        {
            // This silently does nothing before the game's settings handler exists.
            var settingsHandler = GameHandler.Instance?.SettingsHandler;
            if (settingsHandler == null) return;
            // Each ApplyValue goes back through the prefixes below, so the current curve setting
            // decides the result.
            settingsHandler.GetSetting<MasterVolumeSetting>()?.ApplyValue();
            settingsHandler.GetSetting<SFXVolumeSetting>()?.ApplyValue();
            settingsHandler.GetSetting<VoiceVolumeSetting>()?.ApplyValue();
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning("ReapplyNativeVolumes: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(MasterVolumeSetting), nameof(MasterVolumeSetting.ApplyValue))]
internal static class MasterVolumeCurvePatch
{
    private static bool Prefix(MasterVolumeSetting __instance)
    {
        // A Harmony prefix that returns false skips the original. A null instance or a disabled
        // curve lets the native conversion run.
        return __instance == null ||
               !VolumeCurveHelper.TryApply(__instance.Value, __instance.mixerGroup, "MasterVolume");
    }
}

[HarmonyPatch(typeof(SFXVolumeSetting), nameof(SFXVolumeSetting.ApplyValue))]
internal static class SfxVolumeCurvePatch
{
    private static bool Prefix(SFXVolumeSetting __instance)
    {
        return __instance == null ||
               !VolumeCurveHelper.TryApply(__instance.Value, __instance.mixerGroup, "SFXVolume");
    }
}

[HarmonyPatch(typeof(VoiceVolumeSetting), nameof(VoiceVolumeSetting.ApplyValue))]
internal static class VoiceVolumeCurvePatch
{
    private static bool Prefix(VoiceVolumeSetting __instance)
    {
        return __instance == null ||
               !VolumeCurveHelper.TryApply(__instance.Value, __instance.mixerGroup, "VoiceVolume");
    }
}
