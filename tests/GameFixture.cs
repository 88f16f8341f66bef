// Boots the plug-in once per test run (Harmony patches are process-wide) through the example's HostBoot.
using System;
using System.IO;
using System.Text;
using Example;
using UnityEngine;
using Xunit;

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
