/*
 * Declares the mod's BepInEx configuration entries and two abstract adapters that show bool and
 * float entries as native Zorro settings. ModConfig.Init must run before any entry is read,
 * because until then every static field is null. The adapters treat a null or throwing entry
 * lookup as having no backing entry. Each adapter copies the .cfg value into the setting on Load
 * and writes the setting back to the entry on ApplyValue. It also subscribes to the entry's
 * SettingChanged event, so changes made to the entry elsewhere flow back into the menu value.
 * Subclasses supply the entry, display name, category, tooltip and a change hook.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>
    /// Holds every config entry in a static field, so any class can read it without a reference;
    /// these fields are shared global state that Init fills in once.
    /// </summary>
    internal static class ModConfig
    {
        // ---------------------------------------------------------------
        // Definiciones de Configuracion BepInEx (Declaration)
        // ---------------------------------------------------------------
        public static ConfigEntry<bool> CustomRadio, CustomSfx, CustomSoundboard, LogSfxNames;
        public static ConfigEntry<bool> SmoothVolumeCurves;
        /// <summary>
        /// Floats bound with an AcceptableValueRange are clamped into that range by BepInEx, and
        /// CfgFloatSetting reads the same range to set its slider limits.
        /// </summary>
        public static ConfigEntry<float> VolumeFloor, MicGain;
        public static ConfigEntry<bool> MicSoftLimiter;
        public static ConfigEntry<float> MicNoiseGate;
        public static ConfigEntry<bool> MasterLimiter;
        public static ConfigEntry<float> MasterLimiterCeiling;
        public static ConfigEntry<bool> ShowMicMeter;
        public static ConfigEntry<bool> ShowLoudSoundAlert;
        public static ConfigEntry<float> RecordingMicGain;
        public static ConfigEntry<float> RecordingGameAudioGain;
        public static ConfigEntry<float> RadioVolume;
        public static ConfigEntry<bool> MuteAmbientOnTv;
        public static ConfigEntry<bool> QuickMicMuteEnabled;
        public static ConfigEntry<KeyCode> MicMuteKey;
        public static ConfigEntry<float> AltTabVolume;
        /// <summary>
        /// These ints are indices whose meaning is given only in their Init descriptions, such as
        /// RecordingResolution 0 to 4 and RecordingQuality 0 to 3.
        /// </summary>
        public static ConfigEntry<int> CameraFps, CameraResolution, CameraQuality;
        public static ConfigEntry<bool> CameraRecordMic;
        public static ConfigEntry<float> CameraBleepInterval;
        public static ConfigEntry<bool> SafeRecorderCleanup, UseCustomClipsFolder;
        /// <summary>
        /// Defaults to an empty string; Init attaches no validator, so any path text is accepted as
        /// stored.
        /// </summary>
        public static ConfigEntry<string> ClipsFolder;
        public static ConfigEntry<bool> KeepClipsOnExit;
        public static ConfigEntry<bool> UseCustomVideoSaveFolder;
        public static ConfigEntry<string> VideoSaveFolder;
        public static ConfigEntry<bool> TimestampVideoNames;
        public static ConfigEntry<bool> EnableVideoTweaks, SwitchToggles, ShowTooltips;
        public static ConfigEntry<int> GraphicsPreset;
        public static ConfigEntry<float> RenderScale;
        public static ConfigEntry<bool> UseFsr1;
        public static ConfigEntry<float> FsrSharpness;
        public static ConfigEntry<bool> DisableShadows;
        public static ConfigEntry<float> ShadowDistanceScale;
        public static ConfigEntry<int> MaxAdditionalLights, MsaaMode, MipmapLimit;
        public static ConfigEntry<bool> VSync, DisableFog;
        public static ConfigEntry<float> CustomFov;
        public static ConfigEntry<bool> ShowFpsHud;
        public static ConfigEntry<bool> LobbyInfiniteStamina;
        public static ConfigEntry<float> LobbyMoveSpeed, LobbyJumpMultiplier;
        public static ConfigEntry<bool> LobbyDroneRescue;
        public static ConfigEntry<bool> MouseWheelHotbar;
        public static ConfigEntry<bool> ShoulderFlashlightEnabled, ShoulderFlashlightRightSide;
        public static ConfigEntry<KeyCode> ShoulderFlashlightKey;
        public static ConfigEntry<bool> ShowShoulderBatteryHud;
        public static ConfigEntry<bool> ThirdPersonEnabled;
        public static ConfigEntry<KeyCode> ThirdPersonKey;
        public static ConfigEntry<float> ThirdPersonDistance;
        public static ConfigEntry<bool> RecoverCameraLastDay;
        public static ConfigEntry<bool> RecoverCameraCountsScore;
        public static ConfigEntry<bool> ShowRealScore;
        public static ConfigEntry<bool> PracticeModeNoScore;

        /// <summary>
        /// Inicializa las entradas de configuracion del mod en el archivo .cfg de BepInEx.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Each Bind call looks up the section and key in the .cfg file and creates the entry
            // with the given default when it is absent, so an existing file value wins over the
            // default shown here.
            SmoothVolumeCurves = cfg.Bind("Audio", "SmoothVolumeCurves", true, "Reemplaza la curva logaritmica brusca de Master, SFX y Voice por una curva perceptual suave.");
            // The 0.0005 to 0.03 range also feeds CfgFloatSetting.GetMinMaxValue, so a float
            // setting that returns this entry shows that span as its slider limits.
            VolumeFloor = cfg.Bind("Audio", "VolumeFloor", 0.005f, new ConfigDescription("Valor minimo antes de silenciar (-80 dB).", new AcceptableValueRange<float>(0.0005f, 0.03f)));
            MicGain = cfg.Bind("Audio", "MicGain", 1.0f, new ConfigDescription("Multiplicador de ganancia de tu microfono en vivo (Photon Voice).", new AcceptableValueRange<float>(0f, 5f)));
            MicSoftLimiter = cfg.Bind("Audio", "MicSoftLimiter", true, "Limitador suave (tanh) para evitar clipping al subir la ganancia del microfono (en vivo y grabaciones).");
            MicNoiseGate = cfg.Bind("Audio", "MicNoiseGate", 0f, new ConfigDescription("Umbral de puerta de ruido (0 = desactivado). Corta ruido de fondo cuando no hablas.", new AcceptableValueRange<float>(0f, 0.15f)));
            MasterLimiter = cfg.Bind("Audio", "MasterAudioLimiter", false, "Compresor / limitador suave anti-jumpscare: suaviza picos repentinos (gritos, explosiones) sin bajar pasos ni voces bajitas.");
            MasterLimiterCeiling = cfg.Bind("Audio", "MasterLimiterCeiling", 0.65f, new ConfigDescription("Techo de volumen donde actua el limitador anti-jumpscare (menor = mas proteccion).", new AcceptableValueRange<float>(0.25f, 0.95f)));
            ShowMicMeter = cfg.Bind("Audio", "ShowMicMeterHud", false, "Muestra una barra discreta de volumen de microfono en vivo (post-boost y post-gate) en la esquina inferior izquierda.");
            ShowLoudSoundAlert = cfg.Bind("Audio", "ShowLoudSoundAlert", false, "Accesibilidad: muestra un aviso visual discreto en pantalla cuando hay un sonido muy fuerte.");
            RecordingMicGain = cfg.Bind("Audio", "RecordingMicGain", 1.5f, new ConfigDescription("Multiplicador de tu microfono en los videos de la camara (vanilla = 1.5, max 10).", new AcceptableValueRange<float>(0f, 10f)));
            RecordingGameAudioGain = cfg.Bind("Audio", "RecordingGameAudioGain", 1.0f, new ConfigDescription("Volumen del sonido del juego y amigos dentro de los videos grabados (vanilla = 1.0).", new AcceptableValueRange<float>(0f, 3f)));
            RadioVolume = cfg.Bind("Audio", "RadioVolume", 1f, new ConfigDescription("Multiplicador de volumen de la radio (ArtifactRadio).", new AcceptableValueRange<float>(0f, 2f)));
            MuteAmbientOnTv = cfg.Bind("Audio", "MuteAmbientOnTv", true, "Silencia automaticamente la radio y el audio ambiente del lobby mientras se reproduce un video en la TV.");
            QuickMicMuteEnabled = cfg.Bind("Audio", "QuickMicMuteEnabled", true, "Activa la tecla rapida para mutear/desmutear tu microfono (en vivo y grabaciones) con indicador en pantalla.");
            // No acceptable-value list is attached to KeyCode entries, so any KeyCode value is
            // accepted.
            MicMuteKey = cfg.Bind("Audio", "MicMuteKey", KeyCode.M, "Tecla para mutear/desmutear rapidamente el microfono (por defecto M).");
            AltTabVolume = cfg.Bind("Audio", "AltTabVolume", 1f, new ConfigDescription("Volumen del juego cuando esta minimizado / sin foco (1 = sin cambios, 0 = silencio).", new AcceptableValueRange<float>(0f, 1f)));
            CustomRadio = cfg.Bind("Audio", "CustomRadioAudio", true, "Inyecta los audios de CustomAudio/Radio en ArtifactRadio.");
            CustomSoundboard = cfg.Bind("Audio", "CustomSoundboardAudio", true, "Reemplaza o agrega sonidos en la Soundboard de la tienda (SoundPlayerItem) desde CustomAudio/Soundboard.");
            CustomSfx = cfg.Bind("Audio", "CustomSfxOverride", false, "Reemplaza SFX por nombre de archivo (CustomAudio/SFX).");
            LogSfxNames = cfg.Bind("Audio", "LogSfxNames", false, "Imprime en el log de BepInEx el nombre de cada SFX/AudioClip reproducido.");
            // Int ranges are clamped by BepInEx like float ranges, but CfgFloatSetting only
            // recognises AcceptableValueRange<float>, so these int entries cannot back that
            // adapter.
            CameraFps = cfg.Bind("Camera", "RecordingFps", 24, new ConfigDescription("FPS de grabacion de la camara (vanilla = 24). Sincroniza captura y encoder WebM.", new AcceptableValueRange<int>(15, 60)));
            CameraResolution = cfg.Bind("Camera", "RecordingResolution", 0, new ConfigDescription("Resolucion cuadrada de grabacion: 0=420p (Vanilla), 1=512p, 2=640p, 3=720p (HD), 4=960p (Ultra).", new AcceptableValueRange<int>(0, 4)));
            CameraQuality = cfg.Bind("Camera", "RecordingQuality", 0, new ConfigDescription("Calidad / bitrate del encoder WebM: 0=Vanilla, 1=Balanced (800 kbps), 2=High (2000 kbps), 3=Ultra (4500 kbps).", new AcceptableValueRange<int>(0, 3)));
            CameraRecordMic = cfg.Bind("Camera", "RecordMicrophone", true, "Grabar el microfono en los videos de la camara.");
            CameraBleepInterval = cfg.Bind("Camera", "FindMeBeepInterval", 1.0f, new ConfigDescription("Intervalo (s) del sonido de busqueda de la camara.", new AcceptableValueRange<float>(0.25f, 3f)));
            SafeRecorderCleanup = cfg.Bind("Camera", "SafeRecorderCleanup", true, "Blindaje anti-crash en VideoCamera.StopRecording y OnDestroy para evitar grabadoras colgadas.");
            // The clips toggle and the ClipsFolder path below are bound independently; nothing in
            // Init ties them together or checks the path.
            UseCustomClipsFolder = cfg.Bind("Camera", "UseCustomClipsFolder", true, "Guarda los clips de grabacion fuera de %TEMP%\\Rec en una carpeta dedicada hasta compilar el video final.");
            ClipsFolder = cfg.Bind("Camera", "ClipsFolder", "", "Carpeta de trabajo para recortes/clips (vacio = usa Videos\\Content Warning\\TempClips). Nunca apuntar a la carpeta de videos finales.");
            KeepClipsOnExit = cfg.Bind("Camera", "KeepClipsOnExit", true, "Evita que el juego borre la carpeta de clips temporales al cerrar o salir de partida (ON por defecto).");
            UseCustomVideoSaveFolder = cfg.Bind("Camera", "UseCustomVideoSaveFolder", true, "Guarda los videos finales directo en tu carpeta elegida sin dejar duplicados en el Escritorio.");
            VideoSaveFolder = cfg.Bind("Camera", "VideoSaveFolder", "", "Carpeta donde se guardan los videos finales (vacio = crea Videos\\Content Warning automaticamente).");
            TimestampVideoNames = cfg.Bind("Camera", "TimestampVideoNames", true, "Nombra los videos guardados con fecha y hora (CW_yyyy-MM-dd_HH-mm-ss.webm).");
            SwitchToggles = cfg.Bind("UI", "SwitchStyleToggles", true, "Muestra los casilleros del menu como switches deslizantes ON/OFF.");
            ShowTooltips = cfg.Bind("UI", "ShowHelpTooltips", true, "Muestra un icono (?) junto a las opciones para explicar que hace cada una al pasar el mouse.");
            EnableVideoTweaks = cfg.Bind("Graphics", "EnableVideoTweaks", true, "Interruptor general de los ajustes graficos del mod.");
            // The preset index and the individual graphics entries after it are separate entries,
            // and Init does not make one depend on another.
            GraphicsPreset = cfg.Bind("Graphics", "GraphicsPreset", 0, new ConfigDescription("Preset rapido: 0=Custom, 1=Original, 2=Balanced, 3=Max FPS.", new AcceptableValueRange<int>(0, 3)));
            RenderScale = cfg.Bind("Graphics", "RenderScale", 0.85f, new ConfigDescription("Escala de renderizado URP.", new AcceptableValueRange<float>(0.5f, 1f)));
            UseFsr1 = cfg.Bind("Graphics", "UseFSR1", true, "Usa el filtro de reescalado FSR 1 de URP.");
            FsrSharpness = cfg.Bind("Graphics", "FsrSharpness", 0.92f, new ConfigDescription("Nitidez FSR 1.", new AcceptableValueRange<float>(0f, 2f)));
            DisableShadows = cfg.Bind("Graphics", "DisableShadows", false, "Desactiva sombras en tiempo real.");
            ShadowDistanceScale = cfg.Bind("Graphics", "ShadowDistanceScale", 1.0f, new ConfigDescription("Multiplicador de distancia de sombras coordinado con la calidad nativa (0.25 a 1.0).", new AcceptableValueRange<float>(0.25f, 1f)));
            MaxAdditionalLights = cfg.Bind("Graphics", "MaxAdditionalLights", 4, new ConfigDescription("Maximo de luces adicionales por objeto en URP (0 a 8).", new AcceptableValueRange<int>(0, 8)));
            MsaaMode = cfg.Bind("Graphics", "MsaaMode", 1, new ConfigDescription("Antialiasing MSAA URP: 0=Off (1x), 1=2x, 2=4x, 3=8x.", new AcceptableValueRange<int>(0, 3)));
            MipmapLimit = cfg.Bind("Graphics", "TextureMipmapLimit", 0, new ConfigDescription("0 = maxima calidad, 3 = texturas mas chicas.", new AcceptableValueRange<int>(0, 3)));
            VSync = cfg.Bind("Graphics", "VSync", false, "Sincronizacion vertical.");
            DisableFog = cfg.Bind("Graphics", "DisableFog", false, "Desactiva la niebla.");
            CustomFov = cfg.Bind("Graphics", "CustomFov", 70f, new ConfigDescription("Campo de vision (FOV). 70 = original del juego.", new AcceptableValueRange<float>(60f, 115f)));
            ShowFpsHud = cfg.Bind("Graphics", "ShowFpsHud", false, "Muestra un contador minimalista de FPS, uso de GPU (%) y temperatura (°C) en la esquina superior izquierda.");
            LobbyInfiniteStamina = cfg.Bind("QoL", "LobbyInfiniteStamina", true, "Estamina infinita SOLO en el lobby/casa (SurfaceScene). Nunca actua en expediciones.");
            LobbyMoveSpeed = cfg.Bind("QoL", "LobbyMoveSpeed", 1.0f, new ConfigDescription("Multiplicador de velocidad SOLO en el lobby/casa (1.0 = normal).", new AcceptableValueRange<float>(1f, 2.5f)));
            LobbyJumpMultiplier = cfg.Bind("QoL", "LobbyJumpMultiplier", 1.0f, new ConfigDescription("Multiplicador de salto SOLO en el lobby/casa (1.0 = normal).", new AcceptableValueRange<float>(1f, 2.5f)));
            LobbyDroneRescue = cfg.Bind("QoL", "LobbyDroneRescue", true, "Si un objeto cae bajo tierra o fuera del mapa en el lobby (SurfaceScene), el dron de la tienda te lo devuelve.");
            MouseWheelHotbar = cfg.Bind("QoL", "MouseWheelHotbar", false, "Cambia de slot (1-3) con la rueda del mouse (se pausa automaticamente al sostener la Camara o Soundboard).");
            ShoulderFlashlightEnabled = cfg.Bind("QoL", "ShoulderFlashlight", true, "Permite montar cualquier linterna en el hombro con F (sin ocupar inventario). Toque = montar/prender, Mantener F = soltar al piso.");
            ShoulderFlashlightRightSide = cfg.Bind("QoL", "ShoulderFlashlightRightSide", true, "Posicion de la linterna en el hombro: ON = hombro derecho, OFF = hombro izquierdo.");
            ShoulderFlashlightKey = cfg.Bind("QoL", "ShoulderFlashlightKey", KeyCode.F, "Tecla para montar, prender/apagar o soltar (manteniendo) la linterna del hombro.");
            ShowShoulderBatteryHud = cfg.Bind("QoL", "ShowShoulderBatteryHud", true, "Muestra una barra discreta de bateria en pantalla cuando llevas una linterna equipada en el pecho.");
            ThirdPersonEnabled = cfg.Bind("QoL", "ThirdPersonEnabled", true, "Habilita el cambio rapido entre camara en primera y tercera persona (con colision de paredes).");
            ThirdPersonKey = cfg.Bind("QoL", "ThirdPersonKey", KeyCode.V, "Tecla para alternar camara en primera/tercera persona (por defecto V).");
            ThirdPersonDistance = cfg.Bind("QoL", "ThirdPersonDistance", 2.6f, new ConfigDescription("Distancia de la camara en tercera persona detras del personaje (metros).", new AcceptableValueRange<float>(1.5f, 4.5f)));
            RecoverCameraLastDay = cfg.Bind("QoL", "RecoverCameraLastDay", false, "Host: si perdes la camara en el ultimo dia de cuota, reaparece en la campana al volver para poder ver y guardar el video.");
            RecoverCameraCountsScore = cfg.Bind("QoL", "RecoverCameraCountsScore", false, "Si esta en OFF (por defecto), la camara recuperada del ultimo dia NO suma puntos a la cuota (solo sirve para ver/guardar el video).");
            ShowRealScore = cfg.Bind("QoL", "ShowRealScore", true, "Muestra el puntaje real numerico (Score) junto a las visitas en la cuota y en la TV (estilo TrueScore).");
            PracticeModeNoScore = cfg.Bind("QoL", "PracticeModeNoScore", false, "Modo Practica (OFF por defecto): si se activa (ON), subir/ver videos en la TV no suma puntos a la cuota de la partida.");
        }
    }

    // ---------------------------------------------------------------
    // Implementaciones de Settings de Zorro (BoolSetting / FloatSetting)
    // ---------------------------------------------------------------
    public abstract class CfgBoolSetting : BoolSetting, IExposedSetting, IModSettingTooltip
    {
        /// <summary>
        /// Cached entry. It stays null while the lookup fails, so the Entry property calls SafeGet
        /// again on each access until it gets a non-null entry.
        /// </summary>
        private ConfigEntry<bool> _entry;
        /// <summary>
        /// Delegate attached to the entry's SettingChanged event. A non-null value means the
        /// setting is subscribed; this stops Subscribe from attaching twice and lets Dispose detach
        /// the same delegate.
        /// </summary>
        private EventHandler _handler;
        /// <summary>
        /// Supplied by the subclass. A null result or a thrown exception here, for example before
        /// ModConfig.Init has run, is handled by SafeGet.
        /// </summary>
        internal abstract ConfigEntry<bool> GetEntry();
        protected abstract string DisplayName { get; }
        protected virtual string TooltipText => null;
        protected virtual SettingCategory Category => SettingCategory.Audio;
        /// <summary>
        /// Hook run after every ApplyValue and after any outside entry change that alters Value; it
        /// does nothing unless overridden.
        /// </summary>
        protected virtual void OnChanged() { }

        /// <summary>
        /// Tooltip member of IModSettingTooltip; it is null when the subclass gives no tooltip
        /// text.
        /// </summary>
        public string Tooltip => TooltipText;
        private ConfigEntry<bool> Entry => _entry ?? (_entry = SafeGet());
        /// <summary>
        /// Any exception from GetEntry is swallowed and treated as no entry. A setting used before
        /// Init then falls back to a default of false and no syncing instead of failing.
        /// </summary>
        private ConfigEntry<bool> SafeGet() { try { return GetEntry(); } catch { return null; } }

        public SettingCategory GetSettingCategory() => Category;
        public string GetDisplayName() => DisplayName;
        /// <summary>
        /// With no entry the default is false; otherwise it is the default passed to Bind, for
        /// example true for SmoothVolumeCurves.
        /// </summary>
        protected override bool GetDefaultValue() => Entry != null && (bool)Entry.DefaultValue;

        public override void Load(ISettingsSaveLoad loader)
        {
            // base.Load runs first and the entry value then overwrites whatever it assigned, so
            // the .cfg value wins in the menu.
            base.Load(loader);
            // External changes are tracked only after the first Load that finds an entry, because
            // Subscribe is called only here.
            if (Entry != null) { Value = Entry.Value; Subscribe(); }
        }
        public override void ApplyValue()
        {
            // Writes only when the values really differ. When it does write, the SettingChanged
            // handler finds the entry already equal to Value and skips, so OnChanged runs once per
            // apply.
            if (Entry != null && Entry.Value != Value) Entry.Value = Value;
            // Called on every apply whether or not the entry changed, so OnChanged below also
            // fires when the value is unchanged.
            Deferred.MarkConfigDirty();
            OnChanged();
        }
        private void Subscribe()
        {
            // This guard makes Subscribe safe to call on repeated Loads and turns it into a no-op
            // when there is no entry.
            if (_handler != null || Entry == null) return;
            // Pulls a change made to the entry by any other code into Value and notifies the
            // subclass. Equal values are ignored, including the echo of ApplyValue's own write.
            _handler = (_, __) => { if (Value != Entry.Value) { Value = Entry.Value; OnChanged(); } };
            Entry.SettingChanged += _handler;
        }
        public override void Dispose()
        {
            // Detaches the exact delegate stored at subscribe time; clearing _handler lets a later
            // Load subscribe again.
            if (_handler != null && Entry != null) Entry.SettingChanged -= _handler;
            _handler = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// Float version of CfgBoolSetting, with the same lazy entry lookup, load, apply and
    /// subscription flow. It differs by clamping loaded values, comparing them approximately and
    /// taking the slider range from the entry.
    /// </summary>
    public abstract class CfgFloatSetting : FloatSetting, IExposedSetting, IModSettingTooltip
    {
        private ConfigEntry<float> _entry;
        private EventHandler _handler;
        internal abstract ConfigEntry<float> GetEntry();
        protected abstract string DisplayName { get; }
        protected virtual string TooltipText => null;
        protected virtual SettingCategory Category => SettingCategory.Audio;
        protected virtual void OnChanged() { }

        public string Tooltip => TooltipText;
        /// <summary>
        /// Uses the same caching as the bool adapter: a failed lookup leaves _entry null and is
        /// retried on the next access.
        /// </summary>
        private ConfigEntry<float> Entry => _entry ?? (_entry = SafeGet());
        private ConfigEntry<float> SafeGet() { try { return GetEntry(); } catch { return null; } }

        public SettingCategory GetSettingCategory() => Category;
        public string GetDisplayName() => DisplayName;
        /// <summary>
        /// With no entry the default is 0; otherwise it is the Bind default, for example 1.0 for
        /// MicGain or 0.65 for MasterLimiterCeiling.
        /// </summary>
        protected override float GetDefaultValue() => Entry != null ? (float)Entry.DefaultValue : 0f;
        protected override Unity.Mathematics.float2 GetMinMaxValue()
        {
            // Only an AcceptableValueRange<float> is recognised. A missing entry, an entry with no
            // acceptable values or any other kind falls back to 0 to 1; MicGain, for example,
            // yields (0, 5).
            var range = Entry?.Description.AcceptableValues as AcceptableValueRange<float>;
            return range != null ? new Unity.Mathematics.float2(range.MinValue, range.MaxValue) : new Unity.Mathematics.float2(0f, 1f);
        }
        public override void Load(ISettingsSaveLoad loader)
        {
            base.Load(loader);
            // The entry value goes through the inherited Clamp before it becomes Value, and is
            // only then subscribed.
            if (Entry != null) { Value = Clamp(Entry.Value); Subscribe(); }
        }
        public override void ApplyValue()
        {
            // Mathf.Approximately avoids rewriting the entry over float rounding noise; a slider
            // value of 0.6500001 against a stored 0.65 counts as equal and leaves the entry
            // untouched.
            if (Entry != null && !Mathf.Approximately(Entry.Value, Value)) Entry.Value = Value;
            Deferred.MarkConfigDirty();
            OnChanged();
        }
        private void Subscribe()
        {
            if (_handler != null || Entry == null) return;
            // Uses the same echo and outside-change logic as the bool handler, but compares the
            // clamped entry value approximately, so tiny float differences do not trigger
            // OnChanged.
            _handler = (_, __) => { float v = Clamp(Entry.Value); if (!Mathf.Approximately(Value, v)) { Value = v; OnChanged(); } };
            Entry.SettingChanged += _handler;
        }
        public override void Dispose()
        {
            // Detaches the stored delegate and resets it, so a later Load can subscribe again.
            if (_handler != null && Entry != null) Entry.SettingChanged -= _handler;
            _handler = null;
            base.Dispose();
        }
    }
}
