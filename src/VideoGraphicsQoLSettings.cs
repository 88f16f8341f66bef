/*
 * Declares the mod's in-game settings entries. Each is a small class that binds one ModConfig
 * entry through GetEntry and supplies a display name, a tooltip and usually a category value. The
 * subclasses extend the Cfg*Setting base classes and only choose the entry, the texts, the
 * category and any OnChanged reaction. Graphics entries answer a change by calling
 * GraphicsManager.MarkManualGraphicsChange and then Deferred.RequestGraphics, so the apply is
 * queued rather than done inside the handler. HUD-related entries call
 * HudOverlay.RefreshVisibility. Entries with no OnChanged rely on whatever code reads the
 * ModConfig value to pick up the new setting.
 */
using BepInEx.Configuration;
using UnityEngine;
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo
{
	/// <summary>
	/// A plain toggle with no OnChanged override, so a change only updates
	/// ModConfig.TimestampVideoNames. Any effect happens when other code next reads that entry.
	/// </summary>
	[ContentWarningSetting]
	public class TimestampVideoNamesSetting : CfgBoolSetting
	{
		/// <summary>
		/// Returns the static ModConfig field, so every instance of this setting reads and writes
		/// the same shared entry.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.TimestampVideoNames;
		protected override string DisplayName => "Timestamp Saved Filenames";
		/// <summary>
		/// The four recording entries at the top all use ModSettingCategory.Video, so changing it
		/// here moves only this entry away from the others.
		/// </summary>
		protected override SettingCategory Category => ModSettingCategory.Video;
		protected override string TooltipText => "Names saved videos with date and time (CW_2026-11-30_18-05-12.webm) instead of random IDs.";
	}

	[ContentWarningSetting]
	public class UseCustomClipsFolderSetting : CfgBoolSetting
	{
		/// <summary>
		/// Bound to ModConfig.UseCustomClipsFolder. No OnChanged runs, and the tooltip says the
		/// change takes effect on the next match.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.UseCustomClipsFolder;
		protected override string DisplayName => "Dedicated Clips Folder (No %TEMP%)";
		protected override SettingCategory Category => ModSettingCategory.Video;
		protected override string TooltipText => "Stores raw clips in a dedicated TempClips folder (outside Windows %TEMP%\\Rec) until stitched into the final video. IMPORTANT: Pick a folder with 'Raw Clips: Choose Folder' (PICK) to avoid Windows permission errors. Takes effect on the next match.";
	}

	[ContentWarningSetting]
	public class KeepClipsOnExitSetting : CfgBoolSetting
	{
		/// <summary>
		/// Bound to ModConfig.KeepClipsOnExit. The 5-video and 500 MB limits in the tooltip are not
		/// applied in this class.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.KeepClipsOnExit;
		protected override string DisplayName => "Keep Raw Clips on Exit";
		protected override SettingCategory Category => ModSettingCategory.Video;
		protected override string TooltipText => "OFF by default: temporary clips are deleted automatically when leaving a match or closing the game. If turned ON, keeps up to the last 5 videos (max 500 MB) in 'TempClips_Kept' and automatically deletes the oldest one when the limit is crossed.";
	}

	[ContentWarningSetting]
	public class SafeRecorderCleanupSetting : CfgBoolSetting
	{
		/// <summary>
		/// Bound to ModConfig.SafeRecorderCleanup with no OnChanged. Toggling it only changes the
		/// stored value that other code reads.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.SafeRecorderCleanup;
		protected override string DisplayName => "Anti-Crash Recorder Cleanup";
		protected override SettingCategory Category => ModSettingCategory.Video;
		protected override string TooltipText => "Guards VideoCamera.StopRecording and OnDestroy against null references so broken/dropped cameras never crash or freeze the Extract Video Machine.";
	}

	/// <summary>
	/// Does not override Category, so this entry uses whatever category the base class supplies,
	/// unlike most other graphics entries here.
	/// </summary>
	[ContentWarningSetting]
	public class GraphicsPresetSetting : CfgEnumSetting
	{
		/// <summary>
		/// The order of this list matters: OnChanged treats 0 as the no-op case, and "Custom" is at
		/// index 0. Reordering the list without changing that check would make a real preset inert.
		/// </summary>
		private static readonly System.Collections.Generic.List<string> Choices = new System.Collections.Generic.List<string> { "Custom", "Original", "Balanced", "Max FPS" };

		/// <summary>
		/// The preset is stored as an int in ModConfig.GraphicsPreset, not as the choice text.
		/// </summary>
		internal override ConfigEntry<int> GetEntry() => ModConfig.GraphicsPreset;
		protected override string DisplayName => "Quick Graphics Preset";
		protected override string TooltipText => "One-click graphics profile: Original (native visuals), Balanced (85% + FSR 1 + 2x MSAA), or Max FPS (65% + FSR 1 + no shadows/fog). Automatically switches to Custom when you tweak sliders manually.";
		/// <summary>
		/// Passes the shared static list through ModLocale.TrList on every call, so the labels are
		/// produced fresh each time the choices are requested.
		/// </summary>
		public override System.Collections.Generic.List<string> GetChoices() => ModLocale.TrList(Choices);
		protected override void OnChanged()
		{
			// Zero, which lines up with "Custom", applies nothing. For example, choosing
			// "Balanced" gives 2, and 2 is passed to GraphicsManager.ApplyPreset. A value of 1
			// ("Original") or 3 ("Max FPS") takes the same path.
			if (Value > 0)
			{
				GraphicsManager.ApplyPreset(Value);
			}
		}
	}

	[ContentWarningSetting]
	public class UrpRenderScaleSetting : CfgFloatSetting
	{
		/// <summary>
		/// Backed by a float ModConfig entry. This class applies no bounds of its own to the
		/// 0.50–1.00 range named in the tooltip.
		/// </summary>
		internal override ConfigEntry<float> GetEntry() => ModConfig.RenderScale;
		protected override string DisplayName => "Render Scale (URP)";
		protected override string TooltipText => "Internal 3D rendering resolution scale (0.50 to 1.00). Lower values boost FPS, especially when combined with FSR 1 upscaling.";
		/// <summary>
		/// Graphics entries that override Category all return SettingCategory.Graphics.
		/// </summary>
		protected override SettingCategory Category => SettingCategory.Graphics;
		protected override void OnChanged()
		{
			// The change is reported to GraphicsManager before the deferred graphics request is
			// made. This same pair of calls follows every manual graphics tweak in this file
			// except VSync.
			GraphicsManager.MarkManualGraphicsChange();
			Deferred.RequestGraphics();
		}
	}

	[ContentWarningSetting]
	public class UrpFsr1EnabledSetting : CfgBoolSetting
	{
		/// <summary>
		/// A bool toggle for the FSR 1 filter. It follows the same mark-then-request pattern as the
		/// render scale entry.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.UseFsr1;
		protected override string DisplayName => "Upscaling Filter: FSR 1";
		protected override string TooltipText => "Enables Unity URP's built-in AMD FSR 1 upscaler (works on both AMD and NVIDIA GPUs) to sharpen lower Render Scales.";
		protected override SettingCategory Category => SettingCategory.Graphics;
		protected override void OnChanged()
		{
			GraphicsManager.MarkManualGraphicsChange();
			Deferred.RequestGraphics();
		}
	}

	[ContentWarningSetting]
	public class UrpFsrSharpnessSetting : CfgFloatSetting
	{
		/// <summary>
		/// Backed by ModConfig.FsrSharpness. The 0.0–2.0 span in the tooltip is not enforced in
		/// this class.
		/// </summary>
		internal override ConfigEntry<float> GetEntry() => ModConfig.FsrSharpness;
		protected override string DisplayName => "FSR 1 Sharpness";
		protected override string TooltipText => "Controls FSR 1 edge sharpening intensity (0.0 = soft, 0.92 = balanced, up to 2.0 = very sharp). Avoid stacking with driver sharpening.";
		protected override SettingCategory Category => SettingCategory.Graphics;
		protected override void OnChanged()
		{
			GraphicsManager.MarkManualGraphicsChange();
			Deferred.RequestGraphics();
		}
	}

	[ContentWarningSetting]
	public class MsaaQualitySetting : CfgEnumSetting
	{
		/// <summary>
		/// Four labels stored by position in the int entry ModConfig.MsaaMode. Unlike the preset
		/// list, no value is skipped in OnChanged, so every choice, including "Off", queues a
		/// graphics apply.
		/// </summary>
		private static readonly System.Collections.Generic.List<string> Choices = new System.Collections.Generic.List<string> { "Off", "2x (MSAA + FXAA)", "4x (MSAA + SMAA)", "8x (MSAA + SMAA High)" };

		internal override ConfigEntry<int> GetEntry() => ModConfig.MsaaMode;
		protected override string DisplayName => "Anti-Aliasing";
		protected override string TooltipText => "Controls hardware URP MSAA and post-process anti-aliasing (FXAA/SMAA) on the main camera. Lowering to Off or 2x saves GPU power and boosts FPS.";
		public override System.Collections.Generic.List<string> GetChoices() => ModLocale.TrList(Choices);
		protected override void OnChanged()
		{
			// Each choice marks a manual change first, so selecting any anti-aliasing level goes
			// through the same path as a slider tweak.
			GraphicsManager.MarkManualGraphicsChange();
			Deferred.RequestGraphics();
		}
	}

	[ContentWarningSetting]
	public class DisableRealtimeShadowsSetting : CfgBoolSetting
	{
		/// <summary>
		/// Bound to ModConfig.DisableShadows. Turning it on and turning it off both take the same
		/// mark-and-request path.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.DisableShadows;
		protected override string DisplayName => "Disable Shadows (FPS Boost)";
		protected override string TooltipText => "Completely disables real-time shadows for a major FPS boost. Turning it back OFF cleanly restores your native Shadow Quality setting.";
		protected override SettingCategory Category => SettingCategory.Graphics;
		protected override void OnChanged()
		{
			GraphicsManager.MarkManualGraphicsChange();
			Deferred.RequestGraphics();
		}
	}

	[ContentWarningSetting]
	public class ShadowDistanceScaleSetting : CfgFloatSetting
	{
		/// <summary>
		/// A float multiplier stored in ModConfig.ShadowDistanceScale. The 0.25–1.00 range in the
		/// tooltip is not clamped here.
		/// </summary>
		internal override ConfigEntry<float> GetEntry() => ModConfig.ShadowDistanceScale;
		protected override string DisplayName => "Shadow Distance Scale";
		protected override string TooltipText => "Multiplies your native Shadow Quality draw distance (0.25 to 1.00). Great way to gain FPS while keeping close-range shadows visible.";
		protected override SettingCategory Category => SettingCategory.Graphics;
		protected override void OnChanged()
		{
			GraphicsManager.MarkManualGraphicsChange();
			Deferred.RequestGraphics();
		}
	}

	/// <summary>
	/// An int slider with no Category override, so its category comes from the base class. The
	/// "0-8" in the display name is not enforced in this class.
	/// </summary>
	[ContentWarningSetting]
	public class MaxAdditionalLightsSetting : CfgIntSliderSetting
	{
		internal override ConfigEntry<int> GetEntry() => ModConfig.MaxAdditionalLights;
		protected override string DisplayName => "Max Additional Lights (0-8)";
		protected override string TooltipText => "Limits how many secondary lights (flashlights, flares, lamps) shade each object in URP. Lowering from 8 to 2-4 improves FPS in dark areas.";
		protected override void OnChanged()
		{
			GraphicsManager.MarkManualGraphicsChange();
			Deferred.RequestGraphics();
		}
	}

	/// <summary>
	/// Another int slider without a Category override. The meaning of 0 to 3 given in the tooltip
	/// is not checked or clamped here.
	/// </summary>
	[ContentWarningSetting]
	public class TextureMipmapLimitSetting : CfgIntSliderSetting
	{
		internal override ConfigEntry<int> GetEntry() => ModConfig.MipmapLimit;
		protected override string DisplayName => "Texture Mipmap Limit (0=Max)";
		protected override string TooltipText => "Reduces texture resolution to save VRAM and improve performance (0 = full quality, 1 = half, 2 = quarter, 3 = eighth).";
		protected override void OnChanged()
		{
			GraphicsManager.MarkManualGraphicsChange();
			Deferred.RequestGraphics();
		}
	}

	[ContentWarningSetting]
	public class VSyncToggleSetting : CfgBoolSetting
	{
		internal override ConfigEntry<bool> GetEntry() => ModConfig.VSync;
		protected override string DisplayName => "VSync";
		protected override string TooltipText => "Synchronizes frame presentation with your monitor refresh rate to prevent screen tearing (may add slight input latency).";
		protected override SettingCategory Category => SettingCategory.Graphics;
		/// <summary>
		/// Only queues a deferred graphics apply and skips MarkManualGraphicsChange. A VSync change
		/// is therefore not reported to GraphicsManager as a manual graphics tweak.
		/// </summary>
		protected override void OnChanged() => Deferred.RequestGraphics();
	}

	[ContentWarningSetting]
	public class DisableFogSetting : CfgBoolSetting
	{
		/// <summary>
		/// Bound to ModConfig.DisableFog. Like the other FPS toggles, it marks a manual change
		/// before requesting the deferred apply.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.DisableFog;
		protected override string DisplayName => "Disable Fog";
		protected override string TooltipText => "Disables scene fog for clearer visibility and a small FPS boost. Turning it OFF restores the scene's original fog immediately.";
		protected override SettingCategory Category => SettingCategory.Graphics;
		protected override void OnChanged()
		{
			GraphicsManager.MarkManualGraphicsChange();
			Deferred.RequestGraphics();
		}
	}

	/// <summary>
	/// Has no OnChanged override, so adjusting the field of view triggers nothing from here. The
	/// new value takes effect only when other code reads ModConfig.CustomFov.
	/// </summary>
	[ContentWarningSetting]
	public class CustomFovSetting : CfgFloatSetting
	{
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
		/// Instead of the graphics path, a change refreshes the HUD overlay's visibility, so
		/// turning the overlay on or off does not wait for a graphics apply.
		/// </summary>
		protected override void OnChanged() => HudOverlay.RefreshVisibility();
	}

	/// <summary>
	/// The lobby and gameplay entries from here to the end of the file all use category 42802.
	/// </summary>
	[ContentWarningSetting]
	public class LobbyInfiniteStaminaSetting : CfgBoolSetting
	{
		/// <summary>
		/// A plain toggle with no OnChanged. The lobby-only limit described in the tooltip is not
		/// checked in this class.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.LobbyInfiniteStamina;
		protected override string DisplayName => "Lobby: Infinite Stamina";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Grants unlimited sprint stamina ONLY while at the Surface house/lobby. Automatically disabled during Old World dives.";
	}

	[ContentWarningSetting]
	public class LobbyMoveSpeedSetting : CfgFloatSetting
	{
		/// <summary>
		/// A float multiplier with no OnChanged and no bounds applied here. The tooltip's 2.5x
		/// upper limit is not enforced in this class.
		/// </summary>
		internal override ConfigEntry<float> GetEntry() => ModConfig.LobbyMoveSpeed;
		protected override string DisplayName => "Lobby: Move Speed Multiplier";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Multiplies movement speed ONLY in the Surface lobby (1.0 = normal, up to 2.5x). Never applies inside Old World matches.";
	}

	[ContentWarningSetting]
	public class LobbyJumpMultiplierSetting : CfgFloatSetting
	{
		/// <summary>
		/// Mirrors the move speed entry: it stores a float in ModConfig.LobbyJumpMultiplier and
		/// reacts to nothing on change.
		/// </summary>
		internal override ConfigEntry<float> GetEntry() => ModConfig.LobbyJumpMultiplier;
		protected override string DisplayName => "Lobby: Jump Height Multiplier";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Multiplies jump height ONLY in the Surface lobby (1.0 = normal, up to 2.5x). Never applies inside Old World matches.";
	}

	[ContentWarningSetting]
	public class LobbyDroneRescueSetting : CfgBoolSetting
	{
		/// <summary>
		/// Stores only the on/off state. The host-only and SurfaceScene limits in the tooltip are
		/// not checked in this class.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.LobbyDroneRescue;
		protected override string DisplayName => "Lobby: Drone Rescues Fallen Items";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Host/Lobby only: if any item (including the Video Camera) falls under the ground or off the island in SurfaceScene, the shop delivery drone automatically returns it in a crate with its battery and recorded clips intact.";
	}

	[ContentWarningSetting]
	public class AnyDirectionSprintSetting : CfgBoolSetting
	{
		/// <summary>
		/// A plain toggle for ModConfig.AnyDirectionSprint with no OnChanged reaction.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.AnyDirectionSprint;
		protected override string DisplayName => "Sprint in Any Direction";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "OFF by default: allows sprinting sideways, diagonally, or backwards while holding Sprint (ideal for filming monsters while backing up). Improved over vanilla: holding Sprint while standing still never drains stamina or breaks crouch.";
	}

	[ContentWarningSetting]
	public class MouseWheelHotbarSetting : CfgBoolSetting
	{
		/// <summary>
		/// Bound to ModConfig.MouseWheelHotbar. The pause while holding certain items is not part
		/// of this class.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.MouseWheelHotbar;
		protected override string DisplayName => "Mouse Wheel Hotbar Switching";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Scroll the mouse wheel to switch inventory slots (1-3). Automatically pauses while holding the Video Camera or Sound Player so zoom and sound selection still work.";
	}

	[ContentWarningSetting]
	public class ShoulderFlashlightSetting : CfgBoolSetting
	{
		/// <summary>
		/// Enables the shoulder flashlight feature. Its hotkey is stored separately in
		/// ShoulderFlashlightKeySetting.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.ShoulderFlashlightEnabled;
		protected override string DisplayName => "Shoulder Flashlight";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Tap the Shoulder Flashlight key (default: F) while holding any flashlight to wear it invisibly centered on your chest (frees the slot). Tap to toggle ON/OFF or HOLD to drop. Friends with the mod see your light beam; vanilla friends will not see it.";
	}

	[ContentWarningSetting]
	public class ShoulderFlashlightKeySetting : CfgKeyCodeSetting
	{
		/// <summary>
		/// Stores a Unity KeyCode in a ConfigEntry&lt;KeyCode&gt;, so the rebound key is kept as
		/// the enum value, not as text.
		/// </summary>
		internal override ConfigEntry<KeyCode> GetEntry() => ModConfig.ShoulderFlashlightKey;
		protected override string DisplayName => "Shoulder Flashlight Key";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Click and press any key to rebind the Shoulder Flashlight hotkey (default: F).";
		/// <summary>
		/// Rebinding the key refreshes HUD visibility, unlike the third-person key entry, which has
		/// no OnChanged.
		/// </summary>
		protected override void OnChanged() => HudOverlay.RefreshVisibility();
	}

	[ContentWarningSetting]
	public class ShowShoulderBatteryHudSetting : CfgBoolSetting
	{
		internal override ConfigEntry<bool> GetEntry() => ModConfig.ShowShoulderBatteryHud;
		protected override string DisplayName => "Shoulder Flashlight: Show Battery (HUD)";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Shows a compact warm-toned battery bar next to the inventory whenever a flashlight is mounted on your chest/shoulder (displays ON/OFF status, percentage, and charging state).";
		/// <summary>
		/// Toggling the battery bar refreshes HUD visibility at once, so the bar appears or hides
		/// without waiting for other input.
		/// </summary>
		protected override void OnChanged() => HudOverlay.RefreshVisibility();
	}

	[ContentWarningSetting]
	public class ThirdPersonEnabledSetting : CfgBoolSetting
	{
		internal override ConfigEntry<bool> GetEntry() => ModConfig.ThirdPersonEnabled;
		protected override string DisplayName => "Third Person Camera (Toggleable)";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Allows toggling between First Person and smooth wall-aware Third Person camera using the Third Person Toggle Key (default: V). Automatically switches back to First Person in terminals, spectate, or death.";
		protected override void OnChanged()
		{
			// Only the off path acts: disabling forces the third-person camera inactive at once.
			// Enabling does not activate it; the player still has to press the toggle key.
			if (!Value)
			{
				ThirdPersonCamera.SetActive(false);
			}
		}
	}

	[ContentWarningSetting]
	public class ThirdPersonKeySetting : CfgKeyCodeSetting
	{
		/// <summary>
		/// Has no OnChanged, so a new key is picked up only when other code next reads
		/// ModConfig.ThirdPersonKey.
		/// </summary>
		internal override ConfigEntry<KeyCode> GetEntry() => ModConfig.ThirdPersonKey;
		protected override string DisplayName => "Third Person Toggle Key";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Click and press any key to rebind the Third Person Camera toggle key (default: V).";
	}

	[ContentWarningSetting]
	public class ThirdPersonDistanceSetting : CfgFloatSetting
	{
		/// <summary>
		/// A float distance stored in ModConfig.ThirdPersonDistance. The 1.5–4.5 range and the 2.6
		/// default in the tooltip are not applied in this class.
		/// </summary>
		internal override ConfigEntry<float> GetEntry() => ModConfig.ThirdPersonDistance;
		protected override string DisplayName => "Third Person Camera Distance";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Controls how far behind your character the Third Person camera sits (1.5 to 4.5 meters, default 2.6).";
	}

	[ContentWarningSetting]
	public class RecoverCameraLastDaySetting : CfgBoolSetting
	{
		/// <summary>
		/// No OnChanged runs. The "last moment to change" timing in the tooltip depends on when
		/// other code reads this entry, not on anything done here.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.RecoverCameraLastDay;
		protected override string DisplayName => "Recover Lost Cameras on Last Day";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Host only: if you lose 1 to 3 cameras with recorded videos by the final quota day, the shop drone delivers all lost cameras in a crate so you can extract, watch, and save every video. LAST MOMENT TO CHANGE: must be ON BEFORE returning to the surface on the final day.";
	}

	[ContentWarningSetting]
	public class RecoverCameraCountsScoreSetting : CfgBoolSetting
	{
		/// <summary>
		/// Stored on its own, separate from RecoverCameraGivesMoney, so score and money for
		/// recovered cameras can be set independently.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.RecoverCameraCountsScore;
		protected override string DisplayName => "Recovered Cameras: Count Toward Score";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "OFF by default: videos from recovered last-day cameras do NOT add quota score (watch & save only). Turn ON if you want them to count. LAST MOMENT TO CHANGE: anytime BEFORE inserting the extracted disc (CD) into the TV.";
	}

	[ContentWarningSetting]
	public class RecoverCameraGivesMoneySetting : CfgBoolSetting
	{
		/// <summary>
		/// The money counterpart of the score entry above, also a plain toggle with no change
		/// reaction.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.RecoverCameraGivesMoney;
		protected override string DisplayName => "Recovered Cameras: Give Money";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "OFF by default: videos from recovered last-day cameras do NOT grant ad revenue money when played on the TV. Turn ON if you want them to pay money. LAST MOMENT TO CHANGE: anytime BEFORE inserting the extracted disc (CD) into the TV.";
	}

	[ContentWarningSetting]
	public class ShowRealScoreSetting : CfgBoolSetting
	{
		/// <summary>
		/// A display toggle with no OnChanged. Whether the HUD updates at once depends on the code
		/// that reads ModConfig.ShowRealScore.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.ShowRealScore;
		protected override string DisplayName => "Show Real Numeric Score";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "Displays the exact underlying numeric score next to views on the quota HUD and TV evaluation screen.";
	}

	[ContentWarningSetting]
	public class PracticeModeNoScoreSetting : CfgBoolSetting
	{
		/// <summary>
		/// Bound to ModConfig.PracticeModeNoScore. Like the other scoring entries, it only stores
		/// the flag and leaves its use to the code that reads it.
		/// </summary>
		internal override ConfigEntry<bool> GetEntry() => ModConfig.PracticeModeNoScore;
		protected override string DisplayName => "Practice Mode (Videos Give No Score)";
		protected override SettingCategory Category => (SettingCategory)42802;
		protected override string TooltipText => "OFF by default (videos count toward quota normally). Turn ON for practice runs where uploading/watching videos on the TV will NOT add score to your quota.";
	}
}
