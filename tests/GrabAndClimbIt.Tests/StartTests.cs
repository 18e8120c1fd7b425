/*
 * Checks the plugin's start-up, its switches and its shut-down through the Lab harness. Each test
 * starts a session from a config text, drives it with console-style commands through Do, then
 * asserts on the collected log lines, the setting values, the config file written to disk, the hub
 * listing, and whether Harmony still holds a patch on Character.Jump under the plugin GUID. Most
 * sessions are disposed by using. The shut-down test issues quit itself and inspects the same
 * objects afterwards.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GrabAndClimbIt.Configuration;
using GrabAndClimbIt.Features.LedgeClimb.Infrastructure;
using HarmonyLib;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using Xunit;

namespace GrabAndClimbIt.Tests
{
    /// <summary>J1, J6-J10: the start, the switches, the shut-down, the hub and the network check.</summary>
    public class StartTests
    {
        /// <summary>
        /// Config text that turns the debug log on, so the bound-settings line reports debug log
        /// True.
        /// </summary>
        private const string DebugOn = "[DebugLog]\nEnable = true\n";

        /// <summary>
        /// GetPatchInfo yields null when Jump has no patches at all, and the ?. together with ==
        /// true turns that case into false as well.
        /// </summary>
        private static bool Patched() =>
            Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), nameof(Character.Jump)))?.Owners.Contains(Core.PluginInfo.GUID) == true;

        [Fact]
        public void StartUp_BindsSettings_StartsTheFeatureFromTheBundle_RegistersTheHubAndPatches()
        {
            using var s = Lab.Start(DebugOn);
            string log = string.Join("\n", s.Log);
            Assert.Contains("Config: bound (Enable Mod True, debug log True)", log);
            Assert.Contains("ModSync.Start: network check active for GrabAndClimbIt 1.0.0 (required on every player: True)", log);
            // Matched only up to the clip name, so the rest of that line can vary without breaking
            // the test.
            Assert.Contains("ledge climb feature: stopped -> started (clip GrabClimb", log);
            Assert.Contains("path 8 samples", log);
            Assert.Contains("HubTabs: title + settings tab registered", log);
            Assert.Contains("ModInstaller: installed 1 feature(s), hub page True, started True", log);
            Assert.True(Patched());
            // Leading blanks are trimmed first, then the saved file must open with the General
            // section.
            Assert.StartsWith("[General]", File.ReadAllText(Lab.ConfigPath(Lab.Root)).TrimStart());
        }

        [Fact]
        public void AnOldEnableModValue_IsCarriedOver_AndTheOldKeysAreDropped()
        {
            // Only the old spellings are given: Enable mod with a lower-case m, and EnableAll.
            using var s = Lab.Start("[General]\nEnable mod = false\nEnableAll = true\n");
            Assert.False(ModSettings.EnableMod.Value);
            Assert.Equal("False", s.Do("GrabAndClimbIt.featureRunning ledgeclimb"));
            string file = File.ReadAllText(Lab.ConfigPath(Lab.Root));
            Assert.Contains("Enable Mod = false", file);
            // Contains is case-sensitive, so this tells the dropped lower-case key apart from the
            // new Enable Mod key checked just above.
            Assert.DoesNotContain("Enable mod =", file);
            Assert.DoesNotContain("EnableAll", file);
        }

        /// <summary>
        /// Traced cases: EnableAll false alone gives false; an unreadable Enable mod is skipped, so
        /// the later EnableAll false decides; a bool Enable mod beats EnableAll; a saved Enable Mod
        /// true beats an old false; with only an unreadable old value, the default true stays.
        /// </summary>
        [Theory]
        [InlineData("[General]\nEnableAll = false\n", false)]
        [InlineData("[General]\nEnable mod = maybe\nEnableAll = false\n", false)]
        [InlineData("[General]\nEnable mod = true\nEnableAll = false\n", true)]
        [InlineData("[General]\nEnable Mod = true\nEnable mod = false\n", true)]
        [InlineData("[General]\nEnable mod = maybe\n", true)]
        public void TheOldKeys_AreReadInOrder_TheFirstBoolWins_AndASavedNewValueWinsOverThem(string config, bool on)
        {
            using var s = Lab.Start(config);
            Assert.Equal(on, ModSettings.EnableMod.Value);
        }

        [Fact]
        public void WithoutTheBundle_TheFeatureFailsToStart_AndJumpsStayVanilla()
        {
            // The bundle folder sits beside the plugin assembly, and moving it aside makes the
            // start find no bundle.
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "grabandclimbit");
            Directory.Move(bundle, bundle + ".away");
            try
            {
                using var s = Lab.Start();
                Assert.Contains(s.Log, l => l.Contains("ledge climb feature: stopped -> failed (no mod bundle loaded)"));
                Assert.Contains("Startup_LedgeClimbAssetsLoaded: FAIL", s.Do("GrabAndClimbIt.selftest"));
                s.Do("box 0 1.2 1.0 4 2.4 1", "walk", "jump", "tick 1");
                Assert.Null(ClimbController.Active);
            }
            finally
            {
                // Restored in finally so that a failed assertion can't leave later tests without
                // the bundle.
                Directory.Move(bundle + ".away", bundle);
            }
        }

        [Fact]
        public void EnableModOff_GivesVanillaJumps_AndOnAgainClimbs()
        {
            using var s = Lab.Start();
            // The switch goes off before the jump, so the jump must make no climb decision and
            // must lift the player above 0.5.
            s.Do("box 0 1.2 1.0 4 2.4 1", "set General Enable Mod false", "walk", "jump", "tick 10");
            Assert.Equal("False", s.Do("GrabAndClimbIt.climbing"));
            Assert.Equal("<none>", Lab.Decision);
            Assert.True(s.Player.transform.position.y > 0.5f);
            // The same jump is tried again after stop and 60 ticks, once the switch is back on,
            // and this time it must choose a climb.
            s.Do("stop", "tick 60", "set General Enable Mod true", "walk", "jump", "tick 1");
            Assert.StartsWith("climb", Lab.Decision);
            Assert.Equal("True", s.Do("GrabAndClimbIt.climbing"));
        }

        [Fact]
        public void DebugLog_WritesDetailedLinesOnlyWhileOn()
        {
            using var s = Lab.Start();
            s.Do("GrabAndClimbIt.goTo 3 0");
            Assert.DoesNotContain(s.Log, l => l.StartsWith("[Debug"));
            s.Do("set DebugLog Enable true", "GrabAndClimbIt.goTo 4 0");
            Assert.Contains(s.Log, l => l.StartsWith("[Debug") && l.Contains("HillHooks.GoTo(x=4, z=0)"));
            // Counted while logging is on; any debug line written after switching off, including
            // during the 30 extra ticks, would change this number.
            int lines = s.Log.Count(l => l.StartsWith("[Debug"));
            s.Do("set DebugLog Enable false", "GrabAndClimbIt.goTo 5 0", "tick 30");
            Assert.Equal(lines, s.Log.Count(l => l.StartsWith("[Debug")));
        }

        [Fact]
        public void ShutDown_EndsTheClimb_StopsTheFeature_RemovesTheTab_AndUndoesThePatches()
        {
            // Kept outside a using block, because quit performs the shut-down that this test
            // inspects.
            var s = Lab.Start();
            s.Do("box 0 1.2 1.0 4 2.4 1", "walk", "jump", "tick 20");
            Rigidbody body = s.Player.GetComponent<Rigidbody>();
            // Twenty ticks into the climb the body is kinematic, and the shut-down must hand it
            // back to physics.
            Assert.True(body.isKinematic);
            s.Do("quit");
            Assert.Contains(s.Log, l => l.Contains("ledge climb: climbing -> aborted (feature stopped"));
            Assert.Contains(s.Log, l => l.Contains("ledge climb feature: started -> stopped"));
            Assert.StartsWith("aborted", ClimbController.LastResult);
            Assert.False(body.isKinematic);
            Assert.False(KyHub.HasTab(Core.PluginInfo.GUID, "settings"));
            Assert.False(Patched());
        }

        [Fact]
        public void TheHub_ShowsTheTitleAndASettingsTab_EnableModFirst()
        {
            using var s = Lab.Start();
            string[] hub = s.Do("hub").Split('\n');
            // The settings tab and both of its entries must directly follow the title line, with
            // Enable Mod listed before the DebugLog entry.
            int title = System.Array.IndexOf(hub, "GrabAndClimbIt (com.velvemex.GrabAndClimbIt)");
            Assert.True(title >= 0);
            Assert.Equal("  tab Settings:", hub[title + 1]);
            Assert.Equal("    [General] Enable Mod = true", hub[title + 2]);
            Assert.Equal("    [DebugLog] Enable = false", hub[title + 3]);
        }

        [Fact]
        public void TheNetworkCheck_RegistersTheMod_AndSharesSettingsAsTheServerDecides()
        {
            using var s = Lab.Start();
            Assert.Equal("GrabAndClimbIt", ModSync.Sync.Name);
            Assert.Equal("1.0.0", ModSync.Sync.CurrentVersion);
            Assert.True(ModSync.Sync.ModRequired);
            // Share hands back the very entry it was given.
            Assert.Same(ModSettings.DebugLog, ModSync.Share(ModSettings.DebugLog));
            Assert.Contains(ModSettings.DebugLog.Definition, ModSync.Sync.ServerDecided);
            // The plugin's own config yields a count of 2, and afterwards Enable Mod is
            // server-decided too.
            Assert.Equal(2, ModSync.ShareAdminOnly(Chainloader.PluginInfos[Core.PluginInfo.GUID].Instance.Config));
            Assert.Contains(ModSettings.EnableMod.Definition, ModSync.Sync.ServerDecided);
        }
    }
}
