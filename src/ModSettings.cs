/*
 * Adapts BepInEx config entries into the game's Zorro settings menu. Three abstract bases wrap an
 * integer slider, an integer choice list and a key binding, and many small subclasses bind one
 * ModConfig entry each, with a display name, tooltip and category. Loading reads the config value
 * into the menu and subscribes to the entry's SettingChanged event. Applying from the menu writes
 * back to the entry, calls Deferred.MarkConfigDirty and then OnChanged. The event handler keeps
 * the menu in step when the entry changes elsewhere. OnChanged overrides push the new value into
 * audio, HUD, camera, radio or graphics helpers.
 */
using System;
using BepInEx.Configuration;
using Unity.Mathematics;
using UnityEngine;
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Shows an integer config entry as a float slider. Every value passing through Clamp is rounded to
/// a whole number, so the float Value always holds a whole number inside the entry's acceptable
/// range.
/// </summary>
public abstract class CfgIntSliderSetting : FloatSetting, IExposedSetting, IModSettingTooltip
{
    /// <summary>
    /// Cached config entry. It is filled on the first successful lookup through Entry and stays
    /// null while the lookup fails.
    /// </summary>
    ConfigEntry<int> _entry;
    /// <summary>
    /// Handler attached to Entry.SettingChanged. A non-null value means the subscription is live,
    /// which stops Subscribe from attaching twice.
    /// </summary>
    EventHandler _handler;

    /// <summary>
    /// Subclasses return their ModConfig entry here. Throwing is allowed, because SafeGet turns an
    /// exception into null.
    /// </summary>
    internal abstract ConfigEntry<int> GetEntry();
    protected abstract string DisplayName { get; }
    protected virtual string TooltipText => null;
    protected virtual SettingCategory Category => SettingCategory.General;
    /// <summary>
    /// Hook run after the menu applies a value, and after an outside config change is copied into
    /// the menu.
    /// </summary>
    protected virtual void OnChanged() { }

    public string Tooltip => TooltipText;

    /// <summary>
    /// Lazy lookup. Because null is never cached, a failed GetEntry is tried again on every access
    /// until it succeeds.
    /// </summary>
    ConfigEntry<int> Entry => _entry ?? (_entry = SafeGet());

    /// <summary>
    /// Swallows any exception from GetEntry, for example an entry that is not yet bound. Callers
    /// then see null and skip their config work.
    /// </summary>
    ConfigEntry<int> SafeGet()
    {
        try { return GetEntry(); }
        catch { return null; }
    }

    public SettingCategory GetSettingCategory() => Category;
    public string GetDisplayName() => DisplayName;

    /// <summary>
    /// DefaultValue is typed as object, so it is unboxed to int. With no entry the default falls
    /// back to 0.
    /// </summary>
    protected override float GetDefaultValue() =>
        Entry is not null ? (int)Entry.DefaultValue : 0;

    /// <summary>
    /// Slider bounds come from the entry's AcceptableValueRange&lt;int&gt;. A range of 15..60 gives
    /// float2(15, 60). With no entry, or with no range of that type, the slider spans 0..1.
    /// </summary>
    protected override float2 GetMinMaxValue()
    {
        var range = Entry?.Description.AcceptableValues
            as AcceptableValueRange<int>;
        return range is not null
            ? new float2(range.MinValue, range.MaxValue)
            : new float2(0f, 1f);
    }

    /// <summary>
    /// Rounds after the base clamp. With a 15..60 range, 23.6 stays in range and becomes 24, and 70
    /// is clamped to 60.
    /// </summary>
    public override float Clamp(float value) => Mathf.RoundToInt(base.Clamp(value));
    /// <summary>
    /// Shows the value as a whole number, so 24.0 is displayed as "24".
    /// </summary>
    public override string Expose(float result) => Mathf.RoundToInt(result).ToString();

    /// <summary>
    /// base.Load runs first and restores whatever the menu saved. After that the config entry
    /// overrides it, so the BepInEx file is the source of truth.
    /// </summary>
    public override void Load(ISettingsSaveLoad loader)
    {
        base.Load(loader);
        if (Entry is not null)
        {
            // Clamp guards against a config value outside the slider range and rounds the result.
            Value = Clamp(Entry.Value);
            // Subscribe only here, after a successful lookup. An entry that is missing at load
            // time never gets a handler.
            Subscribe();
        }
    }

