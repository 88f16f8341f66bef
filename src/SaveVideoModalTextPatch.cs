/*
 * Rewrites the second string argument of Modal.Show (Harmony's __1) with the saved folder and file
 * name when a save was recorded within the last 1.5 seconds.
 */
using HarmonyLib;

namespace CW_NativeOptionsAudioVideo;

[HarmonyPatch(typeof(Modal), nameof(Modal.Show), typeof(string), typeof(string), typeof(ModalOption[]), typeof(System.Action))]
internal static class SaveVideoModalTextPatch
{
    private static void Prefix(ref string __1)
    {
        if (CameraManager.ConsumeSavedVideoBanner(out string folderName, out string fileName))
        {
            __1 = $"Video saved in '{folderName}':\n{fileName}";
        }
    }
}
