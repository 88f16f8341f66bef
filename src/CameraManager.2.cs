/*
 * Resolves where finished videos and raw clips are stored. Keeps a short-lived note of the last
 * save so a modal can show it. Pushes the configured camera FPS, resolution and encoder settings
 * into the game. Folder lookups fall back in a fixed order so saving can go on, and the clips
 * folder is kept apart from the save folder. A resolution change writes the game's static size
 * constants by reflection, then rebuilds the pooled YUV capture textures and camera render targets
 * and releases the textures it replaces.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo;

internal static class CameraManager
{
    /// <summary>
    /// Reflection handles to game members. AccessTools.Field returns null when a member is absent,
    /// and every use below goes through ?., so a missing member just skips that step.
    /// </summary>
    private static readonly FieldInfo RcRenderW = AccessTools.Field(typeof(RecordingConstants), "VIDEO_RENDER_TEXTURE_WIDTH");
    private static readonly FieldInfo RcRenderH = AccessTools.Field(typeof(RecordingConstants), "VIDEO_RENDER_TEXTURE_HEIGHT");
    private static readonly FieldInfo RcOutW = AccessTools.Field(typeof(RecordingConstants), "VIDEO_OUTPUT_WIDTH");
    private static readonly FieldInfo RcOutH = AccessTools.Field(typeof(RecordingConstants), "VIDEO_OUTPUT_HEIGHT");
    private static readonly FieldInfo CamCameraField = AccessTools.Field(typeof(VideoCamera), "m_camera");
    private static readonly MethodInfo CamCreateRtMethod = AccessTools.Method(typeof(VideoCamera), "CreateRenderTexture");

    public static string DefaultVideosRoot
    {
        get
        {
            // The path is recomputed on every access. When the Videos special folder resolves to
            // empty, Documents is used instead, and a "Content Warning" subfolder is appended
            // either way.
            string videosPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            if (string.IsNullOrEmpty(videosPath))
            {
                videosPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            return Path.Combine(videosPath, "Content Warning");
        }
    }

    /// <summary>
    /// Last-resort root under Unity's per-app persistent data path, used when neither the
    /// configured folder nor the default folder can be created.
    /// </summary>
    private static string FallbackPersistentRoot =>
        Path.Combine(Application.persistentDataPath, "CW_Videos");

    /// <summary>
    /// Returns true when the directory exists after CreateDirectory, which does nothing for an
    /// existing folder; no test file is written. A blank path or any exception (bad characters,
    /// permissions, missing drive) gives false.
    /// </summary>
    private static bool TryEnsureWritableDir(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir))
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(dir);
            return Directory.Exists(dir);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Carpeta final. Usa configuracion; si no existe o no se puede crear,
    /// cae a Mis Videos y luego a persistentDataPath para no bloquear el guardado.
    /// </summary>
    public static string GetFinalVideoSaveDir()
    {
        // A null config entry or a whitespace-only value falls through to the default. Surrounding
        // spaces are trimmed, so " D:\Vids " is used as "D:\Vids".
        string configured = ModConfig.VideoSaveFolder?.Value?.Trim();
        if (!string.IsNullOrEmpty(configured) && TryEnsureWritableDir(configured))
        {
            return configured;
        }

        if (TryEnsureWritableDir(DefaultVideosRoot))
        {
            return DefaultVideosRoot;
        }

        // This path is returned even when creating it fails, and the warning is logged on every
        // call that reaches this point.
        string fallback = Path.Combine(FallbackPersistentRoot, "SavedVideos");
        TryEnsureWritableDir(fallback);
        NativeOptionsAudioVideoPlugin.Log.LogWarning(
            $"No se pudo usar la carpeta de videos por defecto; usando respaldo seguro: '{fallback}'.");
        return fallback;
    }

    /// <summary>Carpeta de trabajo de clips. Nunca es igual a la carpeta final.</summary>
    public static string GetClipsStagingDir()
    {
        // An empty or missing clips setting defaults to <DefaultVideosRoot>/TempClips.
        string configured = ModConfig.ClipsFolder?.Value?.Trim();
        string root = string.IsNullOrEmpty(configured)
            ? Path.Combine(DefaultVideosRoot, "TempClips")
            : configured;

        // Calling GetFinalVideoSaveDir here also creates the final folder as a side effect. Both
        // paths are normalized so that trailing separators and relative forms compare equal.
        string finalDir = NormalizePath(GetFinalVideoSaveDir());
        string stage = NormalizePath(root);
        // Case-insensitive check for whether the final folder is the staging root or lies inside
        // it. For example, clips "D:\Vids" with final "D:\Vids\Saved" moves staging to
        // "D:\Vids\TempClips". The separator appended to stage keeps "D:\Vids2" from matching
        // "D:\Vids".
        if (string.Equals(finalDir, stage, StringComparison.OrdinalIgnoreCase) ||
            finalDir.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            root = Path.Combine(root, "TempClips");
        }

        if (TryEnsureWritableDir(root))
        {
            return root;
        }

        // When the chosen root can't be created, staging moves under
        // persistentDataPath/CW_Videos/TempClips, and that path is returned even if creating it
        // fails too.
        string fallback = Path.Combine(FallbackPersistentRoot, "TempClips");
        TryEnsureWritableDir(fallback);
        NativeOptionsAudioVideoPlugin.Log.LogWarning(
            $"No se pudo crear carpeta de clips '{root}'; usando respaldo seguro: '{fallback}'.");
        return fallback;
    }

    // Cartel de video guardado

    private static float _lastSavedTime = -10f;
    /// <summary>
    /// Folder leaf and file name of the latest save; a null folder name means nothing is pending.
    /// Together with _lastSavedTime these fields form a one-shot handoff to the next modal.
    /// </summary>
    private static string _lastSavedFolderName;
    private static string _lastSavedFileName;

    public static void RecordSavedVideoBanner(string fullTargetDir, string fileName)
    {
        // Trailing separators are stripped first because Path.GetFileName of "D:\Vids\Saved\" is
        // empty. A bare root with no last segment falls back to the whole trimmed path.
        string trimmed = fullTargetDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        _lastSavedFolderName = Path.GetFileName(trimmed);
        if (string.IsNullOrEmpty(_lastSavedFolderName))
        {
            _lastSavedFolderName = trimmed;
        }
        _lastSavedFileName = fileName;
        // Unscaled time is used so the 1.5 s window below is unaffected by Time.timeScale,
        // including a paused game.
        _lastSavedTime = Time.unscaledTime;
    }

    public static bool ConsumeSavedVideoBanner(out string folderName, out string fileName)
    {
        // Succeeds only within 1.5 s of the last RecordSavedVideoBanner, and only once, because
        // the fields are cleared on success. A save at time 10.0 consumed at 11.2 returns true.
        // Consumed at 11.6 it returns false, and the stale note stays until the next save
        // overwrites it.
        if (_lastSavedFolderName != null && Time.unscaledTime - _lastSavedTime < 1.5f)
        {
            folderName = _lastSavedFolderName;
            fileName = _lastSavedFileName ?? string.Empty;
            _lastSavedFolderName = null;
            _lastSavedFileName = null;
            return true;
        }

        folderName = string.Empty;
        fileName = string.Empty;
        return false;
    }

    // Ajustes de camara
    public static byte GetConfiguredFps()
    {
        // A missing config gives 24. Values outside 15–60 are clamped, so 10 becomes 15 and 120
        // becomes 60, which also keeps the byte cast from wrapping.
        int fps = ModConfig.CameraFps != null ? ModConfig.CameraFps.Value : 24;
        return (byte)Mathf.Clamp(fps, 15, 60);
    }

    /// <summary>
    /// Square capture sizes in pixels, indexed by the CameraResolution setting.
    /// </summary>
    private static readonly int[] ResolutionPresets = new int[] { 420, 512, 640, 720, 960 };

    public static int GetConfiguredResolution()
    {
        int preset = ModConfig.CameraResolution != null ? ModConfig.CameraResolution.Value : 0;
        // Out-of-range indices are clamped, so -1 yields 420 and 9 yields 960. A missing config
        // entry yields index 0, which is 420.
        preset = Mathf.Clamp(preset, 0, ResolutionPresets.Length - 1);
        return ResolutionPresets[preset];
    }

    /// <summary>No hace nada; el FPS configurado se aplica en el patch Postfix a VideoRecorder.Start.</summary>
    public static void ApplyCameraFps() { }

    public static void ApplyCameraResolution(VideoCamera specificCam = null)
    {
        int res = GetConfiguredResolution();
        try
        {
            // These are static fields, hence the null target. All four constants get the same
            // square size before any texture is rebuilt.
            RcRenderW?.SetValue(null, res);
            RcRenderH?.SetValue(null, res);
            RcOutW?.SetValue(null, res);
            RcOutH?.SetValue(null, res);

            ResizeCapturePool(res);

            if (specificCam != null)
            {
                ResizeVideoCameraRt(specificCam, res);
            }
            else
            {
                // With no specific camera, every loaded VideoCamera is resized. Because the loop
                // sits inside the try, one failure stops the remaining cameras and is only logged.
                VideoCamera[] cams = UnityEngine.Object.FindObjectsByType<VideoCamera>(FindObjectsSortMode.None);
                foreach (VideoCamera cam in cams)
                {
                    ResizeVideoCameraRt(cam, res);
                }
            }
        }
        catch (Exception ex)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning($"ApplyCameraResolution({res}): {ex.Message}");
        }
    }

    private static void ResizeCapturePool(int res)
    {
        VideoCaptureSRPFeature.VideoCaptureSRPFeatureData data = VideoCaptureSRPFeature.Data;
        if (data?.RegistrationManager == null)
        {
            return;
        }

        // Fields are looked up on each call from the runtime type of the registration manager. A
        // missing field or a non-array value ends the resize silently.
        FieldInfo registeredField = AccessTools.Field(data.RegistrationManager.GetType(), "m_registeredCameras");
        if (!(registeredField?.GetValue(data.RegistrationManager) is Array cameras))
        {
            return;
        }

        FieldInfo isValidField = null;
        FieldInfo poolField = null;

        for (int i = 0; i < cameras.Length; i++)
        {
            object entry = cameras.GetValue(i);
            if (entry == null)
            {
                continue;
            }

            // Entry fields are looked up once, from the first non-null entry, and reused for the
            // rest, which relies on every entry sharing that type.
            if (isValidField == null)
            {
                isValidField = AccessTools.Field(entry.GetType(), "isValid");
            }

            if (poolField == null)
            {
                poolField = AccessTools.Field(entry.GetType(), "texturePool");
            }

            // Entries whose isValid is true are skipped. Only entries reporting false, or lacking
            // the field, get their pools checked and reallocated.
            bool valid = isValidField != null && isValidField.GetValue(entry) is bool b && b;
            if (valid)
            {
                continue;
            }

            YuvTextureTriplet[] pool = poolField?.GetValue(entry) as YuvTextureTriplet[];
            if (pool == null)
            {
                continue;
            }

            for (int j = 0; j < pool.Length; j++)
            {
                YuvTextureTriplet trip = pool[j];
                // Chroma planes are expected at half size: res 640 needs Y at 640×640 and U and V
                // at 320×320. Any null plane or mismatched dimension replaces the whole triplet,
                // and the old planes are released first.
                int expectedChroma = res / 2;
                bool needsRealloc = trip == null ||
                                    trip.Y == null ||
                                    trip.Y.width != res ||
                                    trip.Y.height != res ||
                                    trip.U == null ||
                                    trip.U.width != expectedChroma ||
                                    trip.U.height != expectedChroma ||
                                    trip.V == null ||
                                    trip.V.width != expectedChroma ||
                                    trip.V.height != expectedChroma;

                if (!needsRealloc)
                {
                    continue;
                }

                if (trip != null)
                {
                    ReleaseRt(trip.Y);
                    ReleaseRt(trip.U);
                    ReleaseRt(trip.V);
                }

                pool[j] = CreateSizedTriplet(res);
            }
        }
    }

    internal static YuvTextureTriplet CreateSizedTriplet(int res)
    {
        // The constructor patch also runs EnsureChromaSize. The explicit call here changes nothing
        // when the sizes already match.
        YuvTextureTriplet trip = new YuvTextureTriplet(res, res);
        EnsureChromaSize(trip, res, res);
        return trip;
    }

    internal static void EnsureChromaSize(YuvTextureTriplet triplet, int width, int height)
    {
        // U and V are cloned from Y's descriptor, so nothing is done without a Y plane.
        if (triplet == null || triplet.Y == null)
        {
            return;
        }

        // Half size, with a floor of 2: width 640 gives 320, and width 3 gives 2 rather than 1.
        int cw = Math.Max(2, width / 2);
        int ch = Math.Max(2, height / 2);
        // Only a missing or wrongly sized plane is released and recreated. A correct plane is
        // kept, so repeated calls allocate nothing.
        if (triplet.U == null || triplet.U.width != cw || triplet.U.height != ch)
        {
            ReleaseRt(triplet.U);
            triplet.U = ClonePlaneRt(triplet.Y, cw, ch);
        }

        if (triplet.V == null || triplet.V.width != cw || triplet.V.height != ch)
        {
            ReleaseRt(triplet.V);
            triplet.V = ClonePlaneRt(triplet.Y, cw, ch);
        }
    }

    private static RenderTexture ClonePlaneRt(RenderTexture templateY, int w, int h)
    {
        // Copying Y's descriptor keeps the luma plane's format and settings and changes only the
        // size.
        RenderTextureDescriptor descriptor = templateY.descriptor;
        descriptor.width = w;
        descriptor.height = h;

        // Random write, single sampling and no mipmaps are set before Create because Unity applies
        // these settings when the texture is created.
        RenderTexture rt = new RenderTexture(descriptor)
        {
            enableRandomWrite = true,
            antiAliasing = 1,
            useMipMap = false,
            autoGenerateMips = false
        };
        rt.Create();
        return rt;
    }

    private static void ResizeVideoCameraRt(VideoCamera cam, int res)
    {
        if (cam == null)
        {
            return;
        }

        // A camera that is recording keeps its current target, so an active clip is not resized
        // mid-capture.
        if (cam.recording)
        {
            return;
        }

        if (!(CamCameraField?.GetValue(cam) is Camera camera))
        {
            return;
        }

        RenderTexture old = camera.targetTexture;
        // The target is already res×res, so there is nothing to rebuild.
        if (old != null && old.width == res && old.height == res)
        {
            return;
        }

        // The game's own CreateRenderTexture builds the new target. The previous texture is freed
        // only if the camera now points at a different one, so the texture still in use is not
        // destroyed.
        CamCreateRtMethod?.Invoke(cam, null);

        // Liberar VRAM de la textura reemplazada
        if (old != null && camera.targetTexture != old)
        {
            ReleaseRt(old);
        }
    }

    private static void ReleaseRt(RenderTexture rt)
    {
        if (rt == null)
        {
            return;
        }

        try
        {
            // Release frees the GPU memory of a created texture, and Destroy removes the Unity
            // object. Any exception is swallowed so that one texture cannot abort the loops that
            // call this.
            if (rt.IsCreated())
            {
                rt.Release();
            }
            UnityEngine.Object.Destroy(rt);
        }
        catch
        {
            // intentionally ignoring release errors
        }
    }

    /// <summary>
    /// Overwrites fields of the encoder config produced by the game. Fields not assigned here keep
    /// the game's values.
    /// </summary>
    public static void ApplyVeConfig(ref PlayEveryWare.VideoEncoding.ve_config cfg)
    {
        byte fps = GetConfiguredFps();
        int resolution = GetConfiguredResolution();

        cfg.width = (uint)resolution;
        cfg.height = (uint)resolution;
        cfg.fps = fps;
        // Keyframe distance is two seconds of frames above 420 px and one second otherwise: 640 at
        // 30 fps gives 60, and 420 at 24 fps gives 24.
        cfg.kf_max_dist = (int)(resolution > 420 ? fps * 2u : fps);
        cfg.video_quality = default(PlayEveryWare.VideoEncoding.ve_video_codec_quality);
        // The thread count follows the CPU core count clamped to 2–8: 16 cores give 8, and a
        // single core gives 2.
        cfg.num_threads = (byte)Mathf.Clamp(Environment.ProcessorCount, 2, 8);

        // Larger frames get higher cpu_used values. At 420 the game's value is left in place.
        if (resolution >= 960)
        {
            cfg.cpu_used = 10;
        }
        else if (resolution >= 640)
        {
            cfg.cpu_used = 8;
        }
        else if (resolution >= 512)
        {
            cfg.cpu_used = 6;
        }

        // Quality levels 1–3 raise the target bitrate and lower the quantizer bounds at each step.
        // A value of 0, a missing config or any other value keeps the game's settings.
        int quality = ModConfig.CameraQuality != null ? ModConfig.CameraQuality.Value : 0;
        switch (quality)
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
            default:
                break;
        }
    }

    public static void PickVideoSaveFolder()
    {
        string current = GetFinalVideoSaveDir();
        // The picker opens at the folder currently in effect. An empty or whitespace result
        // changes nothing.
        string folder = FolderPicker.PickFolder("Select folder for saved Content Warning videos", current);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
            ModConfig.VideoSaveFolder.Value = folder;
            Deferred.MarkConfigDirty();
            NativeOptionsAudioVideoPlugin.Log.LogInfo($"Carpeta de videos guardados cambiada a: {folder}");
        }
    }

    public static void PickClipsFolder()
    {
        string current = GetClipsStagingDir();
        string folder = FolderPicker.PickFolder("Select working folder for raw camera clips (not %TEMP%)", current);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            // Clip folders always end in a TempClips leaf: picking "D:\Stuff" stores
            // "D:\Stuff\TempClips", while "D:\Stuff\TempClips\" is kept as picked. Trailing
            // separators are trimmed first so the leaf name is read correctly.
            string stageRoot = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string stageLeafName = Path.GetFileName(stageRoot);
            string clipsDir = stageLeafName.Equals("TempClips", StringComparison.OrdinalIgnoreCase)
                ? folder
                : Path.Combine(folder, "TempClips");
            Directory.CreateDirectory(clipsDir);
            ModConfig.ClipsFolder.Value = clipsDir;
            Deferred.MarkConfigDirty();
            NativeOptionsAudioVideoPlugin.Log.LogInfo($"Carpeta de clips cambiada a: {clipsDir} (toma efecto en la proxima partida).");
        }
    }

    private static string NormalizePath(string p)
    {
        try
        {
            // GetFullPath resolves a relative path against the working directory. A path it
            // rejects is compared with only its trailing separators trimmed.
            return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
