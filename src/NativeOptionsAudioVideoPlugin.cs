/*
 * Serves as the plugin entry point: Awake binds the config, creates the CustomAudio folders,
 * starts loading clips and registers the scene hook, then applies the Harmony patches. Every
 * frame, Update drives the Tick methods of the other components. Every scene load fans out to
 * their OnSceneLoaded handlers and cache resets. Custom audio is read from the Radio, Soundboard
 * and SFX folders through UnityWebRequest into shared collections that the injector classes read.
 * A reload destroys every clip and injected object before loading again. Focus changes dim
 * AudioListener.volume on Alt+Tab and restore it on return, and quit and destroy tear down patches
 * and loaded audio.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace CW_NativeOptionsAudioVideo;

[ContentWarningPlugin(PluginGuid, PluginVersion, true)]
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class NativeOptionsAudioVideoPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.custom.cwnativeoptionsaudiovideo";
    public const string PluginName = "CW Audio, Video and QoL";
    public const string PluginVersion = "1.3.0";

    /// <summary>
    /// Assigned in Awake; the null! initializer only silences nullable warnings, so reading it
    /// before Awake gives null.
    /// </summary>
    internal static NativeOptionsAudioVideoPlugin Instance { get; private set; } = null!;
    /// <summary>
    /// Hides BaseUnityPlugin.Logger behind a static so the static patch and helper classes can log;
    /// assigned in Awake.
    /// </summary>
    internal static new ManualLogSource Log { get; private set; } = null!;

    /// <summary>
    /// Created in Awake with the plugin GUID as its id, so UnpatchSelf in OnDestroy removes only
    /// the patches made under that id.
    /// </summary>
    private Harmony? _harmony;
    /// <summary>
    /// True while ReloadRoutine runs, so a second reload request is dropped instead of clearing
    /// clips in the middle of a load.
    /// </summary>
    private bool _reloading;

    /// <summary>
    /// Resolves next to the plugin DLL, and falls back to the BepInEx plugin root when the location
    /// has no directory part.
    /// </summary>
    internal string BaseAudioDir =>
        Path.Combine(
            Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath,
            "CustomAudio");

    internal string RadioDir      => Path.Combine(BaseAudioDir, "Radio");
    internal string SoundboardDir => Path.Combine(BaseAudioDir, "Soundboard");
    internal string SfxDir        => Path.Combine(BaseAudioDir, "SFX");

    /// <summary>
    /// Order matters. Config entries must exist before CameraManager reads them, and the folders
    /// must exist before LoadAllRoutine enumerates them, because Directory.GetFiles throws on a
    /// missing folder. Patches go in last.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        ModConfig.Init(Config);

        // From here on the config is only written through an explicit Save().
        Config.SaveOnConfigSet = false;

        CameraManager.ApplyCameraFps();
        if (ModConfig.UseCustomVideoSaveFolder.Value) CameraManager.GetFinalVideoSaveDir();

        Directory.CreateDirectory(RadioDir);
        Directory.CreateDirectory(SoundboardDir);
        Directory.CreateDirectory(SfxDir);
        WriteAudioReadme();

        // Loading runs as a coroutine, so clips arrive over the following frames and the
        // collections can still be empty right after Awake. A reload waits for this first load.
        _reloading = true;
        StartCoroutine(LoadAllRoutine());

        SceneManager.sceneLoaded += OnSceneLoaded;

        _harmony = new Harmony(PluginGuid);
        ApplyHarmonyPatchesSafely();

        Log.LogInfo($"{PluginName} v{PluginVersion} inicializado.");

        HudOverlay.RefreshVisibility();
    }

    // Applies each [HarmonyPatch] class on its own, so a stale patch target
    // only loses that one patch instead of all of them.
    private void ApplyHarmonyPatchesSafely()
    {
        // Returns early if called before Awake created the Harmony instance.
        if (_harmony == null) return;

        var patched = 0;
        var failed = 0;
        // Scans every type in this assembly and processes only types carrying [HarmonyPatch]
        // directly, since inherited attributes are not looked up.
        foreach (var type in typeof(NativeOptionsAudioVideoPlugin).Assembly.GetTypes())
        {
            if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            try
            {
                // Applies every patch method of that class at once; any exception counts the whole
                // class as one failure and the loop moves on.
                _harmony.CreateClassProcessor(type).Patch();
                patched++;
            }
            catch (Exception e)
            {
                failed++;
                Log.LogError($"Parche Harmony '{type.Name}' fallo: {e.Message}");
            }
        }

        // Example: 20 patch classes with 2 failures logs "Parches Harmony aplicados: 18 (2
        // fallaron)".
        Log.LogInfo($"Parches Harmony aplicados: {patched}" + (failed > 0 ? $" ({failed} fallaron)" : ""));
    }

    /// <summary>
    /// Every static component is ticked from this one MonoBehaviour in a fixed order, so none of
    /// them needs an Update of its own.
    /// </summary>
    private void Update()
    {
        Deferred.Tick();
        MicMuteController.Tick();
        ThirdPersonCamera.Tick();
        LobbyDroneRescue.Tick();
        ShoulderFlashlight.Tick();
    }

    // Alt+Tab volume: scales AudioListener.volume while the window is out of
    // focus and restores the value cached right before the dim on return.
    private bool _dimmedByAltTab;
    /// <summary>
    /// Starts at 1, so a restore without an earlier capture leaves full volume. It is only
    /// rewritten on the first focus loss of a dim cycle.
    /// </summary>
    private float _preFocusListenerVolume = 1f;

    /// <summary>
    /// A factor of 0.999 or more leaves the volume alone. Repeated focus-loss events keep the first
    /// cached value, so the dim never compounds. Example: with volume 0.8 and AltTabVolume 0.25,
    /// volume drops to 0.2, two losses in a row still give 0.2, and regaining focus restores 0.8.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        // Skips entirely while the config entry is unbound.
        if (ModConfig.AltTabVolume == null) return;

        var dim = UnityEngine.Mathf.Clamp01(ModConfig.AltTabVolume.Value);

        if (!hasFocus && dim < 0.999f)
        {
            if (!_dimmedByAltTab) _preFocusListenerVolume = AudioListener.volume;
            AudioListener.volume = _preFocusListenerVolume * dim;
            _dimmedByAltTab = true;
        }
        else if (hasFocus && _dimmedByAltTab)
        {
            AudioListener.volume = _preFocusListenerVolume;
            _dimmedByAltTab = false;
        }
    }

    private void OnApplicationQuit()
    {
        // A non-host client drops its mounted item and flushes the network
        // queue before quitting.
        try
        {
            // Only a non-host client that is in a room and has a mounted item takes this path; the
            // host and offline play skip it.
            if (ShoulderFlashlight.HasMounted && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                var player = Player.localPlayer;
                if (player != null && player.IsLocal)
                {
                    ShoulderFlashlight.TryDropMounted(player, false);
                    // Pushes the queued drop messages out immediately so they leave before the
                    // application exits.
                    PhotonNetwork.SendAllOutgoingCommands();
                }
            }
        }
        catch { }

        // Runs even if the drop failed, because the empty catch above swallows any exception.
        Deferred.Flush();
        GpuMonitor.Shutdown();
    }

    /// <summary>
    /// Unsubscribes the static scene handler first, so no scene event reaches the plugin while it
    /// is being torn down.
    /// </summary>
    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        GpuMonitor.Shutdown();
        ShoulderFlashlight.ClearRemoteVisuals();
        ShoulderFlashlight.ClearAll();
        _harmony?.UnpatchSelf();
        ClearAudio();
    }

    /// <summary>
    /// Every persisted change has to come through here because Awake turns SaveOnConfigSet off; a
    /// failed save is only logged.
    /// </summary>
    internal void SaveConfigNow()
    {
        try { Config.Save(); }
        catch (Exception e) { Log.LogWarning($"No se pudo guardar el .cfg: {e.Message}"); }
    }

    /// <summary>
    /// Static, so it can be subscribed and unsubscribed without an instance; each call resets the
    /// per-scene state of the listed components.
    /// </summary>
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        LobbyHelper.OnSceneLoaded(scene);
        GraphicsManager.OnSceneLoaded();
        CameraManager.ApplyCameraResolution();
        LobbyDroneRescue.OnSceneLoaded();
        ModCompat.EnsureScanned();
        ModLocale.InvalidateCache();
        ShoulderFlashlight.OnSceneLoaded(scene.name);
        ThirdPersonCamera.OnSceneLoaded();
        EquippedItemFloorGuard.OnSceneLoaded();
        VideoExtractionProgress.OnSceneLoaded();
        TrueScoreUiViewsPatch.ResetCache();
        HudFovScalePatch.OnSceneLoaded();
        MouseWheelHotbarPatch.OnSceneLoaded();
        TvAudioDucking.Clear();
        TooltipManager.OnSceneLoaded();
        MasterAudioLimiter.RefreshEnabled();
        // Case-insensitive substring match, so any scene whose name contains MainMenu resets the
        // last-day camera patch.
        if (scene.name.IndexOf("MainMenu", StringComparison.OrdinalIgnoreCase) >= 0)
            RecoverCameraLastDayPatch.Reset();
        HudOverlay.RefreshVisibility();
    }

    /// <summary>
    /// Writes DefaultValue into every bound entry through BoxedValue, which works without knowing
    /// each entry's type. Since SaveOnConfigSet is off, nothing reaches disk until SaveConfigNow.
    /// </summary>
    public void ResetAllSettingsToDefaults()
    {
        try
        {
            foreach (var kv in Config)
            {
                var entry = kv.Value;
                if (entry != null) entry.BoxedValue = entry.DefaultValue;
            }

            // Unmutes without the chime; the single SaveConfigNow below persists everything at once.
            MicMuteController.SetMuted(false);
            ThirdPersonCamera.SetActive(false);
            SaveConfigNow();

            // Push the restored values into the live game state right away.
            GraphicsManager.Apply();
            CameraManager.ApplyCameraResolution();
            VolumeCurveHelper.ReapplyNativeVolumes();
            RadioInjector.ApplyRadioVolumeToScene();
            TvAudioDucking.ApplyTvVolume();
            MasterAudioLimiter.RefreshEnabled();
            HudOverlay.RefreshVisibility();

            var menu = Singleton<SettingsMenu>.Instance;
            // Touches the settings menu only when it exists and is showing.
            if (menu != null && menu.isActiveAndEnabled && menu.gameObject.activeInHierarchy)
                menu.SelectCategory((SettingCategory)42802);

            Log.LogInfo("Todos los ajustes del mod fueron restaurados a sus valores por defecto.");
        }
        catch (Exception e)
        {
            Log.LogWarning($"ResetAllSettingsToDefaults: {e.Message}");
        }
    }

    /// <summary>
    /// Folders load one after another. Radio and Soundboard keep the sorted file order. SFX is
    /// keyed by clip name case-insensitively, so for boom.ogg and boom.wav the later-sorted
    /// boom.wav replaces the entry.
    /// </summary>
    private IEnumerator LoadAllRoutine()
    {
        yield return LoadFolderClips(RadioDir, clip => RadioClips.Add(clip));
        yield return LoadFolderClips(SoundboardDir, clip => SoundboardClips.Add(clip));
        yield return LoadFolderClips(SfxDir, clip => SfxByName[clip.name] = clip);
        _reloading = false;
    }

    public void ReloadAllCustomAudio()
    {
        // Ignored while the first load or a reload is still running.
        if (_reloading) return;

        StartCoroutine(ReloadRoutine());
    }

    /// <summary>
    /// Clears first so the previous clips and the objects built from them are destroyed. After
    /// loading, it re-applies the fresh clips to every radio and soundboard item already in the
    /// scene.
    /// </summary>
    private IEnumerator ReloadRoutine()
    {
        _reloading = true;
        ClearAudio();
        SfxOverrideHelper.ClearLoggedNames();
        yield return LoadAllRoutine();

        foreach (var radio in FindObjectsByType<ArtifactRadio>(FindObjectsSortMode.None))
            RadioInjector.ReloadOnRadio(radio);
        foreach (var soundPlayer in FindObjectsByType<SoundPlayerItem>(FindObjectsSortMode.None))
            SoundboardInjector.Apply(soundPlayer);

        Log.LogInfo($"Audio recargado: {RadioClips.Count} radio, {SoundboardClips.Count} soundboard, {SfxByName.Count} SFX.");
        _reloading = false;
    }

    /// <summary>
    /// Read by the injector classes; list order follows the sorted file names, so clients with the
    /// same files build the same list.
    /// </summary>
    internal readonly List<AudioClip> RadioClips = new();
    internal readonly List<AudioClip> SoundboardClips = new();
    internal readonly Dictionary<string, AudioClip> SfxByName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Objects created from the loaded clips, tracked here so ClearAudio can destroy them.
    /// </summary>
    internal readonly List<AudioLoop> InjectedLoops = new();
    internal readonly List<SFX_Instance> CreatedSoundboardSfx = new();

    /// <summary>
    /// Destroys the loops and SFX instances before the clips they use, then empties every
    /// collection; entries that are already destroyed compare equal to null and are skipped.
    /// </summary>
    private void ClearAudio()
    {
        for (var i = 0; i < InjectedLoops.Count; i++)
            if (InjectedLoops[i] != null) Destroy(InjectedLoops[i]);
        InjectedLoops.Clear();

        for (var i = 0; i < CreatedSoundboardSfx.Count; i++)
            if (CreatedSoundboardSfx[i] != null) Destroy(CreatedSoundboardSfx[i]);
        CreatedSoundboardSfx.Clear();

        for (var i = 0; i < RadioClips.Count; i++)
            if (RadioClips[i] != null) Destroy(RadioClips[i]);
        RadioClips.Clear();
        for (var i = 0; i < SoundboardClips.Count; i++)
            if (SoundboardClips[i] != null) Destroy(SoundboardClips[i]);
        SoundboardClips.Clear();
        foreach (var kv in SfxByName)
            if (kv.Value != null) Destroy(kv.Value);
        SfxByName.Clear();
    }

    /// <summary>
    /// Creates the folder if missing, then passes a file URI to Application.OpenURL so the system
    /// file browser opens it; errors are only logged.
    /// </summary>
    internal static void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            var fullPath = Path.GetFullPath(path);
            Application.OpenURL(new Uri(fullPath).AbsoluteUri);
        }
        catch (Exception e)
        {
            Log.LogWarning($"No se pudo abrir '{path}': {e.Message}");
        }
    }

    /// <summary>
    /// Reads only top-level files, sorted case-insensitively, one request at a time. Unsupported
    /// extensions, failed requests and null clips are skipped, at most with a warning, so one bad
    /// file does not stop the rest.
    /// </summary>
    private IEnumerator LoadFolderClips(string folder, Action<AudioClip> onLoaded)
    {
        string[] files;
        // A folder that cannot be listed loads nothing, and the other folders still load.
        try { files = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly); }
        catch (Exception e)
        {
            Log.LogWarning($"No se pudo leer '{folder}': {e.Message}");
            yield break;
        }
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            var audioType = GetAudioType(Path.GetExtension(file));
            if (audioType == AudioType.UNKNOWN)
                continue;

            var uri = new Uri(file).AbsoluteUri;
            // The using declaration disposes the request at the end of each loop iteration, after
            // the clip has been taken from it.
            using var req = UnityWebRequestMultimedia.GetAudioClip(uri, audioType);
            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Log.LogWarning($"Error cargando '{Path.GetFileName(file)}': {req.error}");
                continue;
            }

            var clip = DownloadHandlerAudioClip.GetContent(req);
            if (clip == null) continue;
            // The file name without its extension becomes the clip name, which is also the
            // SfxByName key; DontSave keeps the runtime clip out of scene saving.
            clip.name = Path.GetFileNameWithoutExtension(file);
            clip.hideFlags = HideFlags.DontSave;
            onLoaded(clip);
            Log.LogInfo($"Clip cargado: {clip.name}");
        }
    }

    /// <summary>
    /// Lowercases the extension first, so ".MP3" maps to MPEG; anything else returns UNKNOWN and
    /// the file is skipped.
    /// </summary>
    private static AudioType GetAudioType(string ext) => ext.ToLowerInvariant() switch
    {
        ".wav" => AudioType.WAV,
        ".ogg" => AudioType.OGGVORBIS,
        ".mp3" => AudioType.MPEG,
        _ => AudioType.UNKNOWN
    };

    /// <summary>
    /// Rewrites LEEME.txt on every start, replacing any edits; any IO error is ignored.
    /// </summary>
    private void WriteAudioReadme()
    {
        try
        {
            const string text =
                "CW Audio, Video and QoL - Audios personalizados\r\n" +
                "================================================\r\n" +
                "\r\n" +
                "Radio\\      -> canciones extra para la radio (ArtifactRadio). Formatos: .wav .ogg .mp3\r\n" +
                "               Se cargan en orden alfabetico para sincronizar en multijugador.\r\n" +
                "\r\n" +
                "Soundboard\\ -> sonidos para la cajita de la tienda (SoundPlayerItem, 24 sonidos).\r\n" +
                "               - Si el archivo empieza con 01_..24_ (ej: '01_Bruh.mp3'), REEMPLAZA ese slot\r\n" +
                "                 y muestra 'Bruh' en la pantallita del objeto.\r\n" +
                "               - Si NO empieza con numero (ej: 'VineBoom.mp3'), AGREGA un sonido nuevo (25, 26...).\r\n" +
                "\r\n" +
                "SFX\\        -> reemplaza cualquier sonido del juego (SFX_Instance, PlayOneShot y Play).\r\n" +
                "               El nombre del archivo (sin extension) puede coincidir con:\r\n" +
                "                 - el nombre del AudioClip individual, o\r\n" +
                "                 - el nombre del SFX_Instance completo (reemplaza todas sus variaciones).\r\n" +
                "               Tip: activa 'Custom SFX: Log Sound Names' en Settings > Audio para ver los nombres en el log.\r\n" +
                "\r\n" +
                "Desde Settings > Audio podes abrir estas carpetas y pulsar Reload Files sin reiniciar.\r\n";
            File.WriteAllText(Path.Combine(BaseAudioDir, "LEEME.txt"), text);
        }
        catch { }
    }
}
