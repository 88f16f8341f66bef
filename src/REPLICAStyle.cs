/*
 * Declares the mod's entries for the game's settings menu, each a small class marked
 * [ContentWarningSetting] that binds one ModConfig entry to a bool, float, int-slider or key-code
 * setting base and supplies its label, tooltip and, for most of them, a category. Graphics-related
 * entries go under SettingCategory.Graphics, while gameplay entries share a separate category
 * value defined at the top. Changes reach the rest of the mod through OnChanged overrides: most
 * graphics options first call GraphicsManager.MarkManualGraphicsChange and then
 * Deferred.RequestGraphics, HUD-related options call HudOverlay.RefreshVisibility, and the
 * shoulder-side and third-person options call into their own features. Entries with no OnChanged
 * override start no action from this file when changed.
 */
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Holds the category used by every gameplay entry below so they are grouped apart from
/// SettingCategory.Graphics.
/// </summary>
internal static class ModSettingCategory
{
    /// <summary>
    /// Made by casting the integer 101 to the enum; C# accepts this cast whether or not
    /// SettingCategory names a member with that value, and because it is a constant it can be
    /// returned from the expression-bodied Category properties.
    /// </summary>
    public const SettingCategory Mod = (SettingCategory)101;
}

[ContentWarningSetting]
public class DisableRealtimeShadowsSetting : CfgBoolSetting
{
    /// <summary>
    /// GetEntry is this class's only link to configuration; the other overrides only describe how
    /// the entry appears in the menu.
    /// </summary>
    internal override ConfigEntry<bool> GetEntry() => ModConfig.DisableShadows;
    protected override string DisplayName => "Disable Shadows (FPS Boost)";
    protected override string TooltipText => "Completely disables real-time shadows for a major FPS boost. Turning it back OFF cleanly restores your native Shadow Quality setting.";
    protected override SettingCategory Category => SettingCategory.Graphics;
    /// <summary>
    /// The change is marked as manual before the graphics request is made; VSyncToggleSetting
    /// further down makes the request without this mark.
    /// </summary>
    protected override void OnChanged() { GraphicsManager.MarkManualGraphicsChange(); Deferred.RequestGraphics(); }
}

[ContentWarningSetting]
public class ShadowDistanceScaleSetting : CfgFloatSetting
{
    /// <summary>
    /// The 0.25 to 1.00 range comes from the tooltip text; nothing in this class clamps the value,
    /// so any limit must come from the config entry or the base class.
    /// </summary>
    internal override ConfigEntry<float> GetEntry() => ModConfig.ShadowDistanceScale;
    protected override string DisplayName => "Shadow Distance Scale";
    /// <summary>
    /// As a worked case, a native shadow distance of 80 m with a scale of 0.5 would give 40 m,
    /// assuming the scale is applied as a plain multiply as the tooltip states.
    /// </summary>
    protected override string TooltipText => "Multiplies your native Shadow Quality draw distance (0.25 to 1.00). Great way to gain FPS while keeping close-range shadows visible.";
    protected override SettingCategory Category => SettingCategory.Graphics;
    protected override void OnChanged() { GraphicsManager.MarkManualGraphicsChange(); Deferred.RequestGraphics(); }
}

[ContentWarningSetting]
public class MaxAdditionalLightsSetting : CfgIntSliderSetting
{
    internal override ConfigEntry<int> GetEntry() => ModConfig.MaxAdditionalLights;
    protected override string DisplayName => "Max Additional Lights (0-8)";
    protected override string TooltipText => "Limits how many secondary lights (flashlights, flares, lamps) shade each object in URP. Lowering from 8 to 2-4 improves FPS in dark areas.";
    /// <summary>
    /// Uses the same mark-then-request sequence as the shadow settings, so a new light count goes
    /// through the same graphics apply path.
    /// </summary>
    protected override void OnChanged() { GraphicsManager.MarkManualGraphicsChange(); Deferred.RequestGraphics(); }
}

