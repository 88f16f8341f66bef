/*
 * Exposes mod options from the BepInEx config in the game's Zorro settings menu, and keeps the
 * menu and the config in step in both directions. Five abstract wrappers cover bool, float,
 * int-slider, enum-index and KeyCode entries, and each concrete setting below supplies its entry,
 * label, tooltip, category and an optional OnChanged hook. On Load, the game's saved value is
 * replaced by the config entry's value and a SettingChanged handler is attached. ApplyValue writes
 * the menu value back to the entry, calls Deferred.MarkConfigDirty and then OnChanged. Edits made
 * to the entry from anywhere else flow back through the handler, and Dispose detaches it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Unity.Mathematics;
using UnityEngine;
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>
    /// Holds the category shared by every video-tab setting below, which returns it from its
    /// Category override instead of Audio or Graphics.
    /// </summary>
    internal static class ModSettingCategory
    {
        /// <summary>
        /// The number is cast straight to SettingCategory, so it does not need to match a named
        /// enum member. Every video setting must use this same constant to appear under one
        /// category.
        /// </summary>
        internal const SettingCategory Video = (SettingCategory)42801;
    }

    /// <summary>
    /// Help text of a mod setting, already translated; TooltipManager shows it next to the row.
    /// </summary>
    public interface IModSettingTooltip
    {
        string Tooltip { get; }
    }

    // --- Base class: carries one ConfigEntry that backs the wrapper setting. ---
    public abstract class CfgBoolSetting : BoolSetting, IExposedSetting, IModSettingTooltip
    {
        /// <summary>
        /// Lazily filled by Entry. It stays null while GetEntry throws or returns null, and every
        /// config step is then skipped, so the wrapper behaves like a plain game setting with a
        /// false default.
        /// </summary>
        private ConfigEntry<bool> _entry;
        /// <summary>
        /// Non-null means the handler is attached to Entry.SettingChanged. Subscribe checks it so
        /// repeated Load calls attach only once, and Dispose needs this exact delegate to detach.
        /// </summary>
        private EventHandler _handler;

        /// <summary>
        /// Subclasses return one ModConfig entry here. Each subclass's GetEntry returns that entry
        /// from a static property, so all instances share it.
        /// </summary>
        internal abstract ConfigEntry<bool> GetEntry();
        protected abstract string DisplayName { get; }
        /// <summary>
        /// Left null, Tooltip returns null and ModLocale.Tr is never called.
        /// </summary>
        protected virtual string TooltipText => null;
        protected virtual SettingCategory Category => SettingCategory.Audio;

        protected virtual void OnChanged() { }

        public string Tooltip => TooltipText == null ? null : ModLocale.Tr(TooltipText);

        /// <summary>
        /// Only a non-null result is cached. After a null, the ?? runs SafeGet again on the next
        /// access, so an entry that becomes available later is still picked up.
        /// </summary>
        private ConfigEntry<bool> Entry => _entry ?? (_entry = SafeGet());

        private ConfigEntry<bool> SafeGet()
        {
            // Any exception from GetEntry is swallowed and treated as no entry.
            try { return GetEntry(); } catch { return null; }
        }

        public SettingCategory GetSettingCategory() => Category;
        public string GetDisplayName() => ModLocale.Tr(DisplayName);

        /// <summary>
        /// DefaultValue is a boxed object, so it is unboxed to bool here. Without an entry the
        /// default is false.
        /// </summary>
        protected override bool GetDefaultValue()
            => Entry != null && (bool)Entry.DefaultValue;

        /// <summary>
        /// Order matters: base.Load first restores the game's saved value, then the config entry
        /// overwrites it, so the config file always wins when an entry exists.
        /// </summary>
        public override void Load(ISettingsSaveLoad loader)
        {
            base.Load(loader);
            if (Entry != null) { Value = Entry.Value; Subscribe(); }
        }

        /// <summary>
        /// The entry is written only when it differs. BepInEx raises SettingChanged on that write,
        /// and the handler then finds Value equal to Entry.Value and does nothing, so no loop
        /// forms. MarkConfigDirty and OnChanged still run on every apply, even with no change. The
        /// entry is written before OnChanged, so hooks see the new config value.
        /// </summary>
        public override void ApplyValue()
        {
            if (Entry != null && Entry.Value != Value) Entry.Value = Value;
            Deferred.MarkConfigDirty();
            OnChanged();
        }

        private void Subscribe()
        {
            if (_handler != null || Entry == null) return;
            // Carries edits made to the entry outside this menu into Value and runs OnChanged. The
            // equality check makes the echo from ApplyValue's own write a no-op. This path does
            // not call MarkConfigDirty.
            _handler = (_, __) => { if (Value != Entry.Value) { Value = Entry.Value; OnChanged(); } };
            Entry.SettingChanged += _handler;
        }

        /// <summary>
        /// Detaches the handler before base disposal. Otherwise the shared static entry would keep
        /// invoking a disposed setting.
        /// </summary>
        public override void Dispose()
        {
            if (_handler != null && Entry != null) Entry.SettingChanged -= _handler;
            _handler = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// Float counterpart of CfgBoolSetting. It is identical in flow, except that values pass
    /// through Clamp and comparisons use a tolerance.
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

        public string Tooltip => TooltipText == null ? null : ModLocale.Tr(TooltipText);

        private ConfigEntry<float> Entry => _entry ?? (_entry = SafeGet());

        private ConfigEntry<float> SafeGet()
        {
            try { return GetEntry(); } catch { return null; }
        }

        public SettingCategory GetSettingCategory() => Category;
        public string GetDisplayName() => ModLocale.Tr(DisplayName);

        /// <summary>
        /// The boxed float default is unboxed directly. With no entry the default is 0.
        /// </summary>
        protected override float GetDefaultValue()
            => Entry != null ? (float)Entry.DefaultValue : 0f;

        /// <summary>
        /// The slider bounds come from the entry's AcceptableValueRange&lt;float&gt;. For example,
        /// a 0..5 range gives a 0..5 slider. With no entry, no range, or a range of another type,
        /// the bounds fall back to 0..1.
        /// </summary>
        protected override float2 GetMinMaxValue()
        {
            if (Entry?.Description.AcceptableValues is AcceptableValueRange<float> r)
                return new float2(r.MinValue, r.MaxValue);
            return new float2(0f, 1f);
        }

        public override void Load(ISettingsSaveLoad loader)
        {
            base.Load(loader);
            if (Entry != null)
            {
                // The config value goes through Clamp, the same method that sets the slider value,
                // before being assigned.
                Value = Clamp(Entry.Value);
                Subscribe();
            }
        }

        public override void ApplyValue()
        {
            // Mathf.Approximately treats values that differ only by float rounding as equal, so a
            // tiny difference neither rewrites the entry nor raises SettingChanged.
            if (Entry != null && !Mathf.Approximately(Entry.Value, Value))
                Entry.Value = Value;
            Deferred.MarkConfigDirty();
            OnChanged();
        }

        private void Subscribe()
        {
            if (_handler != null || Entry == null) return;
            _handler = (_, __) =>
            {
                // The incoming config value is clamped first, and OnChanged fires only if the
                // clamped value really differs from the current slider.
                float v = Clamp(Entry.Value);
                if (!Mathf.Approximately(Value, v)) { Value = v; OnChanged(); }
            };
            Entry.SettingChanged += _handler;
        }

        public override void Dispose()
        {
            if (_handler != null && Entry != null) Entry.SettingChanged -= _handler;
            _handler = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// Shows an int config entry as a FloatSetting slider. Every value shown, stored or compared is
    /// rounded to a whole number. It defaults to the Graphics category.
    /// </summary>
    public abstract class CfgIntSliderSetting : FloatSetting, IExposedSetting, IModSettingTooltip
    {
        private ConfigEntry<int> _entry;
        private EventHandler _handler;

        internal abstract ConfigEntry<int> GetEntry();
        protected abstract string DisplayName { get; }
        protected virtual string TooltipText => null;
        protected virtual SettingCategory Category => SettingCategory.Graphics;

        protected virtual void OnChanged() { }

        public string Tooltip => TooltipText == null ? null : ModLocale.Tr(TooltipText);

        private ConfigEntry<int> Entry => _entry ?? (_entry = SafeGet());

        private ConfigEntry<int> SafeGet()
        {
            try { return GetEntry(); } catch { return null; }
        }

        public SettingCategory GetSettingCategory() => Category;
        public string GetDisplayName() => ModLocale.Tr(DisplayName);

        /// <summary>
        /// DefaultValue holds a boxed int. It must be unboxed as int before widening, because
        /// casting the object straight to float would throw InvalidCastException.
        /// </summary>
        protected override float GetDefaultValue()
            => Entry != null ? (int)Entry.DefaultValue : 0f;

        protected override float2 GetMinMaxValue()
        {
            // Only an AcceptableValueRange<int> supplies bounds, and its ints widen to the float
            // slider limits. Otherwise the bounds are 0..1.
            if (Entry?.Description.AcceptableValues is AcceptableValueRange<int> r)
                return new float2(r.MinValue, r.MaxValue);
            return new float2(0f, 1f);
        }

        /// <summary>
        /// Rounds after the base clamp, so the slider snaps to integers. For example, 29.6 becomes
        /// 30 if 30 is within the bounds. Mathf.RoundToInt sends exact halves to the even
        /// neighbour, so 23.5 becomes 24 and 24.5 becomes 24.
        /// </summary>
        public override float Clamp(float value) => Mathf.RoundToInt(base.Clamp(value));
        /// <summary>
        /// The label shows the rounded integer, for example 29.6 is shown as "30", so the text
        /// matches what ApplyValue stores.
        /// </summary>
        public override string Expose(float result) => Mathf.RoundToInt(result).ToString();

        public override void Load(ISettingsSaveLoad loader)
        {
            base.Load(loader);
            if (Entry != null)
            {
                // The int entry value widens to float and passes through the rounding Clamp above.
                Value = Clamp(Entry.Value);
                Subscribe();
            }
        }

        public override void ApplyValue()
        {
            // The float slider value is rounded once and compared as an int, so a slider at 24.3
            // against an entry of 24 writes nothing.
            int iv = Mathf.RoundToInt(Value);
            if (Entry != null && Entry.Value != iv) Entry.Value = iv;
            Deferred.MarkConfigDirty();
            OnChanged();
        }

        private void Subscribe()
        {
            if (_handler != null || Entry == null) return;
            _handler = (_, __) =>
            {
                float v = Clamp(Entry.Value);
                // The comparison uses the rounded slider against the raw entry int, while the
                // value assigned is the clamped one. Both sides must agree as integers for the
                // change to be ignored.
                if (Mathf.RoundToInt(Value) != Entry.Value) { Value = v; OnChanged(); }
            };
            Entry.SettingChanged += _handler;
        }

        public override void Dispose()
        {
            if (_handler != null && Entry != null) Entry.SettingChanged -= _handler;
            _handler = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// Stores the selected choice index of an EnumSetting in an int config entry, and defaults to
    /// the Graphics category.
    /// </summary>
    public abstract class CfgEnumSetting : EnumSetting, IExposedSetting, IModSettingTooltip
    {
        private ConfigEntry<int> _entry;
        private EventHandler _handler;

        internal abstract ConfigEntry<int> GetEntry();
        protected abstract string DisplayName { get; }
        protected virtual string TooltipText => null;
        protected virtual SettingCategory Category => SettingCategory.Graphics;

        protected virtual void OnChanged() { }

        public string Tooltip => TooltipText == null ? null : ModLocale.Tr(TooltipText);

        private ConfigEntry<int> Entry => _entry ?? (_entry = SafeGet());

        private ConfigEntry<int> SafeGet()
        {
            try { return GetEntry(); } catch { return null; }
        }

        public SettingCategory GetSettingCategory() => Category;
        public string GetDisplayName() => ModLocale.Tr(DisplayName);

        /// <summary>
        /// With no entry, the default is index 0, the first choice.
        /// </summary>
        public override int GetDefaultValue()
            => Entry != null ? (int)Entry.DefaultValue : 0;

        public override void Load(ISettingsSaveLoad loader)
        {
            base.Load(loader);
            if (Entry != null)
            {
                // A config index rejected by IsValidValue leaves the value restored by base.Load
                // in place. The handler is still attached, so later valid edits are picked up.
                int v = Entry.Value;
                if (IsValidValue(v)) Value = v;
                Subscribe();
            }
        }

        public override void ApplyValue()
        {
            // The stored int is the list index, so the config file holds positions within each
            // subclass's Choices, not label text.
            if (Entry != null && Entry.Value != Value) Entry.Value = Value;
            Deferred.MarkConfigDirty();
            OnChanged();
        }

        private void Subscribe()
        {
            if (_handler != null || Entry == null) return;
            _handler = (_, __) =>
            {
                int v = Entry.Value;
                // Invalid indices arriving from the config are ignored, and the menu keeps its
                // current choice.
                if (IsValidValue(v) && Value != v) { Value = v; OnChanged(); }
            };
            Entry.SettingChanged += _handler;
        }

        public override void Dispose()
        {
            if (_handler != null && Entry != null) Entry.SettingChanged -= _handler;
            _handler = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// Binds a KeyCode config entry to a KeyCodeSetting, whose Value is the key's int. It casts
    /// between the two in each direction.
    /// </summary>
    public abstract class CfgKeyCodeSetting : KeyCodeSetting, IExposedSetting, IModSettingTooltip
    {
        private ConfigEntry<KeyCode> _entry;
        private EventHandler _handler;

        internal abstract ConfigEntry<KeyCode> GetEntry();
        protected abstract string DisplayName { get; }
        protected virtual string TooltipText => null;
        protected virtual SettingCategory Category => SettingCategory.Audio;

        protected virtual void OnChanged() { }

        public string Tooltip => TooltipText == null ? null : ModLocale.Tr(TooltipText);

        private ConfigEntry<KeyCode> Entry => _entry ?? (_entry = SafeGet());

        private ConfigEntry<KeyCode> SafeGet()
        {
            try { return GetEntry(); } catch { return null; }
        }

        public SettingCategory GetSettingCategory() => Category;
        public string GetDisplayName() => ModLocale.Tr(DisplayName);

        /// <summary>
        /// With no entry, the default key is KeyCode.None.
        /// </summary>
        protected override KeyCode GetDefaultKey()
            => Entry != null ? (KeyCode)Entry.DefaultValue : KeyCode.None;

        public override void Load(ISettingsSaveLoad loader)
        {
            base.Load(loader);
            if (Entry != null)
            {
                // The enum converts to its underlying int for the setting's Value.
                Value = (int)Entry.Value;
                Subscribe();
            }
        }

        public override void ApplyValue()
        {
            // Unlike the other wrappers, this one runs base.ApplyValue first, and only then
            // mirrors the key into the config entry.
            base.ApplyValue();
            var kc = (KeyCode)Value;
            if (Entry != null && Entry.Value != kc) Entry.Value = kc;
            Deferred.MarkConfigDirty();
            OnChanged();
        }

        private void Subscribe()
        {
            if (_handler != null || Entry == null) return;
            _handler = (_, __) =>
            {
                int v = (int)Entry.Value;
                // Compares the entry as an int against Value, and updates and runs OnChanged only
                // on a real difference.
                if (Value != v) { Value = v; OnChanged(); }
            };
            Entry.SettingChanged += _handler;
        }

        public override void Dispose()
        {
            if (_handler != null && Entry != null) Entry.SettingChanged -= _handler;
            _handler = null;
            base.Dispose();
        }
    }

    // ==================================================================
    // Audio tab
    // ==================================================================

    [ContentWarningSetting]
    public class SmoothVolumeCurvesSetting : CfgBoolSetting
    {
        /// <summary>
        /// The entry is returned from a static ModConfig property, so every instance of this
        /// setting shares it.
        /// </summary>
        internal override ConfigEntry<bool> GetEntry() => ModConfig.SmoothVolumeCurves;
        protected override string DisplayName => "Smooth Volume Sliders (Master/SFX/Voice)";
        protected override string TooltipText => "Fixes the game's Master, SFX, and Voice sliders with a smooth perceptual volume curve and removes the sudden mute drop near zero.";
        /// <summary>
        /// Each toggle calls VolumeCurveHelper.ReapplyNativeVolumes after the entry is written, so
        /// the change is applied right away.
        /// </summary>
        protected override void OnChanged() => VolumeCurveHelper.ReapplyNativeVolumes();
    }

    [ContentWarningSetting]
    public class MicGainSetting : CfgFloatSetting
    {
        /// <summary>
        /// Slider bounds come from this entry's AcceptableValueRange&lt;float&gt;, or 0..1 without
        /// one. There is no OnChanged, so applying only updates the entry and marks the config
        /// dirty.
        /// </summary>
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
        /// Calls MasterAudioLimiter.RefreshEnabled after each change to the toggle.
        /// </summary>
        protected override void OnChanged() => MasterAudioLimiter.RefreshEnabled();
    }

    [ContentWarningSetting]
    public class MasterLimiterCeilingSetting : CfgFloatSetting
    {
        /// <summary>
        /// Like the other hook-less sliders, a change reaches only ModConfig, and nothing is
        /// refreshed from here.
        /// </summary>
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
        /// Calls HudOverlay.RefreshVisibility after each change.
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
        /// Both refreshers run on every change, the limiter first and then the HUD.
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
        /// Acts only when the toggle ends up off, calling MicMuteController.SetMuted(false, false).
        /// Turning it on triggers nothing here.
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
        /// <summary>
        /// Repeats the base class's Audio default, so the override does not change where the
        /// setting appears.
        /// </summary>
        protected override SettingCategory Category => SettingCategory.Audio;
        protected override string TooltipText => "Click and press any key to rebind the Quick Mic Mute hotkey (default: M).";
        protected override void OnChanged() => HudOverlay.RefreshVisibility();
    }

    [ContentWarningSetting]
    public class RadioVolumeSetting : CfgFloatSetting
    {
        internal override ConfigEntry<float> GetEntry() => ModConfig.RadioVolume;
        protected override string DisplayName => "Radio Volume";
        protected override string TooltipText => "Adjusts the volume multiplier of the Artifact Radio in real time (1.0 = default, 0.0 = mute).";
        /// <summary>
        /// Calls RadioInjector.ApplyRadioVolumeToScene after each change.
        /// </summary>
        protected override void OnChanged() => RadioInjector.ApplyRadioVolumeToScene();
    }

    [ContentWarningSetting]
    public class TvVolumeSetting : CfgFloatSetting
    {
        internal override ConfigEntry<float> GetEntry() => ModConfig.TvVolume;
        protected override string DisplayName => "TV Video Volume";
        protected override string TooltipText => "Adjusts the playback volume of recorded videos on the house TV independently from game SFX (1.0 = default, 0.0 = mute).";
        /// <summary>
        /// Calls TvAudioDucking.ApplyTvVolume after each change.
        /// </summary>
        protected override void OnChanged() => TvAudioDucking.ApplyTvVolume();
    }

    [ContentWarningSetting]
    public class MuteAmbientOnTvSetting : CfgBoolSetting
    {
        internal override ConfigEntry<bool> GetEntry() => ModConfig.MuteAmbientOnTv;
        protected override string DisplayName => "Mute Radio & Ambient During TV";
        protected override string TooltipText => "Automatically mutes the lobby radio and ambient audio loops while watching recorded videos on the house TV so you can hear the clip clearly.";
    }

    [ContentWarningSetting]
    public class AltTabVolumeSetting : CfgFloatSetting
    {
        internal override ConfigEntry<float> GetEntry() => ModConfig.AltTabVolume;
        protected override string DisplayName => "Volume When Alt-Tabbed (1=Normal)";
        protected override string TooltipText => "Automatically lowers or mutes game audio when the game window loses focus (0 = mute on Alt-Tab, 1 = no change).";
    }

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

    // ==================================================================
    // Video tab
    // ==================================================================

    [ContentWarningSetting]
    public class CameraFpsSetting : CfgIntSliderSetting
    {
        /// <summary>
        /// An int entry shown as a whole-number slider, with its bounds taken from the entry's int
        /// range.
        /// </summary>
        internal override ConfigEntry<int> GetEntry() => ModConfig.CameraFps;
        protected override string DisplayName => "Recording FPS (24=Vanilla)";
        /// <summary>
        /// Moves this setting out of the Graphics default into the shared video category.
        /// </summary>
        protected override SettingCategory Category => ModSettingCategory.Video;
        protected override string TooltipText => "Frames per second for recorded camera videos (15 to 60, vanilla = 24). Syncs both capture rate and WebM encoder so playback stays at normal speed. Higher FPS creates slightly larger clips.";
        /// <summary>
        /// Calls CameraManager.ApplyCameraFps and then CheckMultiplayerHighQualityWarning, the same
        /// check the resolution and quality settings call.
        /// </summary>
        protected override void OnChanged()
        {
            CameraManager.ApplyCameraFps();
            CameraManager.CheckMultiplayerHighQualityWarning();
        }
    }

    [ContentWarningSetting]
    public class CameraResolutionSetting : CfgEnumSetting
    {
        /// <summary>
        /// The stored int is an index into Choices below.
        /// </summary>
        internal override ConfigEntry<int> GetEntry() => ModConfig.CameraResolution;
        protected override string DisplayName => "Recording Resolution";
        protected override SettingCategory Category => ModSettingCategory.Video;
        protected override string TooltipText => "Square camera capture & saved video resolution (420x420 vanilla up to 960x960 Ultra). Solo: any resolution works. Multiplayer: 512p-640p is recommended because 960p creates huge clips that can hit the game's 60s transfer timeout.";
        /// <summary>
        /// Each label is passed through ModLocale.TrList for display. The index-to-setting mapping
        /// depends only on list order, not on the translated text.
        /// </summary>
        public override List<string> GetChoices() => ModLocale.TrList(Choices);
        protected override void OnChanged()
        {
            // Applies the resolution first, then runs the multiplayer check, in the same order as
            // the frame-rate setting.
            CameraManager.ApplyCameraResolution();
            CameraManager.CheckMultiplayerHighQualityWarning();
        }

        /// <summary>
        /// Position equals the saved config value, 0 to 4. Reordering or inserting entries would
        /// silently remap values already saved in users' config files.
        /// </summary>
        private static readonly List<string> Choices = new List<string>
        {
            "420p (Vanilla)",
            "512p (Medium)",
            "640p (High)",
            "720p (HD)",
            "960p (Ultra)"
        };
    }

    [ContentWarningSetting]
    public class CameraQualitySetting : CfgEnumSetting
    {
        internal override ConfigEntry<int> GetEntry() => ModConfig.CameraQuality;
        protected override string DisplayName => "Recording Video Quality";
        protected override SettingCategory Category => ModSettingCategory.Video;
        protected override string TooltipText => "Controls WebM video bitrate and compression quality. Solo: High/Ultra work great. Multiplayer: Balanced (800 kbps) is recommended so clips transfer reliably within the game's 60-second extraction timeout.";
        public override List<string> GetChoices() => ModLocale.TrList(Choices);
        /// <summary>
        /// Only the warning check runs here. Nothing else is reapplied when the quality index
        /// changes.
        /// </summary>
        protected override void OnChanged() => CameraManager.CheckMultiplayerHighQualityWarning();

        /// <summary>
        /// Indices 0 to 3 are the values stored in the config entry. As with resolution, list order
        /// defines their meaning.
        /// </summary>
        private static readonly List<string> Choices = new List<string>
        {
            "Vanilla",
            "Balanced (800 kbps)",
            "High (2000 kbps)",
            "Ultra (4500 kbps)"
        };
    }

    [ContentWarningSetting]
    public class CameraMicRecordingSetting : CfgBoolSetting
    {
        /// <summary>
        /// A bool entry placed in the video category. It has no OnChanged, so the change only
        /// reaches the config.
        /// </summary>
        internal override ConfigEntry<bool> GetEntry() => ModConfig.CameraRecordMic;
        protected override string DisplayName => "Record My Microphone";
        protected override SettingCategory Category => ModSettingCategory.Video;
        protected override string TooltipText => "Choose whether your own microphone is recorded into camera video clips.";
    }

    [ContentWarningSetting]
    public class RecordingMicGainSetting : CfgFloatSetting
    {
        /// <summary>
        /// A float entry whose slider bounds come from its own acceptable range, independent of
        /// MicGain's.
        /// </summary>
        internal override ConfigEntry<float> GetEntry() => ModConfig.RecordingMicGain;
        protected override string DisplayName => "Mic Boost in Recordings";
        protected override SettingCategory Category => ModSettingCategory.Video;
        protected override string TooltipText => "Boosts your microphone volume inside recorded camera videos independently of live voice chat (1.5 = game default, up to 10.0x).";
    }

    [ContentWarningSetting]
    public class RecordingGameAudioGainSetting : CfgFloatSetting
    {
        internal override ConfigEntry<float> GetEntry() => ModConfig.RecordingGameAudioGain;
        protected override string DisplayName => "Game Audio in Recordings";
        protected override SettingCategory Category => ModSettingCategory.Video;
        protected override string TooltipText => "Controls how loud game sounds and teammates' voices are inside recorded camera videos (1.0 = default).";
    }

    [ContentWarningSetting]
    public class CameraBeepIntervalSetting : CfgFloatSetting
    {
        /// <summary>
        /// The entry name differs from the display label. Only the entry returned here is read and
        /// written.
        /// </summary>
        internal override ConfigEntry<float> GetEntry() => ModConfig.CameraBleepInterval;
        protected override string DisplayName => "Find-Me Beep Interval (s)";
        protected override SettingCategory Category => ModSettingCategory.Video;
        protected override string TooltipText => "Seconds between 'find-me' locator beeps when a camera is dropped on the ground (lower = faster beeps).";
    }

    [ContentWarningSetting]
    public class ShowVideoExtractionProgressSetting : CfgBoolSetting
    {
        /// <summary>
        /// A toggle with no OnChanged, so applying it only updates ModConfig and marks the config
        /// dirty.
        /// </summary>
        internal override ConfigEntry<bool> GetEntry() => ModConfig.ShowVideoExtractionProgress;
        protected override string DisplayName => "Video Machine: Extraction Progress Bar";
        protected override SettingCategory Category => ModSettingCategory.Video;
        protected override string TooltipText => "Displays a live progress bar, real chunk-by-chunk download percentage, clips ready count, and waiting-for-players status on the Video Extraction Machine screen.";
    }

    [ContentWarningSetting]
    public class UseCustomVideoSaveFolderSetting : CfgBoolSetting
    {
        /// <summary>
        /// A bool entry in the video category with no refresh hook, so applying it only updates the
        /// config.
        /// </summary>
        internal override ConfigEntry<bool> GetEntry() => ModConfig.UseCustomVideoSaveFolder;
        protected override string DisplayName => "Custom Saved Videos Folder";
        protected override SettingCategory Category => ModSettingCategory.Video;
        protected override string TooltipText => "Saves final videos directly to your chosen folder instead of your Desktop. IMPORTANT: Pick a folder with 'Saved Videos: Choose Folder' (PICK) — if Windows/OneDrive blocks the default Videos folder, saving may fail until you assign one.";
    }
}
