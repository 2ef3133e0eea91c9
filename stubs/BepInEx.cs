// Stand-in for BepInEx (plug-in base, attributes, config files, logging, paths, chainloader): only what this plug-in calls, in plain form.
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
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public static class Paths
    {
        static string configPath;
        /// <summary>BepInEx/config under the current directory unless a host or test sets it.</summary>
        public static string ConfigPath
        {
            get => configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => configPath = value;
        }
    }

    /// <summary>Reads its [BepInPlugin] when created; takes the PluginInfo the host registered under its GUID, or registers a new one.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// BepInEx's own BaseUnityPlugin builds Config in its constructor with saveOnInit off; in
        /// this stub it is built on the first read of Config with saveOnInit on, so a missing file
        /// is written at that moment.
        /// </summary>
        ConfigFile config;
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
        /// <summary>Paths.ConfigPath/GUID.cfg, opened on first use.</summary>
        public ConfigFile Config => config ?? (config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true, Info.Metadata));

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
                Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata };
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// PluginInfos starts empty and is filled here only by BaseUnityPlugin's constructor or by a
    /// host, not by loading plug-ins as BepInEx's Chainloader does, so a check for a GUID such as
    /// R2API's skins module finds only what was added.
    /// </summary>
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three of BepInEx's log levels, with the same values.
    /// </summary>
    [Flags] public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            // Writes straight to the console; BepInEx's ManualLogSource writes nothing itself and
            // hands each message to its log listeners through an event.
            Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description ?? ""; }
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
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }
        internal string GetSerializedValue() => ConfigFile.Serialize(BoxedValue, SettingType);
        internal void SetSerializedValue(string text) => BoxedValue = ConfigFile.Deserialize(text, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }
        /// <summary>Setting a different value saves the file when SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => value;
            // No clamp to acceptable values and no SettingChanged event in this stub, unlike
            // BepInEx, whose setter does both before saving.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file: [Section], ## description, # Setting type, # Default value, Key = Value. Values read for keys not yet bound are kept and written back.</summary>
    public class ConfigFile
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        readonly object gate = new object();
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            this.owner = owner;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (gate)
            {
                var existing = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                if (existing != null)
                    return existing as ConfigEntry<T> ?? throw new ArgumentException("Setting " + definition + " is already bound with type " + existing.SettingType.Name + ".");
                entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
                entries.Add(entry);
                if (orphaned.TryGetValue(definition, out var text))
                {
                    orphaned.Remove(definition);
                    TryApply(entry, text);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        void Read()
        {
            lock (gate)
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string text = line.Substring(eq + 1).Trim();
                    var entry = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                    if (entry != null) TryApply(entry, text);
                    else orphaned[definition] = text;
                }
            }
        }

        static void TryApply(ConfigEntryBase entry, string text)
        {
            try { entry.SetSerializedValue(text); }
            catch (Exception e) { log.LogWarning($"Config value of setting \"{entry.Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
        }

        public void Save()
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                var sb = new StringBuilder();
                if (owner != null)
                    sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).AppendLine()
                      .Append("## Plugin GUID: ").Append(owner.GUID).AppendLine().AppendLine();
                var sections = entries.Select(e => e.Definition.Section).Concat(orphaned.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.Append('[').Append(section).Append(']').AppendLine();
                    foreach (var entry in entries.Where(e => e.Definition.Section == section))
                    {
                        sb.AppendLine();
                        if (entry.Description.Description.Length > 0)
                            sb.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).AppendLine();
                        sb.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
                        sb.Append("# Default value: ").Append(Serialize(entry.DefaultValue, entry.SettingType)).AppendLine();
                        if (entry.SettingType.IsEnum)
                            sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).AppendLine();
                        sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).AppendLine();
                    }
                    foreach (var pair in orphaned.Where(p => p.Key.Section == section))
                        sb.AppendLine().Append(pair.Key.Key).Append(" = ").Append(pair.Value).AppendLine();
                    sb.AppendLine();
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        // Values in the invariant culture; bools lower case; enums by name; strings with \, newlines and tabs escaped.
        internal static string Serialize(object value, Type type)
        {
            if (type == typeof(string)) return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return HandWrittenWindowsPath(text) ? text : Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>A drive letter and no doubled backslash: typed by hand, not escaped by Serialize.</summary>
        static bool HandWrittenWindowsPath(string text)
            => text.Length > 2 && char.IsLetter(text[0]) && text[1] == ':' && text[2] == '\\' && !text.Contains("\\\\");

        /// <summary>Undoes Serialize's escapes; a backslash before any other character is kept, so a hand-written Windows path survives.</summary>
        static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[i + 1];
                    string mapped = n == '\\' ? "\\" : n == 'n' ? "\n" : n == 'r' ? "\r" : n == 't' ? "\t" : null;
                    if (mapped != null) { sb.Append(mapped); i++; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