[ContentWarningSetting]
public class TextureMipmapLimitSetting : CfgIntSliderSetting
{
    internal override ConfigEntry<int> GetEntry() => ModConfig.MipmapLimit;
    protected override string DisplayName => "Texture Mipmap Limit (0=Max)";
    /// <summary>
    /// Each step of the limit halves texture width and height: with a limit of 2, a 2048 x 2048
    /// texture is shown at 512 x 512, a quarter of its size per side.
    /// </summary>
    protected override string TooltipText => "Reduces texture resolution to save VRAM and improve performance (0 = full quality, 1 = half, 2 = quarter, 3 = eighth).";
    protected override void OnChanged() { GraphicsManager.MarkManualGraphicsChange(); Deferred.RequestGraphics(); }
}

[ContentWarningSetting]
public class VSyncToggleSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.VSync;
    protected override string DisplayName => "VSync";
    protected override string TooltipText => "Synchronizes frame presentation with your monitor refresh rate to prevent screen tearing (may add slight input latency).";
    protected override SettingCategory Category => SettingCategory.Graphics;
    /// <summary>
    /// Only the graphics request is made here, so a VSync change is not reported through
    /// MarkManualGraphicsChange.
    /// </summary>
    protected override void OnChanged() => Deferred.RequestGraphics();
}

[ContentWarningSetting]
public class DisableFogSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.DisableFog;
    protected override string DisplayName => "Disable Fog";
    /// <summary>
    /// The tooltip says turning the option off restores the scene's own fog; that restore happens
    /// in graphics code outside this class, which only triggers it.
    /// </summary>
    protected override string TooltipText => "Disables scene fog for clearer visibility and a small FPS boost. Turning it OFF restores the scene's original fog immediately.";
    protected override SettingCategory Category => SettingCategory.Graphics;
    protected override void OnChanged() { GraphicsManager.MarkManualGraphicsChange(); Deferred.RequestGraphics(); }
}

[ContentWarningSetting]
public class CustomFovSetting : CfgFloatSetting
{
    /// <summary>
    /// No OnChanged override: a new FOV value is only stored in ModConfig.CustomFov, and this class
    /// starts no graphics or camera action.
    /// </summary>
    internal override ConfigEntry<float> GetEntry() => ModConfig.CustomFov;
    protected override string DisplayName => "Field of View (70=Vanilla)";
    protected override string TooltipText => "Adjusts your camera Field of View (60 to 115 degrees; 70 = game default). Preserves terminal zoom and effects automatically.";
    protected override SettingCategory Category => SettingCategory.Graphics;
}

[ContentWarningSetting]
public class ShowFpsHudSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.ShowFpsHud;
    protected override string DisplayName => "FPS & GPU Stats Overlay (HUD)";
    protected override string TooltipText => "Displays FPS, GPU usage (%), and GPU edge temperature (°C, not hotspot) in the top-left corner (supports AMD & NVIDIA GPUs).";
    protected override SettingCategory Category => SettingCategory.Graphics;
    /// <summary>
    /// The overlay's shown or hidden state is recomputed as soon as the toggle flips, instead of
    /// waiting for another change.
    /// </summary>
    protected override void OnChanged() => HudOverlay.RefreshVisibility();
}

[ContentWarningSetting]
public class LobbyInfiniteStaminaSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.LobbyInfiniteStamina;
    protected override string DisplayName => "Lobby: Infinite Stamina";
    /// <summary>
    /// First entry placed in the mod's own category; every entry from here to the end of the file
    /// uses ModSettingCategory.Mod.
    /// </summary>
    protected override SettingCategory Category => ModSettingCategory.Mod;
    protected override string TooltipText => "Grants unlimited sprint stamina ONLY while at the Surface house/lobby. Automatically disabled during Old World dives.";
}

[ContentWarningSetting]
public class LobbyMoveSpeedSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.LobbyMoveSpeed;
    protected override string DisplayName => "Lobby: Move Speed Multiplier";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    /// <summary>
    /// The 2.5x upper bound is stated only in the tooltip; this class does not enforce it.
    /// </summary>
    protected override string TooltipText => "Multiplies movement speed ONLY in the Surface lobby (1.0 = normal, up to 2.5x). Never applies inside Old World matches.";
}