    /// <summary>
    /// Menu-to-config direction. The float is rounded to the int the entry stores, for example 29.7
    /// becomes 30.
    /// </summary>
    public override void ApplyValue()
    {
        int v = Mathf.RoundToInt(Value);
        // The entry is written only when the value differs. This avoids raising SettingChanged
        // when nothing changed. When it is written, the handler below finds the values already
        // equal and does not call OnChanged a second time.
        if (Entry is not null && Entry.Value != v) Entry.Value = v;
        // Marks the config as needing a save through Deferred, before the subclass reacts in
        // OnChanged.
        Deferred.MarkConfigDirty();
        OnChanged();
    }

    /// <summary>
    /// Config-to-menu direction, for changes made outside this setting, such as another config UI
    /// or a file reload.
    /// </summary>
    void Subscribe()
    {
        // Guards against a double subscription and against a missing entry.
        if (_handler is not null || Entry is null) return;
        _handler = (_, _) =>
        {
            float cfg = Clamp(Entry.Value);
            // The check compares the raw entry value with the rounded menu value. When they
            // already match, as after ApplyValue wrote them, nothing is updated and OnChanged does
            // not run.
            if (Mathf.RoundToInt(Value) != Entry.Value)
            {
                Value = cfg;
                OnChanged();
            }
        };
        Entry.SettingChanged += _handler;
    }

    /// <summary>
    /// Detaches the handler before the base disposes. Clearing _handler lets a later Load subscribe
    /// again.
    /// </summary>
    public override void Dispose()
    {
        if (_handler is not null && Entry is not null)
            Entry.SettingChanged -= _handler;
        _handler = null;
        base.Dispose();
    }
}

/// <summary>
/// Shows an integer config entry as a choice list. The stored int picks an entry of the subclass's
/// GetChoices list by position, so reordering a list changes what saved values mean.
/// </summary>
public abstract class CfgEnumSetting : EnumSetting, IExposedSetting, IModSettingTooltip
{
    ConfigEntry<int> _entry;
    EventHandler _handler;

    internal abstract ConfigEntry<int> GetEntry();
    protected abstract string DisplayName { get; }
    protected virtual string TooltipText => null;
    protected virtual SettingCategory Category => SettingCategory.General;
    protected virtual void OnChanged() { }

    public string Tooltip => TooltipText;

    ConfigEntry<int> Entry => _entry ?? (_entry = SafeGet());

    ConfigEntry<int> SafeGet()
    {
        try { return GetEntry(); }
        catch { return null; }
    }

    public SettingCategory GetSettingCategory() => Category;
    public string GetDisplayName() => DisplayName;

    /// <summary>
    /// An entry with no default, or no entry at all, falls back to choice 0.
    /// </summary>
    public override int GetDefaultValue() =>
        Entry is null ? 0 : (int)Entry.DefaultValue;

    /// <summary>
    /// Same order as the slider: the base restores the saved menu value, then the config entry
    /// overrides it.
    /// </summary>
    public override void Load(ISettingsSaveLoad loader)
    {
        base.Load(loader);
        if (Entry is not null)
        {
            int cfg = Entry.Value;
            // An out-of-range config int is ignored and the menu keeps the value base.Load gave
            // it. The subscription is still made.
            if (IsValidValue(cfg)) Value = cfg;
            Subscribe();
        }
    }

    public override void ApplyValue()
    {
        // Value is already an int here, so no rounding is needed. It is written only when it
        // differs, to avoid a redundant SettingChanged.
        if (Entry is not null && Entry.Value != Value) Entry.Value = Value;
        Deferred.MarkConfigDirty();
        OnChanged();
    }

    void Subscribe()
    {
        if (_handler is not null || Entry is null) return;
        // Copies outside config changes into the menu. Invalid values and values already equal are
        // skipped, so applying from the menu does not call OnChanged twice.
        _handler = (_, _) =>
        {
            int cfg = Entry.Value;
            if (IsValidValue(cfg) && Value != cfg)
            {
                Value = cfg;
                OnChanged();
            }
        };
        Entry.SettingChanged += _handler;
    }

