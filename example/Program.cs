// The example: starts the plug-in from this folder as the loader and the game would, plays a few seconds, quits.
using System;
using System.IO;
using Example;

var baseDir = AppContext.BaseDirectory;
if (!File.Exists(Path.Combine(baseDir, "CW_NativeOptionsAudioVideo.dll")))
{
    Console.Error.WriteLine($"CW_NativeOptionsAudioVideo.dll not found in {baseDir}");
    return 1;
}

HostBoot.Start(baseDir, Path.Combine(baseDir, "BepInEx", "config"));
HostBoot.LoadScene("MainMenu");
HostBoot.LoadScene("SurfaceScene");
HostBoot.Run(3f);
HostBoot.Quit();
return 0;