[ContentWarningSetting]
public class LobbyJumpMultiplierSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.LobbyJumpMultiplier;
    protected override string DisplayName => "Lobby: Jump Height Multiplier";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    protected override string TooltipText => "Multiplies jump height ONLY in the Surface lobby (1.0 = normal, up to 2.5x). Never applies inside Old World matches.";
}

[ContentWarningSetting]
public class LobbyDroneRescueSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.LobbyDroneRescue;
    protected override string DisplayName => "Lobby: Drone Rescues Fallen Items";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    /// <summary>
    /// Declares no OnChanged, so toggling it only updates the stored entry.
    /// </summary>
    protected override string TooltipText => "Host/Lobby only: if an item falls under the ground or off the island in SurfaceScene, the shop delivery drone automatically returns it to the drop zone. Note: the Video Camera automatically respawns on the table inside the house.";
}

[ContentWarningSetting]
public class MouseWheelHotbarSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.MouseWheelHotbar;
    protected override string DisplayName => "Mouse Wheel Hotbar Switching";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    /// <summary>
    /// Declares no OnChanged; like the other lobby and gameplay toggles it acts only through the
    /// stored config value.
    /// </summary>
    protected override string TooltipText => "Scroll the mouse wheel to switch inventory slots (1-3). Automatically pauses while holding the Video Camera or Sound Player so zoom and sound selection still work.";
}

[ContentWarningSetting]
public class ShoulderFlashlightSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.ShoulderFlashlightEnabled;
    protected override string DisplayName => "Shoulder Flashlight";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    protected override string TooltipText => "Tap the Shoulder Flashlight key (default: F) while holding any flashlight to mount it on your shoulder (frees the inventory slot). Tap anytime to toggle ON/OFF, tap while holding another flashlight to swap, or HOLD to drop it.";
}

[ContentWarningSetting]
public class ShoulderFlashlightKeySetting : CfgKeyCodeSetting
{
    internal override ConfigEntry<KeyCode> GetEntry() => ModConfig.ShoulderFlashlightKey;
    protected override string DisplayName => "Shoulder Flashlight Key";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    protected override string TooltipText => "Click and press any key to rebind the Shoulder Flashlight hotkey (default: F).";
    /// <summary>
    /// A new key binding refreshes HUD visibility, so the overlay is recomputed whenever the
    /// shoulder flashlight key changes.
    /// </summary>
    protected override void OnChanged() => HudOverlay.RefreshVisibility();
}

[ContentWarningSetting]
public class ShoulderFlashlightSideSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.ShoulderFlashlightRightSide;
    protected override string DisplayName => "Shoulder Flashlight: Right Side (Off=Left)";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    protected override string TooltipText => "Choose which shoulder holds your mounted flashlight: ON = right shoulder, OFF = left shoulder. Updates immediately.";
    /// <summary>
    /// The mounted light is moved to the chosen shoulder right away, matching the tooltip's
    /// "Updates immediately".
    /// </summary>
    protected override void OnChanged() => ShoulderFlashlight.RefreshSidePosition();
}

[ContentWarningSetting]
public class ShowShoulderBatteryHudSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.ShowShoulderBatteryHud;
    protected override string DisplayName => "Shoulder Flashlight: Show Battery (HUD)";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    protected override string TooltipText => "Shows a compact warm-toned battery bar next to the inventory whenever a flashlight is mounted on your chest/shoulder (displays ON/OFF status, percentage, and charging state).";
    /// <summary>
    /// Shares HudOverlay.RefreshVisibility with the FPS overlay and key settings, so the battery
    /// bar appears or hides at once when toggled.
    /// </summary>
    protected override void OnChanged() => HudOverlay.RefreshVisibility();
}

