// Stand-in for BepInEx: the plug-in base class and attributes, config files, and the chainloader that
// loads plug-in assemblies and starts their plug-in classes on a manager GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static Dictionary<string, BaseUnityPlugin> Plugins { get; } = new Dictionary<string, BaseUnityPlugin>();

        /// <summary>Loads the plug-in assemblies and starts each plug-in after the ones it depends on.</summary>
        public static void Start(string gameRoot, params string[] assemblyPaths)
        {
            Paths.ConfigPath = Path.Combine(gameRoot, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            var pending = assemblyPaths.Select(Load).SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            Plugins.Clear();
            while (pending.Count > 0)
            {
                // If no pending plug-in has all of its dependencies loaded, Start throws and none
                // of the remaining plug-ins start. BepInEx instead skips a plug-in with missing
                // dependencies, logs an error and goes on with the others.
                Type next = pending.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => Plugins.ContainsKey(d.DependencyGUID)))
                    ?? throw new InvalidOperationException("Missing dependency for " + string.Join(", ", pending));
                pending.Remove(next);
                Plugins[next.GetCustomAttribute<BepInPlugin>().GUID] = (BaseUnityPlugin)ManagerObject.AddComponent(next);
            }
        }

        private static Assembly Load(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
    }

    public class ConfigDescription
    {
        /// <summary>
        /// acceptableValues is dropped here, while BepInEx keeps it as the AcceptableValues
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; Tags = tags; }
        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public object DefaultValue { get; internal set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it. In BepInEx the setter also raises SettingChanged and,
        /// by default, saves the file.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>A .cfg file: Bind reads a value already there, else the default, and writes every entry back.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> m_stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    m_stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue, Value = defaultValue };
            if (m_stored.TryGetValue(section + "\n" + key, out string stored)) entry.BoxedValue = stored;
            // Binding the same section and key a second time replaces the entry, so the earlier
            // ConfigEntry is no longer saved. BepInEx hands back the entry that is already bound.
            m_entries.RemoveAll(e => e.Section == section && e.Key == key);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        private static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        public void Save()
        {
            var lines = new List<string>();
            foreach (var group in m_entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (ConfigEntryBase e in group)
                {
                    lines.AddRange(new[] { "", $"## {e.Description?.Description}", $"# Default value: {Text(e.DefaultValue)}", $"{e.Key} = {Text(e.BoxedValue)}" });
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
