using System.Collections.Generic;

#nullable enable

namespace GrabAndClimbIt.Ui;

/// <summary>
/// English UI strings for GrabAndClimbIt's menu.
/// </summary>
internal static class UiText
{
    /// <summary>Returns the English text for a UI key, or the key itself if missing.</summary>
    internal static string English(string key)
    {
        // A missing key shows as the raw key text, never as an empty label; a null key throws from
        // the dictionary.
        return En.TryGetValue(key, out var text) ? text : key;
    }

    /// <summary>
    /// The English dictionary.
    /// </summary>
    internal static readonly Dictionary<string, string> En = new Dictionary<string, string>
    {
        ["grabandclimbit_menu_title"] = "GrabAndClimbIt",
        ["grabandclimbit_menu_footer"] = "Esc to close",
        ["grabandclimbit_tab_settings"] = "Settings",
        ["grabandclimbit_preview_note"] = "GrabAndClimbIt has no page of its own yet: its F6 tab is Settings (Enable Mod and the debug log).",
    };
}