[ContentWarningSetting]
public class ThirdPersonEnabledSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.ThirdPersonEnabled;
    protected override string DisplayName => "Third Person Camera (Toggleable)";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    protected override string TooltipText => "Allows toggling between First Person and smooth wall-aware Third Person camera using the Third Person Toggle Key (default: V). Automatically switches back to First Person in terminals, spectate, or death.";

    /// <summary>
    /// Reacts only in one direction: turning the option on does nothing here, since switching into
    /// third person is left to the toggle key.
    /// </summary>
    protected override void OnChanged()
    {
        // Value is read inside OnChanged, so this branch runs when the option has just been turned
        // off.
        if (!Value)
        {
            // Forces the camera back to first person, so disabling the option cannot leave an
            // active third-person view with no way to toggle it off.
            ThirdPersonCamera.SetActive(false);
        }
    }
}

[ContentWarningSetting]
public class ThirdPersonKeySetting : CfgKeyCodeSetting
{
    internal override ConfigEntry<KeyCode> GetEntry() => ModConfig.ThirdPersonKey;
    protected override string DisplayName => "Third Person Toggle Key";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    /// <summary>
    /// Unlike ShoulderFlashlightKeySetting, changing this key calls no refresh; only the stored
    /// KeyCode changes.
    /// </summary>
    protected override string TooltipText => "Click and press any key to rebind the Third Person Camera toggle key (default: V).";
}

[ContentWarningSetting]
public class ThirdPersonDistanceSetting : CfgFloatSetting
{
    internal override ConfigEntry<float> GetEntry() => ModConfig.ThirdPersonDistance;
    protected override string DisplayName => "Third Person Camera Distance";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    /// <summary>
    /// The 1.5 to 4.5 m range and 2.6 m default are stated in the tooltip only; no clamping happens
    /// in this class.
    /// </summary>
    protected override string TooltipText => "Controls how far behind your character the Third Person camera sits (1.5 to 4.5 meters, default 2.6).";
}

[ContentWarningSetting]
public class RecoverCameraLastDaySetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.RecoverCameraLastDay;
    protected override string DisplayName => "Recover Lost Camera on Last Day";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    /// <summary>
    /// Only stores the toggle; the host-only rule and the respawn inside the diving bell are
    /// described by the tooltip, not enforced in this class.
    /// </summary>
    protected override string TooltipText => "Host only: if you lose your camera on the final quota day, it respawns inside the diving bell with your clips so you can watch and save the video.";
}

[ContentWarningSetting]
public class RecoverCameraCountsScoreSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.RecoverCameraCountsScore;
    protected override string DisplayName => "Recovered Camera: Count Toward Score";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    /// <summary>
    /// Read together with RecoverCameraLastDaySetting, since this option only matters for a camera
    /// that has been recovered on the last day.
    /// </summary>
    protected override string TooltipText => "OFF (default): a camera recovered on the last day lets you watch and save the video without adding score to your run. Turn ON if you want it to count.";
}

[ContentWarningSetting]
public class ShowRealScoreSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.ShowRealScore;
    protected override string DisplayName => "Show Real Numeric Score";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    /// <summary>
    /// Declares no OnChanged, so nothing from this class refreshes the quota HUD or the TV screen
    /// when the option changes.
    /// </summary>
    protected override string TooltipText => "Displays the exact underlying numeric score next to views on the quota HUD and TV evaluation screen.";
}

[ContentWarningSetting]
public class PracticeModeNoScoreSetting : CfgBoolSetting
{
    internal override ConfigEntry<bool> GetEntry() => ModConfig.PracticeModeNoScore;
    protected override string DisplayName => "Practice Mode (Videos Give No Score)";
    protected override SettingCategory Category => ModSettingCategory.Mod;
    /// <summary>
    /// Declares no OnChanged; the tooltip's OFF default is not set here, so the starting value
    /// comes from the ModConfig.PracticeModeNoScore entry.
    /// </summary>
    protected override string TooltipText => "OFF by default (videos count toward quota normally). Turn ON for practice runs where uploading/watching videos on the TV will NOT add score to your quota.";
}
