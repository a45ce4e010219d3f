// Stand-in for BepInEx, the plugin loader the game runs under: the plugin attributes,
// BaseUnityPlugin with its Logger and Config, ConfigFile and ConfigEntry saved to and read from the
// plugin's .cfg under Paths.ConfigPath, ManualLogSource raising LogEvent to its listeners (and the
// console), and Paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The arguments are discarded here, so nothing checks that the dependency is present or
        /// new enough. BepInEx itself reads them to order plugin loading and to skip a plugin whose
        /// dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumVersion) { }
    }

    public static class Paths
    {
        /// <summary>
        /// This path is settable and empty by default, so config files land relative to the working
        /// directory unless a caller sets it. In BepInEx the loader sets it to its config folder,
        /// and plugins only read it.
        /// </summary>
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ManualLogSource : ILogSource
    {
        /// <summary>Every source's events also reach these, as BepInEx's console and disk logs do.</summary>
        public static readonly List<ILogListener> Listeners = new List<ILogListener>();
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            foreach (ILogListener l in Listeners.ToArray()) l.LogEvent(this, args);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public string Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
        internal ConfigFile File;

        internal string Serialize() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal void Deserialize(string text)
        {
            // Text is parsed with Convert.ChangeType, and the old value is kept on a
            // FormatException. BepInEx converts through its own TOML type converters instead.
            try { BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
        {
            File = file; Definition = definition; DefaultValue = defaultValue; Description = description; value = defaultValue;
        }
        public T Value
        {
            get => value;
            set
            {
                // Unlike in BepInEx, a new value is not clamped to acceptable values and no
                // SettingChanged event fires. Only the save below follows a change.
                if (Equals(this.value, value)) return;
                this.value = value;
                if (File.SaveOnConfigSet) File.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    /// <summary>An ini-style file: [Section] headers, "## description" comments and "Key = Value" lines.</summary>
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Reload();
        }

        public void Reload()
        {
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = entries.Find(e => e.Definition.Equals(def));
                if (entry != null) entry.Deserialize(text); else orphans[def] = text;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.Find(e => e.Definition.Equals(def)) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            entries.Add(entry);
            if (orphans.TryGetValue(def, out string text))
            {
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.Deserialize(text);
                SaveOnConfigSet = save;
                orphans.Remove(def);
            }
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (ConfigEntryBase e in entries)
            {
                if (!sections.TryGetValue(e.Definition.Section, out List<string> lines)) sections[e.Definition.Section] = lines = new List<string>();
                lines.Add($"## {e.Description}\n# Setting type: {e.SettingType.Name}\n# Default value: {Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)}\n{e.Definition.Key} = {e.Serialize()}\n");
            }
            foreach (KeyValuePair<ConfigDefinition, string> o in orphans)
            {
                if (!sections.TryGetValue(o.Key.Section, out List<string> lines)) sections[o.Key.Section] = lines = new List<string>();
                lines.Add($"{o.Key.Key} = {o.Value}\n");
            }
            foreach (KeyValuePair<string, List<string>> s in sections)
            {
                sb.Append('[').Append(s.Key).Append("]\n\n");
                foreach (string l in s.Value) sb.Append(l).Append('\n');
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
