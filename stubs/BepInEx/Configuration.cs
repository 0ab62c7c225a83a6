// Stand-in for BepInEx's configuration files and entries (BepInEx is not available here); written from CraftFrom's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration;

/// <summary>
/// Settings kept in a plain file: <c>[Section]</c> headers, <c>Key = value</c> lines, and
/// <c>#</c> comments (the description as <c>## </c> lines).
/// </summary>
public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    private readonly Dictionary<ConfigDefinition, string> orphans = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
    public ICollection<ConfigDefinition> Keys => entries.Keys;
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
        ConfigDescription configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue,
        ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T)))
            throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
        if (entries.TryGetValue(definition, out var existing))
            return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                $"{definition} is already bound as {existing.SettingType}.");
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        entries[definition] = entry;
        if (orphans.Remove(definition, out var text)) entry.SetSerializedValue(text);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>Reads the file again; values of bound entries change, other keys are kept for saving.</summary>
    public void Reload()
    {
        // Unlike BepInEx, which empties its orphaned entries before reading the file, this stub
        // keeps orphans from earlier reads and raises no reload event afterwards.
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }
            int split = line.IndexOf('=');
            if (split < 0) continue;
            var definition = new ConfigDefinition(section, line[..split].Trim());
            var value = line[(split + 1)..].Trim();
            if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
            else orphans[definition] = value;
        }
    }

    public void Save()
    {
        var text = new StringBuilder();
        var all = entries.Keys.Concat(orphans.Keys)
            .OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
        string section = null;
        foreach (var definition in all)
        {
            if (definition.Section != section)
            {
                section = definition.Section;
                text.Append('[').Append(section).Append("]\n\n");
            }
            if (entries.TryGetValue(definition, out var entry))
            {
                foreach (var line in (entry.Description.Description ?? "").Split('\n'))
                    if (line.Trim().Length > 0) text.Append("## ").Append(line.Trim()).Append('\n');
                text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                text.Append("# Default value: ")
                    .Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                if (entry.Description.AcceptableValues is { } acceptable)
                    text.Append(acceptable.ToDescriptionString()).Append('\n');
                text.Append(definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
            }
            else
            {
                text.Append(definition.Key).Append(" = ").Append(orphans[definition]).Append("\n\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet) Save();
    }
}

public class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; } = changedSetting;
}

public sealed record ConfigDefinition(string Section, string Key)
{
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null,
    params object[] tags)
{
    public string Description { get; } = description;
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    public object[] Tags { get; } = tags ?? [];
}

public abstract class ConfigEntryBase
{
    private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
        object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
        if (Description.AcceptableValues is { } acceptable && acceptable.ValueType != settingType)
            throw new ArgumentException($"Acceptable values of {definition} are not of type {settingType}.");
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    /// <summary>The value as written to the file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    public void SetSerializedValue(string value)
    {
        try
        {
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        }
        catch (Exception failure) when (failure is FormatException or ArgumentException or OverflowException)
        {
            new ManualLogSource("Config").LogWarning(
                $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. {failure.Message}");
        }
    }

    private protected T Clamp<T>(T value) =>
        Description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(value) : value;
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
        ConfigDescription description) : base(configFile, definition, typeof(T), defaultValue, description) =>
        value = Clamp(defaultValue);

    public event EventHandler SettingChanged;

    public T Value
    {
        get => value;
        set
        {
            value = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
            this.value = value;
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

public abstract class AcceptableValueBase(Type valueType)
{
    public Type ValueType { get; } = valueType;
    public abstract object Clamp(object value);
    /// <summary>The comment line written above the setting in the file.</summary>
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is above maxValue.");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

    public override string ToDescriptionString() =>
        $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
}

/// <summary>A main key plus the modifier keys held with it.</summary>
public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    private readonly KeyCode[] modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        if (mainKey == KeyCode.None && modifiers is { Length: > 0 })
            throw new ArgumentException("A shortcut with modifiers needs a main key.");
        MainKey = mainKey;
        this.modifiers = (modifiers ?? []).Where(k => k != mainKey).Distinct().Order().ToArray();
    }

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers => modifiers ?? [];

    /// <summary>Modifiers first, then the main key, joined by " + ", e.g. "LeftControl + X"; "None" when empty.</summary>
    public string Serialize() => string.Join(" + ", Modifiers.Append(MainKey));

    public static KeyboardShortcut Deserialize(string text)
    {
        var keys = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
        return keys.Length == 0 ? default : new KeyboardShortcut(keys[^1], keys[..^1]);
    }

    public override string ToString() => Serialize();
    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
    public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
    public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash * 31 + (int)key);
}

/// <summary>Turns setting values into the text of the file and back (invariant culture).</summary>
public static class TomlTypeConverter
{
    /// <summary>
    /// Only strings, bools, enums, primitive IConvertibles and KeyboardShortcut pass this check.
    /// Bind therefore rejects types such as decimal, Color or Vector3, which BepInEx's own
    /// converter accepts.
    /// </summary>
    public static bool CanConvert(Type type) =>
        type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut) ||
        type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type);

    /// <summary>
    /// Strings are written and read exactly as they stand, with none of the escaping BepInEx
    /// applies. A string value with a line break therefore does not survive a Save and Reload here.
    /// </summary>
    public static string ConvertToString(object value, Type valueType) => value switch
    {
        _ when !CanConvert(valueType) => throw new InvalidOperationException($"Cannot convert {valueType}."),
        bool b => b ? "true" : "false",
        KeyboardShortcut shortcut => shortcut.Serialize(),
        IConvertible convertible => convertible.ToString(CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? ""
    };

    public static object ConvertToValue(string value, Type valueType) =>
        valueType == typeof(string) ? value
        : valueType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value)
        : valueType.IsEnum ? Enum.Parse(valueType, value, true)
        : CanConvert(valueType) ? Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture)
        : throw new InvalidOperationException($"Cannot convert {valueType}.");
}
