// Stand-in for BepInEx 5: the plug-in attribute and base class, the settings file and the log.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    // Reads "[Section]" and "Key = value" lines, and writes every bound entry back with its value.
    public class ConfigFile
    {
        private readonly string m_path;

        private readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();

        private readonly List<(string Section, string Key, string Description, Func<object> Value)> m_bound = new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            m_path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith('[') && text.EndsWith(']'))
                {
                    section = text.Substring(1, text.Length - 2).Trim();
                }
                else if (!text.StartsWith('#') && equals > 0)
                {
                    m_read[(section, text.Substring(0, equals).Trim())] = text.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice makes a second, separate entry here, while
            // BepInEx returns the entry it already bound.
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = m_read.TryGetValue((section, key), out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue };
            m_bound.Add((section, key, description, () => entry.Value));
            StringBuilder file = new StringBuilder();
            foreach (var group in m_bound.GroupBy(b => b.Section))
            {
                file.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var bound in group)
                {
                    file.AppendLine("# " + bound.Description).AppendLine(bound.Key + " = " + bound.Value()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, file.ToString());
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here raises no change event and writes nothing to the file, unlike
        /// BepInEx, whose entries notify listeners and save the file when changed.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_name;

        public ManualLogSource(string name)
        {
            m_name = name;
        }

        public void LogWarning(object data) => Console.WriteLine("[Warning:" + m_name + "] " + data);
    }
}
