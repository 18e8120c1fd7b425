/*
 * Builds BepInEx setting descriptions that carry a ConfigurationManagerAttributes tag with a fixed
 * Order, so a setting sorts to the top or the bottom of its section. Both builders attach no
 * acceptable-value range and log their input and result only while RuleLog is on.
 */
using System.Diagnostics.CodeAnalysis;
using BepInEx.Configuration;
using GrabAndClimbIt.Core;
using KydlCore.Common;

namespace GrabAndClimbIt.Configuration
{
  /// <summary>Setting order in the ConfigurationManager window: First puts a setting at the top (Order 1000), Last at the bottom (Order -1000).</summary>
  [ExcludeFromCodeCoverage] internal static class ConfigOrder
  {
    internal const int FirstOrder = 1000;
    internal const int LastOrder = -1000;

    internal static ConfigDescription First(string description)
    {
      if (RuleLog.IsOn()) ModLog.Verbose("ConfigOrder.First(description=" + RuleLog.Shown(description) + ")");
      // The null acceptable-values argument leaves the setting without a range or list check, and
      // the attributes object is passed as the tag the ConfigurationManager reads for its display
      // hints.
      var result = new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = FirstOrder });
      if (RuleLog.IsOn()) ModLog.Verbose($"ConfigOrder.First: returns {RuleLog.Shown(result)} (line 25)");
      return result;
    }

    internal static ConfigDescription Last(string description)
    {
      if (RuleLog.IsOn()) ModLog.Verbose("ConfigOrder.Last(description=" + RuleLog.Shown(description) + ")");
      var result = new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = LastOrder });
      if (RuleLog.IsOn()) ModLog.Verbose($"ConfigOrder.Last: returns {RuleLog.Shown(result)} (line 31)");
      return result;
    }
  }
}