    /// <summary>
    /// Same teardown as the slider base: unsubscribe, clear the handler, then dispose the base.
    /// </summary>
    public override void Dispose()
    {
        if (_handler is not null && Entry is not null)
            Entry.SettingChanged -= _handler;
        _handler = null;
        base.Dispose();
    }
}

/// <summary>
/// Binds a KeyCode config entry to the game's key-binding setting. The setting stores the key as an
/// int, so values are cast between int and KeyCode at each boundary.
/// </summary>
public abstract class CfgKeyCodeSetting : KeyCodeSetting, IExposedSetting, IModSettingTooltip
{
    ConfigEntry<KeyCode> _entry;
    EventHandler _handler;

    internal abstract ConfigEntry<KeyCode> GetEntry();
    protected abstract string DisplayName { get; }
    protected virtual string TooltipText => null;
    /// <summary>
    /// Key bindings default to the Hotkeys category, unlike the General default of the other two
    /// bases.
    /// </summary>
    protected virtual SettingCategory Category => SettingCategory.Hotkeys;
    protected virtual void OnChanged() { }

    public string Tooltip => TooltipText;

    ConfigEntry<KeyCode> Entry => _entry ?? (_entry = SafeGet());

    ConfigEntry<KeyCode> SafeGet()
    {
        try { return GetEntry(); }
        catch { return null; }
    }

    public SettingCategory GetSettingCategory() => Category;
    public string GetDisplayName() => DisplayName;

    /// <summary>
    /// KeyCode.None is the fallback default when no entry is available.
    /// </summary>
    protected override KeyCode GetDefaultKey() =>
        Entry is null ? KeyCode.None : (KeyCode)Entry.DefaultValue;

    public override void Load(ISettingsSaveLoad loader)
    {
        base.Load(loader);
        if (Entry is not null)
        {
            // The config key replaces the key base.Load restored, with no validity check, unlike
            // the choice-list base.
            Value = (int)Entry.Value;
            Subscribe();
        }
    }

    public override void ApplyValue()
    {
        // base.ApplyValue runs before the config write-back here, whereas the other two bases
        // never call their base ApplyValue.
        base.ApplyValue();
        var k = (KeyCode)Value;
        // The int Value is converted back to KeyCode and written only when the bound key actually
        // changed.
        if (Entry is not null && Entry.Value != k) Entry.Value = k;
        Deferred.MarkConfigDirty();
        OnChanged();
    }

    void Subscribe()
    {
        if (_handler is not null || Entry is null) return;
        _handler = (_, _) =>
        {
            // The int comparison keeps an echo of the menu's own write from calling OnChanged
            // again.
            int cfg = (int)Entry.Value;
            if (Value != cfg)
            {
                Value = cfg;
                OnChanged();
            }
        };
        Entry.SettingChanged += _handler;
    }

    public override void Dispose()
    {
        if (_handler is not null && Entry is not null)
            Entry.SettingChanged -= _handler;
        _handler = null;
        base.Dispose();
    }
}

// --- Audio ---

[ContentWarningSetting]
public class SmoothVolumeCurvesSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.SmoothVolumeCurves;
    protected override string DisplayName => "Smooth Volume Sliders (Master/SFX/Voice)";
    protected override string TooltipText =>
        "Fixes the game's Master, SFX, and Voice sliders with a smooth perceptual volume curve and removes the sudden mute drop near zero.";

    /// <summary>
    /// Toggling the curve re-applies the native Master, SFX and Voice volumes so the new curve
    /// takes effect at once.
    /// </summary>
    protected override void OnChanged() => VolumeCurveHelper.ReapplyNativeVolumes();
}

[ContentWarningSetting]
public class MicGainSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.MicGain;
    protected override string DisplayName => "Mic Boost (Live Voice)";
    protected override string TooltipText => "Multiplies your microphone volume sent to other players via Photon Voice (1.0 = default, up to 5.0x).";
}

