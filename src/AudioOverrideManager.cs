/*
 * Three Harmony hooks send every clip the game picks or plays through SfxOverrideHelper.Resolve,
 * and use its result only when that result is non-null. A postfix on SFX_Instance.GetClip rewrites
 * the returned clip. Prefixes on AudioSource.PlayOneShot(clip, volume) and on the parameterless
 * Play swap the clip before the engine uses it. Each hook returns early when there is no clip or
 * the helper reports inactive.
 */
using HarmonyLib;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo
{
    // ---------------------------------------------------------------------------
    // Audio override: every clip the game picks or plays goes through
    // SfxOverrideHelper, which may hand back a user replacement.
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(SFX_Instance), "GetClip")]
    internal static class SfxInstanceGetClipPatch
    {
        private static void Postfix(SFX_Instance __instance, ref AudioClip __result)
        {
            if (__result == null || !SfxOverrideHelper.IsActive)
                return;

            // Only this hook knows which SFX_Instance asked, so only it passes a name; the
            // AudioSource hooks pass null.
            var replacement = SfxOverrideHelper.Resolve(__instance != null ? __instance.name : null, __result);
            if (replacement != null)
                __result = replacement;
        }
    }

    [HarmonyPatch(typeof(AudioSource), "PlayOneShot", new System.Type[] { typeof(AudioClip), typeof(float) })]
    internal static class AudioSourcePlayOneShotPatch
    {
        private static void Prefix(ref AudioClip clip)
        {
            if (clip == null || !SfxOverrideHelper.IsActive)
                return;

            var replacement = SfxOverrideHelper.Resolve(null, clip);
            if (replacement != null)
                clip = replacement;
        }
    }

    [HarmonyPatch(typeof(AudioSource), "Play", new System.Type[] { })]
    internal static class AudioSourcePlayPatch
    {
        private static void Prefix(AudioSource __instance)
        {
            if (__instance == null || !SfxOverrideHelper.IsActive)
                return;

            var original = __instance.clip;
            if (original == null)
                return;

            var replacement = SfxOverrideHelper.Resolve(null, original);
            // The source's clip is written only when Resolve returned a different clip.
            if (replacement != null && replacement != original)
                __instance.clip = replacement;
        }
    }
}
