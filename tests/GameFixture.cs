// Boots the plug-in once per test run (Harmony patches are process-wide) through the example's HostBoot.
using System;
using System.IO;
using System.Linq;
using System.Text;
using CW_NativeOptionsAudioVideo;
using Example;
using UnityEngine;
using Xunit;
using Zorro.Settings;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

public sealed class GameFixture : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly Tee _tee;
    private readonly string _home;

    public string PluginFolder { get; } = AppContext.BaseDirectory;
    public string ConfigFolder { get; } = Directory.CreateTempSubdirectory("cw-config-").FullName;
    public string ConfigPath => Path.Combine(ConfigFolder, "com.custom.cwnativeoptionsaudiovideo.cfg");

    // Everything written to the console since the boot (the plug-in's log lines included).
    public string Log => _tee.Captured;

    public GameFixture()
    {
        // The user's folders (Videos, Desktop) under a fresh home, so no run writes into the real one.
        var home = _home = Directory.CreateTempSubdirectory("cw-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "Videos"));
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        Environment.SetEnvironmentVariable("HOME", home);

        var leftover = Path.Combine(PluginFolder, "CustomAudio");
        if (Directory.Exists(leftover)) Directory.Delete(leftover, true);

        _tee = new Tee(_console);
        Console.SetOut(_tee);
        HostBoot.Start(PluginFolder, ConfigFolder);
        HostBoot.LoadScene("MainMenu");
        HostBoot.LoadScene("SurfaceScene");
    }

    public void Frames(int n)
    {
        for (var i = 0; i < n; i++) EngineLoop.Frame();
    }

    public void Dispose()
    {
        HostBoot.Quit();
        Console.SetOut(_console);
        foreach (var dir in new[] { ConfigFolder, _home })
            try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    // Writes to the real console and keeps a copy.
    private sealed class Tee(TextWriter real) : TextWriter
    {
        private readonly StringBuilder _copy = new();

        public override Encoding Encoding => real.Encoding;

        public string Captured { get { lock (_copy) return _copy.ToString(); } }

        public override void Write(char value)
        {
            lock (_copy) _copy.Append(value);
            real.Write(value);
        }

        public override void Write(string value)
        {
            lock (_copy) _copy.Append(value);
            real.Write(value);
        }
    }
}

// Shared by the tests: the game's settings, the local player, the config put back, the HUD read back.
internal static class GameUi
{
    public static SettingsHandler Handler => GameHandler.Instance.SettingsHandler;
    public static T Get<T>() where T : Setting => Handler.GetSetting<T>();
    public static Player Me => Player.localPlayer;

    // Puts every entry of the plug-in's config back as it was (twice: graphics edits turn the preset to Custom).
    public static IDisposable KeepConfig()
    {
        var cfg = NativeOptionsAudioVideoPlugin.Instance.Config;
        var saved = cfg.Select(kv => (kv.Value, kv.Value.BoxedValue)).ToList();
        return new Undo(() =>
        {
            for (var pass = 0; pass < 2; pass++)
                foreach (var (entry, value) in saved)
                    if (!Equals(entry.BoxedValue, value)) entry.BoxedValue = value;
        });
    }

    // A part of an overlay the plug-in builds, by its path under the overlay's canvas ("MicPanel/Track/Fill").
    public static GameObject Part(string canvas, string path)
    {
        var t = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Single(c => c.name == canvas).transform;
        foreach (var name in path.Split('/'))
            t = Enumerable.Range(0, t.childCount).Select(t.GetChild).Single(c => c.name == name);
        return t.gameObject;
    }

    public static GameObject Hud(string path) => Part("CWMod_HudCanvas", path);

    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
