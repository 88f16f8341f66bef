/*
 * Runs as a Harmony postfix on SurfaceNetworkHandler.CheckIfCameraIsPresent and acts only on the
 * master client, during the evening of a quota day. It builds a list of recordings to recover.
 * Candidates come first from video items in the persistent-objects list, then from recordings on
 * disk. Any video a player carries, that lies as a visible pickup, or that is marked extracted is
 * skipped. At most three are kept, and the day is recorded so the work happens once per day. A
 * coroutine then makes fresh camera item data for each one, tries the shop drone, and otherwise
 * spawns the cameras in a row beside the diving bell before announcing the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>
    /// Recupera hasta 3 cámaras del día anterior en el último día de cuota, cuando
    /// CheckIfCameraIsPresent se llama con includeBrokencamera=true.
    /// Recupera grabaciones huérfanas (caja persistente y disco), las ordena por prioridad y despacha
    /// hasta 3 cámaras con su filmación por el Dron de Tienda; si no es posible, las spawnea en la campana.
    /// </summary>
    [HarmonyPatch(typeof(SurfaceNetworkHandler), nameof(SurfaceNetworkHandler.CheckIfCameraIsPresent))]
    internal static class RecoverCameraLastDayPatch
    {
        /// <summary>
        /// Records a video as extracted so both candidate loops in Postfix skip it; an empty Guid
        /// is ignored and never enters the set.
        /// </summary>
        internal static void MarkVideoExtracted(Guid videoId)
        {
            if (videoId != Guid.Empty)
                ExtractedVideoIds.Add(videoId);
        }

        /// <summary>
        /// Clears the per-day guard and both ID sets, so the next quota evening can recover again
        /// and previously extracted videos are no longer skipped.
        /// </summary>
        internal static void Reset()
        {
            _lastRecoveredDay = -1;
            RecoveredVideoIds.Clear();
            ExtractedVideoIds.Clear();
        }

        /// <summary>
        /// Upper bound on cameras per recovery: it stops the disk loop and trims the combined list,
        /// so the coroutine never receives more than three.
        /// </summary>
        private const int RecoveryBatch = 3;

        /// <summary>
        /// Reflection accessors for private game fields: the camera spawner supplies the camera
        /// item id, the bell's itemSpawns gives the fallback anchor, the persistent list is read
        /// and pruned, and the pickup list with each pickup's instance data is read to find videos
        /// already lying in the world.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CamSpawnerField =
            AccessTools.Field(typeof(SurfaceNetworkHandler), "m_VideoCameraSpawner");

        private static readonly AccessTools.FieldRef<DivingBell, Transform> BellItemSpawnsRef =
            AccessTools.FieldRefAccess<DivingBell, Transform>("itemSpawns");

        private static readonly AccessTools.FieldRef<PersistentObjectsHolder, List<PersistentObjectInfo>> PersistentListRef =
            AccessTools.FieldRefAccess<PersistentObjectsHolder, List<PersistentObjectInfo>>("m_PersistentObjects");

        private static readonly AccessTools.FieldRef<PickupHandler, List<Pickup>> PickupsListRef =
            AccessTools.FieldRefAccess<PickupHandler, List<Pickup>>("m_pickup");

        private static readonly AccessTools.FieldRef<Pickup, ItemInstanceData> PickupDataRef =
            AccessTools.FieldRefAccess<Pickup, ItemInstanceData>("instanceData");

        /// <summary>
        /// Day number of the last recovery that started; -1 means none, and Postfix returns early
        /// while it equals RoomStats.CurrentDay.
        /// </summary>
        private static int _lastRecoveredDay = -1;

        /// <summary>
        /// IDs of every video handed to the spawn coroutine; this file only adds to it, and Reset
        /// clears it.
        /// </summary>
        internal static readonly HashSet<Guid> RecoveredVideoIds = new HashSet<Guid>();

        /// <summary>Cintas extraídas en esta sesión. No rescatar ni respawnear.</summary>
        internal static readonly HashSet<Guid> ExtractedVideoIds = new HashSet<Guid>();

        /// <summary>
        /// One recording chosen for recovery: TimeLeft always lies within 0..MaxTime, and
        /// LastModified is the sort key when more than three are found.
        /// </summary>
        private struct CameraRecoveryCandidate
        {
            public VideoHandle VideoId;
            public float TimeLeft;
            public float MaxTime;
            public DateTime LastModified;
            /// <summary>The persistent-list entry of a tape from the box; default for a disk recording.</summary>
            public PersistentObjectInfo Stored;
        }

        /// <summary>
        /// Leaves the original result untouched unless a recovery actually starts, in which case
        /// __result is forced to true.
        /// </summary>
        private static void Postfix(SurfaceNetworkHandler __instance, bool includeBrokencamera, ref bool __result)
        {
            if (__instance == null)
                return;
            if (ModConfig.RecoverCameraLastDay == null || !ModConfig.RecoverCameraLastDay.Value)
                return;
            if (!PhotonNetwork.IsMasterClient)
                return;
            // Solo al atardecer y en la llamada con includeBrokencamera=true.
            if (TimeOfDayHandler.TimeOfDay != TimeOfDay.Evening || !includeBrokencamera)
                return;

            RoomStatsHolder roomStats = SurfaceNetworkHandler.RoomStats;
            if (roomStats == null || !roomStats.IsQuotaDay)
                return;
            // Once per day: a second includeBrokencamera call on the same evening does nothing.
            if (_lastRecoveredDay == roomStats.CurrentDay)
                return;

            try
            {
                // The spawner's ItemToSpawn supplies the byte id used for every recovered camera;
                // without it nothing can be spawned, so recovery is abandoned and the day stays
                // unmarked.
                PickupSpawner camSpawner = CamSpawnerField?.GetValue(__instance) as PickupSpawner;
                if (camSpawner == null || camSpawner.ItemToSpawn == null)
                    return;

                // Seeded with videos that players carry or that lie as pickups, so those are never
                // duplicated. The same set also catches duplicates between the two sources,
                // because Add returns false for an ID already present.
                HashSet<Guid> exclude = new HashSet<Guid>(CollectSurfaceCameraVideoIds());
                List<CameraRecoveryCandidate> candidates = new List<CameraRecoveryCandidate>(RecoveryBatch);

                // 1) Caja persistente. Solo cintas con grabación y clips.
                // 2) Grabaciones en disco, las más recientes primero.
                PersistentObjectsHolder holder = RetrievableSingleton<PersistentObjectsHolder>.Instance;
                List<PersistentObjectInfo> persistent = holder != null ? PersistentListRef(holder) : null;
                if (persistent != null && persistent.Count > 0)
                {
                    // Walks backwards, the latest stored entries first. This loop has no batch cap,
                    // so it may collect more than three candidates; their entries leave the list
                    // only when the coroutine spawns their cameras.
                    for (int i = persistent.Count - 1; i >= 0; i--)
                    {
                        PersistentObjectInfo stored = persistent[i];
                        if (stored.Item == null || stored.Item.itemType != Item.ItemType.Video)
                            continue;
                        if (stored.InstanceData == null
                            || !stored.InstanceData.TryGetEntry(out VideoInfoEntry entry)
                            || entry == null)
                            continue;
                        if (entry.videoID.id == Guid.Empty)
                            continue;
                        if (ExtractedVideoIds.Contains(entry.videoID.id))
                            continue; // ya extraída — no es huérfana
                        // Add both rejects IDs already in the world and reserves this one, so the
                        // disk pass skips it.
                        if (!exclude.Add(entry.videoID.id))
                            continue;
                        if (!RecordingsHandler.TryGetRecording(entry.videoID, out CameraRecording rec)
                            || rec == null || rec.ClipCount <= 0)
                            continue;

                        // Falls back to 90 when the stored maximum is 1 or less, then clamps the
                        // remaining time into range. For example, maxTime 0 and timeLeft -5 give
                        // 90 and 0, while maxTime 60 and timeLeft 75 give 60 and 60.
                        float maxTime = entry.maxTime > 1f ? entry.maxTime : 90f;
                        float timeLeft = Mathf.Clamp(entry.timeLeft, 0f, maxTime);
                        candidates.Add(new CameraRecoveryCandidate
                        {
                            VideoId = entry.videoID,
                            TimeLeft = timeLeft,
                            MaxTime = maxTime,
                            LastModified = rec.LastModified,
                            Stored = stored
                        });
                    }
                }

                // Disk pass: the pool holds recordings with at least one clip and a non-empty ID
                // that are neither extracted nor already excluded.
                IDictionary<VideoHandle, CameraRecording> allRecordings = RecordingsHandler.GetRecordings();
                if (allRecordings != null && allRecordings.Count > 0)
                {
                    List<CameraRecording> pool = new List<CameraRecording>(allRecordings.Count);
                    foreach (var kv in allRecordings)
                    {
                        CameraRecording rec = kv.Value;
                        if (rec == null || rec.ClipCount <= 0 || rec.videoHandle.id == Guid.Empty)
                            continue;
                        if (ExtractedVideoIds.Contains(rec.videoHandle.id))
                            continue;
                        if (exclude.Contains(rec.videoHandle.id))
                            continue;
                        pool.Add(rec);
                    }

                    // Newest first, so any free slots go to the most recently modified recordings.
                    // The loop stops once three candidates exist, counting those from the
                    // persistent pass.
                    pool.Sort((a, b) => b.LastModified.CompareTo(a.LastModified));
                    for (int i = 0; i < pool.Count && candidates.Count < RecoveryBatch; i++)
                    {
                        CameraRecording rec = pool[i];
                        if (!exclude.Add(rec.videoHandle.id))
                            continue;
                        // Disk recordings carry no film counter, so remaining film is estimated
                        // from clip count against a maximum of 90: 1 clip gives 80, 3 clips give
                        // 60, and 9 or more clips hit the floor of 10.
                        candidates.Add(new CameraRecoveryCandidate
                        {
                            VideoId = rec.videoHandle,
                            TimeLeft = Mathf.Clamp(90f - rec.ClipCount * 10f, 10f, 82f),
                            MaxTime = 90f,
                            LastModified = rec.LastModified
                        });
                    }
                }

                if (candidates.Count == 0)
                    return;

                // Only the persistent pass can overflow the batch; the newest three by
                // LastModified are kept and the rest are dropped.
                if (candidates.Count > RecoveryBatch)
                {
                    candidates.Sort((a, b) => b.LastModified.CompareTo(a.LastModified));
                    candidates.RemoveRange(RecoveryBatch, candidates.Count - RecoveryBatch);
                }

                // The day is marked and the IDs recorded before the coroutine starts, so later
                // calls this evening return early even though spawning is delayed.
                _lastRecoveredDay = roomStats.CurrentDay;
                for (int i = 0; i < candidates.Count; i++)
                    RecoveredVideoIds.Add(candidates[i].VideoId.id);
                __result = true;
                // The candidate list is handed over and only read from then on. The coroutine runs
                // on the handler's MonoBehaviour, so it stops if that object is destroyed or
                // disabled.
                __instance.StartCoroutine(SpawnRecoveredCamerasRoutine(camSpawner.ItemToSpawn.id, candidates, roomStats.CurrentDay));
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings; if the exception comes before the day is
                // marked, a later call the same evening may try again.
                NativeOptionsAudioVideoPlugin.Log.LogWarning($"RecoverCameraLastDayPatch: {ex.Message}");
            }
        }

        /// <summary>
        /// Gathers video IDs from every player's inventory through GlobalPlayerData and from the
        /// video pickups in PickupHandler's list, ignoring empty IDs.
        /// </summary>
        private static HashSet<Guid> CollectSurfaceCameraVideoIds()
        {
            HashSet<Guid> ids = new HashSet<Guid>();
            try
            {
                if (PhotonNetwork.PlayerList != null)
                {
                    foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
                    {
                        if (player == null || !GlobalPlayerData.TryGetPlayerData(player, out var data) || data == null || data.inventory == null)
                            continue;

                        var items = data.inventory.GetItems();
                        if (items == null)
                            continue;

                        for (int i = 0; i < items.Count; i++)
                        {
                            ItemDescriptor desc = items[i];
                            if (desc.item == null || desc.item.itemType != Item.ItemType.Video || desc.data == null)
                                continue;
                            if (!desc.data.TryGetEntry(out VideoInfoEntry entry) || entry == null)
                                continue;
                            if (entry.videoID.id != Guid.Empty)
                                ids.Add(entry.videoID.id);
                        }
                    }
                }

                PickupHandler ph = Zorro.Core.Singleton<PickupHandler>.Instance;
                List<Pickup> visible = ph != null ? PickupsListRef(ph) : null;
                if (visible != null)
                {
                    for (int i = 0; i < visible.Count; i++)
                    {
                        Pickup pickup = visible[i];
                        if (pickup == null || pickup.itemInstance == null || pickup.itemInstance.item == null || pickup.itemInstance.item.itemType != Item.ItemType.Video)
                            continue;
                        ItemInstanceData data = PickupDataRef(pickup);
                        if (data != null && data.TryGetEntry(out VideoInfoEntry entry) && entry != null && entry.videoID.id != Guid.Empty)
                            ids.Add(entry.videoID.id);
                    }
                }
            }
            catch
            {
                // Prioriza no gastar grabaciones; si algo falla, seguimos con el pool general.
            }

            // On any exception the IDs gathered up to that point are still returned, so the caller
            // proceeds with a partial exclusion set.
            return ids;
        }

        /// <summary>
        /// Builds camera item data for each candidate, tries the shop drone, falls back to the
        /// diving bell, then announces the result; day is only used in the log line.
        /// </summary>
        private static IEnumerator SpawnRecoveredCamerasRoutine(byte cameraItemId, List<CameraRecoveryCandidate> candidates, int day)
        {
            // Polls every 0.25 s for up to 2.5 s (ten checks) until a shop exists and the surface
            // lobby is active, then waits a further 0.55 s either way. If neither condition is met
            // in time, it still goes on to the checks below.
            for (float wait = 0f; wait < 2.5f; wait += 0.25f)
            {
                if (ShopHandler.Instance != null && LobbyHelper.IsInSurfaceLobby())
                    break;
                yield return new WaitForSeconds(0.25f);
            }

            yield return new WaitForSeconds(0.55f);
            // Aborts if master status was lost or the lobby changed during the wait, so item
            // creation stays with the master client.
            // The tapes then stay in the persistent list and the day is freed for another try.
            if (!PhotonNetwork.IsMasterClient || !LobbyHelper.IsInSurfaceLobby())
            {
                _lastRecoveredDay = -1;
                for (int i = 0; i < candidates.Count; i++)
                    RecoveredVideoIds.Remove(candidates[i].VideoId.id);
                yield break;
            }

            // Only the tapes whose cameras come back now leave the persistent list.
            PersistentObjectsHolder holder = RetrievableSingleton<PersistentObjectsHolder>.Instance;
            List<PersistentObjectInfo> persistent = holder != null ? PersistentListRef(holder) : null;
            for (int i = 0; i < candidates.Count; i++)
                if (persistent != null && candidates[i].Stored.Item != null)
                    persistent.Remove(candidates[i].Stored);

            int batch = candidates.Count;
            List<ItemInstanceData> payloads = new List<ItemInstanceData>(batch);
            byte[] itemIds = new byte[batch];

            for (int i = 0; i < batch; i++)
            {
                CameraRecoveryCandidate candidate = candidates[i];
                // Each camera gets a new instance Guid, while its VideoInfoEntry points at the
                // recovered recording with the candidate's film values and recording off. SetDirty
                // flags the entry as changed after it is added.
                ItemInstanceData data = new ItemInstanceData(Guid.NewGuid());
                VideoInfoEntry entry = new VideoInfoEntry
                {
                    videoID = candidate.VideoId,
                    maxTime = candidate.MaxTime,
                    timeLeft = candidate.TimeLeft,
                    isRecording = false
                };
                data.AddDataEntry(entry);
                entry.SetDirty();
                payloads.Add(data);
                itemIds[i] = cameraItemId;
            }

            bool dispatched = false;
            try
            {
                if (ShopHandler.Instance != null)
                {
                    // Every payload is queued under the same camera item id before the dispatch
                    // call, which receives one id per camera.
                    for (int i = 0; i < payloads.Count; i++)
                        LobbyDroneRescue.EnqueueDroneItemData(cameraItemId, payloads[i]);

                    dispatched = LobbyDroneRescue.TryDispatchDrone(itemIds);
                    if (dispatched)
                    {
                        for (int i = 0; i < batch; i++)
                        {
                            CameraRecoveryCandidate candidate = candidates[i];
                            NativeOptionsAudioVideoPlugin.Log.LogInfo($"[Last Day Camera Recovery] Camara {i + 1}/{batch} despachada por Dron de Tienda | videoID={candidate.VideoId.id} | filmLeft={candidate.TimeLeft:0.0}/{candidate.MaxTime:0.0}");
                        }
                    }
                    else
                    {
                        // On a refused dispatch the same number of entries is dequeued, undoing
                        // the queueing before the bell fallback.
                        for (int i = 0; i < payloads.Count; i++)
                            LobbyDroneRescue.TryDequeueRescuedData(cameraItemId, out _);
                    }
                }
            }
            catch (Exception ex)
            {
                NativeOptionsAudioVideoPlugin.Log.LogWarning($"RecoverCameraLastDay Drone dispatch: {ex.Message}");
                // An exception anywhere in the drone path falls through to the bell spawn.
                dispatched = false;
            }

            int spawned = dispatched ? batch : 0;
            if (!dispatched)
            {
                // Spawn origin, in order of preference: 0.75 above the bell's itemSpawns
                // transform, 1.2 above the bell itself, 0.55 above the camera spawner, or a fixed
                // point at height 1.8. The row axis follows the chosen transform's right vector,
                // or world right.
                DivingBell bell = UnityEngine.Object.FindFirstObjectByType<DivingBell>(FindObjectsInactive.Include);
                Transform anchor = bell != null ? BellItemSpawnsRef(bell) : null;
                Vector3 baseSpawnPos;
                Vector3 lineAxis;
                if (anchor != null)
                {
                    baseSpawnPos = anchor.position + Vector3.up * 0.75f;
                    lineAxis = anchor.right;
                }
                else if (bell != null)
                {
                    baseSpawnPos = bell.transform.position + Vector3.up * 1.2f;
                    lineAxis = bell.transform.right;
                }
                else
                {
                    PickupSpawner fallbackSpawner = SurfaceNetworkHandler.Instance != null ? CamSpawnerField?.GetValue(SurfaceNetworkHandler.Instance) as PickupSpawner : null;
                    baseSpawnPos = fallbackSpawner != null ? fallbackSpawner.transform.position + Vector3.up * 0.55f : new Vector3(0f, 1.8f, 0f);
                    lineAxis = Vector3.right;
                }

                // The axis is flattened to horizontal; if that leaves almost nothing, as when the
                // right vector points straight up or down, world right is used instead.
                lineAxis.y = 0f;
                if (lineAxis.sqrMagnitude < 0.001f)
                    lineAxis = Vector3.right;
                lineAxis.Normalize();

                for (int i = 0; i < batch; i++)
                {
                    // Each camera is spawned in its own try, so one failure is logged and the rest
                    // still appear; spawned counts only successes.
                    try
                    {
                        // Cameras sit 0.36 apart, centred on the origin, and each is raised 0.12
                        // more than the last. For three, lateral offsets are -0.36, 0 and 0.36 at
                        // heights 0, 0.12 and 0.24; for two, they are -0.18 and 0.18.
                        float lateral = batch == 1 ? 0f : (i - (batch - 1) * 0.5f) * 0.36f;
                        Vector3 spawnPos = baseSpawnPos + lineAxis * lateral + Vector3.up * (i * 0.12f);
                        Pickup pickup = PickupHandler.CreatePickup(cameraItemId, payloads[i], spawnPos, Quaternion.identity);
                        if (pickup != null && pickup.Rigidbody != null)
                        {
                            // Pins the body to the computed spot and clears its velocities so it
                            // rests where placed.
                            pickup.Rigidbody.position = spawnPos;
                            pickup.Rigidbody.linearVelocity = Vector3.zero;
                            pickup.Rigidbody.angularVelocity = Vector3.zero;
                        }

                        spawned++;
                        NativeOptionsAudioVideoPlugin.Log.LogInfo($"[Last Day Camera Recovery] Camara {i + 1}/{batch} spawneada en campana {spawnPos} | videoID={candidates[i].VideoId.id}");
                    }
                    catch (Exception ex)
                    {
                        NativeOptionsAudioVideoPlugin.Log.LogWarning($"SpawnRecoveredCamerasRoutine[{i}]: {ex.Message}");
                    }
                }
            }

            // Nothing is announced when no camera arrived. The note only reports the score and
            // money settings; this routine does not apply them.
            if (spawned > 0)
            {
                bool countsScore = ModConfig.RecoverCameraCountsScore != null && ModConfig.RecoverCameraCountsScore.Value;
                bool givesMoney = ModConfig.RecoverCameraGivesMoney != null && ModConfig.RecoverCameraGivesMoney.Value;
                string camWord = spawned == 1 ? "1 camera" : $"{spawned} cameras";
                string source = dispatched ? "delivery drone crate" : "diving bell";
                string bonusNote = countsScore
                    ? (givesMoney ? "counts score + money" : "counts score, no money")
                    : (givesMoney ? "no score, gives money" : "watch/save only, no score/money");
                string msg = $"Last Day Recovery: {camWord} arriving by {source} ({bonusNote})";
                NativeOptionsAudioVideoPlugin.Log.LogInfo($"[Last Day Camera Recovery] {msg} (Dia {day})");
                if (HelmetText.Instance != null)
                    HelmetText.Instance.SetHelmetText(msg, 5.5f);
            }
        }
    }
}
