using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Adds custom radio loops to ArtifactRadio GameObjects via a prefix hook and scales all
/// AudioLoop volumes via Radio Volume %.
/// </summary>
internal static class RadioInjector
{
    // Per-AudioLoop base volume, captured the first time we see the component.
    // ConditionalWeakTable so the entries don't outlive the components.
    // [ThreadStatic] not needed — Unity lifecycle only.
    private static readonly ConditionalWeakTable<AudioLoop, FloatBox> BaseVolumes
        = new ConditionalWeakTable<AudioLoop, FloatBox>();

    /// <summary>
    /// A reference-type box, because ConditionalWeakTable values must be classes.
    /// </summary>
    private sealed class FloatBox { public float Value; }

    /// <summary>
    /// The first volume seen becomes the base. This must happen before any scaling is written, or a
    /// scaled value would become the base and later changes would compound.
    /// </summary>
    private static float GetBaseVolume(AudioLoop loop)
    {
        if (BaseVolumes.TryGetValue(loop, out var box)) return box.Value;
        box = new FloatBox { Value = loop.volume };
        BaseVolumes.Add(loop, box);
        return box.Value;
    }

    public static void ApplyVolume(ArtifactRadio radio)
    {
        if (radio == null) return;
        float mul = ModConfig.RadioVolume.Value;
        var loops = radio.GetComponents<AudioLoop>();
        for (int i = 0; i < loops.Length; i++)
        {
            if (loops[i] == null) continue;
            // For example, base 0.5 × Radio Volume 0.6 = 0.3. Calling this again never compounds.
            loops[i].volume = GetBaseVolume(loops[i]) * mul;
        }
    }

    public static void ApplyRadioVolumeToScene()
    {
        var radios = UnityEngine.Object.FindObjectsByType<ArtifactRadio>(FindObjectsSortMode.None);
        for (int i = 0; i < radios.Length; i++) ApplyVolume(radios[i]);
    }

    public static void AddCustomLoops(ArtifactRadio radio)
    {
        var inst = NativeOptionsAudioVideoPlugin.Instance;
        if (inst == null || radio == null) return;
        if (!ModConfig.CustomRadio.Value || inst.RadioClips.Count == 0) return;

        // This lists every loop present before this call, including ones injected earlier. The
        // duplicate check below compares against this list only.
        var existingLoops = radio.GetComponents<AudioLoop>();
        if (existingLoops.Length == 0) return;

        // New loops copy the settings of the first native loop.
        var baseLoop = existingLoops[0];
        // The base is taken from the registry, not from the loop's current volume, so an
        // already-scaled loop doesn't pass its scaling on.
        float baseVol = GetBaseVolume(baseLoop);

        for (int i = 0; i < inst.RadioClips.Count; i++)
        {
            var clip = inst.RadioClips[i];
            if (clip == null) continue;
            // Skip if any AudioLoop already plays this clip (idempotent hook).
            if (HasLoopWithClip(existingLoops, clip)) continue;

            var loop = radio.gameObject.AddComponent<AudioLoop>();
            // Added disabled; only the radio's selected music loop is left enabled after
            // ConfigItem.
            loop.enabled = false;
            loop.clip = clip;
            loop.mixerGroup = baseLoop.mixerGroup;
            loop.volume = baseVol;
            // Registered with the unscaled base, so ApplyVolume scales new loops like native ones.
            // The component is brand new, so Add can't hit an existing key.
            BaseVolumes.Add(loop, new FloatBox { Value = baseVol });
            loop.pitch = baseLoop.pitch;
            loop.minDistance = baseLoop.minDistance;
            loop.maxDistance = baseLoop.maxDistance;
            loop.obstrability = baseLoop.obstrability;
            loop.blend = baseLoop.blend;
            // Tracked so a later reload can find and remove injected loops.
            inst.InjectedLoops.Add(loop);
        }
    }

    /// <summary>Re-add used by the file-reloader path. Skips clips
    /// the radio already references; the caller is expected to prune the old injected list.</summary>
    public static void ReloadOnRadio(ArtifactRadio radio)
    {
        if (radio == null) return;
        AddCustomLoops(radio);

        // If the radio has no music selected and we now have loops, pick one.
        var loops = radio.GetComponents<AudioLoop>();
        if (loops.Length > 0)
        {
            // Keep whichever is currently selected; if none, pick a random one.
            if (radio.music == null || radio.music.clip == null)
            {
                // The int overload of Random.Range excludes the upper bound, so the index is
                // always valid.
                radio.music = loops[UnityEngine.Random.Range(0, loops.Length)];
            }
            // Injected loops are added disabled, so the music loop, kept or newly picked, is turned on.
            radio.music.enabled = true;
        }
        ApplyVolume(radio);
    }

    private static bool HasLoopWithClip(AudioLoop[] loops, AudioClip clip)
    {
        for (int i = 0; i < loops.Length; i++)
            if (loops[i] != null && loops[i].clip == clip) return true;
        return false;
    }
}

/// <summary>
/// Wraps ArtifactRadio.ConfigItem: prefix injects custom AudioLoops;
/// postfix disables every enabled loop other than the selected music, then re-applies volume.
/// </summary>
[HarmonyPatch(typeof(ArtifactRadio), "ConfigItem")]
internal static class RadioAudioLoopPatch
{
    /// <summary>
    /// Runs before the native ConfigItem, so the injected loops already exist when the game
    /// configures the radio.
    /// </summary>
    private static void Prefix(ArtifactRadio __instance)
    {
        try { RadioInjector.AddCustomLoops(__instance); }
        catch (Exception e) { NativeOptionsAudioVideoPlugin.Log.LogWarning("Radio Prefix: " + e.Message); }
    }

    private static void Postfix(ArtifactRadio __instance)
    {
        try
        {
            if (__instance == null) return;
            var loops = __instance.GetComponents<AudioLoop>();
            for (int i = 0; i < loops.Length; i++)
            {
                if (loops[i] == null) continue;
                // Every enabled loop except the selected music is turned off, injected or native.
                if (loops[i] != __instance.music && loops[i].enabled)
                    loops[i].enabled = false;
            }
            // Re-apply volume after the native configuration.
            RadioInjector.ApplyVolume(__instance);
        }
        catch (Exception e) { NativeOptionsAudioVideoPlugin.Log.LogWarning("Radio Postfix: " + e.Message); }
    }
}