[ContentWarningSetting]
public class MicSoftLimiterSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.MicSoftLimiter;
    protected override string DisplayName => "Mic Soft Limiter (Anti-Clipping)";
    protected override string TooltipText => "Applies a smooth tanh soft-clipper to both live voice and camera mic recordings to prevent harsh distortion when boosting gain.";
}

[ContentWarningSetting]
public class MicNoiseGateSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.MicNoiseGate;
    protected override string DisplayName => "Mic Noise Gate (0=Off)";
    protected override string TooltipText => "Mutes quiet background noise (fans, breathing, keyboard) below this level in both live voice and recordings. Leave at 0 to disable.";
}

[ContentWarningSetting]
public class MasterLimiterSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.MasterLimiter;
    protected override string DisplayName => "Anti-Jumpscare Audio Limiter";
    protected override string TooltipText => "Soft-compresses sudden loud spikes (screams, explosions, jumpscares) above the ceiling without lowering quiet footsteps or whispers.";

    /// <summary>
    /// Refreshes the limiter's enabled state when the toggle changes.
    /// </summary>
    protected override void OnChanged() => MasterAudioLimiter.RefreshEnabled();
}

[ContentWarningSetting]
public class MasterLimiterCeilingSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.MasterLimiterCeiling;
    protected override string DisplayName => "Audio Limiter Ceiling";
    protected override string TooltipText => "Maximum loudness threshold for the Anti-Jumpscare Audio Limiter (lower = stronger protection against loud spikes, 0.65 = balanced).";
}

[ContentWarningSetting]
public class ShowMicMeterSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.ShowMicMeter;
    protected override string DisplayName => "Live Mic Volume Meter (HUD)";
    protected override string TooltipText => "Shows a compact live mic bar in the bottom-left corner displaying your real post-boost and post-noise-gate microphone level (turns red on clipping).";

    /// <summary>
    /// Shows or hides the mic meter overlay when the toggle changes.
    /// </summary>
    protected override void OnChanged() => HudOverlay.RefreshVisibility();
}

[ContentWarningSetting]
public class ShowLoudSoundAlertSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.ShowLoudSoundAlert;
    protected override string DisplayName => "Loud Sound Visual Alert (HUD)";
    protected override string TooltipText => "Accessibility option: flashes a subtle visual indicator at the top of the screen when a loud sound plays (useful when playing at low volume).";

    /// <summary>
    /// Refreshes both the limiter and the HUD, so the alert's visibility and the limiter's enabled
    /// state follow this toggle together.
    /// </summary>
    protected override void OnChanged()
    {
        MasterAudioLimiter.RefreshEnabled();
        HudOverlay.RefreshVisibility();
    }
}

[ContentWarningSetting]
public class QuickMicMuteSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.QuickMicMuteEnabled;
    protected override string DisplayName => "Quick Mic Mute Toggle";
    protected override string TooltipText => "Enables the quick mic mute hotkey (default: M) to instantly mute/unmute both live voice and camera recordings with a Discord-style sound and discrete 'MIC MUTED' HUD badge.";

    /// <summary>
    /// Turning the feature off clears any active mute, so the player is not left muted with the
    /// hotkey disabled.
    /// </summary>
    protected override void OnChanged()
    {
        if (!Value)
            MicMuteController.SetMuted(false, false);
    }
}

[ContentWarningSetting]
public class MicMuteKeySetting : CfgKeyCodeSetting
{
    internal override ConfigEntry<KeyCode> GetEntry() => ModConfig.MicMuteKey;
    protected override string DisplayName => "Quick Mic Mute Key";
    protected override SettingCategory Category => SettingCategory.Hotkeys;
    protected override string TooltipText => "Click and press any key to rebind the Quick Mic Mute hotkey (default: M).";

    /// <summary>
    /// Refreshes the HUD after a rebind.
    /// </summary>
    protected override void OnChanged() => HudOverlay.RefreshVisibility();
}

// --- Radio ---

[ContentWarningSetting]
public class RadioVolumeSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.RadioVolume;
    protected override string DisplayName => "Radio Volume";
    protected override string TooltipText => "Adjusts the volume multiplier of the Artifact Radio in real time (1.0 = default, 0.0 = mute).";

    /// <summary>
    /// Re-applies the radio volume to the current scene immediately.
    /// </summary>
    protected override void OnChanged() => RadioInjector.ApplyRadioVolumeToScene();
}

