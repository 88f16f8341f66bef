// Stand-in for the mod loader (BepInEx): the plug-in base class, its attribute, its info and the loader's paths.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.Parse(Version);
    }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public string Location { get; internal set; }
}

public static class Paths
{
    public static string PluginPath { get; internal set; }
    public static string ConfigPath { get; internal set; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    public PluginInfo Info { get; }
    public ManualLogSource Logger { get; }
    public ConfigFile Config { get; }

    // Runs when the loader adds the plug-in as a component: config at <ConfigPath>/<GUID>.cfg.
    protected BaseUnityPlugin()
    {
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info)
            ? info
            : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "", meta.GUID + ".cfg"), false);
    }
}
