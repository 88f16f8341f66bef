/*
 * Reader of MouseWheelHotbar: the mouse wheel steps the local player's selected slot through 1-3
 * (down = next, up = previous, wrapping). The wheel is left alone while the video camera or the
 * sound player is held (their own wheel use), while a menu shows the cursor, and while input is
 * locked. The game's own PlayerItems.Update then equips the chosen slot.
 */
using HarmonyLib;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo;

[HarmonyPatch(typeof(PlayerItems), "Update")]
internal static class MouseWheelHotbarPatch
{
    private static readonly AccessTools.FieldRef<PlayerItems, Player> PlayerRef =
        AccessTools.FieldRefAccess<PlayerItems, Player>("player");

    /// <summary>Sums fractional wheel deltas (touchpads) until they make one notch.</summary>
    private static float _accum;

    public static void OnSceneLoaded() => _accum = 0f;

    private static void Prefix(PlayerItems __instance)
    {
        if (ModConfig.MouseWheelHotbar?.Value != true) return;
        var player = PlayerRef(__instance);
        if (player == null || !player.IsLocal || player.data.dead || player.HasLockedInput() || Cursor.visible) return;

        var held = player.data.currentItem;
        if (held != null && (held.GetComponentInChildren<VideoCamera>() != null || held.GetComponentInChildren<SoundPlayerItem>() != null))
        {
            _accum = 0f;
            return;
        }

        _accum += Input.mouseScrollDelta.y;
        if (Mathf.Abs(_accum) < 0.5f) return;
        int step = _accum < 0f ? 1 : -1;
        _accum = 0f;
        int slot = player.data.selectedItemSlot;
        player.data.selectedItemSlot = slot < 0 || slot > 2 ? (step > 0 ? 0 : 2) : (slot + step + 3) % 3;
    }
}
