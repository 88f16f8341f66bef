/*
 * Harmony patches that show raw scores next to views and can stop video scores from being added to
 * the quota. When ShowRealScore is on, the UI_Views postfix rewrites the quota HUD as views plus
 * raw score, caching the last values so it redraws only on change. The prefix on
 * UploadCompleteState.PlayVideo stores the clip's score and a flag for recovered, non-scoring
 * camera videos in static fields. The upload UI postfix then reads that score.
 * CountVideoQuotaPatch reads and clears the flag on the next AddQuota call, and can also block the
 * addition through the practice-mode setting.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo
{
    [HarmonyPatch(typeof(UI_Views), nameof(UI_Views.Update))]
    internal static class TrueScoreUiViewsPatch
    {
        /// <summary>
        /// True while this patch owns the HUD text; clearing it when the feature is off forces a
        /// full redraw once the feature is turned back on.
        /// </summary>
        private static bool _lastEnabled;
        private static string _lastFormattedText;

        private static readonly AccessTools.FieldRef<UI_Views, TMP_Text> TextRef =
            AccessTools.FieldRefAccess<UI_Views, TMP_Text>("text");

        private static readonly AccessTools.FieldRef<UI_Views, string> ViewsLabelRef =
            AccessTools.FieldRefAccess<UI_Views, string>("m_ViewsText");

        /// <summary>
        /// A value of -1 means nothing is cached yet; the cache check also requires _lastEnabled,
        /// so _lastTarget can keep a stale value while the feature is off.
        /// </summary>
        private static int _lastQuota = -1;
        private static int _lastTarget = -1;

        private static void Postfix(UI_Views __instance)
        {
            if (__instance == null || SurfaceNetworkHandler.RoomStats == null)
            {
                return;
            }

            // Feature apagado -> reiniciar estado si todavía estábamos sobrescribiendo
            if (ModConfig.ShowRealScore == null || !ModConfig.ShowRealScore.Value)
            {
                if (_lastEnabled)
                {
                    _lastEnabled = false;
                    _lastQuota = -1;
                    _lastFormattedText = null;
                }
                return;
            }

            TMP_Text tmp = TextRef.Invoke(__instance);
            if (tmp == null)
            {
                return;
            }

            int rawQuota = SurfaceNetworkHandler.RoomStats.CurrentQuota;
            int rawTarget = SurfaceNetworkHandler.RoomStats.QuotaToReach;

            // Si el juego no ha cambiado datos y ya tenemos nuestro texto, no regenerar.
            if (_lastEnabled && _lastQuota == rawQuota && _lastTarget == rawTarget &&
                ReferenceEquals(tmp.text, _lastFormattedText))
            {
                return;
            }

            _lastEnabled = true;
            _lastQuota = rawQuota;
            _lastTarget = rawTarget;

            // The day comes from GameAPI here, while the fallback in the upload patch uses
            // RoomStats.CurrentDay.
            int day = GameAPI.CurrentDay;
            int trueViews = BigNumbers.GetScoreToViews(rawQuota, day);
            int trueTarget = BigNumbers.GetScoreToViews(rawTarget, day);
            // Falls back to "Views" when the game's label field is null.
            string viewsLabel = ViewsLabelRef.Invoke(__instance) ?? "Views";

            // Usamos SIEMPRE el número absoluto de cuota (rawQuota) y no Math.Abs:
            // cuando se vuelve negativa debe verse el negativo real.
            _lastFormattedText = string.Format(
                "{0}/{1} {2} ({3}/{4} Score)",
                BigNumbers.ViewsToString(trueViews),
                BigNumbers.ViewsToString(trueTarget),
                viewsLabel,
                rawQuota,
                rawTarget);
            tmp.text = _lastFormattedText;
        }
    }

    [HarmonyPatch(typeof(UploadCompleteState), nameof(UploadCompleteState.PlayVideo))]
    internal static class TrueScoreUploadVideoPatch
    {
        internal static bool LastVideoWasRecoveredNonScoring;
        /// <summary>
        /// Holds -1 until the first PlayVideo call, then keeps the most recent score; no shown code
        /// resets it.
        /// </summary>
        internal static int LastVideoScore = -1;

        /// <summary>
        /// Runs on every PlayVideo whatever the settings, so LastVideoScore is always the clip
        /// currently being played.
        /// </summary>
        private static void Prefix(CameraRecording recording, int score)
        {
            LastVideoScore = score;
            // The flag is true only if the recording exists, its id is in RecoveredVideoIds, and
            // RecoverCameraCountsScore is either unset or off.
            LastVideoWasRecoveredNonScoring =
                recording != null &&
                RecoverCameraLastDayPatch.RecoveredVideoIds.Contains(recording.videoHandle.id) &&
                (ModConfig.RecoverCameraCountsScore == null || !ModConfig.RecoverCameraCountsScore.Value);
        }
    }

    [HarmonyPatch(typeof(UploadCompleteUI), nameof(UploadCompleteUI.PlayVideo))]
    internal static class TrueScoreUploadUiPatch
    {
        private static readonly System.Reflection.FieldInfo ViewsTextField =
            AccessTools.Field(typeof(UploadCompleteUI), "m_views");

        private static void Postfix(UploadCompleteUI __instance, int views)
        {
            if (ModConfig.ShowRealScore == null || !ModConfig.ShowRealScore.Value || __instance == null)
            {
                return;
            }
            try
            {
                int realScore = TrueScoreUploadVideoPatch.LastVideoScore;
                // With no recorded score, it estimates the score as views divided by the views for
                // one point, with a divisor of at least 1 so it never divides by zero. For
                // example, 5000 views at 100 per point gives 50.
                if (realScore < 0 && SurfaceNetworkHandler.RoomStats != null)
                {
                    int denom = System.Math.Max(1,
                        BigNumbers.GetScoreToViews(1f, SurfaceNetworkHandler.RoomStats.CurrentDay));
                    realScore = Mathf.FloorToInt(views / (float)denom);
                }

                // A negative score skips both the helmet message and the label update.
                if (HelmetText.Instance != null && realScore >= 0)
                {
                    HelmetText.Instance.SetHelmetText(
                        $"Video Real Score: {realScore} pts  ({BigNumbers.ViewsToString(views)} views)", 5f);
                }

                // ViewsTextField is null when the field cannot be found, so the null-conditional
                // access and type pattern skip the label instead of throwing.
                if (ViewsTextField?.GetValue(__instance) is TMP_Text tmp && realScore >= 0)
                {
                    tmp.text = $"{BigNumbers.ViewsToString(views)} ({realScore} Score)";
                }
            }
            catch (System.Exception ex)
            {
                NativeOptionsAudioVideoPlugin.Log.LogWarning("TrueScoreUploadUiPatch: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Ignora AddQuota para vídeos de cámara recuperada que no puntúan y, con
    /// ModConfig.PracticeModeNoScore activo, para cualquier cuota.
    /// </summary>
    [HarmonyPatch(typeof(SurfaceNetworkHandler), "AddQuota")]
    internal static class CountVideoQuotaPatch
    {
        /// <summary>
        /// Returning false skips the original AddQuota. The recovered-video flag is cleared when
        /// used, so it blocks one call only, while practice mode blocks every call for as long as
        /// the setting is on.
        /// </summary>
        private static bool Prefix(int quota)
        {
            if (TrueScoreUploadVideoPatch.LastVideoWasRecoveredNonScoring)
            {
                TrueScoreUploadVideoPatch.LastVideoWasRecoveredNonScoring = false;
                NativeOptionsAudioVideoPlugin.Log.LogInfo(
                    $"Last-day recovered camera: omitiendo +{quota} de cuota (solo para ver/guardar).");
                if (HelmetText.Instance != null)
                {
                    HelmetText.Instance.SetHelmetText(
                        $"Recovered camera video: +{quota} pts not counted (save-only)", 4f);
                }
                return false;
            }

            if (ModConfig.PracticeModeNoScore != null && ModConfig.PracticeModeNoScore.Value)
            {
                NativeOptionsAudioVideoPlugin.Log.LogInfo($"PracticeModeNoScore=ON: ignorando +{quota} de cuota.");
                if (HelmetText.Instance != null)
                {
                    HelmetText.Instance.SetHelmetText($"Practice mode: +{quota} score not added to quota", 3.5f);
                }
                return false;
            }
            return true;
        }
    }
}
