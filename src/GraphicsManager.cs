/*
 * Pushes the mod's video options into Unity and URP state: vsync, texture mipmap cap, fog, render
 * scale with optional FSR upscaling, MSAA sample count, additional light count, per-camera
 * anti-aliasing and shadow distance. Apply reads each value from ModConfig; OnSceneLoaded and
 * ApplyPreset call it, and a MainCamera Awake postfix sets camera anti-aliasing directly. Shadows
 * are coordinated with the game's own Shadow Quality setting: a postfix on its ApplyValue records
 * the distance and cascade count it chose, and the mod then either zeroes shadows or scales that
 * recorded distance. Preset writes raise a flag so that MarkManualGraphicsChange does not demote
 * the preset to Custom. Two prefixes skip RenderFeatureHandler's Start and OnDisable when a
 * private field is null.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Zorro.Core;
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// URP render scale, FSR 1.0 upscaling, texture mipmap cap, vsync.
/// </summary>
internal static class GraphicsManager
{
    // MSAA modes: 0=Off, 1=2x, 2=4x, 3=8x
    private static readonly int[] MsaaSamples = { 1, 2, 4, 8 };
    /// <summary>
    /// Fog state of the scene at its last load, which Apply restores when fog is not disabled.
    /// Until OnSceneLoaded first runs, _sceneFogCaptured stays false and Apply leaves fog
    /// untouched.
    /// </summary>
    private static bool _sceneDefaultFog;
    private static bool _sceneFogCaptured;
    /// <summary>
    /// True while shadows are off because of DisableShadows. This lets ApplyShadowCoordination
    /// restore them once when the option is cleared, rather than on every call.
    /// </summary>
    private static bool _shadowsDisabledByUs;
    /// <summary>
    /// Shadow distance and cascade count last chosen by the game's Shadow Quality setting, kept
    /// unscaled as the basis that ShadowDistanceScale multiplies. The values 75 and 1 are used
    /// until one is captured.
    /// </summary>
    private static float _baseNativeShadowDistance = 75f;
    private static int _baseNativeShadowCascades = 1;
    /// <summary>
    /// Set while ApplyShadowCoordination invokes the native ApplyValue itself, so the postfix that
    /// call triggers returns early instead of recursing.
    /// </summary>
    private static bool _applyingShadowsFromNative;

    /// <summary>Ignore slider OnChange while writing stock graphics settings.</summary>
    private static bool _applyingPreset;
    internal static bool IsApplyingPreset => _applyingPreset;

    /// <summary>
    /// Fog is captured before Apply runs, because Apply with DisableFog on would overwrite
    /// RenderSettings.fog before the scene's default is known.
    /// </summary>
    public static void OnSceneLoaded()
    {
        _sceneDefaultFog = RenderSettings.fog;
        _sceneFogCaptured = true;
        Apply();
    }

    /// <summary>
    /// A manual edit of a graphics setting demotes the preset to Custom (0).
    /// </summary>
    public static void MarkManualGraphicsChange()
    {
        // Writes made by ApplyPreset must not count as manual edits, nor the game's load and apply
        // of the saved settings at start, before its settings handler exists.
        if (_applyingPreset || ModConfig.GraphicsPreset == null || GameHandler.Instance?.SettingsHandler == null)
            return;

        // The value is written only when it is not already Custom, so repeated manual edits don't
        // reassign it.
        if (ModConfig.GraphicsPreset.Value != 0)
            ModConfig.GraphicsPreset.Value = 0;
    }

    /// <summary>
    /// Apply Original / Balanced / Max FPS bundle.
    /// </summary>
    public static void ApplyPreset(int preset)
    {
        // 0 (Custom) and negative values change nothing. The flag check also blocks re-entry if a
        // config write below leads back here.
        if (preset <= 0 || _applyingPreset)
            return;

        // The flag is set before any config writes so MarkManualGraphicsChange ignores them. It is
        // cleared in finally even when a write throws.
        _applyingPreset = true;
        try
        {
            switch (preset)
            {
                // VSync is not part of any preset, so it keeps its current value.
                case 1: // Original
                    ModConfig.RenderScale.Value = 1f;
                    ModConfig.UseFsr1.Value = false;
                    ModConfig.FsrSharpness.Value = 0.8f;
                    ModConfig.DisableShadows.Value = false;
                    ModConfig.ShadowDistanceScale.Value = 1f;
                    ModConfig.MaxAdditionalLights.Value = 8;
                    ModConfig.MsaaMode.Value = 2;
                    ModConfig.MipmapLimit.Value = 0;
                    ModConfig.DisableFog.Value = false;
                    break;

                case 2: // Balanced
                    ModConfig.RenderScale.Value = 0.85f;
                    ModConfig.UseFsr1.Value = true;
                    ModConfig.FsrSharpness.Value = 0.92f;
                    ModConfig.DisableShadows.Value = false;
                    ModConfig.ShadowDistanceScale.Value = 0.75f;
                    ModConfig.MaxAdditionalLights.Value = 4;
                    ModConfig.MsaaMode.Value = 1;
                    ModConfig.MipmapLimit.Value = 0;
                    ModConfig.DisableFog.Value = false;
                    break;

                // Max FPS turns shadows off, so its 0.25 distance scale only matters if shadows
                // are later turned back on by hand.
                case 3: // Max FPS
                    ModConfig.RenderScale.Value = 0.65f;
                    ModConfig.UseFsr1.Value = true;
                    ModConfig.FsrSharpness.Value = 1.1f;
                    ModConfig.DisableShadows.Value = true;
                    ModConfig.ShadowDistanceScale.Value = 0.25f;
                    ModConfig.MaxAdditionalLights.Value = 1;
                    ModConfig.MsaaMode.Value = 0;
                    ModConfig.MipmapLimit.Value = 1;
                    ModConfig.DisableFog.Value = true;
                    break;
            }

            // The config is flagged as changed through Deferred, then pushed to the engine. The
            // open menu is rebuilt last so its sliders show the new values.
            Deferred.MarkConfigDirty();
            Apply();
            RefreshGraphicsTabIfOpen();
        }
        catch (Exception ex)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning(
                $"ApplyPreset({preset}): {ex.Message}");
        }
        finally
        {
            _applyingPreset = false;
        }
    }

    /// <summary>Rebuild Graphics category so preset sliders match ModConfig (e.g. Custom → Balanced).</summary>
    private static void RefreshGraphicsTabIfOpen()
    {
        try
        {
            // The Graphics category is reselected only when the settings menu is actually shown.
            // Any failure is swallowed because the values are already applied.
            var menu = Singleton<SettingsMenu>.Instance;
            if (menu == null || !menu.isActiveAndEnabled || !menu.gameObject.activeInHierarchy)
                return;
            menu.SelectCategory(SettingCategory.Graphics);
        }
        catch
        {
            // non-fatal
        }
    }

    /// <summary>Native Shadow Quality handler ran — capture new allowance and re-coordinate with our slider.</summary>
    public static void OnNativeShadowQualityApplied()
    {
        // Skipped during ApplyShadowCoordination's own call to the native ApplyValue, which
        // records the base values itself.
        if (_applyingShadowsFromNative)
            return;

        var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (pipeline != null)
        {
            // Records the new native allowance as the unscaled base before ApplyShadowCoordination
            // scales or disables it.
            _baseNativeShadowDistance = pipeline.shadowDistance;
            _baseNativeShadowCascades = pipeline.shadowCascadeCount;
        }

        ApplyShadowCoordination();
    }

    public static void Apply()
    {
        // Does nothing until the config is bound and tweaks are enabled. With tweaks off, engine
        // values from an earlier Apply are left as they were.
        if (ModConfig.EnableVideoTweaks == null || !ModConfig.EnableVideoTweaks.Value)
            return;

        try
        {
            QualitySettings.vSyncCount = ModConfig.VSync.Value ? 1 : 0;
            // Each mipmap limit step drops one top mip level, so 1 renders textures at half
            // resolution. Values are kept within 0 to 3.
            QualitySettings.globalTextureMipmapLimit = Mathf.Clamp(ModConfig.MipmapLimit.Value, 0, 3);

            // Global fog
            if (ModConfig.DisableFog.Value)
            {
                RenderSettings.fog = false;
            }
            else if (_sceneFogCaptured)
            {
                RenderSettings.fog = _sceneDefaultFog;
            }

            // URP asset
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (pipeline != null)
            {
                // Kept within 0.5 to 1. The Max FPS preset's 0.65 renders at 65% resolution before
                // upscaling.
                pipeline.renderScale = Mathf.Clamp(ModConfig.RenderScale.Value, 0.5f, 1f);

                if (ModConfig.UseFsr1.Value)
                {
                    pipeline.upscalingFilter = UpscalingFilterSelection.FSR;
                    pipeline.fsrOverrideSharpness = true;
                    // Sharpness is kept within 0 to 2, so Balanced's 0.92 and Max FPS's 1.1 pass
                    // through unchanged.
                    pipeline.fsrSharpness = Mathf.Clamp(ModConfig.FsrSharpness.Value, 0f, 2f);
                }
                else
                {
                    // Clearing the override returns sharpness to the pipeline asset's own setting.
                    pipeline.upscalingFilter = UpscalingFilterSelection.Auto;
                    pipeline.fsrOverrideSharpness = false;
                }

                // MsaaMode is an index into MsaaSamples. Mode 2 gives 4 samples, set on both the
                // pipeline and QualitySettings.antiAliasing. Mode 0 gives 1 sample, which
                // QualitySettings receives as 0 (off).
                int msaaIndex = Mathf.Clamp(ModConfig.MsaaMode.Value, 0, MsaaSamples.Length - 1);
                int msaaSamples = MsaaSamples[msaaIndex];
                pipeline.msaaSampleCount = msaaSamples;
                QualitySettings.antiAliasing = msaaSamples > 1 ? msaaSamples : 0;
                // Additional light count is kept within 0 to 8.
                pipeline.maxAdditionalLightsCount = Mathf.Clamp(ModConfig.MaxAdditionalLights.Value, 0, 8);
            }

            // Both calls run even when no URP asset is active, since each does its own checks.
            ApplyCameraAntiAliasing();
            ApplyShadowCoordination();
        }
        catch (Exception ex)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning("GraphicsManager.Apply: " + ex.Message);
        }
    }

    /// <summary>
    /// Targets the given camera, or MainCamera's camera when none is passed. It returns quietly if
    /// neither exists.
    /// </summary>
    internal static void ApplyCameraAntiAliasing(Camera? targetCam = null)
    {
        if (ModConfig.EnableVideoTweaks == null || !ModConfig.EnableVideoTweaks.Value)
            return;

        Camera? cam = targetCam != null ? targetCam : (MainCamera.instance != null ? MainCamera.instance.Cam : null);
        if (cam == null)
            return;

        // Uses the same MsaaMode index as Apply and defaults to 1 if the option is unbound.
        // Hardware MSAA on the camera follows mode > 0, and the index also picks a post-process
        // filter: 0 none, 1 FXAA, 2 SMAA medium, 3 SMAA high.
        int msaaIndex = Mathf.Clamp(ModConfig.MsaaMode?.Value ?? 1, 0, MsaaSamples.Length - 1);
        cam.allowMSAA = msaaIndex > 0;

        var camData = cam.GetUniversalAdditionalCameraData();
        if (camData == null)
            return;

        switch (msaaIndex)
        {
            case 0:
                camData.antialiasing = AntialiasingMode.None;
                break;
            case 1:
                camData.antialiasing = AntialiasingMode.FastApproximateAntialiasing;
                break;
            case 2:
                camData.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                camData.antialiasingQuality = AntialiasingQuality.Medium;
                break;
            default:
                camData.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                camData.antialiasingQuality = AntialiasingQuality.High;
                break;
        }
    }

    /// <summary>
    /// There are three paths: shadows disabled, shadows just re-enabled, or unchanged. The last two
    /// both end by scaling the stored base distance.
    /// </summary>
    private static void ApplyShadowCoordination()
    {
        var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (pipeline == null)
            return;

        if (ModConfig.DisableShadows.Value)
        {
            // The base is captured only on the first disabling call, and only while shadows are on
            // (distance above 1). This keeps a zeroed distance from ever being stored as the base.
            if (!_shadowsDisabledByUs && pipeline.shadowDistance > 1f)
            {
                _baseNativeShadowDistance = pipeline.shadowDistance;
                _baseNativeShadowCascades = pipeline.shadowCascadeCount;
            }

            _shadowsDisabledByUs = true;
            QualitySettings.shadows = ShadowQuality.Disable;
            pipeline.shadowDistance = 0f;
            pipeline.shadowCascadeCount = 1;
            return;
        }

        // Restoration happens once, on the first call after DisableShadows is cleared.
        if (_shadowsDisabledByUs)
        {
            _shadowsDisabledByUs = false;
            QualitySettings.shadows = ShadowQuality.All;
            // The preferred restore re-runs the game's Shadow Quality setting and reads back what
            // it chose. Without a settings handler, the stored base is written back, with cascades
            // kept within 1 to 4.
            var nativeShadowSetting = GameHandler.Instance?.SettingsHandler?.GetSetting<ShadowQualitySetting>();
            if (nativeShadowSetting != null)
            {
                _applyingShadowsFromNative = true;
                try
                {
                    nativeShadowSetting.ApplyValue();
                    _baseNativeShadowDistance = pipeline.shadowDistance;
                    _baseNativeShadowCascades = pipeline.shadowCascadeCount;
                }
                finally
                {
                    _applyingShadowsFromNative = false;
                }
            }
            else
            {
                pipeline.shadowDistance = _baseNativeShadowDistance;
                pipeline.shadowCascadeCount = Mathf.Clamp(_baseNativeShadowCascades, 1, 4);
            }
        }

        // Scale whatever Shadow Quality left us with
        float scale = Mathf.Clamp(ModConfig.ShadowDistanceScale.Value, 0.25f, 1f);
        // For example, a base of 75 with Balanced's 0.75 gives 56.25. A base of 1 or less is left
        // alone. Because the base stays unscaled, repeated calls don't compound the scale.
        if (_baseNativeShadowDistance > 1f)
            pipeline.shadowDistance = _baseNativeShadowDistance * scale;
    }
}

/// <summary>After native Shadow Quality applies, re-coordinate with our shadow settings.</summary>
[HarmonyPatch(typeof(ShadowQualitySetting), nameof(ShadowQualitySetting.ApplyValue))]
internal static class ShadowQualityCoordinationPatch
{
    /// <summary>
    /// Runs after every native ApplyValue. Exceptions are logged so they don't propagate into the
    /// game's setting code.
    /// </summary>
    private static void Postfix()
    {
        try
        {
            GraphicsManager.OnNativeShadowQualityApplied();
        }
        catch (Exception ex)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning("ShadowQuality coord: " + ex.Message);
        }
    }
}

[HarmonyPatch(typeof(MainCamera), "Awake")]
internal static class MainCameraAntiAliasingPatch
{
    /// <summary>
    /// Sets camera anti-aliasing as soon as the main camera wakes, without waiting for the next
    /// Apply.
    /// </summary>
    private static void Postfix(MainCamera __instance)
    {
        if (__instance != null && __instance.Cam != null)
            GraphicsManager.ApplyCameraAntiAliasing(__instance.Cam);
    }
}

/// <summary>
/// Game's RenderFeatureHandler.Start can throw if m_HighFidelity/jelly are null on some scenes/devices.
/// Skip Start when refs are missing; guard OnDisable when jelly was never created.
/// </summary>
[HarmonyPatch(typeof(RenderFeatureHandler), "Start")]
internal static class RenderFeatureHandlerStartFixPatch
{
    /// <summary>
    /// The field is looked up once by name. If the lookup finds no such field, the prefix below
    /// also returns false.
    /// </summary>
    private static readonly FieldInfo? HighField = AccessTools.Field(typeof(RenderFeatureHandler), "m_HighFidelity");

    /// <summary>
    /// Returning false makes Harmony skip the original Start, so Start runs only when
    /// m_HighFidelity holds a value.
    /// </summary>
    private static bool Prefix(RenderFeatureHandler __instance)
    {
        if (__instance == null)
            return false;

        return HighField?.GetValue(__instance) != null;
    }
}

[HarmonyPatch(typeof(RenderFeatureHandler), "OnDisable")]
internal static class RenderFeatureHandlerOnDisableFixPatch
{
    private static readonly FieldInfo? JellyField = AccessTools.Field(typeof(RenderFeatureHandler), "jelly");

    /// <summary>
    /// The same rule applies to OnDisable, keyed on the jelly field.
    /// </summary>
    private static bool Prefix(RenderFeatureHandler __instance)
    {
        if (__instance == null)
            return false;

        return JellyField?.GetValue(__instance) != null;
    }
}
