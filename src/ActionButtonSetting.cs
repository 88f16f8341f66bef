/*
 * Turns a Zorro bool setting into a one-shot menu button. Setting the value to true and applying
 * it runs an action once, then the value drops back to false. The abstract base supplies
 * translated names and tooltips, a category that defaults to Audio, and a button label. Each
 * subclass supplies only its text and a Run that either opens one of the custom audio folders or
 * reloads all custom audio.
 */
using System;
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo;

public abstract class ActionButtonSetting : BoolSetting, IExposedSetting, IModSettingTooltip
{
    protected abstract string DisplayName { get; }
    protected abstract void Run();

    /// <summary>
    /// Returning null here makes Tooltip null too, so no translation lookup is made.
    /// </summary>
    protected virtual string TooltipText => null;

    protected virtual SettingCategory Category => SettingCategory.Audio;

    /// <summary>Otiene el texto del botón (por defecto "OPEN").</summary>
    internal virtual string ButtonLabel => "OPEN";

    public string Tooltip => TooltipText == null ? null : ModLocale.Tr(TooltipText);

    public SettingCategory GetSettingCategory() => Category;
    public string GetDisplayName() => ModLocale.Tr(DisplayName);
    protected override bool GetDefaultValue() => false;

    /// <summary>
    /// The stored value is ignored and Save writes nothing, so a button always starts unpressed and
    /// its state is never persisted.
    /// </summary>
    public override void Load(ISettingsSaveLoad loader) { Value = false; }
    public override void Save(ISettingsSaveLoad saver) { }
    public override void ApplyValue()
    {
        if (!Value) return;
        // The value is reset before Run so that a throwing action still leaves the button at
        // false, ready to fire again on the next press. The exception is only logged as a warning,
        // prefixed with the untranslated display name.
        Value = false;
        try { Run(); }
        catch (Exception e) { NativeOptionsAudioVideoPlugin.Log.LogWarning(DisplayName + ": " + e.Message); }
    }
}

[ContentWarningSetting]
public class OpenRadioFolderSetting : ActionButtonSetting
{
    protected override string DisplayName => "Custom Radio Audio: Browse Folder";
    protected override string TooltipText => "Opens CustomAudio/Radio in File Explorer. Drop .wav, .ogg, or .mp3 files here and click Reload Files.";
    protected override void Run() => NativeOptionsAudioVideoPlugin.OpenFolder(NativeOptionsAudioVideoPlugin.Instance.RadioDir);
}

[ContentWarningSetting]
public class OpenSfxFolderSetting : ActionButtonSetting
{
    protected override string DisplayName => "Custom SFX: Browse Folder";
    protected override string TooltipText => "Opens CustomAudio/SFX in File Explorer. Name files after the AudioClip or SFX_Instance name (use 'Log Sound Names' to find them).";
    protected override void Run() => NativeOptionsAudioVideoPlugin.OpenFolder(NativeOptionsAudioVideoPlugin.Instance.SfxDir);
}

[ContentWarningSetting]
public class OpenSoundboardFolderSetting : ActionButtonSetting
{
    protected override string DisplayName => "Custom Soundboard: Browse Folder";
    protected override string TooltipText => "Opens CustomAudio/Soundboard in File Explorer. Name files 01_Name.mp3..24_Name.mp3 to replace slots, or any name to append extra sounds, then click Reload Files.";
    protected override void Run() => NativeOptionsAudioVideoPlugin.OpenFolder(NativeOptionsAudioVideoPlugin.Instance.SoundboardDir);
}

[ContentWarningSetting]
public class ReloadCustomAudioSetting : ActionButtonSetting
{
    protected override string DisplayName => "Custom Audio: Reload Files";
    protected override string TooltipText => "Unloads previous custom clips and reloads Radio, Soundboard, and SFX folders live without restarting the game.";
    internal override string ButtonLabel => "RELOAD";
    protected override void Run() => NativeOptionsAudioVideoPlugin.Instance.ReloadAllCustomAudio();
}
