/*
 * Adjusts VideoCamera recording. Before StartRecording, this camera's textures are resized to the
 * configured resolution. Afterwards, the bleep interval, the microphone flag and the frame time of
 * the new clip's recorder are taken from the config. A second patch catches null references thrown
 * by StopRecording or OnDestroy when SafeRecorderCleanup is on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Zorro.Recorder;

namespace CW_NativeOptionsAudioVideo;

[HarmonyPatch(typeof(VideoCamera), nameof(VideoCamera.StartRecording), typeof(Clip))]
internal static class VideoCameraRecordingPatch
{
    static readonly FieldInfo BleepField = AccessTools.Field(typeof(VideoCamera), "bleepInterval");
    static readonly FieldInfo FrameTimeField = AccessTools.Field(typeof(VideoRecorder), "frameTime");

    private static void Prefix(VideoCamera __instance)
    {
        if (__instance != null)
        {
            // Passing the camera limits resizing to this camera instead of every VideoCamera in
            // the scene. ResizeVideoCameraRt leaves a camera that is already recording alone.
            CameraManager.ApplyCameraResolution(__instance);
        }
    }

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
                // Frame time is seconds per frame: 30 fps gives about 0.0333.
                FrameTimeField?.SetValue(recorder, 1f / CameraManager.GetConfiguredFps());
            }
        }
        catch (System.Exception ex)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning($"VideoCamera.StartRecording postfix: {ex.Message}");
        }
    }
}

/// <summary>
/// While SafeRecorderCleanup is on, a null reference thrown by StopRecording or OnDestroy (a camera
/// broken or dropped mid-recording) is logged and swallowed, so teardown never fails on it.
/// </summary>
[HarmonyPatch]
internal static class SafeRecorderCleanupPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // DeclaredMethod finds only methods declared on VideoCamera itself, not inherited ones.
        yield return AccessTools.DeclaredMethod(typeof(VideoCamera), nameof(VideoCamera.StopRecording));
        yield return AccessTools.DeclaredMethod(typeof(VideoCamera), "OnDestroy");
    }

    private static Exception Finalizer(Exception __exception, MethodBase __originalMethod)
    {
        // Harmony rethrows whatever the finalizer returns and suppresses the exception when it
        // returns null. A call that threw nothing passes null through unchanged.
        if (__exception is not NullReferenceException || ModConfig.SafeRecorderCleanup?.Value != true) return __exception;
        NativeOptionsAudioVideoPlugin.Log.LogWarning($"VideoCamera.{__originalMethod.Name}: referencia nula ignorada (limpieza segura).");
        return null;
    }
}
