// Stand-in for BepInEx 5, the host that loads the plug-in, which can't be had here: the plug-in's metadata,
// its console log and its settings file; and HarmonyX's UnpatchSelf, handed on to Lib.Harmony.
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here; BepInEx's attribute also keeps it, as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; } = Path.GetFullPath(Path.Combine("BepInEx", "plugins"));
        public static string ConfigPath { get; set; } = Path.GetFullPath(Path.Combine("BepInEx", "config"));
    }

    public sealed class PluginInfo(string location)
    {
        public string Location { get; } = location;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()!;
            Info = new PluginInfo(GetType().Assembly.Location);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    public static class HarmonyExtensions
    {
        /// <summary>
        /// HarmonyX's call: removes every patch that this Harmony instance applied.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>(T value)
    {
        public T Value { get; set; } = value;
    }

    public sealed class ConfigFile(string configFilePath)
    {
        /// <summary>
        /// Reads the value from the file's [section] / key = value lines; no file, no line or an
        /// unreadable value keeps the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // The file is read again on every Bind and never written. BepInEx reads it once when
            // the ConfigFile is made, and Bind writes the entry, with its default and description,
            // back to the file.
            var entry = new ConfigEntry<T>(defaultValue);
            var lines = File.Exists(configFilePath) ? File.ReadAllLines(configFilePath) : [];
            var currentSection = "";
            foreach (var rawLine in lines)
            {
                var line = rawLine.Split('#')[0].Trim();
                var separator = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    currentSection = line[1..^1].Trim();
                }
                else if (currentSection == section && separator > 0 && line[..separator].Trim() == key)
                {
                    try
                    {
                        entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(line[(separator + 1)..].Trim())!;
                    }
                    catch (Exception)
                    {
                        entry.Value = defaultValue;
                    }
                }
            }

            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogMessage(object data) => Console.WriteLine($"[Message:{sourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}
