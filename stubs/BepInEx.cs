// Stand-in for the BepInEx mod loader: only the members QuotaReward.cs calls. Config files are plain
// "[Section]" and "Key = value" lines, a "## description" line above each key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string guid, DependencyFlags flags)
        {
        }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // One file per plug-in, named after its GUID, under the folder the game runs in.
            string guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", guid + ".cfg")));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly List<string> lines;

        // The file is read once; each default that Bind adds is written back to it.
        public ConfigFile(string path)
        {
            this.path = path;
            lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int at = lines.IndexOf("[" + section + "]");
            int end = lines.Count;
            if (at >= 0)
            {
                for (end = at + 1; end < lines.Count && !lines[end].StartsWith("["); end++)
                {
                    string[] pair = lines[end].Split('=', 2);
                    if (pair.Length == 2 && pair[0].Trim() == key)
                        return new ConfigEntry<T>
                        {
                            Value = (T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture)
                        };
                }
            }
            else
            {
                lines.Add("[" + section + "]");
                end = lines.Count;
            }

            // A missing key gets its default written, so the user finds it to edit.
            lines.InsertRange(end, new[]
            {
                "## " + description,
                key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture)
            });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}
