// Stand-in for BepInEx.Configuration: a plugin's settings in its .cfg file. A value already in the
// file wins over the default, the file is rewritten with every setting bound, and a value set live
// is saved at once.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<(string Section, string Key), string> stored = new Dictionary<(string, string), string>();
    private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
    private readonly BepInPlugin owner;

    public ConfigFile(string configPath, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = configPath;
        owner = ownerMetadata;
        if (!File.Exists(configPath)) return;
        string section = string.Empty;
        foreach (string raw in File.ReadAllLines(configPath))
        {
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
            else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
            {
                int equals = line.IndexOf('=');
                stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }

    public string ConfigFilePath { get; }

    public ConfigEntryBase this[string section, string key] =>
        entries.FirstOrDefault(e => e.Section == section && e.Key == key) ?? throw new KeyNotFoundException($"No setting [{section}] {key}");

    /// <summary>
    /// Binding a section and key that are already bound adds a second entry in this stub, and the
    /// indexer then finds the first one; BepInEx instead returns the entry already bound.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
        if (stored.TryGetValue((section, key), out string text))
        {
            try
            {
                entry.Value = (T)ConfigEntryBase.Parse(typeof(T), text);
            }
            catch (FormatException)
            {
                // A value that does not parse is replaced by the default, as BepInEx does.
            }
        }
        entries.Add(entry);
        Save();
        return entry;
    }

    /// <summary>
    /// Values read from the file for settings that nothing has bound are not written back in this
    /// stub, so they vanish on the first save; BepInEx keeps such orphaned entries in the file.
    /// </summary>
    public void Save()
    {
        StringBuilder text = new StringBuilder();
        text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
        text.AppendLine($"## Plugin GUID: {owner.GUID}");
        foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            text.AppendLine().AppendLine($"[{section.Key}]");
            foreach (ConfigEntryBase entry in section)
            {
                text.AppendLine().AppendLine("## " + entry.Description);
                text.AppendLine("# Setting type: " + entry.SettingType.Name);
                text.AppendLine("# Default value: " + ConfigEntryBase.Format(entry.DefaultValue));
                text.AppendLine(entry.Key + " = " + entry.GetSerializedValue());
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, string description)
    {
        ConfigFile = file;
        Section = section;
        Key = key;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }
    public string Section { get; }
    public string Key { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public string Description { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => Format(BoxedValue);

    public void SetSerializedValue(string value) => BoxedValue = Parse(SettingType, value);

    internal static string Format(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

    internal static object Parse(Type type, string text)
    {
        if (type == typeof(string)) return text;
        if (type == typeof(bool)) return bool.Parse(text);
        if (type.IsEnum)
        {
            return Enum.TryParse(type, text, true, out object value) ? value : throw new FormatException($"'{text}' is not a {type.Name}");
        }
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        : base(file, section, key, typeof(T), defaultValue, description)
    {
        value = defaultValue;
    }

    public T Value
    {
        get => value;
        set
        {
            this.value = value;
            ConfigFile.Save();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}
