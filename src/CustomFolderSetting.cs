/*
 * Adds six button settings built on ActionButtonSetting. Four handle the saved-video and raw-clip
 * folders under ModSettingCategory.Video. The PICK buttons hand off to CameraManager's folder
 * pickers, and the open buttons pass a directory from CameraManager to the plugin's OpenFolder.
 * The other two sit in category 42802: one opens the points guide overlay, and the other asks the
 * plugin to reset all mod settings to defaults. Each press runs once, and the base class logs any
 * exception instead of letting it propagate.
 */
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo;

[ContentWarningSetting]
public class PickVideoSaveFolderSetting : ActionButtonSetting
{
    protected override string DisplayName => "Saved Videos: Choose Folder";
    /// <summary>
    /// The four saved-video and raw-clip buttons all sit in the CAMERA tab (42801). Change them
    /// together so they stay in one group.
    /// </summary>
    protected override SettingCategory Category => ModSettingCategory.Video;
    internal override string ButtonLabel => "PICK";
    protected override string TooltipText => "Opens a Windows folder picker to choose where final saved .webm videos are stored.";
    protected override void Run() => CameraManager.PickVideoSaveFolder();
}

[ContentWarningSetting]
public class OpenVideoSaveFolderSetting : ActionButtonSetting
{
    protected override string DisplayName => "Saved Videos: Open Folder";
    protected override SettingCategory Category => ModSettingCategory.Video;
    protected override string TooltipText => "Opens the current final videos folder in File Explorer (defaults to Videos\\Content Warning).";
    /// <summary>
    /// The directory is looked up on each press rather than cached, so whatever CameraManager
    /// returns at that moment is what gets opened.
    /// </summary>
    protected override void Run() => NativeOptionsAudioVideoPlugin.OpenFolder(CameraManager.GetFinalVideoSaveDir());
}

[ContentWarningSetting]
public class PickClipsFolderSetting : ActionButtonSetting
{
    protected override string DisplayName => "Raw Clips: Choose Folder";
    protected override SettingCategory Category => ModSettingCategory.Video;
    internal override string ButtonLabel => "PICK";
    protected override string TooltipText => "Opens a folder picker for the dedicated TempClips staging folder (outside %TEMP%). A TempClips subfolder is used automatically to protect your other files.";
    protected override void Run() => CameraManager.PickClipsFolder();
}

[ContentWarningSetting]
public class OpenClipsFolderSetting : ActionButtonSetting
{
    protected override string DisplayName => "Raw Clips: Open Folder";
    protected override SettingCategory Category => ModSettingCategory.Video;
    protected override string TooltipText => "Opens the dedicated TempClips staging folder where raw clips are stored until compiled into a full video.";
    /// <summary>
    /// GetClipsDirToOpen is queried per press, the same way the saved-videos button gets its
    /// folder.
    /// </summary>
    protected override void Run() => NativeOptionsAudioVideoPlugin.OpenFolder(CameraManager.GetClipsDirToOpen());
}

[ContentWarningSetting]
public class ViewPointsGuideAction : ActionButtonSetting
{
    protected override string DisplayName => "Monster & Action Points Guide";
    /// <summary>
    /// The guide and reset buttons share the QoL tab (42802), separate from the folder buttons' 42801.
    /// </summary>
    protected override SettingCategory Category => (SettingCategory)42802;
    internal override string ButtonLabel => "VIEW";
    protected override string TooltipText => "Opens an in-game guide listing the exact filming score and estimated views for every monster and player action (read live from the game's BigNumbers data).";
    protected override void Run() => PointsGuideOverlay.Open();
}

[ContentWarningSetting]
public class ResetAllModSettingsAction : ActionButtonSetting
{
    protected override string DisplayName => "Reset All Mod Settings to Default";
    /// <summary>
    /// This must stay equal to ViewPointsGuideAction's category value for the two buttons to share
    /// a tab.
    /// </summary>
    protected override SettingCategory Category => (SettingCategory)42802;
    internal override string ButtonLabel => "RESET";
    protected override string TooltipText => "Restores every setting in CW Audio, Video and QoL (Audio, Camera, Graphics, QoL) back to its default value immediately.";
    /// <summary>
    /// The reset runs immediately on press, with no confirmation step in this class.
    /// </summary>
    protected override void Run() => NativeOptionsAudioVideoPlugin.Instance.ResetAllSettingsToDefaults();
}
