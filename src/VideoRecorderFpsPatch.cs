/*
 * Forces the configured capture settings into the game's recording pipeline. This covers the
 * recorder's frame time at Start, the encoder constructor's framerate argument, the chroma sizes
 * of every new YUV triplet and the fields of each encoder config. All values come from
 * CameraManager, so the recorder and the encoder use the same FPS.
 */
using System.Reflection;
using HarmonyLib;
using Zorro.Recorder;

namespace CW_NativeOptionsAudioVideo;

[HarmonyPatch(typeof(VideoRecorder), "Start")]
internal static class VideoRecorderFpsPatch
{
    static readonly FieldInfo FrameTimeField = AccessTools.Field(typeof(VideoRecorder), "frameTime");

    private static void Postfix(VideoRecorder __instance)
    {
        if (__instance == null)
        {
            return;
        }

        byte fps = CameraManager.GetConfiguredFps();
        FrameTimeField?.SetValue(__instance, 1f / fps);
    }
}

[HarmonyPatch(typeof(LibVEEncoder), MethodType.Constructor, typeof(RecordingSession), typeof(byte), typeof(bool))]
internal static class LibVeEncoderFpsPatch
{
    private static void Prefix(ref byte framerate)
    {
        // The framerate passed in is discarded and replaced by the configured value, clamped to
        // 15–60.
        framerate = CameraManager.GetConfiguredFps();
    }
}

[HarmonyPatch(typeof(YuvTextureTriplet), MethodType.Constructor, typeof(int), typeof(int))]
internal static class YuvTextureTripletChromaFixPatch
{
    private static void Postfix(YuvTextureTriplet __instance, int textureWidth, int textureHeight)
    {
        CameraManager.EnsureChromaSize(__instance, textureWidth, textureHeight);
    }
}

[HarmonyPatch(typeof(LibVEInitializer), "GetNewVeConfig")]
internal static class LibVeConfigFpsPatch
{
    private static void Postfix(ref PlayEveryWare.VideoEncoding.ve_config __result)
    {
        CameraManager.ApplyVeConfig(ref __result);
    }
}
