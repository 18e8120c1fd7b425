using BepInEx.Configuration;
using GrabAndClimbIt.Core;
using GrabAndClimbIt.Features.LedgeClimb.Infrastructure;
using GrabAndClimbIt.Presentation.Hub.Registration;
using KydlCore.Common;
using KydlCore.Core;

namespace GrabAndClimbIt.Bootstrap
{
  /// <summary>One mod instance's composition root: builds the shared dependencies, registers the features, and starts them - Install at the mod's start, Uninstall before disable. The active installer is reachable through ModInstaller.Current.</summary>
  internal sealed class ModInstaller
  {
    private readonly ConfigFile _config;
    internal ModInstaller(ConfigFile config)
    {
      if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(ModInstaller)}.{nameof(ModInstaller)}(config={RuleLog.Shown(config)})");
      _config = config;
      Deps = new DependencyRegistry();
      // Features get the registry's Trace, so their lines go to the same sink as the dispatcher's.
      Features = new FeatureRegistry(Deps.Trace);
    }

    /// <summary>The active mod instance's installer - null between Uninstall and the next Install.</summary>
    internal static ModInstaller? Current { get; private set; }
    internal DependencyRegistry Deps { get; }
    internal FeatureRegistry Features { get; }

    /// <summary>Registers the hub's mod page first, then the features, and starts them.</summary>
    internal bool Install()
    {
      // Current is set before anything registers, so code run during page and feature setup can
      // already reach this installer.
      Current = this;
      // A failed page registration does not stop the features from being added and started. It
      // only makes Install return false.
      var pageOk = HubTabs.RegisterModPage(_config);
      Add(new LedgeClimbFeature()); // NOTE: the ledge-climb feature - walk + jump at a wall, grab the ledge, climb up.
      var started = Refresh();
      ModLog.Verbose($"{nameof(ModInstaller)}: installed {Features.Count} feature(s), hub page {pageOk}, started {started}");
      return pageOk && started;
    }

    /// <summary>Applies all features at once: a warning line on an error, true when the refresh succeeded.</summary>
    internal bool Refresh()
    {
      var results = Features.Refresh();
      // Only an Error status warns. Any other non-success status is logged as verbose and still
      // returns false.
      if (results.Status == ResponseStatus.Error) ModLog.Warn($"{nameof(ModInstaller)}: {results.Reason}");
      else ModLog.Verbose($"{nameof(ModInstaller)}: refresh - {results}");
      return results.IsSuccess;
    }

    /// <summary>Stops the features, then unregisters the hub page.</summary>
    internal bool Uninstall()
    {
      // Features stop before the page is removed, the reverse of Install. A failed stop is logged,
      // but the page is still removed.
      var stopped = Features.StopAll();
      if (!stopped.IsSuccess) ModLog.Warn($"{nameof(ModInstaller)}: {stopped.Reason}");
      var pageOk = HubTabs.UnregisterModPage();
      // Current is cleared only if it still points here, so a newer installer that already became
      // Current is left alone.
      if (ReferenceEquals(Current, this)) Current = null;
      var result = stopped.IsSuccess && pageOk;
      if (RuleLog.IsOn()) ModLog.Verbose($"ModInstaller.Uninstall: returns {RuleLog.Shown(result)} (line 59)");
      return result;
    }

    /// <summary>Adds one feature (log line on a conflict - its reason names what already lives there).</summary>
    private void Add(IFeature feature)
    {
      var added = Features.Add(feature);
      // A rejected feature is logged and Install carries on with the rest.
      if (!added.IsSuccess) ModLog.Error($"{nameof(ModInstaller)}: feature not added - {added.Reason}");
    }
  }
}
