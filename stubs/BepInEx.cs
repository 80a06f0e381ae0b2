// Stand-in for the BepInEx 5 mod loader: plugin attribute and base class, the loader, paths, logging, the main-thread
// synchronizing object and the configuration file (bind, save, reload, ranges).
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        /// <summary>
        /// Name and Version are ignored here, while BepInEx keeps both on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }

        public string GUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
    }

    /// <summary>
    /// GameRootPath can be set by anyone here, while in BepInEx the loader sets it from the game's
    /// folder.
    /// </summary>
    public static class Paths
    {
        /// <summary>The game folder: the current directory unless the host sets another.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    /// <summary>Runs work handed to it on the engine's main thread, in the next engine step.</summary>
    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThread();

        private sealed class MainThread : ISynchronizeInvoke
        {
            /// <summary>
            /// Always true here and Invoke throws, while in BepInEx InvokeRequired depends on the
            /// calling thread and Invoke runs the call. BeginInvoke here also returns null rather
            /// than a result handle.
            /// </summary>
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                Engine.Post(() => method.DynamicInvoke(args));
                return null;
            }

            public object EndInvoke(IAsyncResult result) => null;
            public object Invoke(Delegate method, object[] args) => throw new NotSupportedException();
        }
    }

    public class UnityInput
    {
        public static UnityInput Current { get; } = new();
        public IEnumerable<KeyCode> SupportedKeyCodes => Enum.GetValues<KeyCode>().Where(k => k != KeyCode.None);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Adds every [BepInPlugin] class of the assembly at the path to a GameObject of its own.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            return assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)new GameObject(t.FullName).AddComponent(t)).ToList();
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel is a flags enum that also has Fatal and Message, which this stub lacks.
    /// </summary>
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>
        /// Writes straight to the console, while BepInEx hands the message to its registered log
        /// listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>
        /// Returns a new source without registering it, while BepInEx adds it to Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? Array.Empty<KeyCode>();

        public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, while BepInEx logs an error and returns an empty
            // shortcut.
            KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any min and max are accepted here, while BepInEx throws unless min is below max.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => BoxedValue switch
        {
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            { } v => v.ToString(),
            null => "",
        };

        /// <summary>
        /// Text that cannot be parsed throws here, while BepInEx logs a warning and keeps the old
        /// value.
        /// </summary>
        public void SetSerializedValue(string text) => BoxedValue = Parse(text);

        /// <summary>Converts by type; text that does not convert throws.</summary>
        internal object Parse(string text) =>
            SettingType == typeof(string) ? text
                : SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                : SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);

        /// <summary>Clamps into the acceptable values, if any.</summary>
        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description) => m_value = (T)ClampValue(defaultValue);

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>An INI file of sections and "Key = value" lines, each with its description above it.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new();
        private readonly Dictionary<(string, string), string> m_orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read(false);
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// Only raises the event here. BepInEx also saves the file on each change while
        /// SaveOnConfigSet is on.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is ConfigEntry<T> bound)
                return bound;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue,
                configDescription ?? new ConfigDescription(""));
            if (m_orphans.Remove((section, key), out string text)) entry.SetSerializedValue(text);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file back into the entries; a line it cannot read throws.</summary>
        public void Reload() => Read(true);

        private void Read(bool throwOnError)
        {
            string section = "";
            var values = new List<(ConfigEntryBase, object)>();
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1];
                    continue;
                }
                string[] kv = line.Split('=', 2);
                if (kv.Length < 2)
                {
                    // Reload throws on a line without '=', while BepInEx skips such lines.
                    if (throwOnError) throw new InvalidDataException($"Unreadable line in {ConfigFilePath}: {line}");
                    continue;
                }
                (string, string) id = (section, kv[0].Trim());
                ConfigEntryBase entry = m_entries.FirstOrDefault(e => (e.Definition.Section, e.Definition.Key) == id);
                if (entry == null) m_orphans[id] = kv[1].Trim();
                else values.Add((entry, entry.Parse(kv[1].Trim())));
            }
            foreach ((ConfigEntryBase entry, object value) in values) entry.BoxedValue = value;
        }

        /// <summary>
        /// Orphaned values that are not yet bound are left out here, and no "# Default value" line
        /// is written, while BepInEx writes both.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
