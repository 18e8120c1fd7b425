// Stand-in for BepInEx's loader: the plugin attributes, BaseUnityPlugin, the game's folders
// (Paths) and the Chainloader, which loads the plugin classes of the assemblies it is given,
// dependencies first, onto one manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Starts at the working directory, whereas BepInEx takes the game root from the game's
        /// executable.
        /// </summary>
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");

        public static void SetGameRootPath(string path) => GameRootPath = path;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plugin class without BepInPlugin fails here with a NullReferenceException at
            // meta.GUID, whereas BepInEx throws an InvalidOperationException naming the missing
            // attribute.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info)
                ? info
                : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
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
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plugin class of the assemblies; a plugin whose dependency is missing is left out.</summary>
        public static void Start(IEnumerable<Assembly> assemblies)
        {
            PluginInfos.Clear();
            ManagerObject = new GameObject("BepInEx_Manager");
            List<Type> pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            Log.LogInfo($"{pending.Count} plugins to load");
            for (bool loaded = true; loaded;)
            {
                loaded = false;
                foreach (Type t in pending.ToList().Where(t => Missing(t).Length == 0))
                {
                    Load(t);
                    pending.Remove(t);
                    loaded = true;
                }
            }
            foreach (Type t in pending)
            {
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", Missing(t))}");
            }
        }

        /// <summary>
        /// Every dependency counts as required here. BepInEx's BepInDependency also takes a flag
        /// for soft dependencies, which never keep a plugin from loading, and it can take a minimum
        /// version.
        /// </summary>
        private static string[] Missing(Type t) => t.GetCustomAttributes<BepInDependency>()
            .Select(d => d.DependencyGUID).Where(g => !PluginInfos.ContainsKey(g)).ToArray();

        private static void Load(Type t)
        {
            BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            var info = new PluginInfo { Metadata = meta, Location = t.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(t);
        }
    }
}
