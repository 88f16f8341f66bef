/*
 * Binds every user setting of the mod to a BepInEx config file and exposes each entry as a static
 * field that the rest of the mod reads, such as the limiter and loud-sound alert checks. Entries
 * are grouped into Audio, Camera, UI, Graphics and QoL sections. Numeric entries carry an
 * AcceptableValueRange, and integer choices encode modes listed in their descriptions. All fields
 * stay null until Init runs, so readers that may run earlier test for null first.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>
    /// Holds no state beyond these static entries; each ConfigEntry is the live setting, so reading
    /// Value gives the latest value, including changes made after startup.
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>
        /// Audio entries; the field order here differs from the Bind order in Init, and several
        /// field names differ from their file keys.
        /// </summary>
        public static ConfigEntry<bool> CustomRadio;
        public static ConfigEntry<bool> CustomSfx;
        public static ConfigEntry<bool> CustomSoundboard;
        public static ConfigEntry<bool> LogSfxNames;
        public static ConfigEntry<bool> SmoothVolumeCurves;
        public static ConfigEntry<float> VolumeFloor;
        public static ConfigEntry<float> MicGain;
        public static ConfigEntry<bool> MicSoftLimiter;
        public static ConfigEntry<float> MicNoiseGate;
        public static ConfigEntry<bool> MasterLimiter;
        public static ConfigEntry<float> MasterLimiterCeiling;
        public static ConfigEntry<bool> ShowMicMeter;
        public static ConfigEntry<bool> ShowLoudSoundAlert;
        public static ConfigEntry<float> RecordingMicGain;
        public static ConfigEntry<float> RecordingGameAudioGain;
        public static ConfigEntry<float> RadioVolume;
        public static ConfigEntry<float> TvVolume;
        public static ConfigEntry<bool> MuteAmbientOnTv;
        public static ConfigEntry<bool> QuickMicMuteEnabled;
        public static ConfigEntry<KeyCode> MicMuteKey;
        public static ConfigEntry<float> AltTabVolume;

        /// <summary>
        /// Integer camera entries are indices into the option lists written in their descriptions,
        /// not raw pixel counts or bitrates.
        /// </summary>
        public static ConfigEntry<int> CameraFps;
        public static ConfigEntry<int> CameraResolution;
        public static ConfigEntry<int> CameraQuality;
        public static ConfigEntry<bool> CameraRecordMic;
        public static ConfigEntry<float> CameraBleepInterval;
        public static ConfigEntry<bool> SafeRecorderCleanup;
        public static ConfigEntry<bool> UseCustomClipsFolder;
        public static ConfigEntry<string> ClipsFolder;
        public static ConfigEntry<bool> KeepClipsOnExit;
        public static ConfigEntry<bool> ShowVideoExtractionProgress;
        public static ConfigEntry<bool> UseCustomVideoSaveFolder;
        public static ConfigEntry<string> VideoSaveFolder;
        public static ConfigEntry<bool> TimestampVideoNames;

        /// <summary>
        /// EnableVideoTweaks is bound under Graphics, while SwitchToggles and ShowTooltips,
        /// declared next to it, are bound under UI as SwitchStyleToggles and ShowHelpTooltips.
        /// </summary>
        public static ConfigEntry<bool> EnableVideoTweaks;
        public static ConfigEntry<bool> SwitchToggles;
        public static ConfigEntry<bool> ShowTooltips;
        public static ConfigEntry<int> GraphicsPreset;
        public static ConfigEntry<float> RenderScale;
        public static ConfigEntry<bool> UseFsr1;
        public static ConfigEntry<float> FsrSharpness;
        public static ConfigEntry<bool> DisableShadows;
        public static ConfigEntry<float> ShadowDistanceScale;
        public static ConfigEntry<int> MaxAdditionalLights;
        public static ConfigEntry<int> MsaaMode;
        public static ConfigEntry<int> MipmapLimit;
        public static ConfigEntry<bool> VSync;
        public static ConfigEntry<bool> DisableFog;
        public static ConfigEntry<float> CustomFov;
        public static ConfigEntry<bool> ShowFpsHud;

        /// <summary>
        /// Lobby movement and rescue entries; the speed and jump multipliers start at 1, so they
        /// can only raise the normal values.
        /// </summary>
        public static ConfigEntry<bool> LobbyInfiniteStamina;
        public static ConfigEntry<float> LobbyMoveSpeed;
        public static ConfigEntry<float> LobbyJumpMultiplier;
        public static ConfigEntry<bool> LobbyDroneRescue;

        public static ConfigEntry<bool> AnyDirectionSprint;
        public static ConfigEntry<bool> MouseWheelHotbar;
        public static ConfigEntry<bool> ShoulderFlashlightEnabled;
        public static ConfigEntry<KeyCode> ShoulderFlashlightKey;
        public static ConfigEntry<bool> ShowShoulderBatteryHud;
        public static ConfigEntry<bool> ThirdPersonEnabled;
        public static ConfigEntry<KeyCode> ThirdPersonKey;
        public static ConfigEntry<float> ThirdPersonDistance;
        public static ConfigEntry<bool> RecoverCameraLastDay;
        public static ConfigEntry<bool> RecoverCameraCountsScore;
        public static ConfigEntry<bool> RecoverCameraGivesMoney;
        public static ConfigEntry<bool> ShowRealScore;
        public static ConfigEntry<bool> PracticeModeNoScore;

        /// <summary>
        /// Must run once, before any entry is read; Bind returns the value already saved in the
        /// file when the section and key exist, and uses the default given here only when they do
        /// not.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Renaming a section or key string makes Bind treat it as a new entry, so a player's
            // saved value under the old key is no longer read and the default applies.
            SmoothVolumeCurves = cfg.Bind("Audio", "SmoothVolumeCurves", true,
                "Reemplaza la curva logaritmica brusca de Master, SFX y Voice por una curva perceptual suave.");
            // The range is 0.0005 to 0.03 around a default of 0.005; BepInEx clamps out-of-range
            // values into the AcceptableValueRange bounds.
            VolumeFloor = cfg.Bind("Audio", "VolumeFloor", 0.005f,
                new ConfigDescription("Valor minimo antes de silenciar (-80 dB).",
                    new AcceptableValueRange<float>(0.0005f, 0.03f)));

            // MicGain spans 0 to 5, so 0 is allowed, and the default of 1 is the neutral
            // multiplier.
            MicGain = cfg.Bind("Audio", "MicGain", 1.0f,
                new ConfigDescription("Multiplicador de ganancia de tu microfono en vivo (Photon Voice).",
                    new AcceptableValueRange<float>(0f, 5f)));
            MicSoftLimiter = cfg.Bind("Audio", "MicSoftLimiter", true,
                "Limitador suave (tanh) para evitar clipping al subir la ganancia del microfono (en vivo y grabaciones).");
            // A threshold of 0, which is both the default and the lower bound, is the off state
            // per its description; the upper bound is 0.15.
            MicNoiseGate = cfg.Bind("Audio", "MicNoiseGate", 0f,
                new ConfigDescription("Umbral de puerta de ruido (0 = desactivado). Corta ruido de fondo cuando no hablas.",
                    new AcceptableValueRange<float>(0f, 0.15f)));
            // The field MasterLimiter is stored under key MasterAudioLimiter and defaults off;
            // MasterAudioLimiter.RefreshEnabled keeps the limiter component running while either
            // this or ShowLoudSoundAlert is true.
            MasterLimiter = cfg.Bind("Audio", "MasterAudioLimiter", false,
                "Compresor / limitador suave anti-jumpscare: suaviza picos repentinos (gritos, explosiones) sin bajar pasos ni voces bajitas.");
            // The bounds 0.25 to 0.95 match the Mathf.Clamp in MasterAudioLimiter, so clamping
            // there changes nothing for values read from here; the default is 0.65.
            MasterLimiterCeiling = cfg.Bind("Audio", "MasterLimiterCeiling", 0.65f,
                new ConfigDescription("Techo de volumen donde actua el limitador anti-jumpscare (menor = mas proteccion).",
                    new AcceptableValueRange<float>(0.25f, 0.95f)));
            // ShowMicMeter is stored under key ShowMicMeterHud and defaults off.
            ShowMicMeter = cfg.Bind("Audio", "ShowMicMeterHud", false,
                "Muestra una barra discreta de volumen de microfono en vivo (post-boost y post-gate) en la esquina inferior izquierda.");
            // Also read by the limiter's audio callback: with this on and the limiter off, peaks
            // above 0.5 are still reported to the HUD while the gain stays at 1.
            ShowLoudSoundAlert = cfg.Bind("Audio", "ShowLoudSoundAlert", false,
                "Accesibilidad: muestra un aviso visual discreto en pantalla cuando hay un sonido muy fuerte.");

            // Default 1.5 inside a 0 to 10 range, unlike MicGain, whose default is 1 and maximum
            // is 5.
            RecordingMicGain = cfg.Bind("Audio", "RecordingMicGain", 1.5f,
                new ConfigDescription("Multiplicador de tu microfono en los videos de la camara (vanilla = 1.5, max 10).",
                    new AcceptableValueRange<float>(0f, 10f)));
            RecordingGameAudioGain = cfg.Bind("Audio", "RecordingGameAudioGain", 1.0f,
                new ConfigDescription("Volumen del sonido del juego y amigos dentro de los videos grabados (vanilla = 1.0).",
                    new AcceptableValueRange<float>(0f, 3f)));
            // RadioVolume and TvVolume both allow up to 2, double the normal level of 1.
            RadioVolume = cfg.Bind("Audio", "RadioVolume", 1.0f,
                new ConfigDescription("Multiplicador de volumen de la radio (ArtifactRadio).",
                    new AcceptableValueRange<float>(0f, 2f)));
            TvVolume = cfg.Bind("Audio", "TvVolume", 1.0f,
                new ConfigDescription("Multiplicador de volumen de los videos reproducidos en la TV de la casa (0 = silencio, 1 = normal).",
                    new AcceptableValueRange<float>(0f, 2f)));
            // MuteAmbientOnTv defaults on, unlike most optional audio features here.
            MuteAmbientOnTv = cfg.Bind("Audio", "MuteAmbientOnTv", true,
                "Silencia automaticamente la radio y el audio ambiente del lobby mientras se reproduce un video en la TV.");
            QuickMicMuteEnabled = cfg.Bind("Audio", "QuickMicMuteEnabled", true,
                "Activa la tecla rapida para mutear/desmutear tu microfono (en vivo y grabaciones) con indicador en pantalla.");
            // KeyCode defaults are stored by enum name, so a hand-edited value must be a valid
            // UnityEngine.KeyCode name to parse.
            MicMuteKey = cfg.Bind("Audio", "MicMuteKey", KeyCode.M,
                "Tecla para mutear/desmutear rapidamente el microfono (por defecto M).");
            // AltTabVolume is capped at 1, so it can only lower or keep the volume while the game
            // is unfocused.
            AltTabVolume = cfg.Bind("Audio", "AltTabVolume", 1.0f,
                new ConfigDescription("Volumen del juego cuando esta minimizado / sin foco (1 = sin cambios, 0 = silencio).",
                    new AcceptableValueRange<float>(0f, 1f)));

            // The three custom-audio entries and LogSfxNames are bound last in the Audio section,
            // even though their fields are declared first.
            CustomRadio = cfg.Bind("Audio", "CustomRadioAudio", true,
                "Inyecta los audios de CustomAudio/Radio en ArtifactRadio.");
            CustomSoundboard = cfg.Bind("Audio", "CustomSoundboardAudio", true,
                "Reemplaza o agrega sonidos en la Soundboard de la tienda (SoundPlayerItem) desde CustomAudio/Soundboard.");
            CustomSfx = cfg.Bind("Audio", "CustomSfxOverride", false,
                "Reemplaza SFX por nombre de archivo (CustomAudio/SFX).");
            LogSfxNames = cfg.Bind("Audio", "LogSfxNames", false,
                "Imprime en el log de BepInEx el nombre de cada SFX/AudioClip reproducido.");

            // The field CameraFps is stored as RecordingFps, limited to 15 to 60, with the vanilla
            // 24 as default.
            CameraFps = cfg.Bind("Camera", "RecordingFps", 24,
                new ConfigDescription("FPS de grabacion de la camara (vanilla = 24). Sincroniza captura y encoder WebM.",
                    new AcceptableValueRange<int>(15, 60)));
            // An integer index, not a size: for example, 3 selects 720p and 4 selects 960p per the
            // description, and the default 0 keeps the game's 420p.
            CameraResolution = cfg.Bind("Camera", "RecordingResolution", 0,
                new ConfigDescription("Resolucion cuadrada de grabacion: 0=420p (Vanilla), 1=512p, 2=640p, 3=720p (HD), 4=960p (Ultra).",
                    new AcceptableValueRange<int>(0, 4)));
            // Index 0 to 3; for example, 2 maps to the 2000 kbps High setting described.
            CameraQuality = cfg.Bind("Camera", "RecordingQuality", 0,
                new ConfigDescription("Calidad / bitrate del encoder WebM: 0=Vanilla, 1=Balanced (800 kbps), 2=High (2000 kbps), 3=Ultra (4500 kbps).",
                    new AcceptableValueRange<int>(0, 3)));
            // The field CameraRecordMic is stored under key RecordMicrophone.
            CameraRecordMic = cfg.Bind("Camera", "RecordMicrophone", true,
                "Grabar el microfono en los videos de la camara.");
            // The field CameraBleepInterval is stored under key FindMeBeepInterval, in seconds
            // from 0.25 to 3.
            CameraBleepInterval = cfg.Bind("Camera", "FindMeBeepInterval", 1.0f,
                new ConfigDescription("Intervalo (s) del sonido de busqueda de la camara.",
                    new AcceptableValueRange<float>(0.25f, 3f)));
            SafeRecorderCleanup = cfg.Bind("Camera", "SafeRecorderCleanup", true,
                "Blindaje anti-crash en VideoCamera.StopRecording y OnDestroy para evitar grabadoras colgadas.");
            UseCustomClipsFolder = cfg.Bind("Camera", "UseCustomClipsFolder", true,
                "Guarda los clips de grabacion fuera de %TEMP%\\Rec en una carpeta dedicada hasta compilar el video final.");
            // String entries take no AcceptableValueRange; the description says the clips folder
            // must never point at the final videos folder.
            ClipsFolder = cfg.Bind("Camera", "ClipsFolder", "",
                "Carpeta de trabajo para recortes/clips (vacio = usa Videos\\Content Warning\\TempClips). Nunca apuntar a la carpeta de videos finales.");
            KeepClipsOnExit = cfg.Bind("Camera", "KeepClipsOnExit", false,
                "Apagado por defecto: borra los clips temporales al salir o empezar otra partida. Si esta ON, conserva hasta los ultimos 5 videos (max. 500 MB) en TempClips_Kept y borra automaticamente los mas viejos.");
            // UseCustomVideoSaveFolder and VideoSaveFolder pair the same way as
            // UseCustomClipsFolder and ClipsFolder: a switch plus a path string.
            UseCustomVideoSaveFolder = cfg.Bind("Camera", "UseCustomVideoSaveFolder", true,
                "Guarda los videos finales directo en tu carpeta elegida sin dejar duplicados en el Escritorio.");
            VideoSaveFolder = cfg.Bind("Camera", "VideoSaveFolder", "",
                "Carpeta donde se guardan los videos finales (vacio = crea Videos\\Content Warning automaticamente).");
            TimestampVideoNames = cfg.Bind("Camera", "TimestampVideoNames", true,
                "Nombra los videos guardados con fecha y hora (CW_yyyy-MM-dd_HH-mm-ss.webm).");
            ShowVideoExtractionProgress = cfg.Bind("Camera", "ShowVideoExtractionProgress", true,
                "Muestra en la pantalla de la maquina de extraccion una barra de progreso real, clips listos, fase actual y jugadores listos.");
            SwitchToggles = cfg.Bind("UI", "SwitchStyleToggles", true,
                "Muestra los casilleros del menu como switches deslizantes ON/OFF.");
            ShowTooltips = cfg.Bind("UI", "ShowHelpTooltips", true,
                "Muestra un icono (?) junto a las opciones para explicar que hace cada una al pasar el mouse.");

            // EnableVideoTweaks defaults on and, like every bool here, carries a plain string
            // description without a value range.
            EnableVideoTweaks = cfg.Bind("Graphics", "EnableVideoTweaks", true, "Interruptor general de los ajustes graficos del mod.");
            // An integer preset index from 0 to 3, defaulting to 0, which is the Custom choice in
            // its description.
            GraphicsPreset = cfg.Bind("Graphics", "GraphicsPreset", 0,
                new ConfigDescription("Preset rapido: 0=Custom, 1=Original, 2=Balanced, 3=Max FPS.",
                    new AcceptableValueRange<int>(0, 3)));
            // Render scale runs from 0.5 to 1, with a default of 0.85, below native resolution.
            RenderScale = cfg.Bind("Graphics", "RenderScale", 0.85f,
                new ConfigDescription("Escala de renderizado URP.", new AcceptableValueRange<float>(0.5f, 1f)));
            UseFsr1 = cfg.Bind("Graphics", "UseFSR1", true, "Usa el filtro de reescalado FSR 1 de URP.");
            // FsrSharpness runs from 0 to 2 with a default of 0.92; UseFsr1 is stored under key
            // UseFSR1.
            FsrSharpness = cfg.Bind("Graphics", "FsrSharpness", 0.92f,
                new ConfigDescription("Nitidez FSR 1.", new AcceptableValueRange<float>(0f, 2f)));
            DisableShadows = cfg.Bind("Graphics", "DisableShadows", false, "Desactiva sombras en tiempo real.");
            // A multiplier from 0.25 to 1, so it can only shorten the shadow distance; the default
            // is 1.
            ShadowDistanceScale = cfg.Bind("Graphics", "ShadowDistanceScale", 1.0f,
                new ConfigDescription("Multiplicador de distancia de sombras coordinado con la calidad nativa (0.25 a 1.0).",
                    new AcceptableValueRange<float>(0.25f, 1f)));
            // Up to 8 additional lights per object, with a default of 4.
            MaxAdditionalLights = cfg.Bind("Graphics", "MaxAdditionalLights", 4,
                new ConfigDescription("Maximo de luces adicionales por objeto en URP (0 a 8).",
                    new AcceptableValueRange<int>(0, 8)));
            // An index into MSAA sample counts: 0 to 3 map to 1x, 2x, 4x and 8x per the
            // description, so the default of 1 means 2x.
            MsaaMode = cfg.Bind("Graphics", "MsaaMode", 1,
                new ConfigDescription("Antialiasing MSAA URP: 0=Off (1x), 1=2x, 2=4x, 3=8x.",
                    new AcceptableValueRange<int>(0, 3)));
            // The field MipmapLimit is stored as TextureMipmapLimit; higher values mean smaller
            // textures per the description.
            MipmapLimit = cfg.Bind("Graphics", "TextureMipmapLimit", 0,
                new ConfigDescription("0 = maxima calidad, 3 = texturas mas chicas.",
                    new AcceptableValueRange<int>(0, 3)));
            VSync = cfg.Bind("Graphics", "VSync", false, "Sincronizacion vertical.");
            DisableFog = cfg.Bind("Graphics", "DisableFog", false, "Desactiva la niebla.");
            // The FOV default of 70 sits inside the 60 to 115 range, and the description gives 70
            // as the game's own value.
            CustomFov = cfg.Bind("Graphics", "CustomFov", 70f,
                new ConfigDescription("Campo de vision (FOV). 70 = original del juego.", new AcceptableValueRange<float>(60f, 115f)));
            ShowFpsHud = cfg.Bind("Graphics", "ShowFpsHud", false,
                "Muestra un contador minimalista de FPS, uso de GPU (%) y temperatura (°C) en la esquina superior izquierda.");

            LobbyInfiniteStamina = cfg.Bind("QoL", "LobbyInfiniteStamina", true,
                "Estamina infinita SOLO en el lobby/casa (SurfaceScene). Nunca actua en expediciones.");
            // Both lobby multipliers share the 1 to 2.5 range; for example, 2.5 moves two and a
            // half times as fast as normal.
            LobbyMoveSpeed = cfg.Bind("QoL", "LobbyMoveSpeed", 1f,
                new ConfigDescription("Multiplicador de velocidad SOLO en el lobby/casa (1.0 = normal).", new AcceptableValueRange<float>(1f, 2.5f)));
            LobbyJumpMultiplier = cfg.Bind("QoL", "LobbyJumpMultiplier", 1f,
                new ConfigDescription("Multiplicador de salto SOLO en el lobby/casa (1.0 = normal).", new AcceptableValueRange<float>(1f, 2.5f)));
            LobbyDroneRescue = cfg.Bind("QoL", "LobbyDroneRescue", true,
                "Si un objeto cae bajo tierra o fuera del mapa en el lobby (SurfaceScene), el dron de la tienda te lo devuelve.");

            // AnyDirectionSprint and MouseWheelHotbar default off, unlike the shoulder-flashlight
            // and third-person entries bound after them.
            AnyDirectionSprint = cfg.Bind("QoL", "AnyDirectionSprint", false,
                "Apagado por defecto: permite correr hacia los costados, en diagonal o hacia atras con Shift (sin gastar estamina si te quedas quieto).");
            MouseWheelHotbar = cfg.Bind("QoL", "MouseWheelHotbar", false,
                "Cambia de slot (1-3) con la rueda del mouse (se pausa automaticamente al sostener la Camara o Soundboard).");
            // The field ShoulderFlashlightEnabled is stored as ShoulderFlashlight, and its key
            // binding ShoulderFlashlightKey defaults to F.
            ShoulderFlashlightEnabled = cfg.Bind("QoL", "ShoulderFlashlight", true,
                "Permite montar cualquier linterna en el pecho/hombro con F (sin ocupar inventario). Toque = montar/prender, Mantener F = soltar al piso.");
            ShoulderFlashlightKey = cfg.Bind("QoL", "ShoulderFlashlightKey", KeyCode.F,
                "Tecla para montar, prender/apagar o soltar (manteniendo) la linterna del hombro.");
            ShowShoulderBatteryHud = cfg.Bind("QoL", "ShowShoulderBatteryHud", true,
                "Muestra una barra discreta de bateria en pantalla cuando llevas una linterna equipada en el pecho.");

            ThirdPersonEnabled = cfg.Bind("QoL", "ThirdPersonEnabled", true,
                "Habilita el cambio rapido entre camara en primera y tercera persona (con colision de paredes).");
            ThirdPersonKey = cfg.Bind("QoL", "ThirdPersonKey", KeyCode.V,
                "Tecla para alternar camara en primera/tercera persona (por defecto V).");
            // Third-person distance runs from 1.5 to 4.5 metres, with a default of 2.6.
            ThirdPersonDistance = cfg.Bind("QoL", "ThirdPersonDistance", 2.6f,
                new ConfigDescription("Distancia de la camara en tercera persona detras del personaje (metros).", new AcceptableValueRange<float>(1.5f, 4.5f)));

            // The three RecoverCamera entries default off; per their descriptions, the scoring and
            // money toggles are read when a disc is put in the TV.
            RecoverCameraLastDay = cfg.Bind("QoL", "RecoverCameraLastDay", false,
                "Host: si perdes 1 a 3 camaras con video para el ultimo dia de cuota, el dron de la tienda las devuelve en una caja para ver/guardar los videos.");
            RecoverCameraCountsScore = cfg.Bind("QoL", "RecoverCameraCountsScore", false,
                "Si esta en OFF (por defecto), los videos de camaras recuperadas NO suman puntos a la cuota (se evalua al poner el disco en la TV).");
            RecoverCameraGivesMoney = cfg.Bind("QoL", "RecoverCameraGivesMoney", false,
                "Si esta en OFF (por defecto), los videos de camaras recuperadas NO dan dinero al verlos en la TV (se evalua al poner el disco en la TV).");

            ShowRealScore = cfg.Bind("QoL", "ShowRealScore", true,
                "Muestra el puntaje real numerico (Score) junto a las visitas en la cuota y en la TV (estilo TrueScore).");
            PracticeModeNoScore = cfg.Bind("QoL", "PracticeModeNoScore", false,
                "Modo Practica (OFF por defecto): si se activa (ON), subir/ver videos en la TV no suma puntos a la cuota de la partida.");
        }
    }
}
