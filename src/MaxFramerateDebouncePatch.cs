using HarmonyLib;

namespace CW_NativeOptionsAudioVideo;

/// <summary>Aplica un solo cambio de FPS aunque el slider dispare varios eventos seguidos.</summary>
[HarmonyPatch(typeof(MaxFramerateSetting), "ApplyValue")]
internal static class MaxFramerateDebouncePatch
{
    /// <summary>
    /// Returning false skips the original and queues the request. Only the flush pass, with
    /// FlushingFps set, lets ApplyValue actually run.
    /// </summary>
    private static bool Prefix(MaxFramerateSetting __instance)
    {
        if (Deferred.FlushingFps)
        {
            return true;
        }

        Deferred.RequestFps(__instance);
        return false;
    }
}
