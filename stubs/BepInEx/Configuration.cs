// Stand-in for the plug-in loader's configuration: entries bound in a ConfigFile that reads and writes
// <GUID>.cfg in the plain [Section] / Key = Value form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;

        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// A null description becomes an empty string in this stub, whereas BepInEx throws
        /// ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Unlike BepInEx, this stub does not check that minValue is below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }

            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// An empty list is accepted here, and Clamp then fails when it reaches for the first
        /// value; BepInEx refuses an empty list in the constructor.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// Unlike BepInEx, this stub does not check that the acceptable values' ValueType matches
        /// settingType.
        /// </summary>
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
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
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                Console.WriteLine("Config value of " + Definition + " could not be read: " + e.Message);
            }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return m_value; }
            set
            {
                value = (T)ClampValue(value);
                if (Equals(m_value, value))
                {
                    return;
                }

                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin m_owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public IEnumerable<ConfigDefinition> Keys => m_entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => m_entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        /// <summary>
        /// Unlike BepInEx, this stub does not first check that T is a type the converter supports,
        /// so an unsupported type fails only when a value is read or written.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            m_entries[configDefinition] = entry;
            if (m_orphans.TryGetValue(configDefinition, out string text))
            {
                m_orphans.Remove(configDefinition);
                entry.SetSerializedValue(text);
            }

            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            bool found = m_entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase e);
            entry = e as ConfigEntry<T>;
            return found && entry != null;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }

                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (m_entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    m_orphans[definition] = value;
                }
            }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var text = new StringBuilder();
            if (m_owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                text.AppendLine("## Plugin GUID: " + m_owner.GUID);
                text.AppendLine();
            }

            var all = m_entries.ToDictionary(p => p.Key, p => p.Value.GetSerializedValue());
            foreach (var orphan in m_orphans)
            {
                all[orphan.Key] = orphan.Value;
            }

            foreach (var group in all.GroupBy(p => p.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + group.Key + "]");
                text.AppendLine();
                foreach (var pair in group.OrderBy(p => p.Key.Key, StringComparer.Ordinal))
                {
                    if (m_entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                    {
                        foreach (string line in entry.Description.Description.Split('\n'))
                        {
                            text.AppendLine("## " + line.TrimEnd('\r'));
                        }

                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        // Unlike BepInEx, this stub writes no line for the acceptable values or
                        // range of an entry.
                        text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                    }

                    text.AppendLine(pair.Key.Key + " = " + pair.Value);
                    text.AppendLine();
                }
            }

            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet)
            {
                Save();
            }

            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
        }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (value is Color color)
            {
                return ColorUtility.ToHtmlStringRGBA(color);
            }

            if (value is bool b)
            {
                return b ? "true" : "false";
            }

            // Strings are written as they are in this stub, whereas BepInEx escapes them (a line
            // break, for example), so a multi-line string here splits across lines in the file.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return value;
            }

            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }

            if (valueType == typeof(Color))
            {
                return ColorUtility.TryParseHtmlString("#" + value.Trim('"', '#'), out Color c) ? c : throw new FormatException(value);
            }

            if (valueType == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(value);
            }

            // An unsupported type falls through to Convert.ChangeType here, whereas BepInEx throws
            // because it has no converter for that type.
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers ?? new KeyCode[0];
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? new KeyCode[0];

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// An unknown key name makes Enum.Parse throw here, and SetSerializedValue then reports it;
        /// BepInEx's Deserialize logs the error itself and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = str.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
