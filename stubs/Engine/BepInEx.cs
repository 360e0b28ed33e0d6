// Stand-in for BepInEx, the plugin loader: the plugin base class and its attributes, the game
// folders (Paths), the plugin's .cfg settings file (ConfigFile.Bind reads it and writes the
// defaults it lacks, so a user can edit a value between runs) and log sources printing to the
// console. The loader itself is the game stand-in's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>The game's folders; the loader points them at the game folder it runs.</summary>
    public static class Paths
    {
        static Paths()
        {
            // Until a loader says otherwise, the game folder is where the process runs.
            SetGameDir(Directory.GetCurrentDirectory());
        }

        public static string PluginPath { get; private set; }

        public static string ConfigPath { get; private set; }

        /// <summary>PluginPath = dir/BepInEx/plugins, ConfigPath = dir/BepInEx/config.</summary>
        internal static void SetGameDir(string dir)
        {
            PluginPath = Path.Combine(dir, "BepInEx", "plugins");
            ConfigPath = Path.Combine(dir, "BepInEx", "config");
        }
    }

    /// <summary>Marks a class as a plugin, with its unique id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version that does not parse reads as 0.0.0 rather than stopping the load.
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : new Version(0, 0, 0);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    /// <summary>A plugin this one needs (a hard dependency).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    /// <summary>
    /// A plugin: a MonoBehaviour with its own settings file (ConfigPath/GUID.cfg) and log source
    /// (named after the plugin), both read from its [BepInPlugin] attribute.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile m_config;
        private ManualLogSource m_logger;

        // Both are made on first use rather than in a constructor, so they exist however the
        // component was created, and after the loader has set Paths.
        public ConfigFile Config
        {
            get
            {
                if (m_config == null)
                {
                    BepInPlugin info = Metadata;
                    string guid = info != null ? info.GUID : GetType().FullName;
                    m_config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, info);
                }
                return m_config;
            }
        }

        protected ManualLogSource Logger
        {
            get
            {
                if (m_logger == null)
                {
                    BepInPlugin info = Metadata;
                    m_logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
                }
                return m_logger;
            }
        }

        private BepInPlugin Metadata
        {
            get { return GetType().GetCustomAttribute<BepInPlugin>(); }
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plugin's settings file: "[Section]" lines, then "Key = value" lines, each setting led by
    /// "## description" comments. Bind reads a setting from it, and saves the file when the
    /// setting was missing, so the file always lists every setting a user can change.
    /// </summary>
    public class ConfigFile
    {
        private readonly object m_lock = new object();
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // What the file held when read, by "section\nkey"; kept so settings nobody binds survive a save.
        private readonly Dictionary<string, string> m_fileValues = new Dictionary<string, string>();
        private readonly List<string> m_fileOrder = new List<string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            Reload();
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!TomlText.Supports(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            lock (m_lock)
            {
                foreach (ConfigEntryBase known in m_entries)
                {
                    if (known.Section == section && known.Key == key)
                    {
                        // The same setting bound twice is the same entry, as long as the type agrees.
                        if (known is ConfigEntry<T> same)
                        {
                            return same;
                        }
                        throw new ArgumentException("The setting [" + section + "] " + key + " is already bound as " + known.SettingType + ".");
                    }
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                m_entries.Add(entry);
                if (m_fileValues.TryGetValue(Id(section, key), out string text))
                {
                    entry.SetSerializedValue(text);
                }
                else
                {
                    SaveLocked();
                }
                return entry;
            }
        }

        /// <summary>Reads the file again; bound settings take the values it holds.</summary>
        public void Reload()
        {
            lock (m_lock)
            {
                m_fileValues.Clear();
                m_fileOrder.Clear();
                if (!File.Exists(ConfigFilePath))
                {
                    return;
                }
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals <= 0)
                    {
                        continue;
                    }
                    string id = Id(section, line.Substring(0, equals).Trim());
                    if (!m_fileValues.ContainsKey(id))
                    {
                        m_fileOrder.Add(id);
                    }
                    m_fileValues[id] = line.Substring(equals + 1).Trim();
                }
                foreach (ConfigEntryBase entry in m_entries)
                {
                    if (m_fileValues.TryGetValue(Id(entry.Section, entry.Key), out string text))
                    {
                        entry.SetSerializedValue(text);
                    }
                }
            }
        }

        /// <summary>Writes every setting, bound or only read from the file, grouped by section.</summary>
        public void Save()
        {
            lock (m_lock)
            {
                SaveLocked();
            }
        }

        private void SaveLocked()
        {
            var bySection = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            var bound = new HashSet<string>();
            foreach (ConfigEntryBase entry in m_entries)
            {
                bound.Add(Id(entry.Section, entry.Key));
                Lines(bySection, entry.Section).Add(Describe(entry));
            }
            foreach (string id in m_fileOrder)
            {
                if (!bound.Contains(id))
                {
                    int cut = id.IndexOf('\n');
                    Lines(bySection, id.Substring(0, cut)).Add(id.Substring(cut + 1) + " = " + m_fileValues[id] + "\n");
                }
            }

            StringBuilder text = new StringBuilder();
            if (m_owner != null)
            {
                text.Append("## Settings file was created by plugin ").Append(m_owner.Name).Append(" v").Append(m_owner.Version).Append('\n');
                text.Append("## Plugin GUID: ").Append(m_owner.GUID).Append('\n').Append('\n');
            }
            foreach (KeyValuePair<string, List<string>> section in bySection)
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (string block in section.Value)
                {
                    text.Append(block).Append('\n');
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
            // What is on disk now is what a later Reload starts from.
            foreach (ConfigEntryBase entry in m_entries)
            {
                string id = Id(entry.Section, entry.Key);
                if (!m_fileValues.ContainsKey(id))
                {
                    m_fileOrder.Add(id);
                }
                m_fileValues[id] = entry.GetSerializedValue();
            }
        }

        private static List<string> Lines(SortedDictionary<string, List<string>> bySection, string section)
        {
            if (!bySection.TryGetValue(section, out List<string> lines))
            {
                lines = new List<string>();
                bySection[section] = lines;
            }
            return lines;
        }

        private static string Describe(ConfigEntryBase entry)
        {
            StringBuilder block = new StringBuilder();
            if (!string.IsNullOrEmpty(entry.Description))
            {
                foreach (string line in entry.Description.Split('\n'))
                {
                    block.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                }
            }
            block.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
            block.Append("# Default value: ").Append(TomlText.Write(entry.DefaultValue, entry.SettingType)).Append('\n');
            block.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
            return block.ToString();
        }

        private static string Id(string section, string key)
        {
            return section + "\n" + key;
        }

        internal void OnValueChanged()
        {
            Save();
        }
    }

    /// <summary>One setting of a config file, whatever its type.</summary>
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

        public abstract object BoxedValue { get; }

        public string GetSerializedValue()
        {
            return TomlText.Write(BoxedValue, SettingType);
        }

        /// <summary>Takes the value from its text; text that does not parse leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            if (TomlText.TryRead(value, SettingType, out object parsed))
            {
                SetQuietly(parsed);
            }
            else
            {
                Console.WriteLine("[Warning:  BepInEx] Config value of setting \"" + Section + "." + Key
                                  + "\" could not be parsed and will be ignored: " + value);
            }
        }

        internal abstract void SetQuietly(object value);
    }

    /// <summary>A typed setting; setting Value saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get { return m_value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value))
                {
                    return;
                }
                m_value = value;
                ConfigFile.OnValueChanged();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
        }

        internal override void SetQuietly(object value)
        {
            m_value = (T)value;
        }
    }

    /// <summary>
    /// A key with modifier keys, written "T + LeftAlt" (main key first). IsDown is true in the
    /// frame the main key goes down while every modifier is held.
    /// </summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        // The main key first, then the modifiers.
        private readonly KeyCode[] m_keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            var keys = new List<KeyCode> { mainKey };
            if (modifiers != null)
            {
                foreach (KeyCode modifier in modifiers)
                {
                    if (modifier != KeyCode.None && !keys.Contains(modifier))
                    {
                        keys.Add(modifier);
                    }
                }
            }
            m_keys = keys.ToArray();
        }

        public KeyCode MainKey
        {
            get { return m_keys != null && m_keys.Length > 0 ? m_keys[0] : KeyCode.None; }
        }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return m_keys != null ? m_keys.Skip(1) : Enumerable.Empty<KeyCode>(); }
        }

        public bool IsDown()
        {
            KeyCode main = MainKey;
            if (main == KeyCode.None || !Input.GetKeyDown(main))
            {
                return false;
            }
            foreach (KeyCode modifier in Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        public string Serialize()
        {
            return m_keys == null ? KeyCode.None.ToString() : string.Join(" + ", m_keys);
        }

        /// <summary>Reads "T + LeftAlt"; false for text naming an unknown key.</summary>
        internal static bool TryParse(string str, out KeyboardShortcut shortcut)
        {
            shortcut = Empty;
            if (string.IsNullOrWhiteSpace(str))
            {
                return false;
            }
            var keys = new List<KeyCode>();
            foreach (string part in str.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key))
                {
                    return false;
                }
                keys.Add(key);
            }
            shortcut = new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            return true;
        }

        public bool Equals(KeyboardShortcut other)
        {
            return Serialize() == other.Serialize();
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Serialize().GetHashCode();
        }
    }

    /// <summary>How each supported setting type is written in the file and read back.</summary>
    internal static class TomlText
    {
        public static bool Supports(Type type)
        {
            return type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string)
                   || type == typeof(KeyboardShortcut);
        }

        public static string Write(object value, Type type)
        {
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(int))
            {
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            // One line a setting: line breaks and backslashes are escaped.
            return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(bool) && bool.TryParse(text, out bool flag))
            {
                value = flag;
            }
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                value = number;
            }
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float real))
            {
                value = real;
            }
            else if (type == typeof(KeyboardShortcut) && KeyboardShortcut.TryParse(text, out KeyboardShortcut shortcut))
            {
                value = shortcut;
            }
            else if (type == typeof(string))
            {
                value = Unescape(text);
            }
            return value != null;
        }

        private static string Unescape(string text)
        {
            StringBuilder plain = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    plain.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else
                {
                    plain.Append(c);
                }
            }
            return plain.ToString();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16
    }

    /// <summary>A named log source; each line goes to the console as "[Level  :    Source] text".</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }
    }
}
