// Stand-in for the mod loader's configuration (ConfigFile, ConfigEntry, ConfigDefinition), written from the
// mod's calls; not the loader's code. A ConfigFile reads its .cfg file when made and writes it on Save():
// "[Section]", then per entry "## description" and "Key = value".
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            // This stub rejects only null. BepInEx also throws on section or key names that start
            // or end with whitespace or contain characters such as '=', brackets, quotes or line
            // breaks.
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();

        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? "";
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public string Description { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            // This stub drops a value that fails to parse without a word, while BepInEx logs a
            // warning that the setting could not be parsed and is ignored.
            if (ConfigFile.TryParse(value, SettingType, out object parsed)) BoxedValue = parsed;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_Value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, string description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_Value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_Value;
            set
            {
                if (Equals(m_Value, value)) return;
                m_Value = value;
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

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_Entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for settings nobody has bound yet.
        readonly Dictionary<ConfigDefinition, string> m_Orphans = new Dictionary<ConfigDefinition, string>();
        readonly object m_Lock = new object();
        readonly BepInPlugin m_Owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            m_Owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, description);

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, string description)
        {
            lock (m_Lock)
            {
                if (m_Entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new ArgumentException("The setting " + definition + " is already bound with the type " + existing.SettingType.Name + ".");
                }
                var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
                m_Entries[definition] = entry;
                if (m_Orphans.TryGetValue(definition, out string text))
                {
                    m_Orphans.Remove(definition);
                    entry.SetSerializedValue(text);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (m_Lock)
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string value = line.Substring(equals + 1).Trim();
                    if (m_Entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else m_Orphans[definition] = value;
                }
            }
        }

        public void Save()
        {
            lock (m_Lock)
            {
                var text = new StringBuilder();
                if (m_Owner != null)
                {
                    text.AppendLine("## Settings of " + m_Owner.Name + " " + m_Owner.Version);
                    text.AppendLine("## Plugin GUID: " + m_Owner.GUID);
                    text.AppendLine();
                }
                var all = m_Entries.Values.Select(e => (e.Definition, Description: e.Description, Value: e.GetSerializedValue()))
                    .Concat(m_Orphans.Select(o => (Definition: o.Key, Description: "", Value: o.Value)));
                foreach (var group in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + group.Key + "]");
                    text.AppendLine();
                    foreach (var entry in group.OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                    {
                        foreach (string line in entry.Description.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Where(l => l.Length > 0))
                            text.AppendLine("## " + line);
                        // Here only the description lines come before the key. BepInEx also writes
                        // comment lines giving the setting's type and its default value.
                        text.AppendLine(entry.Definition.Key + " = " + entry.Value);
                        text.AppendLine();
                    }
                }
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }

        internal static string ToText(object value, Type type)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\r", "\\r").Replace("\n", "\\n");
                case Enum e: return e.ToString();
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return TypeDescriptor.GetConverter(type).ConvertToInvariantString(value);
            }
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text.Replace("\\n", "\n").Replace("\\r", "\r");
                else if (type == typeof(bool)) value = bool.Parse(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (typeof(IConvertible).IsAssignableFrom(type)) value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                else value = TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is NotSupportedException || ex is InvalidCastException)
            {
                return false;
            }
        }
    }
}