[ContentWarningSetting]
public class MuteAmbientOnTvSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.MuteAmbientOnTv;
    protected override string DisplayName => "Mute Radio & Ambient During TV";
    protected override string TooltipText => "Automatically mutes the lobby radio and ambient audio loops while watching recorded videos on the house TV so you can hear the clip clearly.";
}

// --- Alt-Tab ---

[ContentWarningSetting]
public class AltTabVolumeSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.AltTabVolume;
    protected override string DisplayName => "Volume When Alt-Tabbed (1=Normal)";
    protected override string TooltipText => "Automatically lowers or mutes game audio when the game window loses focus (0 = mute on Alt-Tab, 1 = no change).";
}

// --- Custom Audio ---

[ContentWarningSetting]
public class CustomRadioAudioSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.CustomRadio;
    protected override string DisplayName => "Custom Radio Audio (Folder)";
    protected override string TooltipText => "Adds .wav, .ogg, and .mp3 songs from CustomAudio/Radio to the Artifact Radio pool. Syncs in multiplayer if all players have the same files.";
}

[ContentWarningSetting]
public class CustomSoundboardAudioSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.CustomSoundboard;
    protected override string DisplayName => "Custom Soundboard (Shop 24-Sound Box)";
    protected override string TooltipText => "Loads .wav/.ogg/.mp3 files from CustomAudio/Soundboard into the shop Sound Player. Prefix with 01_..24_ to replace a slot, or use any name to add extra sounds beyond 24.";
}

[ContentWarningSetting]
public class CustomSfxAudioSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.CustomSfx;
    protected override string DisplayName => "Custom SFX Override (Folder)";
    protected override string TooltipText => "Replaces game sounds with files from CustomAudio/SFX whose filename (without extension) matches either the AudioClip name or the SFX_Instance name.";
}

[ContentWarningSetting]
public class LogSfxNamesSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.LogSfxNames;
    protected override string DisplayName => "Custom SFX: Log Sound Names";
    protected override string TooltipText => "Prints each unique SFX_Instance and AudioClip name to BepInEx/LogOutput.log as sounds play, so you know the exact filename to use in CustomAudio/SFX. Turn this back OFF when done to keep your log clean.";
}

// --- Video ---

[ContentWarningSetting]
public class CameraFpsSetting : CfgIntSliderSetting
{
    internal override ConfigEntry<int> GetEntry() => ModConfig.CameraFps;
    protected override string DisplayName => "Recording FPS (24=Vanilla)";
    /// <summary>
    /// These recording settings share a category given as the raw value 100 rather than a named
    /// SettingCategory member.
    /// </summary>
    protected override SettingCategory Category => (SettingCategory)100;
    protected override string TooltipText => "Frames per second for recorded camera videos (15 to 60, vanilla = 24). Syncs both capture rate and WebM encoder so playback stays at normal speed. Higher FPS creates slightly larger clips.";

    protected override void OnChanged() => CameraManager.ApplyCameraFps();
}

[ContentWarningSetting]
public class CameraResolutionSetting : CfgEnumSetting
{
    internal override ConfigEntry<int> GetEntry() => ModConfig.CameraResolution;
    protected override string DisplayName => "Recording Resolution";
    protected override SettingCategory Category => (SettingCategory)100;
    protected override string TooltipText => "Square camera capture & saved video resolution (420x420 vanilla up to 960x960 Ultra). Keep the same resolution across all clips in a single dive. Higher resolution creates larger files (slightly slower multiplayer sync).";

    /// <summary>
    /// The list order maps to the stored resolution index, so saved values depend on this order.
    /// </summary>
    readonly static System.Collections.Generic.List<string> Choices = new()
    {
        "420p (Vanilla)",
        "512p (Medium)",
        "640p (High)",
        "720p (HD)",
        "960p (Ultra)"
    };

    public override System.Collections.Generic.List<string> GetChoices() => Choices;

