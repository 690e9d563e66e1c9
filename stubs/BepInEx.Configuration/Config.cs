// Stand-in for the plug-in loader's configuration: a plain ini-style file ([Section] / Key = Value) per plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition
{
    /// <summary>
    /// Section and key are kept as given; BepInEx's ConfigDefinition throws on leading or trailing
    /// spaces and on characters such as '=' or brackets.
    /// </summary>
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public string Section { get; }
    public string Key { get; }
    public override string ToString() => Section + "." + Key;
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
    {
        ConfigFile = file; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? "";
    }

    public ConfigFile ConfigFile { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public string Description { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
    /// <summary>
    /// A value that fails to parse throws out of here; BepInEx's SetSerializedValue catches it
    /// itself, logs a warning and keeps the current value.
    /// </summary>
    public void SetSerializedValue(string value) => BoxedValue = ConfigFile.Read(value, SettingType);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
        : base(file, definition, typeof(T), defaultValue, description) => value = defaultValue;

    public T Value
    {
        get => value;
        set
        {
            if (Equals(this.value, value)) return;
            this.value = value;
            // A changed value only saves the file in this stub; BepInEx's ConfigEntry also raises
            // a SettingChanged event, which this stub does not have.
            ConfigFile.Save();
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

/// <summary>
/// Reads the file once when created; Bind returns the file's value for a key, or the default (and then
/// writes the file so it lists every bound setting with its default, as the loader does).
/// </summary>
public sealed class ConfigFile
{
    private readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new();
    private readonly List<(string Section, string Key)> order = new();
    private readonly Dictionary<(string Section, string Key), string> fromFile = new();
    private readonly BepInPlugin owner;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
    {
        if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
        var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
        entries.Add((section, key), entry);
        order.Add((section, key));
        bool inFile = fromFile.TryGetValue((section, key), out string raw);
        if (inFile)
        {
            try { entry.SetSerializedValue(raw); }
            catch (Exception) { inFile = false; }
        }
        if (!inFile) Save();
        return entry;
    }

    public void Reload()
    {
        fromFile.Clear();
        string section = "";
        foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
            int split = line.IndexOf('=');
            if (split < 0) continue;
            fromFile[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
        }
        foreach (var pair in entries)
            if (fromFile.TryGetValue(pair.Key, out string raw))
                try { pair.Value.SetSerializedValue(raw); } catch (Exception) { }
    }

    public void Save()
    {
        var text = new StringBuilder();
        if (owner != null) text.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
        // Bound settings first, then lines the file had that nothing bound (kept as the loader keeps them).
        var sections = order.Select(k => k.Section).Concat(fromFile.Keys.Select(k => k.Section)).Distinct();
        foreach (string section in sections)
        {
            text.Append($"[{section}]\n\n");
            foreach (var key in order.Where(k => k.Section == section))
            {
                var entry = entries[key];
                foreach (string line in entry.Description.Split('\n')) if (line.Length > 0) text.Append($"## {line}\n");
                text.Append($"# Setting type: {entry.SettingType.Name}\n# Default value: {Write(entry.DefaultValue)}\n");
                text.Append($"{key.Key} = {entry.GetSerializedValue()}\n\n");
            }
            foreach (var orphan in fromFile.Where(pair => pair.Key.Section == section && !entries.ContainsKey(pair.Key)))
                text.Append($"{orphan.Key.Key} = {orphan.Value}\n\n");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal static string Write(object value) => value switch
    {
        null => "",
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    internal static object Read(string text, Type type)
    {
        if (type == typeof(string)) return text;
        if (type == typeof(bool)) return bool.Parse(text);
        if (type.IsEnum) return Enum.Parse(type, text, true);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
