// Stand-in for the mod loader (BepInEx): its configuration (ConfigFile and entries), kept in a plain INI-like .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>
/// Keeps plug-in settings as typed entries keyed by section and key. On construction it reads the
/// .cfg file into unbound text values, fills each entry from them as Bind creates it, and rewrites
/// the whole file on binds and changes while SaveOnConfigSet is set.
/// </summary>
public sealed record ConfigDefinition(string Section, string Key);

public class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }

    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }

    /// <summary>
    /// Unlike BepInEx, which throws when the minimum is not below the maximum, this stub accepts
    /// any pair.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
    {
        ConfigFile = file;
        Definition = definition;
        SettingType = type;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }

    // Invariant culture; enums by name.
    internal string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

    internal void SetSerializedValue(string text)
    {
        try
        {
            BoxedValue = SettingType.IsEnum
                ? Enum.Parse(SettingType, text, true)
                : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
        }
        catch (Exception) { } // An unreadable saved value keeps the current one.
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    public event EventHandler SettingChanged;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description)
    {
        _value = defaultValue;
    }

    public T Value
    {
        get => _value;
        set
        {
            if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    // Values read from the file whose entries are not bound (yet); kept so Save does not drop them.
    private readonly Dictionary<ConfigDefinition, string> _saved = new();

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    /// <summary>
    /// Raised with plain EventArgs here, whereas BepInEx passes SettingChangedEventArgs naming the
    /// changed entry.
    /// </summary>
    public event EventHandler SettingChanged;

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Load();
        else if (saveOnInit) Save();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        // Unlike BepInEx, which throws on characters such as '=' or '[' in a section or key, this
        // stub checks neither.
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;

        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        _entries[definition] = entry;
        if (_saved.Remove(definition, out var text)) entry.SetSerializedValue(text);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    private void Load()
    {
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            _saved[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    public void Save()
    {
        var values = _entries.ToDictionary(kv => kv.Key, kv => kv.Value.GetSerializedValue());
        foreach (var kv in _saved) values[kv.Key] = kv.Value;

        var sb = new StringBuilder();
        foreach (var group in values.GroupBy(kv => kv.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Only the description lines are written, without the setting type and default value
            // lines that BepInEx adds.
            sb.Append('[').Append(group.Key).Append("]\n\n");
            foreach (var kv in group)
            {
                var description = _entries.TryGetValue(kv.Key, out var entry) ? entry.Description.Description : null;
                if (!string.IsNullOrEmpty(description)) sb.Append("## ").Append(description.Replace("\n", "\n## ")).Append('\n');
                sb.Append(kv.Key.Key).Append(" = ").Append(kv.Value).Append("\n\n");
            }
        }
        var dir = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        SettingChanged?.Invoke(entry, EventArgs.Empty);
        if (SaveOnConfigSet) Save();
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
