/*
 * Lets players tune the in-game camera's capture size, frame rate and encoder quality, and decides
 * where raw clips and saved videos go. The config values are read through GetConfiguredFps,
 * GetConfiguredResolution and ApplyVeConfig, and Harmony patches push them into the recorder, the
 * encoder constructor, the encoder config and the YUV texture triplets, so all of these stay in
 * step. Clip folders are managed by moving finished clip folders into a sibling TempClips_Kept
 * folder, pruning that folder to five clips and 500 MB, and deleting the rest on a background
 * task. The save patch copies the recording under a readable name and records the folder and file
 * for a short window. The next Modal.Show call reads that record and rewrites the save message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using PlayEveryWare.VideoEncoding;
using UnityEngine;
using Zorro.Core;
using Zorro.Recorder;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>
    /// Camera quality, FPS, resolution and video folder management.
    /// </summary>
    internal static class CameraManager
    {
        // ------------------------------------------------------------------
        //  Advertencia para ajustes altos de cámara.
        //
        //  En MULTIJUGADOR los clips con ajustes altos generan archivos muy
        //  grandes, así que avisamos al usuario desde el menú de ajustes.
        // ------------------------------------------------------------------
        private static bool _mpHighQualityWarnShown;

        /// <summary>
        /// Si el usuario TIENE ajustes "pesados" (720p/960p o calidad Alta/Ultra
        /// o FPS &gt; 35) y el SettingsMenu está visible, le mostramos un Modal de
        /// advertencia. Sólo se muestra una vez hasta que los ajustes vuelvan a
        /// ser ligeros.
        /// </summary>
        public static void CheckMultiplayerHighQualityWarning()
        {
            // Unset config entries count as light: resolution index 0, quality 0 and 24 FPS.
            int res = ModConfig.CameraResolution?.Value ?? 0;
            int qual = ModConfig.CameraQuality?.Value ?? 0;
            int fps = ModConfig.CameraFps?.Value ?? 24;

            // The resolution is compared as a preset index, so index 3 means 720 in
            // ResolutionPresets. Quality 2 is the 1800 kbps case in ApplyVeConfig. For example,
            // index 2, quality 1 and 30 FPS is not heavy, but 36 FPS alone is.
            bool heavy = res >= 3 || qual >= 2 || fps > 35; // 720p+ | Alta+ | >35fps
            // Going back to light settings clears the flag, so moving to heavy settings again
            // later shows the warning once more.
            if (!heavy) { _mpHighQualityWarnShown = false; return; }
            if (_mpHighQualityWarnShown) return;

            var menu = Zorro.Core.Singleton<SettingsMenu>.Instance;
            // While no settings menu is visible, the method returns without setting the flag, so a
            // later call made while the menu is open can still show the warning.
            if (menu == null || !menu.isActiveAndEnabled || !menu.gameObject.activeInHierarchy)
                return;

            // The flag is set before the modal is built, so a failure inside the try block is
            // logged once and not retried on every call.
            _mpHighQualityWarnShown = true;
            try
            {
                string title = ModLocale.Pick("Multiplayer Recording Warning", "Aviso de grabación en Multijugador", "Предупреждение для мультиплеера");
                string body = ModLocale.Pick(
                    "High camera settings (720p/960p, High/Ultra bitrate, or >35 FPS) work great in SOLO!\n\n" +
                    "In MULTIPLAYER, clips become very large (15–40 MB) and can exceed Content Warning's fixed 60-second transfer timeout, causing 'Extraction Failed' or a blank CD.\n\n" +
                    "Recommended for Multiplayer: 512p–640p, 24–30 FPS, Balanced (800 kbps) — and avoid changing resolution mid-dive.",
                    "¡Los ajustes altos de cámara (720p/960p, calidad Alta/Ultra o >35 FPS) funcionan perfecto en SOLITARIO!\n\n" +
                    "En MULTIJUGADOR los clips pesan demasiado (15–40 MB) y pueden superar el límite fijo de 60 segundos del juego al enviarse, provocando 'Error al extraer' o un CD vacío en la TV.\n\n" +
                    "Recomendado para Multijugador: 512p–640p, 24–30 FPS, Equilibrada (800 kbps), y no cambiar la resolución a mitad de una inmersión.",
                    "Высокие настройки камеры (720p/960p, Высокое/Ультра или >35 FPS) отлично работают в СОЛО!\n\n" +
                    "В МУЛЬТИПЛЕЕРЕ клипы становятся слишком большими (15–40 МБ) и могут не успеть передаться за встроенный таймаут игры 60 секунд, вызывая ошибку извлечения или пустой диск.\n\n" +
                    "Для мультиплеера рекомендуется: 512p–640p, 24–30 FPS, Сбалансир. (800 кбит/с), и не менять разрешение посреди вылазки.");
                string ok = ModLocale.Pick("ACCEPT", "ACEPTAR", "ПРИНЯТЬ");
                // This call also runs the SaveVideoModalTextPatch prefix, which only changes the
                // body when a video was saved in the last 1.5 seconds.
                Modal.Show(
                    title,
                    body,
                    new[] { new ModalOption(ok, null) },
                    null);
            }
            catch (Exception ex) { NativeOptionsAudioVideoPlugin.Log.LogWarning("CheckMultiplayerHighQualityWarning: " + ex.Message); }
        }

        /// <summary>
        /// Each value is used as both width and height of the square capture and output textures.
        /// ModConfig.CameraResolution stores an index into this array.
        /// </summary>
        private static readonly int[] ResolutionPresets = { 420, 512, 640, 720, 960 };

        // Reflexión cacheada sobre las constantes de grabación y la VideoCamera.
        private static readonly FieldInfo RcRenderW = AccessTools.Field(typeof(RecordingConstants), "VIDEO_RENDER_TEXTURE_WIDTH");
        private static readonly FieldInfo RcRenderH = AccessTools.Field(typeof(RecordingConstants), "VIDEO_RENDER_TEXTURE_HEIGHT");
        private static readonly FieldInfo RcOutW    = AccessTools.Field(typeof(RecordingConstants), "VIDEO_OUTPUT_WIDTH");
        private static readonly FieldInfo RcOutH    = AccessTools.Field(typeof(RecordingConstants), "VIDEO_OUTPUT_HEIGHT");

        /// <summary>
        /// The private camera field and the CreateRenderTexture method of VideoCamera are looked up
        /// once. Both are null-checked where they are used, so a missing member turns those steps
        /// into no-ops.
        /// </summary>
        private static readonly FieldInfo CamCameraField = AccessTools.Field(typeof(VideoCamera), "m_camera");
        private static readonly MethodInfo CamCreateRtMethod = AccessTools.Method(typeof(VideoCamera), "CreateRenderTexture");
        /// <summary>
        /// Starting at -10 keeps the first ConsumeSavedVideoBanner check outside its 1.5 second
        /// window until a save is recorded.
        /// </summary>
        private static float _lastSavedTime = -10f;

        public static string DefaultVideosRoot
        {
            get
            {
                // The system Videos folder is preferred, and Documents is used when it is empty.
                // The game's folder name is appended to whichever is chosen.
                string videosPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                if (string.IsNullOrEmpty(videosPath)) videosPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                return Path.Combine(videosPath, "Content Warning");
            }
        }

        /// <summary>
        /// This is the last-resort root, under Unity's per-app persistent data path, when neither
        /// the configured folder nor the default folder can be created.
        /// </summary>
        private static string FallbackPersistentRoot =>
            Path.Combine(Application.persistentDataPath, "CW_Videos");

        /// <summary>
        /// Returns true when the directory exists after CreateDirectory. No test write is made.
        /// Blank input and any exception give false.
        /// </summary>
        private static bool TryEnsureWritableDir(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return false;
            try { Directory.CreateDirectory(dir); return Directory.Exists(dir); }
            catch { return false; }
        }

        // ==================== FPS & QUALITY CONTROL ====================

        public static byte GetConfiguredFps()
        {
            // An unset value becomes 24 and anything else is held to 15–60, so the byte cast
            // cannot wrap. For example, 90 gives 60 and 5 gives 15.
            return (byte)Mathf.Clamp(ModConfig.CameraFps?.Value ?? 24, 15, 60);
        }

        public static int GetConfiguredResolution()
        {
            // An out-of-range index is clamped instead of throwing. For example, -1 gives 420 and
            // 7 gives 960.
            int idx = ModConfig.CameraResolution?.Value ?? 0;
            if (idx < 0) idx = 0;
            if (idx >= ResolutionPresets.Length) idx = ResolutionPresets.Length - 1;
            return ResolutionPresets[idx];
        }

        /// <summary>
        /// Sin efecto: el FPS se aplica mediante los parches del grabador y del encoder.
        /// </summary>
        public static void ApplyCameraFps()
        {
        }

        /// <summary>
        /// Cambia la resolución de captura: actualiza las constantes de grabación,
        /// re-aloca el pool de captura y re-crea las render textures de las
        /// VideoCamera que no están grabando.
        /// </summary>
        public static void ApplyCameraResolution(VideoCamera specificCam = null)
        {
            // Steps 1 to 3 run in order: the constants first, then the capture pool and camera
            // textures that are sized from the same value. Any exception stops the remaining steps
            // and is only logged.
            int size = GetConfiguredResolution();
            try
            {
                // 1. Actualizar las constantes de grabación.
                RcRenderW?.SetValue(null, size);
                // All four constants get the same value because the capture is always square.
                RcRenderH?.SetValue(null, size);
                RcOutW?.SetValue(null, size);
                RcOutH?.SetValue(null, size);

                // 2. Re-alocar los slots del pool de captura que no coincidan con la nueva resolución.
                ResizeCapturePool(size);

                // 3. Re-inicializar las VideoCamera instanciadas en el escenario.
                if (specificCam != null)
                {
                    // With a specific camera only that one is refreshed. Otherwise every
                    // VideoCamera found in the loaded scenes is refreshed, and ResizeVideoCameraRt
                    // skips the ones that are recording.
                    ResizeVideoCameraRt(specificCam, size);
                }
                else
                {
                    var allCams = UnityEngine.Object.FindObjectsByType<VideoCamera>(FindObjectsSortMode.None);
                    foreach (var cam in allCams)
                        ResizeVideoCameraRt(cam, size);
                }
            }
            catch (Exception e)
            {
                NativeOptionsAudioVideoPlugin.Log.LogWarning($"ApplyCameraResolution({size}): {e.Message}");
            }
        }

        /// <summary>
        /// Walks the registered-camera slots of the capture feature through reflection. It only
        /// rebuilds texture triplets of slots whose isValid is false, so textures of a slot in use
        /// are never released under it.
        /// </summary>
        private static void ResizeCapturePool(int res)
        {
            var d = VideoCaptureSRPFeature.Data;
            if (d == null || d.RegistrationManager == null) return;

            object rm = d.RegistrationManager;
            var registeredCamerasField = AccessTools.Field(rm.GetType(), "m_registeredCameras");
            var registeredCameras = registeredCamerasField?.GetValue(rm) as System.Array;
            if (registeredCameras == null) return;

            FieldInfo isValidField = null, texturePoolField = null;

            // The field handles are resolved from the first non-null slot and reused for the
            // others, since all slots share one type.
            for (int s = 0; s < registeredCameras.Length; s++)
            {
                object rc = registeredCameras.GetValue(s);
                if (rc == null) continue;
                if (isValidField == null) isValidField = AccessTools.Field(rc.GetType(), "isValid");
                if (texturePoolField == null) texturePoolField = AccessTools.Field(rc.GetType(), "texturePool");

                // A missing isValid field, or a value that is not a bool, counts as not valid, so
                // that slot's textures are checked and resized.
                bool valid = isValidField?.GetValue(rc) is bool isValid && isValid;
                if (valid) continue;

                // Slots without a YuvTextureTriplet array are skipped.
                var pool = texturePoolField?.GetValue(rc) as YuvTextureTriplet[];
                if (pool == null) continue;
                for (int n = 0; n < pool.Length; n++)
                {
                    var t = pool[n];
                    // Chroma planes are expected at half size. For example, at 640 the Y plane
                    // must be 640×640 and U and V 320×320, or the triplet is rebuilt.
                    var chromaExpected = res / 2;
                    bool planesOk = t != null
                        && t.Y != null && t.Y.width == res && t.Y.height == res
                        && t.U != null && t.U.width == chromaExpected && t.U.height == chromaExpected
                        && t.V != null && t.V.width == chromaExpected && t.V.height == chromaExpected;
                    if (planesOk) continue;

                    // All three old planes are released before the replacement is put in the same
                    // pool index.
                    if (t != null) { ReleaseRt(t.Y); ReleaseRt(t.U); ReleaseRt(t.V); }
                    pool[n] = CreateSizedTriplet(res);
                }
            }
        }

        /// <summary>
        /// The YuvTextureTriplet constructor's own output is not relied on for chroma size.
        /// EnsureChromaSize then forces U and V to half of res.
        /// </summary>
        internal static YuvTextureTriplet CreateSizedTriplet(int res)
        {
            var t = new YuvTextureTriplet(res, res);
            EnsureChromaSize(t, res, res);
            return t;
        }

        /// <summary>
        /// Also called from the constructor postfix, so the chroma fix runs twice on triplets made
        /// here, and the second run finds the sizes already correct.
        /// </summary>
        internal static void EnsureChromaSize(YuvTextureTriplet triplet, int width, int height)
        {
            if (triplet == null || triplet.Y == null) return;
            // Halves each side with a floor of 2. For example, 720 gives 360 and 3 gives 2.
            int w = Math.Max(2, width / 2);
            int h = Math.Max(2, height / 2);
            // U and V are replaced separately, and only when missing or mis-sized. The old texture
            // is released first so it does not leak.
            if (triplet.U == null || triplet.U.width != w || triplet.U.height != h)
            {
                ReleaseRt(triplet.U);
                triplet.U = ClonePlaneRt(triplet.Y, w, h);
            }
            if (triplet.V == null || triplet.V.width != w || triplet.V.height != h)
            {
                ReleaseRt(triplet.V);
                triplet.V = ClonePlaneRt(triplet.Y, w, h);
            }
        }

        /// <summary>
        /// Copies the Y plane's descriptor so the chroma plane keeps the same format and flags,
        /// then changes only the size. It also turns on random write and turns off MSAA and mips.
        /// </summary>
        private static RenderTexture ClonePlaneRt(RenderTexture templateY, int w, int h)
        {
            var d = templateY.descriptor;
            d.width = w; d.height = h;
            var rt = new RenderTexture(d)
            {
                enableRandomWrite = true,
                antiAliasing = 1,
                useMipMap = false,
                autoGenerateMips = false,
            };
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Recording cameras are left alone so their render target does not change size mid-clip.
        /// </summary>
        private static void ResizeVideoCameraRt(VideoCamera cam, int res)
        {
            if (cam == null || cam.recording) return;
            var camera = CamCameraField?.GetValue(cam) as Camera;
            if (camera == null) return;

            var oldRt = camera.targetTexture;
            // No work is done when the current target already matches the requested square size.
            if (oldRt != null && oldRt.width == res && oldRt.height == res) return;

            // The old target is released only when the invoked method has put a different texture
            // on the camera. If the same texture is still assigned, it is left in place.
            CamCreateRtMethod?.Invoke(cam, null);
            if (oldRt != null && camera.targetTexture != oldRt) ReleaseRt(oldRt);
        }

        /// <summary>
        /// Releases the GPU memory if the texture was created, then destroys the object. Null is
        /// ignored and any exception is swallowed.
        /// </summary>
        private static void ReleaseRt(RenderTexture rt)
        {
            if (rt == null) return;
            try { if (rt.IsCreated()) rt.Release(); UnityEngine.Object.Destroy(rt); } catch { }
        }

        /// <summary>
        /// Hace override de la configuración de encodeo de video.
        /// </summary>
        public static void ApplyVeConfig(ref ve_config cfg)
        {
            // Runs as a postfix on the game's encoder config, so fields not set here keep the
            // game's values.
            byte fps = GetConfiguredFps();
            int res = GetConfiguredResolution();

            cfg.width = (uint)res;
            cfg.height = (uint)res;
            cfg.fps = fps;
            // Por encima de 420 se usa un GOP de 2s; a 420 uno de 1s.
            cfg.kf_max_dist = (int)(res > 420 ? (fps * 2u) : fps);
            cfg.video_quality = ve_video_codec_quality.QUALITY_PRESET_PROFILE_REALTIME;
            // The thread count follows the CPU core count, held to 2–8, so a 16-core machine uses
            // 8. The largest matching cpu_used tier is applied. Below 512 cpu_used is left at the
            // game's value.
            cfg.num_threads = (byte)Mathf.Clamp(Environment.ProcessorCount, 2, 8);

            // A mayor resolución se sube cpu_used.
            if (res >= 960) cfg.cpu_used = 10;
            else if (res >= 640) cfg.cpu_used = 8;
            else if (res >= 512) cfg.cpu_used = 6;

            // Quality 0 and any value not listed leave the bitrate and quantizer bounds from the
            // game's config. Higher presets pair a larger bitrate with a lower quantizer range.
            switch (ModConfig.CameraQuality?.Value ?? 0)
            {
                case 1:
                    cfg.target_bitrate = 800;
                    cfg.min_quantizer = 14;
                    cfg.max_quantizer = 38;
                    break;
                case 2:
                    cfg.target_bitrate = 1800;
                    cfg.min_quantizer = 10;
                    cfg.max_quantizer = 30;
                    break;
                case 3:
                    cfg.target_bitrate = 3600;
                    cfg.min_quantizer = 6;
                    cfg.max_quantizer = 22;
                    break;
            }
        }

        /// <summary>
        /// Opens a folder picker for the saved videos folder.
        /// </summary>
        public static void PickVideoSaveFolder()
        {
            // The picker opens at the folder currently in use, which may be the fallback folder.
            string initial = GetFinalVideoSaveDir();
            string picked = FolderPicker.PickFolder("Select folder for saved Content Warning videos", initial);
            if (!string.IsNullOrWhiteSpace(picked))
            {
                // The folder is created before it is stored. Deferred.MarkConfigDirty then queues
                // the config write instead of saving now.
                Directory.CreateDirectory(picked);
                ModConfig.VideoSaveFolder.Value = picked;
                Deferred.MarkConfigDirty();
                NativeOptionsAudioVideoPlugin.Log.LogInfo("Carpeta de videos guardados cambiada a: " + picked);
            }
        }

        /// <summary>
        /// Picks the parent folder for raw clips and always stores a path whose last segment is
        /// TempClips.
        /// </summary>
        public static void PickClipsFolder()
        {
            string initial = GetClipsStagingDir();
            string picked = FolderPicker.PickFolder("Select working folder for raw camera clips (not %TEMP%)", initial);
            if (!string.IsNullOrWhiteSpace(picked))
            {
                // If user already picked the TempClips folder itself, keep it unchanged.
                string fullClips = picked;
                // Trailing separators are trimmed first so that a picked path ending in a
                // separator is still seen as a TempClips folder. For example, picking Rec stores
                // Rec/TempClips, while picking Rec/TempClips stores it as is.
                if (!Path.GetFileName(fullClips.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                        .Equals("TempClips", StringComparison.OrdinalIgnoreCase))
                {
                    fullClips = Path.Combine(picked, "TempClips");
                }

                Directory.CreateDirectory(fullClips);
                ModConfig.ClipsFolder.Value = fullClips;
                Deferred.MarkConfigDirty();
                NativeOptionsAudioVideoPlugin.Log.LogInfo("Carpeta de clips cambiada a: " + fullClips + " (toma efecto en la proxima partida).");
            }
        }

        /// <summary>
        /// Folder next to the clips staging folder where completed clips are archived.
        /// </summary>
        public static string GetKeptClipsDir()
        {
            // The kept folder is a sibling of the staging folder. For example, X/TempClips
            // archives to X/TempClips_Kept. When the staging path has no parent, the default
            // videos root is used as the parent.
            return Path.Combine(Path.GetDirectoryName(GetClipsStagingDir()) ?? DefaultVideosRoot, "TempClips_Kept");
        }

        /// <summary>
        /// Directorio que debe abrirse para ver los clips: prioriza los clips
        /// archivados si la opción está activa y el working folder no tiene carpetas.
        /// </summary>
        public static string GetClipsDirToOpen()
        {
            // With keeping on, the archive is opened only when the staging folder is missing or
            // has no clip subfolders and the archive exists. Any error reading them falls back to
            // the staging folder.
            string staging = GetClipsStagingDir();
            if (ModConfig.KeepClipsOnExit?.Value == true)
            {
                string kept = GetKeptClipsDir();
                try
                {
                    if ((!Directory.Exists(staging) || Directory.GetDirectories(staging).Length == 0) && Directory.Exists(kept))
                        return kept;
                }
                catch { }
            }
            return staging;
        }

        /// <summary>
        /// Deletes the contents of the clips folder on a background thread, first
        /// archiving completed clips when KeepClipsOnExit is enabled. Files that
        /// cannot be deleted (e.g. still in use) are skipped and counted.
        /// </summary>
        public static void CleanupTempFolderAsync(string sourceDir = null)
        {
            try
            {
                // A null or blank argument means the configured staging folder. The patches pass
                // the game's own directory here.
                string temp = string.IsNullOrWhiteSpace(sourceDir) ? GetClipsStagingDir() : sourceDir;
                if (!Directory.Exists(temp)) return;
                {
                    // The listing is taken on the calling thread, so only entries present now are
                    // archived or deleted. Clips created after this call are not touched by the
                    // background task.
                    string[] snapshotDirs = Directory.GetDirectories(temp);
                    string[] snapshotFiles = Directory.GetFiles(temp);
                    if (snapshotDirs.Length == 0 && snapshotFiles.Length == 0) return;

                    // The config is read before Task.Run so that the task only uses local copies.
                    bool keep = ModConfig.KeepClipsOnExit?.Value == true;
                    string keptRoot = keep ? GetKeptClipsDir() : string.Empty;

                    // Runs on the thread pool so deleting large clips does not block the game. The
                    // caller gets no completion signal.
                    Task.Run(() =>
                    {
                        int left = 0;
                        try
                        {
                            if (keep)
                            {
                                // Archive each clip folder to the kept folder before deleting,
                                // so files can be reviewed later.
                                for (int i = 0; i < snapshotDirs.Length; i++)
                                {
                                    string d = snapshotDirs[i];
                                    if (!Directory.Exists(d)) continue;
                                    // Only folders holding a .webm larger than 64 bytes are
                                    // archived. Other folders fall through to the delete loop
                                    // below.
                                    if (!HasNonEmptyWebm(d)) continue;
                                    try
                                    {
                                        Directory.CreateDirectory(keptRoot);
                                        string oldName = Path.GetFileName(d);
                                        // The archive name is the folder's last-write time plus
                                        // the first 8 characters of its name. Clashes get _1, _2
                                        // and so on, so an existing archive is never merged into.
                                        string id = oldName.Length > 8 ? oldName.Substring(0, 8) : oldName;
                                        string ts = Directory.GetLastWriteTime(d).ToString("yyyy-MM-dd_HH-mm-ss");
                                        string dst = Path.Combine(keptRoot, ts + "_" + id);
                                        int suffix = 1;
                                        while (Directory.Exists(dst)) dst = Path.Combine(keptRoot, $"{ts}_{id}_{suffix++}");
                                        // A move that fails, for example across volumes, falls
                                        // back to a copy. The source folder is then removed by the
                                        // delete loop below, since it is still in the snapshot,
                                        // unless a file failed to copy: then it is kept.
                                        try { Directory.Move(d, dst); }
                                        catch { if (!CopyDirectorySafe(d, dst)) snapshotDirs[i] = string.Empty; }
                                    }
                                    catch { }
                                }
                                // Pruning runs after this batch is added, so the new clips count
                                // toward the 5-folder and 500 MB limits.
                                PruneKeptClips(keptRoot);
                            }

                            // Loose files are deleted first, and files that cannot be deleted are
                            // counted instead of stopping the loop.
                            for (int i = 0; i < snapshotFiles.Length; i++)
                            {
                                try { if (File.Exists(snapshotFiles[i])) File.Delete(snapshotFiles[i]); }
                                catch { left++; }
                            }

                            // Folders already moved to the archive no longer exist and are
                            // skipped. The rest are cleared file by file.
                            for (int i = 0; i < snapshotDirs.Length; i++)
                            {
                                if (Directory.Exists(snapshotDirs[i]))
                                    left += DeleteDirectoryBestEffort(snapshotDirs[i]);
                            }

                            // Skipped files are only logged. They stay in the folder for a later
                            // cleanup.
                            if (left > 0)
                                NativeOptionsAudioVideoPlugin.Log.LogInfo($"TempClips cleanup: se omitieron {left} archivo(s) en uso por otro proceso (sin bloquear la carga).");
                        }
                        catch (Exception e)
                        {
                            NativeOptionsAudioVideoPlugin.Log.LogWarning("CleanupTempFolderAsync: " + e.Message);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                NativeOptionsAudioVideoPlugin.Log.LogWarning("CleanupTempFolderAsync init: " + e.Message);
            }
        }

        // Deletes files one by one, counting those that could not be removed,
        // then removes the folder itself if it is empty.
        private static int DeleteDirectoryBestEffort(string root)
        {
            // The count includes undeletable files in all subfolders. Directory.Delete with
            // recursive false fails on a folder that still has content, and that failure is
            // ignored.
            int left = 0;
            try
            {
                foreach (var f in Directory.GetFiles(root))
                {
                    try { File.Delete(f); } catch { left++; }
                }
                foreach (var sub in Directory.GetDirectories(root))
                {
                    left += DeleteDirectoryBestEffort(sub);
                }
                // Only remove the directory if it really is empty now.
                try { Directory.Delete(root, false); } catch { }
            }
            catch { }
            return left;
        }

        /// <summary>
        /// Move completed clip folders to TempClips_Kept when KeepClipsOnExit is enabled,
        /// then enforce retention (5 clips / 500 MB max).
        /// </summary>
        public static void ArchiveTempClipsAndPrune(string sourceDir = null)
        {
            // Runs on the calling thread and does nothing when keeping is off. Unlike
            // CleanupTempFolderAsync, it leaves unarchived folders and loose files in place.
            if (ModConfig.KeepClipsOnExit?.Value != true) return;
            try
            {
                string temp = string.IsNullOrWhiteSpace(sourceDir) ? GetClipsStagingDir() : sourceDir;
                string keptRoot = GetKeptClipsDir();

                if (Directory.Exists(temp))
                {
                    string[] dirs = Directory.GetDirectories(temp);
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        string d = dirs[i];
                        // The move logic matches the background cleanup: same naming, collision
                        // suffix and copy fallback. Here any exception outside the move, such as
                        // failing to create the archive folder, ends the whole pass and is logged.
                        if (!HasNonEmptyWebm(d)) continue;
                        Directory.CreateDirectory(keptRoot);
                        string oldName = Path.GetFileName(d);
                        string id = oldName.Length > 8 ? oldName.Substring(0, 8) : oldName;
                        string ts = Directory.GetLastWriteTime(d).ToString("yyyy-MM-dd_HH-mm-ss");
                        string dst = Path.Combine(keptRoot, ts + "_" + id);
                        int suffix = 1;
                        while (Directory.Exists(dst)) dst = Path.Combine(keptRoot, $"{ts}_{id}_{suffix++}");
                        try { Directory.Move(d, dst); }
                        catch { CopyDirectorySafe(d, dst); }
                    }
                }
                // Pruning runs even when the staging folder is missing, so an over-limit archive
                // is still trimmed.
                PruneKeptClips(keptRoot);
            }
            catch (Exception e)
            {
                NativeOptionsAudioVideoPlugin.Log.LogWarning("ArchiveTempClipsAndPrune: " + e.Message);
            }
        }

        /// <summary>
        /// Searches all subfolders. Access errors end the search and count as no video.
        /// </summary>
        private static bool HasNonEmptyWebm(string dir)
        {
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, "*.webm", SearchOption.AllDirectories))
                {
                    // A .webm of 64 bytes or less does not count as a finished clip.
                    if (new FileInfo(f).Length > 64L) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Recreates the folder tree first and then copies every file with overwrite on. A failed
        /// file copy is skipped and makes the result false.
        /// </summary>
        private static bool CopyDirectorySafe(string src, string dst)
        {
            bool copied = true;
            Directory.CreateDirectory(dst);
            foreach (var d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(d.Replace(src, dst));
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                try { File.Copy(f, f.Replace(src, dst), true); } catch { copied = false; }
            }
            return copied;
        }

        private const int MaxKeptClips = 5;
        /// <summary>
        /// 500 MB in bytes: 500 × 1024 × 1024 = 524,288,000.
        /// </summary>
        private const long MaxKeptClipsBytes = 500L * 1024L * 1024L;

        /// <summary>
        /// Files whose size cannot be read add nothing, so the total can come out lower than the
        /// real size on disk.
        /// </summary>
        private static long ComputeDirectoryBytes(string dir)
        {
            long total = 0;
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { total += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// Keeps the newest archived folders within both limits and deletes the rest recursively.
        /// </summary>
        private static void PruneKeptClips(string keptRoot)
        {
            if (!Directory.Exists(keptRoot)) return;
            string[] dirs = Directory.GetDirectories(keptRoot);
            if (dirs.Length == 0) return;

            // Sorts by last-write time in UTC, newest first, so the oldest folders are the ones
            // dropped.
            Array.Sort(dirs, (a, b) =>
                Directory.GetLastWriteTimeUtc(b).CompareTo(Directory.GetLastWriteTimeUtc(a)));

            int keptCount = 0;
            long keptBytes = 0;
            int deleted = 0;
            for (int i = 0; i < dirs.Length; i++)
            {
                long size = ComputeDirectoryBytes(dirs[i]);
                // Once five folders are kept, every older folder is deleted.
                bool overCount = keptCount >= MaxKeptClips;
                // The newest folder is always kept, even when it alone is over 500 MB. Example:
                // with sizes 300, 150 and 100 MB, newest first, the first two are kept (450 MB)
                // and the 100 MB folder is deleted because 550 MB would pass the limit. A later,
                // smaller folder can still fit after a large one is skipped.
                bool overSize = keptCount > 0 && (keptBytes + size) > MaxKeptClipsBytes;
                if (overCount || overSize)
                {
                    try { Directory.Delete(dirs[i], true); deleted++; } catch { }
                    continue;
                }
                keptCount++;
                keptBytes += size;
            }

            if (deleted > 0)
                NativeOptionsAudioVideoPlugin.Log.LogInfo($"TempClips_Kept: borradas {deleted} carpeta(s) vieja(s) (limite: {MaxKeptClips} videos / 500 MB).");
        }

        /// <summary>
        /// Makes the paths absolute and drops trailing separators, so a/b/ and a/b compare equal.
        /// If GetFullPath throws, only the trim is applied.
        /// </summary>
        private static string NormalizePath(string p)
        {
            try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { return p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        }

        /// <summary>
        /// Tries the configured folder, then the default root, then a folder under persistent data.
        /// Each try creates the folder, so calling this has side effects on disk.
        /// </summary>
        public static string GetFinalVideoSaveDir()
        {
            // Surrounding whitespace is dropped, and a blank value means no custom folder.
            string custom = ModConfig.VideoSaveFolder?.Value?.Trim();
            if (!string.IsNullOrEmpty(custom) && TryEnsureWritableDir(custom)) return custom;
            if (TryEnsureWritableDir(DefaultVideosRoot)) return DefaultVideosRoot;
            // The fallback is returned even if it could not be created, and a warning is logged on
            // every call that reaches it.
            string fallback = Path.Combine(FallbackPersistentRoot, "SavedVideos");
            TryEnsureWritableDir(fallback);
            NativeOptionsAudioVideoPlugin.Log.LogWarning($"No se pudo usar la carpeta de videos por defecto; usando respaldo seguro: '{fallback}'.");
            return fallback;
        }

        /// <summary>
        /// Calls GetFinalVideoSaveDir every time, so the staging path is worked out after the save
        /// folder and can change when the save folder changes.
        /// </summary>
        public static string GetClipsStagingDir()
        {
            // Default path: Videos/Content Warning/TempClips (never CD videos folder).
            string custom = ModConfig.ClipsFolder?.Value?.Trim();
            // A custom clips folder is used as given, without adding TempClips.
            string baseDir = string.IsNullOrEmpty(custom)
                ? Path.Combine(DefaultVideosRoot, "TempClips")
                : custom;

            string fullTarget = NormalizePath(GetFinalVideoSaveDir());
            string fullBase = NormalizePath(baseDir);
            // If the save folder is the clips folder or inside it, clips go one level deeper into
            // TempClips. Example: clips at V and saves at V/Saved gives V/TempClips, so clip
            // cleanup never deletes saved videos. The separator is added to the prefix so that V2
            // is not treated as inside V.
            if (string.Equals(fullTarget, fullBase, StringComparison.OrdinalIgnoreCase)
                || fullTarget.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                baseDir = Path.Combine(baseDir, "TempClips");
            }

            // The clips folder is the only thing checked here. If it cannot be created, clips go
            // to the persistent-data fallback.
            if (TryEnsureWritableDir(baseDir)) return baseDir;
            string fallback = Path.Combine(FallbackPersistentRoot, "TempClips");
            TryEnsureWritableDir(fallback);
            NativeOptionsAudioVideoPlugin.Log.LogWarning($"No se pudo crear carpeta de clips '{baseDir}'; usando respaldo seguro: '{fallback}'.");
            return fallback;
        }

        // ==================== SAVED VIDEO BANNER ====================

        private static string _lastSavedFolderName;
        private static string _lastSavedFileName;

        /// <summary>
        /// Only the last segment of the target folder is stored, for display. For a drive root that
        /// segment is empty, so the trimmed path is stored instead.
        /// </summary>
        public static void RecordSavedVideoBanner(string fullTargetDir, string fileName)
        {
            string trimmed = fullTargetDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            _lastSavedFolderName = Path.GetFileName(trimmed);
            if (string.IsNullOrEmpty(_lastSavedFolderName)) _lastSavedFolderName = trimmed;
            _lastSavedFileName = fileName;
            // Unscaled time is used so that a paused or slowed game does not stretch the 1.5
            // second window.
            _lastSavedTime = Time.unscaledTime;
        }

        /// <summary>
        /// The data is handed out at most once and only within 1.5 seconds of a save. After that,
        /// the next modal keeps its original text.
        /// </summary>
        public static bool ConsumeSavedVideoBanner(out string folderName, out string fileName)
        {
            if (_lastSavedFolderName != null && (Time.unscaledTime - _lastSavedTime) < 1.5f)
            {
                folderName = _lastSavedFolderName;
                fileName = _lastSavedFileName ?? string.Empty;
                // Clearing both fields makes a second modal in the same window keep its normal
                // text.
                _lastSavedFolderName = null;
                _lastSavedFileName = null;
                return true;
            }
            folderName = string.Empty;
            fileName = string.Empty;
            return false;
        }
    }

    // ==================== PATCHES ====================

    [HarmonyPatch(typeof(VideoRecorder), "Start")]
    internal static class VideoRecorderFpsPatch
    {
        /// <summary>
        /// Resolved once. If the field is missing, the postfix does nothing.
        /// </summary>
        static readonly FieldInfo FrameTimeField = AccessTools.Field(typeof(VideoRecorder), "frameTime");

        static void Postfix(VideoRecorder __instance)
        {
            if (__instance == null) return;
            byte fps = CameraManager.GetConfiguredFps();
            // Sets the recorder's frame interval to match the configured rate, for example 1/30 ≈
            // 0.0333 s at 30 FPS, so capture and encoder use the same rate.
            FrameTimeField?.SetValue(__instance, 1f / fps);
        }
    }

    /// <summary>
    /// Reemplaza el framerate que recibe el constructor de LibVEEncoder por el
    /// FPS configurado en el mod.
    /// </summary>
    [HarmonyPatch(typeof(LibVEEncoder), MethodType.Constructor, new System.Type[] { typeof(RecordingSession), typeof(byte), typeof(bool) })]
    internal static class LibVeEncoderFpsPatch
    {
        // Changes the framerate argument before the constructor body runs, so the encoder is built
        // with the configured FPS whatever the caller passed.
        static void Prefix(ref byte framerate)
        {
            framerate = CameraManager.GetConfiguredFps();
        }
    }

    /// <summary>
    /// Tras construir un YuvTextureTriplet, asegura que los planos U/V tengan
    /// la mitad del ancho y alto del plano Y.
    /// </summary>
    [HarmonyPatch(typeof(YuvTextureTriplet), MethodType.Constructor, new Type[] { typeof(int), typeof(int) })]
    internal static class YuvTextureTripletChromaFixPatch
    {
        // The postfix receives the constructor's own width and height, so the chroma planes end up
        // at half of the triplet's Y size.
        static void Postfix(YuvTextureTriplet __instance, int textureWidth, int textureHeight)
        {
            CameraManager.EnsureChromaSize(__instance, textureWidth, textureHeight);
        }
    }

    [HarmonyPatch(typeof(LibVEInitializer), "GetNewVeConfig")]
    internal static class LibVeConfigFpsPatch
    {
        /// <summary>
        /// Changes the config the game gets back. Fields that ApplyVeConfig does not set keep the
        /// game's values.
        /// </summary>
        static void Postfix(ref ve_config __result)
        {
            CameraManager.ApplyVeConfig(ref __result);
        }
    }

    /// <summary>
    /// Redirects CW's recording directory to the clips staging folder when
    /// UseCustomClipsFolder is enabled.
    /// </summary>
    [HarmonyPatch(typeof(RecordingsHandler), "GetDirectory")]
    internal static class RecordingsHandlerDirectoryPatch
    {
        static bool Prefix(ref string __result)
        {
            // With the option off, the game's own method runs and returns its own directory.
            if (ModConfig.UseCustomClipsFolder?.Value != true) return true;

            // Returning false skips the original, so the game records into the staging folder.
            // Getting the path may create folders and log fallback warnings.
            __result = CameraManager.GetClipsStagingDir();
            return false;
        }
    }

    [HarmonyPatch(typeof(RecordingsHandler), "DeleteDirectory")]
    internal static class RecordingsHandlerKeepClipsPatch
    {
        /// <summary>
        /// The game's deletion never runs. Either nothing happens, for a null directory, or the
        /// async cleanup takes over.
        /// </summary>
        static bool Prefix(DirectoryInfo directory)
        {
            if (directory == null) return false;
            // En lugar del borrado sincrónico del juego, archivamos (si corresponde)
            // y borramos el contenido en segundo plano.
            CameraManager.CleanupTempFolderAsync(directory.FullName);
            return false;
        }
    }

    [HarmonyPatch(typeof(MainMenuHandler), "DeleteTempFolder")]
    internal static class MainMenuDeleteTempFolderArchivePatch
    {
        /// <summary>
        /// The main-menu cleanup goes to the configured staging folder and always skips the game's
        /// own deletion.
        /// </summary>
        static bool Prefix()
        {
            CameraManager.CleanupTempFolderAsync(null);
            return false;
        }
    }

    /// <summary>
    /// On every recorder session creation, archive clips left behind by a previous
    /// session into TempClips_Kept when KeepClipsOnExit is enabled.
    /// </summary>
    [HarmonyPatch(typeof(RecordingsHandler), "OnCreated")]
    internal static class RecordingsHandlerOnCreatedArchivePatch
    {
        /// <summary>
        /// Runs before the game's handler. Clips left from an earlier session are archived and
        /// pruned synchronously before new recording files can appear.
        /// </summary>
        static void Prefix()
        {
            if (ModConfig.KeepClipsOnExit?.Value == true)
                CameraManager.ArchiveTempClipsAndPrune(null);
        }
    }

    /// <summary>
    /// When UseCustomVideoSaveFolder is enabled, copies the recording to the
    /// configured video save folder with a descriptive name instead of running
    /// the vanilla save, and reports failure if the source file is missing or
    /// the copy fails.
    /// </summary>
    [HarmonyPatch(typeof(CameraRecording), "SaveToDesktop")]
    internal static class CameraRecordingSavePatch
    {
        static bool Prefix(CameraRecording __instance, out string videoFileName, ref bool __result)
        {
            // The out parameter is set first because it must be assigned on every return path,
            // including the vanilla pass-through.
            videoFileName = string.Empty;

            // When the option is off, true is returned and the game's own save runs unchanged.
            if (ModConfig.UseCustomVideoSaveFolder?.Value != true)
                return true;

            if (__instance == null)
            {
                __result = false;
                return false;
            }

            try
            {
                // A missing handle mapping, an empty path or a missing file all report failure
                // without running the game's save.
                if (!RecordingsHandler.TryGetRecordingPath(__instance.videoHandle, out string sourcePath)
                    || string.IsNullOrEmpty(sourcePath)
                    || !File.Exists(sourcePath))
                {
                    NativeOptionsAudioVideoPlugin.Log.LogWarning($"SaveToDesktop: archivo origen no encontrado ('{sourcePath}').");
                    __result = false;
                    return false;
                }

                string targetDir = CameraManager.GetFinalVideoSaveDir();
                // Nombre de archivo con marca de fecha en vez del GUID para que el usuario lo reconozca.
                string baseName = ModConfig.TimestampVideoNames.Value
                    ? $"CW_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}"
                    : "content_warning_" + __instance.videoHandle.id.ToShortString();
                string targetFileName = baseName + ".webm";
                string targetFullPath = Path.Combine(targetDir, targetFileName);

                // Only timestamp names are de-duplicated. Example: a second save in the same
                // second becomes the stamp with _1 added. A handle-id name that already exists is
                // overwritten by the copy below.
                int collisionIndex = 1;
                while (ModConfig.TimestampVideoNames.Value && File.Exists(targetFullPath))
                {
                    targetFileName = $"{baseName}_{collisionIndex++}.webm";
                    targetFullPath = Path.Combine(targetDir, targetFileName);
                }

                // Copia byte a byte.
                File.Copy(sourcePath, targetFullPath, overwrite: true);

                videoFileName = Path.GetFileName(targetFullPath);
                // Stores the folder and file for the confirmation modal shown right after the
                // save.
                CameraManager.RecordSavedVideoBanner(targetDir, targetFileName);
                __result = true;
                NativeOptionsAudioVideoPlugin.Log.LogInfo("Video guardado en: " + targetFullPath);
                // Returning false with __result true reports success and skips the game's save.
                return false;
            }
            catch (Exception e)
            {
                NativeOptionsAudioVideoPlugin.Log.LogError($"Error guardando video en carpeta personalizada: {e}");
                __result = false;
                return false;
            }
        }
    }

    /// <summary>
    /// Patches the centered modal shown when a video is saved, replacing
    /// CW's hard-coded "saved in the Content Warning folder" message with
    /// the actual configured destination.
    /// </summary>
    [HarmonyPatch(typeof(Modal), "Show", new Type[] { typeof(string), typeof(string), typeof(ModalOption[]), typeof(Action) })]
    internal static class SaveVideoModalTextPatch
    {
        // Harmony's __1 names the second argument of Modal.Show, which is the body text. The title
        // and options are left unchanged.
        static void Prefix(ref string __1)
        {
            // Only the first modal within 1.5 seconds of a save is rewritten, so other modals,
            // including the multiplayer warning, keep their body unless they appear in that
            // window.
            if (CameraManager.ConsumeSavedVideoBanner(out string folder, out string file))
                __1 = $"Video saved in '{folder}':\n{file}";
        }
    }
}
