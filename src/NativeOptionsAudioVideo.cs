/*
 * Harmony patches that run around the game's upload, quota, money and challenge-review methods.
 * After a video plays on the upload screen, its score is shown on the helmet and in the views
 * label; a score the plugin recorded is used, or else one estimated from views. Prefixes on
 * AddQuota and AddMoney can cancel those calls for a recovered-camera video or in practice mode,
 * using one-shot flags in TrueScoreUploadVideoPatch. Two review prefixes raise a challenge's
 * running total to its saved progress before review, so a reload can't shrink it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security;
using Photon.Voice;
using Photon.Voice.Unity;
using Unity.Mathematics;
using Zorro.Core;
using Zorro.Core.Serizalization;
using Zorro.Recorder;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.Video;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Unity.Collections;
using PlayEveryWare.VideoEncoding;
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo
{
    // Tras subir el video muestra el score real junto a las vistas (casco y texto de vistas).
    [HarmonyPatch(typeof(UploadCompleteUI), nameof(UploadCompleteUI.PlayVideo))]
    static class TrueScoreUploadUiPatch
    {
        /// <summary>
        /// Resolved once; if the field isn't found this is null and the label update is skipped.
        /// </summary>
        static readonly System.Reflection.FieldInfo ViewsTextField =
            AccessTools.Field(typeof(UploadCompleteUI), "m_views");

        /// <summary>
        /// Postfix, so it runs after the game's PlayVideo has already set up the screen.
        /// </summary>
        static void Postfix(UploadCompleteUI __instance, int views)
        {
            // A config entry that is null is treated as disabled.
            if (ModConfig.ShowRealScore == null || !ModConfig.ShowRealScore.Value || __instance == null)
                return;
            try
            {
                int score = TrueScoreUploadVideoPatch.LastVideoScore;
                // A negative stored score counts as absent; without RoomStats the fallback is
                // skipped and nothing is shown.
                if (score < 0 && SurfaceNetworkHandler.RoomStats != null)
                {
                    // Sin dato del plugin: se calcula a partir de las vistas.
                    int viewsPerPoint = Math.Max(1, BigNumbers.GetScoreToViews(1f, SurfaceNetworkHandler.RoomStats.CurrentDay));
                    // Example: 1000 views with viewsPerPoint 3 gives floor(333.33) = 333 points.
                    score = Mathf.FloorToInt(views / (float)viewsPerPoint);
                }
                if (HelmetText.Instance != null && score >= 0)
                    HelmetText.Instance.SetHelmetText(
                        $"Video Real Score: {score} pts  ({BigNumbers.ViewsToString(views)} views)", 5f);
                // The cast yields null if the field holds something other than a TMP_Text, and the
                // label is then left as it was.
                var tmp = ViewsTextField?.GetValue(__instance) as TMP_Text;
                if (tmp != null && score >= 0)
                    tmp.text = $"{BigNumbers.ViewsToString(views)} ({score} Score)";
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a failure here never disrupts the upload screen.
                NativeOptionsAudioVideoPlugin.Log.LogWarning(
                    $"TrueScoreUploadUiPatch: {ex.Message}");
            }
        }
    }

    // "Practice mode": si PracticeModeNoScore está activo, el video no suma cuota.
    // Además, la cámara recuperada el último día no suma cuota; el dinero se respeta según RecoverCameraGivesMoney.

    [HarmonyPatch(typeof(RoomStatsHolder), nameof(RoomStatsHolder.AddQuota))]
    static class CountVideoQuotaPatch
    {
        /// <summary>
        /// Returning false cancels the game's AddQuota, so no quota is added.
        /// </summary>
        static bool Prefix(int quotaToAdd)
        {
            // Checked before practice mode, so this flag is consumed even when practice mode is
            // also on.
            if (TrueScoreUploadVideoPatch.LastVideoWasRecoveredNonScoring)
            {
                // Cleared at once, so only the next AddQuota call is skipped.
                TrueScoreUploadVideoPatch.LastVideoWasRecoveredNonScoring = false;
                NativeOptionsAudioVideoPlugin.Log.LogInfo(
                    $"Last-day recovered camera: omitiendo +{quotaToAdd} de cuota (solo para ver/guardar).");
                if (HelmetText.Instance != null)
                    HelmetText.Instance.SetHelmetText(
                        $"Recovered camera video: +{quotaToAdd} pts not counted (save-only)", 4f);
                return false;
            }
            // With no config entry or the option off, the original method runs as usual.
            if (ModConfig.PracticeModeNoScore == null || !ModConfig.PracticeModeNoScore.Value)
                return true;
            NativeOptionsAudioVideoPlugin.Log.LogInfo(
                $"PracticeModeNoScore=ON: ignorando +{quotaToAdd} de cuota.");
            if (HelmetText.Instance != null)
                HelmetText.Instance.SetHelmetText(
                    $"Practice mode: +{quotaToAdd} score not added to quota", 3.5f);
            return false;
        }
    }

    [HarmonyPatch(typeof(RoomStatsHolder), nameof(RoomStatsHolder.AddMoney))]
    static class RecoveredCameraMoneyPatch
    {
        /// <summary>
        /// Same one-shot pattern as the quota flag: it skips only the next AddMoney call, then
        /// resets.
        /// </summary>
        static bool Prefix(int money)
        {
            if (!TrueScoreUploadVideoPatch.LastVideoWasRecoveredNoMoney)
                return true;
            TrueScoreUploadVideoPatch.LastVideoWasRecoveredNoMoney = false;
            NativeOptionsAudioVideoPlugin.Log.LogInfo(
                $"Last-day recovered camera: omitiendo +${money} (RecoverCameraGivesMoney=OFF).");
            return false;
        }
    }

    // Antes de ReviewUploadContent: si el daño total es menor que el progreso (ProgressInt),
    // se sube al valor del progreso.
    [HarmonyPatch(typeof(NetworkJackass_4), nameof(NetworkJackass_4.ReviewUploadContent))]
    static class FixJackassDealReloadPatch
    {
        /// <summary>
        /// A by-ref accessor to the private field, so the call's result can be assigned to.
        /// </summary>
        static readonly AccessTools.FieldRef<NetworkJackass_4, float> TotalDamageRef =
            AccessTools.FieldRefAccess<NetworkJackass_4, float>("totalDamage");

        static void Prefix(NetworkJackass_4 __instance)
        {
            if (__instance == null)
                return;
            // Only raises, never lowers: totalDamage 40 with ProgressInt 55 becomes 55, while 70
            // stays 70. ProgressInt widens to float.
            if (TotalDamageRef(__instance) < __instance.ProgressInt)
                TotalDamageRef(__instance) = __instance.ProgressInt;
        }
    }

    // Mismo caso para el Long Clip: si el total de vistas es menor que el progreso, se sube al valor del progreso.
    [HarmonyPatch(typeof(NetworkLongClip_6), nameof(NetworkLongClip_6.ReviewUploadContent))]
    static class FixLongClipDealReloadPatch
    {
        static readonly AccessTools.FieldRef<NetworkLongClip_6, int> TotalViewsRef =
            AccessTools.FieldRefAccess<NetworkLongClip_6, int>("totalViews");

        static void Prefix(NetworkLongClip_6 __instance)
        {
            if (__instance == null)
                return;
            // Same rule for an int total: totalViews 120 with ProgressInt 200 becomes 200.
            if (TotalViewsRef(__instance) < __instance.ProgressInt)
                TotalViewsRef(__instance) = __instance.ProgressInt;
        }
    }
}
