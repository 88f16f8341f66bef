using System.Reflection;
using HarmonyLib;
using Zorro.Recorder;

namespace CW_NativeOptionsAudioVideo;

[HarmonyPatch(typeof(VideoCamera), nameof(VideoCamera.StartRecording), typeof(Clip))]
internal static class VideoCameraRecordingPatch
{
    static readonly FieldInfo BleepField = AccessTools.Field(typeof(VideoCamera), "bleepInterval");
    static readonly FieldInfo FrameTimeField = AccessTools.Field(typeof(VideoRecorder), "frameTime");

    /// <summary>
    /// The resolution is applied before recording starts, because resizing skips cameras that are
    /// already recording.
    /// </summary>
    private static void Prefix(VideoCamera __instance)
    {
        if (__instance != null)
        {
            CameraManager.ApplyCameraResolution(__instance);
        }
    }

    /// <summary>
    /// Sets the bleep interval, microphone flag and frame time on this clip's recorder after it
    /// starts. Errors are logged and not rethrown.
    /// </summary>
    private static void Postfix(VideoCamera __instance, Clip clip)
    {
        if (__instance == null) return;

        try
        {
            BleepField?.SetValue(__instance, ModConfig.CameraBleepInterval.Value);

            VideoRecorder recorder = clip?.GetRecorder();
            if (recorder != null)
            {
                recorder.m_recordMicrophone = ModConfig.CameraRecordMic.Value;
                FrameTimeField?.SetValue(recorder, 1f / CameraManager.GetConfiguredFps());
            }
        }
        catch (System.Exception ex)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning($"VideoCamera.StartRecording postfix: {ex.Message}");
        }
    }
}
