using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// SFX_Instance override. Log Sound Names prints every clip on GetClip (deduped per session);
/// Custom SFX matches by file name, falls back to original on miss.
/// </summary>
[HarmonyPatch(typeof(SFX_Instance), nameof(SFX_Instance.GetClip))]
internal static class SfxInstanceGetClipPatch
{
    static void Postfix(SFX_Instance __instance, ref AudioClip __result)
    {
        // Returns before any string work when neither logging nor replacement is on.
        if (__result == null || !SfxOverrideHelper.IsActive) return;
        var clip = SfxOverrideHelper.Resolve(
            __instance != null ? __instance.name : null,
            __result);
        if (clip != null) __result = clip;
    }
}

internal static class SfxOverrideHelper
{
    // Keys already logged; case-insensitive.
    private static readonly HashSet<string> LoggedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Clearing lets every name be logged again.
    /// </summary>
    public static void ClearLoggedNames() => LoggedKeys.Clear();


    // True if we need to look at every clip (either tracing or replacing); patch is cheap out otherwise.
    public static bool IsActive
    {
        get
        {
            if (ModConfig.LogSfxNames != null && ModConfig.LogSfxNames.Value) return true;
            if (ModConfig.CustomSfx != null && ModConfig.CustomSfx.Value
                && NativeOptionsAudioVideoPlugin.Instance != null
                && NativeOptionsAudioVideoPlugin.Instance.SfxByName.Count > 0) return true;
            return false;
        }
    }

    /// <summary>
    /// Optionally logs (instance, clip) once per session, then returns the custom clip if one is keyed by clip name (or instance name fallback). Falls back to original on miss.
    /// File naming: drop {ClipName}.wav|ogg|mp3 into CustomAudio/SFX.
    /// </summary>
    public static AudioClip Resolve(string instanceName, AudioClip original)
    {
        // A null original stays null and is never replaced.
        if (original == null) return null;

        bool log = ModConfig.LogSfxNames != null && ModConfig.LogSfxNames.Value;
        bool subst = ModConfig.CustomSfx != null && ModConfig.CustomSfx.Value;
        if (!log && !subst) return original;

        string clipName = original.name;

        if (log)
        {
            // The key pairs the instance with the clip, so the same clip heard from different
            // instances is logged once per instance.
            string key = string.IsNullOrEmpty(instanceName) ? clipName : instanceName + "|" + clipName;
            if (LoggedKeys.Add(key))
            {
                if (string.IsNullOrEmpty(instanceName))
                    NativeOptionsAudioVideoPlugin.Log.LogInfo($"[SFX] Clip='{clipName}'");
                else
                    NativeOptionsAudioVideoPlugin.Log.LogInfo($"[SFX] Instance='{instanceName}' | Clip='{clipName}'");
            }
        }

        if (!subst) return original;
        var inst = NativeOptionsAudioVideoPlugin.Instance;
        if (inst == null || inst.SfxByName.Count == 0) return original;

        // Try clip name first (what the log shows); fall back to instance name for coarse renames.
        if (!string.IsNullOrEmpty(clipName) && inst.SfxByName.TryGetValue(clipName, out var byClip) && byClip != null)
            return byClip;
        if (!string.IsNullOrEmpty(instanceName) && inst.SfxByName.TryGetValue(instanceName, out var byInst) && byInst != null)
            return byInst;

        return original; // miss — leave game sound untouched
    }
}
