// Stand-in for BepInEx.Configuration: a small working config. Files are written on Bind/Value set (while SaveOnConfigSet) and read back by Reload.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

/// <summary>
/// No check is made on the section or key here, unlike BepInEx's ConfigDefinition, which throws
/// ArgumentException for names holding characters such as = or brackets, or starting or ending with
/// whitespace.
/// </summary>
public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public string Section { get; }
    public string Key { get; }
    public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
    public override bool Equals(object o) => Equals(o as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    /// <summary>
    /// A null description becomes an empty string here, whereas BepInEx's ConfigDescription throws
    /// ArgumentNullException for it.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>
    /// Neither null bounds nor a minimum at or above the maximum is rejected here, unlike BepInEx,
    /// whose AcceptableValueRange throws ArgumentException in that case.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    public T MinValue { get; }
    public T MaxValue { get; }
    public override object Clamp(object value) =>
        value is not T v ? MinValue : v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
    public override bool IsValid(object value) => value is T v && v.CompareTo(MinValue) >= 0 && v.CompareTo(MaxValue) <= 0;
    public override string ToDescriptionString() => FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
}

public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    /// <summary>
    /// A null or empty list is accepted here, whereas BepInEx's AcceptableValueList throws when it
    /// is given no acceptable values.
    /// </summary>
    public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;
    public T[] AcceptableValues { get; }
    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
    public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
    public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    public ConfigEntryBase ChangedSetting { get; }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    public void SetSerializedValue(string value)
    {
        try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
        catch (Exception e) { Logger.Log(LogLevel.Warning, $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
    }

    protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

    internal void Write(StringBuilder sb)
    {
        foreach (var line in Description.Description.Split('\n').Where(l => l.Trim().Length > 0)) sb.Append("## ").AppendLine(line.TrimEnd('\r'));
        sb.Append("# Setting type: ").AppendLine(SettingType.Name);
        sb.Append("# Default value: ").AppendLine(TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum)
        {
            sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
            if (SettingType.IsDefined(typeof(FlagsAttribute), false)) sb.AppendLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
        }
        sb.Append(Definition.Key).Append(" = ").AppendLine(GetSerializedValue());
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description) => value = ClampValue(defaultValue);

    public event EventHandler SettingChanged;

    public T Value
    {
        get => value;
        set
        {
            value = ClampValue(value);
            if (Equals(this.value, value)) return;
            this.value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    readonly Dictionary<ConfigDefinition, string> orphans = new();
    readonly BepInPlugin owner;
    readonly object io = new();
    bool reloading;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
        var def = new ConfigDefinition(section, key);
        lock (io)
        {
            if (entries.TryGetValue(def, out var old))
                return old as ConfigEntry<T> ?? throw new InvalidOperationException($"{def} is already bound as {old.SettingType.Name}");
            var e = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            if (orphans.Remove(def, out var raw)) e.SetSerializedValue(raw);
            entries[def] = e;
            if (SaveOnConfigSet) Save();
            return e;
        }
    }

    public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
    {
        lock (io) entry = entries.GetValueOrDefault(new ConfigDefinition(section, key)) as ConfigEntry<T>;
        return entry != null;
    }

    public void Reload()
    {
        lock (io)
        {
            var read = new List<(ConfigDefinition, string)>();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) read.Add((new ConfigDefinition(section, line[..eq].Trim()), line[(eq + 1)..].Trim()));
            }
            orphans.Clear();
            reloading = true;
            try
            {
                foreach (var (def, value) in read)
                    if (entries.TryGetValue(def, out var e)) e.SetSerializedValue(value);
                    else orphans[def] = value;
            }
            finally { reloading = false; }
        }
    }

    public void Save()
    {
        lock (io)
        {
            var sb = new StringBuilder();
            if (owner != null) sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}").AppendLine($"## Plugin GUID: {owner.GUID}").AppendLine();
            var all = entries.Select(kv => (def: kv.Key, e: kv.Value, raw: (string)null))
                .Concat(orphans.Select(kv => (def: kv.Key, e: (ConfigEntryBase)null, raw: kv.Value)));
            foreach (var sec in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(sec.Key).AppendLine("]");
                foreach (var x in sec.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine();
                    if (x.e != null) x.e.Write(sb);
                    else sb.Append(x.def.Key).Append(" = ").AppendLine(x.raw);
                }
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        // An entry still being bound (value taken from the file) is not announced.
        if (!entries.TryGetValue(entry.Definition, out var e) || e != entry) return;
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet && !reloading) Save();
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
    {
        lock (io) return entries.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class TomlTypeConverter
{
    /// <summary>
    /// The set of convertible types is fixed here to strings, enums, decimal and most primitives,
    /// unlike BepInEx's TomlTypeConverter, whose list of supported types can be extended through
    /// AddConverter.
    /// </summary>
    public static bool CanConvert(Type type) =>
        type == typeof(string) || type.IsEnum || type == typeof(decimal) || (type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr));

    public static string ConvertToString(object value, Type valueType)
    {
        if (valueType == typeof(string)) return ((string)value ?? "").Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t");
        if (value is bool b) return b ? "true" : "false";
        return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
    }

    public static object ConvertToValue(string value, Type valueType)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (valueType == typeof(string))
        {
            var sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length) { c = value[++i]; c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c; }
                sb.Append(c);
            }
            return sb.ToString();
        }
        if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
        if (valueType == typeof(bool)) return bool.Parse(value);
        if (CanConvert(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        throw new ArgumentException($"Type {valueType} is not supported by the config system");
    }
}
