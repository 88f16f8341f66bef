using System.IO;
using HarmonyLib;

namespace CW_NativeOptionsAudioVideo;

/// <summary>RecordingsHandler.GetDirectory da la carpeta de trabajo de clips;
/// con la opcion activa se desvia a la carpeta de clips configurada.</summary>
[HarmonyPatch(typeof(RecordingsHandler), "GetDirectory")]
internal static class RecordingsHandlerDirectoryPatch
{
    /// <summary>
    /// With the option off, the original runs. With it on, the original is skipped and the staging
    /// folder is returned.
    /// </summary>
    private static bool Prefix(ref string __result)
    {
        if (ModConfig.UseCustomClipsFolder == null || !ModConfig.UseCustomClipsFolder.Value)
        {
            return true;
        }

        __result = CameraManager.GetClipsStagingDir();
        return false;
    }
}

/// <summary>Evita que RecordingsHandler borre las carpetas de clips cuando esta activo
/// conservarlas al salir.</summary>
[HarmonyPatch(typeof(RecordingsHandler), "DeleteDirectory")]
internal static class RecordingsHandlerKeepClipsPatch
{
    /// <summary>
    /// A null directory skips the original, so nothing is deleted. With KeepClipsOnExit on,
    /// deletion is skipped and logged. Otherwise the original deletes as usual.
    /// </summary>
    private static bool Prefix(DirectoryInfo directory)
    {
        if (directory == null)
        {
            return false;
        }

        if (ModConfig.KeepClipsOnExit != null && ModConfig.KeepClipsOnExit.Value)
        {
            NativeOptionsAudioVideoPlugin.Log.LogInfo($"Conservando carpeta de clips: {directory.FullName}");
            return false;
        }

        return true;
    }
}
