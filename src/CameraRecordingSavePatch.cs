/*
 * When the custom save folder option is on, the game's SaveToDesktop is replaced by a copy of the
 * recorded clip into the folder given by GetFinalVideoSaveDir. Returning false from the prefix
 * skips the original, so each such path sets __result and the out file name itself. On success it
 * records the banner, so the next modal names the folder and file.
 */
using System;
using System.IO;
using HarmonyLib;
using Zorro.Core;

namespace CW_NativeOptionsAudioVideo;

[HarmonyPatch(typeof(CameraRecording), nameof(CameraRecording.SaveToDesktop))]
internal static class CameraRecordingSavePatch
{
    private static bool Prefix(CameraRecording __instance, out string videoFileName, ref bool __result)
    {
        videoFileName = string.Empty;

        // With the option off or unset, the original method runs unchanged.
        if (ModConfig.UseCustomVideoSaveFolder == null || !ModConfig.UseCustomVideoSaveFolder.Value)
        {
            return true;
        }

        if (__instance == null)
        {
            __result = false;
            return false;
        }

        try
        {
            if (!RecordingsHandler.TryGetRecordingPath(__instance.videoHandle, out string filePath) ||
                string.IsNullOrEmpty(filePath) ||
                !File.Exists(filePath))
            {
                NativeOptionsAudioVideoPlugin.Log.LogWarning(
                    $"SaveToDesktop: archivo origen no encontrado ('{filePath}').");
                __result = false;
                return false;
            }

            string targetDir = CameraManager.GetFinalVideoSaveDir();

            // Timestamped names are CW_ plus the local date and time to the second. Otherwise the
            // name is built from the recording's short id.
            string baseName = ModConfig.TimestampVideoNames.Value
                ? $"CW_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}"
                : "content_warning_" + __instance.videoHandle.id.ToShortString();

            string candidatePath = Path.Combine(targetDir, baseName + ".webm");
            int dedupeSuffix = 1;
            // Only timestamped names are de-duplicated, trying CW_x_1.webm, CW_x_2.webm and so on.
            // Id-based names are overwritten by the copy.
            while (ModConfig.TimestampVideoNames.Value && File.Exists(candidatePath))
            {
                candidatePath = Path.Combine(targetDir, $"{baseName}_{dedupeSuffix++}.webm");
            }

            File.Copy(filePath, candidatePath, true);

            videoFileName = Path.GetFileName(candidatePath);
            CameraManager.RecordSavedVideoBanner(targetDir, videoFileName);
            __result = true;
            NativeOptionsAudioVideoPlugin.Log.LogInfo($"Video guardado en: {candidatePath}");
            return false;
        }
        catch (Exception ex)
        {
            NativeOptionsAudioVideoPlugin.Log.LogError($"Error guardando video en carpeta personalizada: {ex}");
            __result = false;
            return false;
        }
    }
}
