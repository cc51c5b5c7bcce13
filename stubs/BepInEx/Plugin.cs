// Stand-in for BepInEx: plugin attributes, plugin base class, paths and the plugin loader.
using System;
using System.Collections.Generic;
using System.IO;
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
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Taken from the working directory in this stub, while BepInEx builds it from its own root
        /// folder under the game's folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null)
            {
                throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            }
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static readonly Dictionary<string, BaseUnityPlugin> Loaded = new Dictionary<string, BaseUnityPlugin>();

        // Loads one plugin the way the chainloader does: its own object, kept across scenes.
        // A plugin whose hard dependencies are not loaded is skipped, as is a second load of one GUID.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (pluginType == null || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType) || pluginType.IsAbstract)
            {
                throw new ArgumentException("Not a plugin type: " + pluginType, nameof(pluginType));
            }
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (meta == null)
            {
                throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute.", nameof(pluginType));
            }
            if (Loaded.TryGetValue(meta.GUID, out BaseUnityPlugin existing) && existing != null)
            {
                Log.LogWarning("Skipping " + meta.Name + ": " + meta.GUID + " is already loaded.");
                return existing;
            }
            foreach (BepInDependency dep in Attribute.GetCustomAttributes(pluginType, typeof(BepInDependency)))
            {
                if (!Loaded.TryGetValue(dep.DependencyGUID, out BaseUnityPlugin d) || d == null)
                {
                    Log.LogError("Could not load " + meta.Name + ": missing dependency " + dep.DependencyGUID + ".");
                    return null;
                }
            }
            Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            // Each plugin gets its own GameObject named by its GUID in this stub, while BepInEx
            // adds every plugin to one shared manager GameObject.
            var go = new GameObject(meta.GUID);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var plugin = (BaseUnityPlugin)go.AddComponent(pluginType);
            Loaded[meta.GUID] = plugin;
            return plugin;
        }
    }
}
