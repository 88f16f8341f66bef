// Stand-in for the mod loader (BepInEx): its chainloader, which loads the plug-in assemblies of a folder and starts each plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    private static readonly ManualLogSource Log = new("BepInEx");

    // Sets Paths, then adds every [BepInPlugin] type found in the folder's *.dll as a component on its own GameObject (Awake runs).
    public static void Start(string pluginFolder, string configFolder)
    {
        Paths.PluginPath = Path.GetFullPath(pluginFolder);
        Paths.ConfigPath = Path.GetFullPath(configFolder);
        Directory.CreateDirectory(Paths.ConfigPath);

        var files = Directory.GetFiles(Paths.PluginPath, "*.dll");
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            if (!ReferencesLoader(file)) continue;
            var name = AssemblyName.GetAssemblyName(file).Name;
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                      ?? Assembly.LoadFrom(file);
            foreach (var type in asm.GetTypes())
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                if (PluginInfos.ContainsKey(meta.GUID)) { Log.LogWarning($"Skipping [{meta.Name}]: {meta.GUID} is already loaded"); continue; }

                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = file };
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}] from {file}");
                try
                {
                    var go = new GameObject(meta.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    var plugin = (BaseUnityPlugin)go.AddComponent(type);
                    Log.LogInfo($"Loaded [{meta.Name} {meta.Version}], config bound to {plugin.Config.ConfigFilePath} ({plugin.Config.Count()} entries)");
                }
                catch (Exception e)
                {
                    Log.LogError($"Error loading [{meta.Name}]: {e}");
                }
            }
        }
        Log.LogInfo($"Chainloader startup complete: {PluginInfos.Count} plug-in(s) loaded");
    }

    // True for a .NET assembly that references the loader; anything else (native dll, unrelated library) is skipped.
    private static bool ReferencesLoader(string file)
    {
        try
        {
            using var pe = new PEReader(File.OpenRead(file));
            if (!pe.HasMetadata) return false;
            var md = pe.GetMetadataReader();
            return md.AssemblyReferences.Any(h => md.GetString(md.GetAssemblyReference(h).Name) == "BepInEx");
        }
        catch (BadImageFormatException) { return false; }
    }
}
