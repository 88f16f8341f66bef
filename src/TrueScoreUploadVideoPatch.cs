/*
 * Before the upload-complete screen plays a video, this records the video's score and marks the
 * recording as extracted. It also flags whether the recording was recovered footage that should
 * not count toward score or pay money.
 */
using HarmonyLib;
using UnityEngine;
using Video;

namespace CW_NativeOptionsAudioVideo;

[HarmonyPatch(typeof(UploadCompleteState), nameof(UploadCompleteState.PlayVideo))]
internal static class TrueScoreUploadVideoPatch
{
    internal static int LastVideoScore = -1;
    internal static bool LastVideoWasRecoveredNonScoring;
    internal static bool LastVideoWasRecoveredNoMoney;

    private static void Prefix(CameraRecording recording, int score)
    {
        LastVideoScore = score;
        bool isRecovered = recording != null &&
                           RecoverCameraLastDayPatch.RecoveredVideoIds.Contains(recording.videoHandle.id);
        if (recording != null)
            RecoverCameraLastDayPatch.MarkVideoExtracted(recording.videoHandle.id);

        // A missing config entry counts as off, so recovered footage is treated as non-scoring and
        // unpaid unless the option is explicitly enabled.
        LastVideoWasRecoveredNonScoring = isRecovered &&
            (ModConfig.RecoverCameraCountsScore == null || !ModConfig.RecoverCameraCountsScore.Value);
        LastVideoWasRecoveredNoMoney = isRecovered &&
            (ModConfig.RecoverCameraGivesMoney == null || !ModConfig.RecoverCameraGivesMoney.Value);
    }
}
