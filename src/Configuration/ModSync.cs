using System.Diagnostics.CodeAnalysis;
using BepInEx.Configuration;
using GrabAndClimbIt.Core;
using KydlCore.Common;
using KydlCore.ServerSync;

namespace GrabAndClimbIt.Configuration
{
  /// <summary>The mod's network check and server-decided settings through Kydl.Core.</summary>
  [ExcludeFromCodeCoverage] internal static class ModSync
  {
    /// <summary>Startup line: whether the check is active.</summary>
    internal static void Start()
    {
      // Reading Sync here runs the static initializer, so the registration has happened by the end
      // of this call.
      ModLog.Verbose($"ModSync.Start: network check active for {Sync.Name} {Sync.CurrentVersion} (required on every player: {Sync.ModRequired})");
    }

    /// <summary>Marks one of the mod's own settings as server-decided.</summary>
    internal static ConfigEntry<T> Share<T>(ConfigEntry<T> entry)
    {
      // The log line comes after the call, so it only appears when Share returned without
      // throwing.
      var result = KyNetwork.Share<T>(Sync, entry);
      ModLog.Verbose($"ModSync.Share: [{entry.Definition.Section}] {entry.Definition.Key} is decided by the server ({Sync.CurrentVersion})");
      return result;
    }

    /// <summary>Marks a whole config file as admin-only: each of its settings is decided by the server.</summary>
    internal static int ShareAdminOnly(ConfigFile config)
    {
      // The count is logged and returned as KyNetwork reports it.
      var count = KyNetwork.ShareAdminOnly(Sync, config);
      ModLog.Verbose($"ModSync.ShareAdminOnly: {count} admin-only setting(s) decided by the server");
      return count;
    }

    /// <summary>The mod's sync item (from Kydl.Core).</summary>
    internal static readonly ConfigSync Sync = KyNetwork.Register(PluginInfo.GUID, PluginInfo.NAME, PluginInfo.VERSION, KyNetworkLevel.Required);
  }
}
