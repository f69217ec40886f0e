// Stands in for BepInEx's plugin base: BaseUnityPlugin with its Logger, Config and Info, the plugin
// attributes, and Paths (the config folder, settable).
using System;
using System.IO;
using System.Reflection;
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        private static string configPath;

        // The config folder; by default BepInEx/config under the current directory.
        public static string ConfigPath
        {
            get => configPath ??= Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => configPath = value;
        }

        // The folder plugins are loaded from. Null: each plugin's own assembly folder.
        public static string PluginPath { get; set; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo info;
        private ManualLogSource logger;
        private ConfigFile config;

        private BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");

        public PluginInfo Info => info ??= new PluginInfo
        {
            // Where the chainloader found the DLL: the plugin folder if one is set, else the assembly's own path.
            Location = Paths.PluginPath == null
                ? GetType().Assembly.Location
                : Path.Combine(Paths.PluginPath, Path.GetFileName(GetType().Assembly.Location)),
        };

        protected ManualLogSource Logger => logger ??= new ManualLogSource(Metadata.Name);

        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false, Metadata);
    }
}
