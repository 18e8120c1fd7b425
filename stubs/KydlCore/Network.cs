// Stand-in for the maker's core library, part KydlCore.ServerSync: the network check's
// registration and the settings marked as decided by the server. The game server is not rebuilt.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace KydlCore.ServerSync
{
    public enum KyNetworkLevel { Optional, Required }

    public sealed class ConfigSync
    {
        internal ConfigSync(string guid, string name, string version, KyNetworkLevel level)
        {
            Name = name;
            CurrentVersion = version;
            ModRequired = level == KyNetworkLevel.Required;
        }

        public string Name { get; }
        public string CurrentVersion { get; }
        public bool ModRequired { get; }

        /// <summary>The settings the server decides.</summary>
        public HashSet<ConfigDefinition> ServerDecided { get; } = new HashSet<ConfigDefinition>();
    }

    public static class KyNetwork
    {
        private static readonly Dictionary<string, ConfigSync> Registered = new Dictionary<string, ConfigSync>();

        public static ConfigSync Register(string guid, string name, string version, KyNetworkLevel level)
        {
            if (!Registered.TryGetValue(guid, out ConfigSync sync)) Registered[guid] = sync = new ConfigSync(guid, name, version, level);
            return sync;
        }

        public static ConfigEntry<T> Share<T>(ConfigSync sync, ConfigEntry<T> entry)
        {
            sync.ServerDecided.Add(entry.Definition);
            return entry;
        }

        /// <summary>Every setting of the file is decided by the server; returns how many.</summary>
        public static int ShareAdminOnly(ConfigSync sync, ConfigFile config)
        {
            int count = 0;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> e in config)
            {
                sync.ServerDecided.Add(e.Key);
                count++;
            }
            return count;
        }
    }
}
