// Small working replacement for BepInEx 5 (the plug-in loader), which no registry serves:
// the plug-in attribute, BaseUnityPlugin with its Config and Logger, a config file in
// BepInEx's plain "[Section]" / "Key = value" form, and log sources that print
// "[Level:Source] text" and hand each entry to the registered listeners.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// BepInEx keeps the version as a parsed System.Version. This stub stores the string
        /// exactly as given.
        /// </summary>
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string path = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg");
            Config = new ConfigFile(path, info);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub has only these four levels as plain values. The BepInEx enum is a flags enum that
    /// also has None, Fatal, Message and All.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            // The stub prints every entry here itself, whether or not a listener is registered. In
            // BepInEx the source only raises its log event, and printing is left to listeners such
            // as the console one.
            Console.WriteLine(args);
            ILogListener[] listeners;
            lock (Logger.Listeners) listeners = Logger.Listeners.ToArray();
            foreach (ILogListener listener in listeners) listener.LogEvent(this, args);
        }
    }
}

namespace BepInEx.Configuration
{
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
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description, object defaultValue)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        internal static string Format(object value) => value is bool flag
            ? (flag ? "true" : "false")
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void Deserialize(string text) =>
            BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text.Trim());
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description, defaultValue)
        {
            _value = defaultValue;
        }

        /// <summary>Setting a different value saves the file and raises ConfigFile.SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        private Dictionary<(string, string), string> _fileValues;
        private bool _loading;

        public ConfigFile(string configFilePath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configFilePath;
            _owner = ownerMetadata;
            _fileValues = ReadFile();
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>The entry for section and key: the value already in the file, else the default; the file is saved.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase existing in _entries)
            {
                if (existing.Section == section && existing.Key == key) return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            if (_fileValues.TryGetValue((section, key), out string text))
            {
                _loading = true;
                try { entry.Deserialize(text); }
                catch (Exception) { entry.Value = defaultValue; }
                finally { _loading = false; }
            }
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only the entries bound so far. Keys read from the file that were never bound are
        /// dropped on the next save, whereas BepInEx keeps such orphaned entries and writes them
        /// back.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            text.AppendLine($"## Plugin GUID: {_owner.GUID}");
            var sections = new List<string>();
            foreach (ConfigEntryBase entry in _entries)
            {
                if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            }
            foreach (string section in sections)
            {
                text.AppendLine().AppendLine($"[{section}]");
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (entry.Section != section) continue;
                    text.AppendLine().AppendLine($"## {entry.Description}");
                    text.AppendLine($"# Setting type: {entry.SettingType.Name}");
                    text.AppendLine($"# Default value: {ConfigEntryBase.Format(entry.DefaultValue)}");
                    text.AppendLine($"{entry.Key} = {ConfigEntryBase.Format(entry.BoxedValue)}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_loading) return;
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0) values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }
}
