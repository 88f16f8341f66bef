// Stand-in for the mod loader (BepInEx): its logging (ManualLogSource), writing `[Level :Source] message` lines to the console.
using System;

namespace BepInEx.Logging;

public enum LogLevel
{
    Error = 2,
    Warning = 4,
    Info = 16
}

public class ManualLogSource
{
    public string SourceName { get; }

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public void Log(LogLevel level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}