    /// <summary>
    /// Applies the new capture resolution through CameraManager, passing null as the argument.
    /// </summary>
    protected override void OnChanged() => CameraManager.ApplyCameraResolution(null);
}

[ContentWarningSetting]
public class CameraQualitySetting : CfgEnumSetting
{
    internal override ConfigEntry<int> GetEntry() => ModConfig.CameraQuality;
    protected override string DisplayName => "Recording Video Quality";
    protected override SettingCategory Category => (SettingCategory)100;
    protected override string TooltipText => "Controls WebM video bitrate and compression quality for camera recordings. Higher quality looks much sharper with less blockiness, at the cost of slightly larger video files.";

    /// <summary>
    /// The list order maps to the stored quality index, so saved values depend on this order.
    /// </summary>
    readonly static System.Collections.Generic.List<string> Choices = new()
    {
        "Vanilla",
        "Balanced (800 kbps)",
        "High (2000 kbps)",
        "Ultra (4500 kbps)"
    };

    public override System.Collections.Generic.List<string> GetChoices() => Choices;
}

[ContentWarningSetting]
public class CameraMicRecordingSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.CameraRecordMic;
    protected override string DisplayName => "Record My Microphone";
    protected override SettingCategory Category => (SettingCategory)100;
    protected override string TooltipText => "Choose whether your own microphone is recorded into camera video clips.";
}

[ContentWarningSetting]
public class RecordingMicGainSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.RecordingMicGain;
    protected override string DisplayName => "Mic Boost in Recordings";
    protected override SettingCategory Category => (SettingCategory)100;
    protected override string TooltipText => "Boosts your microphone volume inside recorded camera videos independently of live voice chat (1.5 = game default, up to 10.0x).";
}

[ContentWarningSetting]
public class RecordingGameAudioGainSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.RecordingGameAudioGain;
    protected override string DisplayName => "Game Audio in Recordings";
    protected override SettingCategory Category => (SettingCategory)100;
    protected override string TooltipText => "Controls how loud game sounds and teammates' voices are inside recorded camera videos (1.0 = default).";
}

[ContentWarningSetting]
public class CameraBeepIntervalSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.CameraBleepInterval;
    protected override string DisplayName => "Find-Me Beep Interval (s)";
    protected override SettingCategory Category => (SettingCategory)100;
    protected override string TooltipText => "Seconds between 'find-me' locator beeps when a camera is dropped on the ground (lower = faster beeps).";
}

[ContentWarningSetting]
public class UseCustomVideoSaveFolderSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.UseCustomVideoSaveFolder;
    protected override string DisplayName => "Custom Saved Videos Folder";
    protected override SettingCategory Category => (SettingCategory)100;
    protected override string TooltipText =>
        "Saves final videos directly to your chosen folder instead of your Desktop. " +
        "IMPORTANT: Pick a folder with 'Saved Videos: Choose Folder' (PICK) — if Windows/OneDrive blocks the default Videos folder, saving may fail until you assign one.";
}

[ContentWarningSetting]
public class TimestampVideoNamesSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.TimestampVideoNames;
    protected override string DisplayName => "Timestamp Saved Filenames";
    protected override SettingCategory Category => (SettingCategory)100;
    protected override string TooltipText => "Names saved videos with date and time (CW_2026-11-30_18-05-12.webm) instead of random IDs.";
}

[ContentWarningSetting]
public class UseCustomClipsFolderSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.UseCustomClipsFolder;
    protected override string DisplayName => "Dedicated Clips Folder (No %TEMP%)";
    protected override SettingCategory Category => (SettingCategory)100;
    protected override string TooltipText =>
        "Stores raw clips in a dedicated TempClips folder (outside Windows %TEMP%\\Rec) until stitched into the final video. " +
        "IMPORTANT: Pick a folder with 'Raw Clips: Choose Folder' (PICK) to avoid Windows permission errors. Takes effect on the next match.";
}

[ContentWarningSetting]
public class KeepClipsOnExitSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.KeepClipsOnExit;
    protected override string DisplayName => "Keep Raw Clips on Exit";
    protected override SettingCategory Category => (SettingCategory)100;
    protected override string TooltipText => "Prevents the game from deleting the TempClips staging folder when leaving a match or closing the game.";
}

