/*
 * Stand-in for the BepInEx mod loader: BaseUnityPlugin with Logger and Config, a ConfigFile that
 * reads and writes BepInEx/config/GUID.cfg under the working folder, Paths, and a Chainloader that
 * loads a plug-in from its assembly as a component of a new GameObject, so that its Awake runs.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub puts the BepInEx folder under the process's working directory; real BepInEx
        /// puts it under the game's root folder.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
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

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Puts every [BepInPlugin] class of the assembly on one new GameObject, in the active
        /// scene, and returns the plug-ins.
        /// </summary>
        public static BaseUnityPlugin[] LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            var add = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent));
            return assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)add.MakeGenericMethod(t).Invoke(manager, null)).ToArray();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   : {source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning: {source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Text { get; }
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value) => ((T)value).CompareTo(min) < 0 ? min : ((T)value).CompareTo(max) > 0 ? max : value;
        internal override string Text => $"# Acceptable value range: From {ConfigFile.Write(min)} to {ConfigFile.Write(max)}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object Default;
        internal abstract object Boxed { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile owner) { file = owner; }
        /// <summary>
        /// Setting a value clamps it to its range and saves the file.
        /// </summary>
        public T Value { get => value; set { Boxed = value; file.Save(); } }
        internal override object Boxed
        {
            get => value;
            set => this.value = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
        }
    }

    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> read = new();
        readonly List<ConfigEntryBase> entries = new();
        /// <summary>
        /// The saveOnInit argument is ignored here: nothing is written until the first Bind. Real
        /// BepInEx saves a new file at construction when this flag is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                        read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// A setting bound twice is the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = configDescription, Default = defaultValue };
            entry.Boxed = defaultValue;
            if (read.TryGetValue((section, key), out var text))
                try { entry.Boxed = Parse(typeof(T), text); } catch (FormatException) { } catch (ArgumentException) { }
            entries.Add(entry);
            Save();
            return entry;
        }
        static object Parse(Type type, string text) =>
            type.IsEnum ? Enum.Parse(type, text, true) : type == typeof(string) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var e in group)
                {
                    lines.Add("## " + e.Description.Description);
                    lines.Add("# Setting type: " + e.Default.GetType().Name);
                    lines.Add("# Default value: " + Write(e.Default));
                    if (e.Description.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.Text);
                    lines.Add(e.Key + " = " + Write(e.Boxed));
                    lines.Add("");
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}
