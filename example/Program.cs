// The example: starts the plug-in from this folder as the loader and the game would, plays a few seconds, quits.
using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Zorro.Core;

var baseDir = AppContext.BaseDirectory;
if (!File.Exists(Path.Combine(baseDir, "CW_NativeOptionsAudioVideo.dll")))
{
    Console.Error.WriteLine($"CW_NativeOptionsAudioVideo.dll not found in {baseDir}");
    return 1;
}

HostBoot.Start(baseDir, Path.Combine(baseDir, "BepInEx", "config"));
// What the plug-in wrote next to itself, and the tabs of the game's settings menu.
var audioDir = Path.Combine(baseDir, "CustomAudio");
foreach (var entry in Directory.GetFileSystemEntries(audioDir).Order())
    Console.WriteLine($"[host] next to the plug-in: {Path.GetRelativePath(baseDir, entry)}");
Console.WriteLine("[host] settings menu tabs: " + string.Join(", ", Singleton<SettingsMenu>.Instance.tabs.Select(t => t.label.text)));
foreach (var scene in new[] { "MainMenu", "SurfaceScene" })
{
    Console.WriteLine($"[host] loading scene {scene}");
    HostBoot.LoadScene(scene);
    // What the plug-in's scene hook applied: its graphics options and its field of view.
    var urp = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
    Console.WriteLine($"[host] {scene}: render scale {urp.renderScale}, FSR {urp.upscalingFilter}, camera FOV {MainCamera.instance.Cam.fieldOfView}");
}
HostBoot.Run(3f);
HostBoot.Quit();
Console.WriteLine("[host] quit");
return 0;
