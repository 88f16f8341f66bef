/*
 * Swaps audio clips for the overrides from SfxOverrideHelper just before playback, and only while
 * the helper reports itself active.
 */
using HarmonyLib;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo;

/// <summary>Intercepta AudioSource.PlayOneShot para respetar los sonidos personalizados.</summary>
[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), typeof(AudioClip), typeof(float))]
internal static class AudioSourcePlayOneShotPatch
{
    private static void Prefix(ref AudioClip clip)
    {
        if (clip == null || !SfxOverrideHelper.IsActive) return;

        AudioClip replacement = SfxOverrideHelper.Resolve(null, clip);
        // Only the argument for this one call changes; the source's own clip is untouched.
        if (replacement != null) clip = replacement;
    }
}

/// <summary>Intercepta AudioSource.Play para sustituir el clip por el sonido personalizado.</summary>
[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.Play), new System.Type[0])]
internal static class AudioSourcePlayPatch
{
    private static void Prefix(AudioSource __instance)
    {
        if (__instance == null || !SfxOverrideHelper.IsActive) return;

        AudioClip current = __instance.clip;
        if (current == null) return;

        AudioClip replacement = SfxOverrideHelper.Resolve(null, current);
        // Play has no clip argument, so the source's clip is reassigned, and the source keeps the
        // replacement after this call.
        if (replacement != null && replacement != current)
        {
            __instance.clip = replacement;
        }
    }
}
