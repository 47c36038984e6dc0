// Stand-in for BepInEx, the plug-in loader (host stand-in, not BepInEx itself): plug-in base
// class and attributes, paths, log sources, and a config file that is really written and read
// back in the loader's "Key = Value" layout.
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub roots every path under the system temp folder, unlike BepInEx, where the
        /// loader points the root at the BepInEx folder in the game directory.
        /// </summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; set; } = Path.Combine(BepInExRootPath, "plugins");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            // A plugin class without the BepInPlugin attribute fails here with a
            // NullReferenceException in this stub, unlike BepInEx, which throws an
            // InvalidOperationException naming the missing attribute.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            // Location is built from PluginPath, the plugin's name and the assembly name, not
            // taken from where the loader found the file.
            Info = new PluginInfo
            {
                Metadata = meta,
                Location = Path.Combine(Paths.PluginPath, meta.Name, GetType().Assembly.GetName().Name + ".dll")
            };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public static class Logger
    {
        /// <summary>Every line logged by any source, for the host to show.</summary>
        public static event Action<LogLevel, string, string> Logged;
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
        internal static void Write(LogLevel level, string source, string text)
        {
            if (Logged != null) Logged(level, source, text);
            else Console.WriteLine($"[{level,-7}:{source,10}] {text}");
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data?.ToString());
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// This stub takes any section and key, unlike BepInEx, which rejects empty keys and names
        /// holding characters that would break the file layout.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub takes any bounds, unlike BepInEx, which throws an ArgumentException unless the
        /// minimum is lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase s) { ChangedSetting = s; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue;
            Description = desc ?? new ConfigDescription("");
        }
        protected object Clamp(object v) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(text, SettingType); }
            catch (Exception e) { BepInEx.Logging.Logger.Write(LogLevel.Warning, "Config", $"Could not read {Definition}: {e.Message}"); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc) { _value = (T)Clamp(defaultValue); }
        public T Value
        {
            get => _value;
            set
            {
                T v = (T)Clamp(value);
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Text form of setting values, as they stand in the config file.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (type == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(Vector2)) { var v = (Vector2)value; return string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1}}}", v.x, v.y); }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        public static object ConvertToValue(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(Vector2))
            {
                var nums = System.Text.RegularExpressions.Regex.Matches(text, @"-?[0-9.eE+-]+").Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
                return new Vector2(nums[0], nums[1]);
            }
            // Types without their own case above go to Convert.ChangeType in this stub, unlike
            // BepInEx, which reads only types that have a registered converter.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _loading;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = path; _owner = owner;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            _entries[def] = entry;
            if (_orphans.TryGetValue(def, out string text))
            {
                _loading = true;
                entry.SetSerializedValue(text);
                _loading = false;
                _orphans.Remove(def);
            }
            Save();
            return entry;
        }

        /// <summary>Reads the file; values of bound settings are set, the rest kept for a later Bind.</summary>
        public void Reload()
        {
            _loading = true;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#") || line.Length == 0) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(value);
                    else _orphans[def] = value;
                }
            }
            finally { _loading = false; }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            var all = _entries.Keys.Concat(_orphans.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var group in all)
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigDefinition def in group)
                {
                    if (_entries.TryGetValue(def, out ConfigEntryBase e))
                    {
                        if (!string.IsNullOrEmpty(e.Description.Description)) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType)).Append('\n');
                        if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        sb.Append(def.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                    }
                    else sb.Append(def.Key).Append(" = ").Append(_orphans[def]).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase e)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
            if (!_loading && SaveOnConfigSet) Save();
        }
    }
}