[ContentWarningSetting]
public class SafeRecorderCleanupSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.SafeRecorderCleanup;
    protected override string DisplayName => "Anti-Crash Recorder Cleanup";
    protected override SettingCategory Category => (SettingCategory)100;
    protected override string TooltipText => "Guards VideoCamera.StopRecording and OnDestroy against null references so broken/dropped cameras never crash or freeze the Extract Video Machine.";
}

// --- Graphics ---

[ContentWarningSetting]
public class GraphicsPresetSetting : CfgEnumSetting
{
    internal override ConfigEntry<int> GetEntry() => ModConfig.GraphicsPreset;
    protected override string DisplayName => "Quick Graphics Preset";
    protected override string TooltipText => "One-click graphics profile: Original (native visuals), Balanced (85% + FSR 1 + 2x MSAA), or Max FPS (65% + FSR 1 + no shadows/fog). Automatically switches to Custom when you tweak sliders manually.";

    readonly static System.Collections.Generic.List<string> Choices = new()
    {
        "Custom",
        "Original",
        "Balanced",
        "Max FPS"
    };

    public override System.Collections.Generic.List<string> GetChoices() => Choices;

    protected override void OnChanged()
    {
        // Index 0 is "Custom", which applies nothing. Choices 1 to 3 are handed to
        // GraphicsManager.ApplyPreset by index.
        if (Value > 0) GraphicsManager.ApplyPreset(Value);
    }
}

[ContentWarningSetting]
public class UrpRenderScaleSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.RenderScale;
    protected override string DisplayName => "Render Scale (URP)";
    protected override string TooltipText => "Internal 3D rendering resolution scale (0.50 to 1.00). Lower values boost FPS, especially when combined with FSR 1 upscaling.";
    protected override SettingCategory Category => SettingCategory.General;

    protected override void OnChanged()
    {
        // The change is flagged as manual before graphics are re-applied through Deferred. The
        // same two calls follow in order in the FSR toggle, FSR sharpness and anti-aliasing
        // settings.
        GraphicsManager.MarkManualGraphicsChange();
        Deferred.RequestGraphics();
    }
}

[ContentWarningSetting]
public class UrpFsr1EnabledSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.UseFsr1;
    protected override string DisplayName => "Upscaling Filter: FSR 1";
    protected override string TooltipText => "Enables Unity URP's built-in AMD FSR 1 upscaler (works on both AMD and NVIDIA GPUs) to sharpen lower Render Scales.";
    protected override SettingCategory Category => SettingCategory.General;

    protected override void OnChanged()
    {
        GraphicsManager.MarkManualGraphicsChange();
        Deferred.RequestGraphics();
    }
}

[ContentWarningSetting]
public class UrpFsrSharpnessSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.FsrSharpness;
    protected override string DisplayName => "FSR 1 Sharpness";
    protected override string TooltipText => "Controls FSR 1 edge sharpening intensity (0.0 = soft, 0.92 = balanced, up to 2.0 = very sharp). Avoid stacking with driver sharpening.";
    protected override SettingCategory Category => SettingCategory.General;

    protected override void OnChanged()
    {
        GraphicsManager.MarkManualGraphicsChange();
        Deferred.RequestGraphics();
    }
}

[ContentWarningSetting]
public class MsaaQualitySetting : CfgEnumSetting
{
    internal override ConfigEntry<int> GetEntry() => ModConfig.MsaaMode;
    protected override string DisplayName => "Anti-Aliasing";
    protected override string TooltipText => "Controls hardware URP MSAA and post-process anti-aliasing (FXAA/SMAA) on the main camera. Lowering to Off or 2x saves GPU power and boosts FPS.";

    readonly static System.Collections.Generic.List<string> Choices = new()
    {
        "Off",
        "2x (MSAA + FXAA)",
        "4x (MSAA + SMAA)",
        "8x (MSAA + SMAA High)"
    };

    public override System.Collections.Generic.List<string> GetChoices() => Choices;

    protected override void OnChanged()
    {
        GraphicsManager.MarkManualGraphicsChange();
        Deferred.RequestGraphics();
    }
}
