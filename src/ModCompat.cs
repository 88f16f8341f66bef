/*
 * Scans the plugins BepInEx has loaded, once per run, for other mods whose GUID or display name
 * suggests they draw a video-extraction progress bar, a score HUD, a shoulder flashlight or a
 * third-person camera. Each match sets a Has flag and records the first matching plugin's name,
 * which the rest of the mod reads to yield that element. Each detection is logged once. Call
 * EnsureScanned before reading the flags, since they stay false until it runs.
 */
using System;
using BepInEx.Bootstrap;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Compatibilidad suave con otros mods (no requiere dependencia formal).
/// Detecta mods populares de UI/progreso que pintan la misma esquina y cede el
/// lado/texto correspondiente para evitar superposicion visual.
/// </summary>
internal static class ModCompat
{
    private static bool _scanned;

    public static bool HasExternalVideoProgress { get; private set; }
    public static bool HasExternalScoreHud { get; private set; }
    public static bool HasExternalFlashlightSlot { get; private set; }
    public static bool HasExternalThirdPerson { get; private set; }

    public static string ExternalVideoProgressName { get; private set; }
    public static string ExternalScoreHudName { get; private set; }
    public static string ExternalFlashlightSlotName { get; private set; }
    public static string ExternalThirdPersonName { get; private set; }

    public static void EnsureScanned()
    {
        if (_scanned) return;
        // The flag is set before scanning, so a scan that throws or finds no plugins is never
        // retried, and the flags keep whatever was set by then.
        _scanned = true;
        try
        {
            var plugins = Chainloader.PluginInfos;
            if (plugins == null || plugins.Count == 0) return;

            foreach (var kv in plugins)
            {
                var guid = kv.Key ?? string.Empty;
                // Skips this mod's own entry, with the GUID compared case-insensitively.
                if (string.Equals(guid, NativeOptionsAudioVideoPlugin.PluginGuid, StringComparison.OrdinalIgnoreCase)) continue;
                var name = kv.Value?.Metadata?.Name ?? guid;
                // GUID and name are joined with a space so a keyword can hit either one; for
                // example, a GUID containing truescore marks a score HUD even if the display name
                // differs.
                var blob = (guid + " " + name);

                // The Has guard keeps the first match's name, and a single plugin can set several
                // flags.
                if (!HasExternalVideoProgress && MatchesAny(blob, "videoprogress", "extractprogress", "video_progress"))
                {
                    HasExternalVideoProgress = true;
                    ExternalVideoProgressName = name;
                }
                if (!HasExternalScoreHud && MatchesAny(blob, "truescore", "true_score", "quotascore", "realscore"))
                {
                    HasExternalScoreHud = true;
                    ExternalScoreHudName = name;
                }
                if (!HasExternalFlashlightSlot && MatchesAny(blob, "flashlightslot", "shoulderlight", "shoulderflashlight", "flashlight_slot"))
                {
                    HasExternalFlashlightSlot = true;
                    ExternalFlashlightSlotName = name;
                }
                if (!HasExternalThirdPerson && MatchesAny(blob, "thirdperson", "third_person"))
                {
                    HasExternalThirdPerson = true;
                    ExternalThirdPersonName = name;
                }
            }

            // Logging happens after the loop, so each detection is reported once however many
            // plugins matched.
            if (HasExternalVideoProgress)
            {
                NativeOptionsAudioVideoPlugin.Log?.LogInfo(
                    "[ModCompat] Detectado '" + ExternalVideoProgressName + "': cediendo barra de extraccion para evitar superposicion.");
            }
            if (HasExternalScoreHud)
            {
                NativeOptionsAudioVideoPlugin.Log?.LogInfo(
                    "[ModCompat] Detectado '" + ExternalScoreHudName + "': cediendo texto de Score en HUD para evitar conflictos.");
            }
            if (HasExternalFlashlightSlot)
            {
                NativeOptionsAudioVideoPlugin.Log?.LogInfo(
                    "[ModCompat] Detectado '" + ExternalFlashlightSlotName + "': conviviendo en modo compatible (podes desactivar Shoulder Flashlight si preferis el otro mod).");
            }
            if (HasExternalThirdPerson)
            {
                NativeOptionsAudioVideoPlugin.Log?.LogInfo(
                    "[ModCompat] Detectado '" + ExternalThirdPersonName + "': conviviendo en modo compatible (podes desactivar Third Person en QoL si preferis el otro mod).");
            }
        }
        catch (Exception ex)
        {
            NativeOptionsAudioVideoPlugin.Log?.LogWarning("[ModCompat] Error escaneando plugins: " + ex.Message);
        }
    }

    /// <summary>
    /// Case-insensitive substring test that returns true on the first needle found and false when
    /// none occurs.
    /// </summary>
    private static bool MatchesAny(string haystack, params string[] needles)
    {
        for (int i = 0; i < needles.Length; i++)
        {
            if (haystack.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }
}
