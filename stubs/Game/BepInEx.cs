/*
 * Stand-in for BepInEx, which can't be had here: the plugin base and attributes, Paths, logging,
 * and a ConfigFile that reads and writes its .cfg text so that a person can edit it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// This stub ignores both arguments and keeps nothing, unlike BepInEx, whose attribute
        /// stores the dependency's GUID and flags.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Every log line; the host prints them.</summary>
        public static Action<string> Output = System.Console.WriteLine;
    }

    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        private void Log(string level, object data) => Logger.Output($"[{level,-7}:{_name,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        /// <summary>
        /// The acceptable values and tags are dropped here, so no entry is ever clamped to a range
        /// or list. BepInEx keeps them and clamps each value set on an entry.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags) { Description = description; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The changed entry is not kept, unlike BepInEx, whose arguments expose it as
        /// ChangedSetting.
        /// </summary>
        public SettingChangedEventArgs(ConfigEntryBase e) { }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = ConfigFile.Read(text, SettingType); }
            catch (Exception) { /* an unreadable value keeps the current one, as BepInEx does */ }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public override Type SettingType => typeof(T);
        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile?.Changed(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void Init(T v) => _value = v;
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }
        public KeyboardShortcut(KeyCode main, params KeyCode[] modifiers) { MainKey = main; Modifiers = modifiers ?? new KeyCode[0]; }
        public bool IsDown() => Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    /// <summary>Entries by section and key, kept in a .cfg text file.</summary>
    public class ConfigFile
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// This stub ignores saveOnInit: the file is only read here, and is written at each Bind
        /// and on each change of a value.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            _orphans = ReadFile();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var e = new ConfigEntry<T> { ConfigFile = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            e.Init(defaultValue);
            if (_orphans.TryGetValue((section, key), out var text))
                try { e.Init((T)Read(text, typeof(T))); } catch (Exception) { }
            _entries.Add(e);
            Save();
            return e;
        }

        /// <summary>
        /// A section and key pair that was never bound makes First throw InvalidOperationException
        /// here, unlike BepInEx, where the dictionary lookup throws KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => _entries.First(e => e.Section == section && e.Key == key);

        /// <summary>Reads the file again; every entry whose text changed takes it and raises SettingChanged.</summary>
        public void Reload()
        {
            _orphans = ReadFile();
            foreach (var e in _entries)
                if (_orphans.TryGetValue((e.Section, e.Key), out var text) && text != e.GetSerializedValue()) e.SetSerializedValue(text);
        }

        internal void Changed(ConfigEntryBase e)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var r = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return r;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    r[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return r;
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var g in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{g.Key}]");
                lines.Add("");
                foreach (var e in g)
                {
                    lines.Add("## " + e.Description?.Description);
                    lines.Add($"# Setting type: {e.SettingType.Name}");
                    lines.Add($"# Default value: {Write(e.DefaultValue)}");
                    lines.Add($"{e.Key} = {e.GetSerializedValue()}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal static string Write(object v) =>
            v is Vector2 p ? $"{p.x.ToString(C)}, {p.y.ToString(C)}"
            : v is bool b ? (b ? "true" : "false")
            : v is IFormattable f ? f.ToString(null, C) : v?.ToString() ?? "";

        internal static object Read(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (t == typeof(Vector2))
            {
                var p = text.Split(',');
                return new Vector2(float.Parse(p[0], C), float.Parse(p[1], C));
            }
            return Convert.ChangeType(text, t, C);
        }
    }
}
