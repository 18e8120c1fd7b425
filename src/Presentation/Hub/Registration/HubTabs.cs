/*
 * Registers this mod with KyHub as a title plus one Settings tab, and can remove that tab again.
 * The tab's content comes from the BepInEx config entries. Each call reports success as a bool and
 * logs it.
 */
using BepInEx.Configuration;
using GrabAndClimbIt.Core;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;

namespace GrabAndClimbIt.Presentation.Hub.Registration {
  /// <summary>The Settings tab in the hub.</summary>
  internal static class HubTabs {
    internal const string SettingsId = "settings";
    private const int SettingsOrder = 100;

    /// <summary>
    /// Returns true only when AddTab hands back a tab. The lambda defers reading config entries
    /// until the hub builds the tab.
    /// </summary>
    internal static bool RegisterModPage(ConfigFile config) {
      KyHub.SetModTitle(PluginInfo.GUID, "GrabAndClimbIt", null);
      KyTab settings = KyHub.AddTab(PluginInfo.GUID, SettingsId, Loc.T("grabandclimbit_tab_settings"),
        () => KyHub.ConfigEntries(config), SettingsOrder);
      ModLog.Verbose($"HubTabs: title + settings tab {(settings != null ? "registered" : "FAILED")}");
      return settings != null;
    }

    /// <summary>Takes the tab down.</summary>
    internal static bool UnregisterModPage() {
      bool ok = RemoveTab(SettingsId);
      ModLog.Verbose($"HubTabs.UnregisterModPage: returns {ok} - tab={SettingsId}");
      return ok;
    }

    /// <summary>
    /// Success means the tab is absent afterwards, so removing a tab that was never added still
    /// returns true.
    /// </summary>
    private static bool RemoveTab(string id) {
      bool removed = KyHub.RemoveTab(PluginInfo.GUID, id);
      bool gone = !KyHub.HasTab(PluginInfo.GUID, id);
      ModLog.Verbose($"HubTabs: tab '{id}' {(removed ? "removed" : "was not registered")}{(gone ? "" : " - STILL THERE")}");
      return gone;
    }
  }
}
