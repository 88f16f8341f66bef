using System;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo;

/// <summary>
/// Coalesces bursts of menu events: the .cfg save, the graphics apply and the Max FPS apply each
/// run once, a short unscaled time after the last request. The plug-in's Update calls Tick and its
/// quit calls Flush. Nothing here needs the plug-in instance except the save, which waits for it.
/// </summary>
internal static class Deferred
{
    private const float SaveDelay = 0.5f, ApplyDelay = 0.15f;

    // Unscaled time at which each job is due; negative means nothing is pending.
    private static float _saveAt = -1f, _graphicsAt = -1f, _fpsAt = -1f;
    private static MaxFramerateSetting _fpsSetting;

    /// <summary>True only while the queued ApplyValue runs, so MaxFramerateDebouncePatch lets it through.</summary>
    internal static bool FlushingFps { get; private set; }

    /// <summary>Each new mark pushes the save back, so a slider drag writes the .cfg once.</summary>
    public static void MarkConfigDirty() => _saveAt = Time.unscaledTime + SaveDelay;
    public static void RequestGraphics() => _graphicsAt = Time.unscaledTime + ApplyDelay;

    /// <summary>Keeps only the latest setting; its ApplyValue runs once the requests stop.</summary>
    public static void RequestFps(MaxFramerateSetting setting)
    {
        _fpsSetting = setting;
        _fpsAt = Time.unscaledTime + ApplyDelay;
    }

    public static void Tick() => Run(Time.unscaledTime);
    public static void Flush() => Run(float.MaxValue);

    /// <summary>
    /// The save goes last, so a save marked by the applies above is still written on Flush.
    /// </summary>
    private static void Run(float now)
    {
        if (_graphicsAt >= 0f && now >= _graphicsAt)
        {
            _graphicsAt = -1f;
            Try(GraphicsManager.Apply, "graficos");
        }
        if (_fpsAt >= 0f && now >= _fpsAt)
        {
            var setting = _fpsSetting;
            _fpsSetting = null;
            _fpsAt = -1f;
            FlushingFps = true;
            try { if (setting != null) Try(setting.ApplyValue, "FPS maximos"); }
            finally { FlushingFps = false; }
        }
        var plugin = NativeOptionsAudioVideoPlugin.Instance;
        if (_saveAt >= 0f && now >= _saveAt && plugin != null)
        {
            _saveAt = -1f;
            plugin.SaveConfigNow();
        }
    }

    private static void Try(Action action, string what)
    {
        try { action(); }
        catch (Exception e) { NativeOptionsAudioVideoPlugin.Log?.LogWarning($"Deferred: no se pudo aplicar {what}: {e.Message}"); }
    }
}
