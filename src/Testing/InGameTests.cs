using System.Linq;
using GrabAndClimbIt.Bootstrap;
using GrabAndClimbIt.Configuration;
using GrabAndClimbIt.Features.LedgeClimb.Infrastructure;
using KydlCore.Common;
using KydlCore.Core;

namespace GrabAndClimbIt.Testing
{
    /// <summary>
    /// In-game tests for the mod: its startup and configuration, the ledge climb feature, and the world.
    /// </summary>
    internal static class InGameTests
    {
        /// <summary>
        /// Startup: the EnableMod setting has been bound and is on.
        /// </summary>
        internal static string Startup_ConfigBound()
        {
            // A null EnableMod means Bind never ran. It is checked first because On cannot be
            // trusted without it.
            if (ModSettings.EnableMod == null)
            {
                return "FAIL: ModSettings.Bind did not run (EnableMod is null)";
            }
            if (!ModSettings.On)
            {
                return "SKIP: EnableMod is off in the config";
            }
            return "PASS: EnableMod on";
        }

        /// <summary>
        /// Startup: the installer ran and registered features; reports how many of them are running.
        /// </summary>
        internal static string Startup_FeaturesInstalled()
        {
            ModInstaller inst = ModInstaller.Current;
            if (inst == null)
                return "FAIL: ModInstaller.Install did not run";
            // Counts the registered features whose id reports as running.
            int running = inst.Features.All.Count(f => inst.Features.IsRunning(f.Id));
            ModLog.Verbose($"InGameTests: Startup_FeaturesInstalled {inst.Features.Count} feature(s), {running} running");
            // The log line above is written first, so an empty registry still logs its zero
            // counts.
            if (inst.Features.Count <= 0)
                return "FAIL: no feature registered";
            return $"PASS: {inst.Features.Count} feature(s), {running} running";
        }

        /// <summary>
        /// Startup: KydlCore, which this mod requires, is loaded.
        /// </summary>
        internal static string Startup_CoreLoaded()
        {
            // The lookup key has to match the core plugin's GUID exactly.
            bool loaded = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.kydldev.KydlCore");
            ModLog.Verbose($"InGameTests: Startup_CoreLoaded {loaded}");
            if (!loaded)
                return "FAIL: com.kydldev.KydlCore is not loaded (this mod requires it)";
            return "PASS: com.kydldev.KydlCore is loaded";
        }

        /// <summary>
        /// Startup: the ledge climb feature is installed and running, which it only does once its assets
        /// have loaded from the bundle.
        /// </summary>
        internal static string Startup_LedgeClimbAssetsLoaded()
        {
            LedgeClimbFeature f = LedgeClimbFeature.Instance;
            if (f == null)
                return "FAIL: LedgeClimbFeature was not installed";
            // The missing instance is checked before the EnableMod skip, so an uninstalled feature
            // fails even with the mod off.
            if (!ModSettings.On)
                return "SKIP: EnableMod is off in the config";
            ModLog.Verbose($"InGameTests: Startup_LedgeClimbAssetsLoaded running={f.Running}");
            if (!f.Running)
                return "FAIL: ledge climb not running - see the 'ledge climb feature' state line in the log";
            return "PASS: ledge climb running (GrabClimb clip + path loaded from the bundle)";
        }

        /// <summary>
        /// World: a local player is loaded; reports its name and position.
        /// </summary>
        internal static string World_PlayerPresent()
        {
            Player p = Player.m_localPlayer;
            ModLog.Verbose($"InGameTests: World_PlayerPresent player {(p != null ? p.GetPlayerName() : "null")}");
            // The message names a 5 s wait after world load. No wait happens in this method.
            if (p == null)
                return "FAIL: no local player 5 s after the world loaded";
            return $"PASS: {p.GetPlayerName()} at {p.transform.position:F1}";
        }
    }
}
