// Stand-in for BepInEx, the game's plug-in loader, not BepInEx itself: the Chainloader loads plug-in
// types by their BepInPlugin attribute, ConfigFile keeps its entries in a BepInEx-style .cfg text
// file, and ManualLogSource prints its lines. Written from what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public static class Paths
    {
        // Where plug-ins' .cfg files are written; the host may point it elsewhere.
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject;

        // Loads plug-in types as BepInEx does: every type's info is known first, then each is added
        // to the manager object, which runs its Awake; the host's frames run Start and Update.
        public static List<BaseUnityPlugin> Load(params Type[] pluginTypes)
        {
            // Unlike BepInEx, which finds plug-ins by scanning its plugins folder and checks their
            // dependency and process attributes, this stub loads only the types it is handed and
            // checks nothing but the BepInPlugin attribute.
            foreach (Type type in pluginTypes)
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>()
                    ?? throw new ArgumentException(type + " has no BepInPlugin attribute");
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            }
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type type in pluginTypes)
            {
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Logger.Write("Info", SourceName, data); }
        public void LogWarning(object data) { Logger.Write("Warning", SourceName, data); }
        public void LogError(object data) { Logger.Write("Error", SourceName, data); }
        public void LogDebug(object data) { Logger.Write("Debug", SourceName, data); }
    }

    public static class Logger
    {
        // Every line written, for the host to read back.
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo = true;

        internal static void Write(string level, string source, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + source + "] " + data;
            lock (Lines) Lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is above maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + MinValue + " to " + MaxValue; }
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
            Description = description;
        }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }
        public void SetSerializedValue(string value) { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }

        internal void Write(StringBuilder sb)
        {
            if (Description.Description.Length > 0) sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).AppendLine();
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            sb.AppendLine(Definition.Key + " = " + GetSerializedValue()).AppendLine();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                T clamped = Clamp(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                ConfigFile.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }

        private T Clamp(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable != null ? (T)acceptable.Clamp(value) : value;
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file, waiting for their entry to be bound.
        private readonly Dictionary<string, string> _fromFile = new Dictionary<string, string>();
        private readonly BepInPlugin _owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _fromFile[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            // In this stub, a key bound again under the same section and key with another type is
            // not found, and a second entry is added; BepInEx returns its one entry for that
            // definition through a cast, which throws for another type.
            ConfigEntry<T> existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            if (_fromFile.TryGetValue(section + "\n" + key, out string text))
            {
                // A value the file cannot give keeps the default, as BepInEx does.
                try { entry.Value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T)); }
                catch (Exception) { }
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // The bound entry under a section and key, for the host's settings line.
        public ConfigEntryBase this[string section, string key]
        {
            get { return _entries.First(e => e.Definition.Section == section && e.Definition.Key == key); }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null) sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version).AppendLine("## Plugin GUID: " + _owner.GUID).AppendLine();
            foreach (IGrouping<string, ConfigEntryBase> group in _entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (ConfigEntryBase entry in group) entry.Write(sb);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    // Turns setting values into the text a .cfg file holds, and back.
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // This stub converts fewer types than BepInEx, which also handles the other integer
            // types, decimal and Unity's Color, Vector2, Vector3, Vector4 and Quaternion; here
            // Bind throws for any of those.
            return type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(int)
                || type == typeof(long) || type == typeof(float) || type == typeof(double);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"); }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }
    }
}
