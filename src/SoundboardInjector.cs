/*
 * Adds custom soundboard clips to a SoundPlayerItem's sound list each time the item is configured.
 * The first call for an item saves a copy of its original sounds, and later calls rebuild from
 * that copy. Repeated configuration therefore never stacks entries, and turning the option off
 * restores the original. Each custom clip becomes a copy of the first original sound carrying that
 * clip, either replacing a numbered slot or appended. The selection range is then fitted to the
 * new length.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Zorro.Settings;

namespace CW_NativeOptionsAudioVideo;

internal static class SoundboardInjector
{
    private static readonly FieldInfo SelectionEntryField = AccessTools.Field(typeof(SoundPlayerItem), "selectionEntry");
    /// <summary>
    /// Weak-keyed baseline per item: an entry vanishes when its item is collected, so the table
    /// never keeps items alive.
    /// </summary>
    private static readonly ConditionalWeakTable<SoundPlayerItem, SFX_Instance[]> BaseSounds =
        new ConditionalWeakTable<SoundPlayerItem, SFX_Instance[]>();

    private static void SyncSelectionRange(SoundPlayerItem item)
    {
        if (SelectionEntryField?.GetValue(item) is IntRangeEntry entry)
        {
            entry.maxValue = item.sounds.Length;
            // The selected index is clamped into the new list, so with 8 sounds a selection of 10
            // becomes 7. maxValue is set to the count itself.
            entry.selectedValue = Mathf.Clamp(entry.selectedValue, 0, Mathf.Max(0, item.sounds.Length - 1));
        }
    }

    public static void Apply(SoundPlayerItem item)
    {
        var plugin = NativeOptionsAudioVideoPlugin.Instance;
        if (plugin == null || item == null || item.sounds == null || item.sounds.Length == 0) return;

        if (!BaseSounds.TryGetValue(item, out SFX_Instance[] baseline))
        {
            baseline = (SFX_Instance[])item.sounds.Clone();
            BaseSounds.Add(item, baseline);
        }

        if (!ModConfig.CustomSoundboard.Value || plugin.SoundboardClips.Count == 0)
        {
            item.sounds = (SFX_Instance[])baseline.Clone();
            SyncSelectionRange(item);
            return;
        }

        SFX_Instance template = baseline[0];
        List<SFX_Instance> merged = new List<SFX_Instance>(baseline);

        for (int i = 0; i < plugin.SoundboardClips.Count; i++)
        {
            AudioClip clip = plugin.SoundboardClips[i];
            if (clip == null) continue;

            ParseSlotAndLabel(clip.name, out int zeroBasedSlot, out string label);

            // Every enabled Apply creates fresh instances from the first baseline sound and
            // records each one in the plugin's CreatedSoundboardSfx list.
            SFX_Instance fx = UnityEngine.Object.Instantiate(template);
            fx.name = label;
            fx.clips = new[] { clip };
            fx.hideFlags = HideFlags.DontSave;
            plugin.CreatedSoundboardSfx.Add(fx);

            // Reemplaza el slot numerado en lugar de duplicarlo.
            if (zeroBasedSlot >= 0 && zeroBasedSlot < merged.Count)
            {
                merged[zeroBasedSlot] = fx;
            }
            else
            {
                // Clips with no slot, or with a slot past the current end, are appended. With 6
                // originals, "10_x" is appended rather than placed at index 9.
                merged.Add(fx);
            }
        }

        item.sounds = merged.ToArray();
        SyncSelectionRange(item);
    }

    private static void ParseSlotAndLabel(string rawName, out int zeroBasedSlot, out string label)
    {
        zeroBasedSlot = -1;
        label = rawName;
        if (string.IsNullOrEmpty(rawName)) return;

        int p = 0;
        while (p < rawName.Length && char.IsDigit(rawName[p])) p++;

        // A leading one- or two-digit number from 1 to 24 marks a slot. "03_scream" gives slot 2
        // and label "scream"; "7" gives slot 6 and label "Custom 7"; "12-" gives slot 11 and label
        // "Custom 12". "3abc", "25_x" and "123_x" keep slot -1 and the raw name.
        if (p > 0 && p <= 2 && int.TryParse(rawName.Substring(0, p), out int n) && n >= 1 && n <= 24)
        {
            if (p == rawName.Length)
            {
                zeroBasedSlot = n - 1;
                label = $"Custom {n}";
                return;
            }

            char sep = rawName[p];
            if (sep == '_' || sep == '-' || sep == ' ' || sep == '.')
            {
                zeroBasedSlot = n - 1;
                string rest = rawName.Substring(p).TrimStart('_', '-', ' ', '.');
                label = string.IsNullOrEmpty(rest) ? $"Custom {n}" : rest;
            }
        }
    }
}

/// <summary>Inyecta sonidos de soundboard antes de que el panel los configure.</summary>
[HarmonyPatch(typeof(SoundPlayerItem), "ConfigItem")]
internal static class SoundPlayerItemConfigPatch
{
    private static void Prefix(SoundPlayerItem __instance)
    {
        try
        {
            // Exceptions are logged rather than rethrown, so the original ConfigItem still runs.
            SoundboardInjector.Apply(__instance);
        }
        catch (Exception e)
        {
            NativeOptionsAudioVideoPlugin.Log.LogWarning($"Soundboard: {e.Message}");
        }
    }
}
