/*
 * On the master client, after the surface handler finds no camera on a last-day quota day, spawns
 * a new camera pickup at the diving bell and reports the camera as present. This happens only when
 * the recovery option is on and broken cameras are being counted. The new camera carries a video
 * entry for the most recently modified recording, whose id is added to RecoveredVideoIds. Recovery
 * runs at most once per day number, and Reset clears both that marker and the id set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>Restore camera to bell on last day if it was lost.</summary>
    [HarmonyPatch(typeof(SurfaceNetworkHandler), "CheckIfCameraIsPresent")]
    internal static class RecoverCameraLastDayPatch
    {
        private static readonly FieldInfo CamSpawnerField = AccessTools.Field(typeof(SurfaceNetworkHandler), "m_VideoCameraSpawner");
        /// <summary>
        /// Day number of the last recovery attempt; -1 means none.
        /// </summary>
        private static int _lastRecoveredDay = -1;

        internal static readonly HashSet<Guid> RecoveredVideoIds = new HashSet<Guid>();

        internal static void Reset()
        {
            _lastRecoveredDay = -1;
            RecoveredVideoIds.Clear();
        }

        [HarmonyPostfix]
        private static void Postfix(SurfaceNetworkHandler __instance, bool includeBrokencamera, ref bool __result)
        {
            // Acts only when the vanilla check found no camera.
            if (__result || __instance == null)
                return;
            if (ModConfig.RecoverCameraLastDay == null || !ModConfig.RecoverCameraLastDay.Value)
                return;
            if (!PhotonNetwork.IsMasterClient)
                return;
            if (TimeOfDayHandler.TimeOfDay != TimeOfDay.LastDay || !includeBrokencamera)
                return;

            RoomStatsHolder stats = SurfaceNetworkHandler.RoomStats;
            if (stats == null || !stats.IsQuotaDay)
                return;
            if (_lastRecoveredDay == stats.CurrentDay)
                return;
            // Set before spawning, so a missing spawner or an exception still counts as that day's
            // attempt and is not retried.
            _lastRecoveredDay = stats.CurrentDay;

            try
            {
                PickupSpawner spawner = CamSpawnerField?.GetValue(__instance) as PickupSpawner;
                if (spawner == null || spawner.ItemToSpawn == null)
                    return;

                ItemInstanceData data = new ItemInstanceData(Guid.NewGuid());
                var recordings = RecordingsHandler.GetRecordings();
                if (recordings != null && recordings.Count > 0)
                {
                    CameraRecording best = null;
                    // The newest LastModified wins, null entries are skipped, and on a tie the
                    // first one seen is kept.
                    foreach (var kv in recordings)
                    {
                        if (kv.Value == null)
                            continue;
                        if (best == null || kv.Value.LastModified > best.LastModified)
                            best = kv.Value;
                    }
                    if (best != null)
                    {
                        // The entry links the chosen recording's video handle to the new camera's
                        // data.
                        VideoInfoEntry entry = new VideoInfoEntry
                        {
                            videoID = best.videoHandle,
                            maxTime = 90f,
                            timeLeft = 0f
                        };
                        data.AddDataEntry(entry);
                        RecoveredVideoIds.Add(best.videoHandle.id);
                    }
                }

                // Spawns 0.5 above the camera spawner by default, or 0.8 above the bell detector
                // when one exists.
                Vector3 spawnPos = spawner.transform.position + Vector3.up * 0.5f;
                DiveBellPickupDetector bell = UnityEngine.Object.FindFirstObjectByType<DiveBellPickupDetector>();
                if (bell != null)
                    spawnPos = bell.transform.position + Vector3.up * 0.8f;

                PickupHandler.CreatePickup(spawner.ItemToSpawn.id, data, spawnPos, Quaternion.identity);
                // The caller now sees a camera as present.
                __result = true;

                // Only the message text depends on RecoverCameraCountsScore; nothing here changes
                // scoring.
                string msg = ModConfig.RecoverCameraCountsScore != null && ModConfig.RecoverCameraCountsScore.Value
                    ? "Last Day Recovery: Camera returned to the diving bell!"
                    : "Last Day Recovery: Camera returned to bell (watch/save only, no score)";
                NativeOptionsAudioVideoPlugin.Log.LogInfo($"[Last Day Camera Recovery] {msg} (Dia {stats.CurrentDay})");

                if (HelmetText.Instance != null)
                    HelmetText.Instance.SetHelmetText(msg, 4.5f);
            }
            catch (Exception ex)
            {
                NativeOptionsAudioVideoPlugin.Log.LogWarning($"RecoverCameraLastDayPatch: {ex.Message}");
            }
        }
    }
}
