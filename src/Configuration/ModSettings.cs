using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using BepInEx.Configuration;
using GrabAndClimbIt.Core;
using KydlCore.Common;

namespace GrabAndClimbIt.Configuration
{
  /// <summary>The mod's settings: 'Enable Mod' first, the debug log, and the ledge-climb tuning. A value saved under an older key is carried over.</summary>
  [ExcludeFromCodeCoverage] internal static class ModSettings
  {
    private const int SectionKeyPair = 2; // NOTE: a section + a key are two arguments (named here, so the call sites aren't bare numbers).

    /// <summary>The master switch: off -> no effects of this mod.</summary>
    internal static ConfigEntry<bool> EnableMod { get; private set; } = null!;
    /// <summary>Debug log: writes detailed lines about what the mod does to the BepInEx log - for error reports.</summary>
    internal static ConfigEntry<bool> DebugLog { get; private set; } = null!;
    /// <summary>The master switch; before the settings are bound it counts as on.</summary>
    internal static bool On => EnableMod == null || EnableMod.Value;

    /// <summary>Is a feature's own switch on (and the whole mod on)?</summary>
    internal static bool FeatureOn(ConfigEntry<bool>? ownEnable)
    {
      // A null own switch means the feature has none, so only the master switch decides.
      var on = On && (ownEnable == null || ownEnable.Value);
      // The check uses the same key and interval as the write after it, so the text is only built
      // once the check passes.
      if (ModLog.IsDue("ModSettings.FeatureOn", RuleLog.DetailSeconds)) ModLog.Every("ModSettings.FeatureOn", RuleLog.DetailSeconds, $"ModSettings.FeatureOn: returns {on} - enableMod={On}, own={(ownEnable == null ? "<none>" : ownEnable.Value.ToString())}");
      return on;
    }

    /// <summary>A bool saved under an old section + key, from the config file's leftovers ('value if it holds a bool, else true').</summary>
    private static bool Old(ConfigFile c, params string[] sectionAndKey)
    {
      // A null orphan table skips the loop, so the result stays true.
      var orphans = Orphans(c);
      var found = false;
      // This starts as true, so with no old value the switch binds as on.
      var value = true;
      // Pairs are tried in order, and the first one holding a bool wins. The i + 1 bound ignores
      // an unpaired last argument. Example: ("General", "Enable mod", "General", "EnableAll")
      // checks "Enable mod" first, then "EnableAll".
      for (var i = 0; orphans != null && !found && i + 1 < sectionAndKey.Length; i += SectionKeyPair)
      {
        found = OrphanBool(orphans, new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]), out var own);
        // When a pair is not found the previous value is kept. That is still true, because the
        // loop stops at the first find.
        value = found ? own : value;
      }
      if (RuleLog.IsOn()) ModLog.Verbose($"ModSettings.Old: returns {value} - found={found} in {sectionAndKey.Length / SectionKeyPair} section/key pair(s), orphans {(orphans == null ? 0 : orphans.Count)} (no orphan holding a bool = true)");
      return value;
    }

    /// <summary>The leftovers the config file keeps (entries no longer bound), or null when they can't be read.</summary>
    private static IDictionary? Orphans(ConfigFile c)
    {
      // The property is looked up with both public and non-public flags, so either visibility
      // works. If it is absent the result is null and Old falls back to true.
      var prop = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
      var result = prop != null ? prop.GetValue(c, null) as IDictionary : null;
      if (RuleLog.IsOn()) ModLog.Verbose($"ModSettings.Orphans: returns {(result == null ? "<none>" : result.Count + " entries")}");
      return result;
    }

    /// <summary>One orphan as a bool (true when an orphan holds one).</summary>
    private static bool OrphanBool(IDictionary dict, ConfigDefinition def, out bool value)
    {
      value = false;
      // Orphans hold raw text, which is trimmed before parsing. A missing key, a non-string value
      // or unparsable text counts as not found, and value stays false.
      var found = dict.Contains(def) && bool.TryParse((dict[def] as string ?? "").Trim(), out value);
      if (RuleLog.IsOn()) ModLog.Verbose($"ModSettings.OrphanBool: returns {found} - [{def.Section}] {def.Key} = {value}");
      return found;
    }

    /// <summary>Binds the settings (they appear in the settings windows). RETURN: true when both switches are bound.</summary>
    internal static bool Bind(ConfigFile c)
    {
      // The file is captured before any Bind, because binding can change the file. ApplyCommaFix
      // gets this earlier state.
      var backup = ConfigTools.Capture(c);
      // Old runs before this Bind, while the old keys are still orphans. Its result is only the
      // default, so a value already saved under "Enable Mod" wins.
      EnableMod = c.Bind("General", "Enable Mod", Old(c, "General", "Enable mod", "General", "EnableAll"), ConfigOrder.First("Switches the whole mod on / off while playing. Off: no effects from this mod; things already built stay in the world."));
      DebugLog = c.Bind("DebugLog", "Enable", false, "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports). Leave off while playing normally.");
      ConfigTools.ApplyCommaFix(c, backup);
      ConfigTools.DropRemoved(c);
      // The handler is added after binding, so loading the value does not fire it. Only later
      // changes write the line.
      EnableMod.SettingChanged += (_, _) => ModLog.Info($"Config: Enable Mod = {EnableMod.Value}{(EnableMod.Value ? ", the mod is on" : ", the mod is inert (no effects)")}");
      ModLog.Verbose($"Config: bound (Enable Mod {EnableMod.Value}, debug log {DebugLog.Value})");
      // A false here means a switch still holds its null! start value.
      return EnableMod != null && DebugLog != null;
    }

    /// <summary>1.8 m - the lowest ledge top above the ground that starts a climb (below: the vanilla jump).</summary>
    internal static readonly Tunable<float> MinLedgeHeight = new Tunable<float>("LedgeClimb", nameof(MinLedgeHeight), 1.8f, 1f, 3f, "Lowest ledge top that starts a climb, in m above the ground (1.0-3.0; D-018: 1.8). Lower tops are left to the vanilla jump.");
    /// <summary>3.8 m - the highest ledge top above the ground that can be grabbed at all.</summary>
    internal static readonly Tunable<float> MaxLedgeHeight = new Tunable<float>("LedgeClimb", nameof(MaxLedgeHeight), 3.8f, 2f, 5f, "Highest ledge top that can be grabbed at all, in m above the ground (2.0-5.0; D-018: 3.8, reached with a jump again at the wall).");
    /// <summary>3.0 m - the highest ledge top above the feet a walk + jump from the ground grabs.</summary>
    internal static readonly Tunable<float> MaxGroundReach = new Tunable<float>("LedgeClimb", nameof(MaxGroundReach), 3f, 2f, 4f, "From the ground: highest ledge top a walk + jump grabs, in m above the feet (2.0-4.0; D-018: what a normal jump reaches, ~3.0).");
    /// <summary>2.5 m - the highest ledge top above the feet the palms reach in the air.</summary>
    internal static readonly Tunable<float> MaxAirReach = new Tunable<float>("LedgeClimb", nameof(MaxAirReach), 2.5f, 1.5f, 3f, "In the air: highest ledge top the palms reach from where the feet are, in m (1.5-3.0; fingertips with the arms up: ~2.5; TestLab reach1: a jump at a 3.8 m wall is 1.4 m up).");
    /// <summary>1.2 m - in the air, a ledge top lower than this is landed on (vanilla), not grabbed.</summary>
    internal static readonly Tunable<float> MinAirReach = new Tunable<float>("LedgeClimb", nameof(MinAirReach), 1.2f, 0.5f, 2f, "In the air: a ledge top lower than this above the feet is landed on, not grabbed, in m (0.5-2.0).");
    /// <summary>0.8 m - farthest wall the player can grab from.</summary>
    internal static readonly Tunable<float> MaxWallDistance = new Tunable<float>("LedgeClimb", nameof(MaxWallDistance), 0.8f, 0.3f, 1.5f, "Farthest wall the player can grab from, in m (0.3-1.5).");
    /// <summary>0.7 - the flattest allowed ledge top (up part of its surface normal, about 45 degrees).</summary>
    internal static readonly Tunable<float> MinTopNormalY = new Tunable<float>("LedgeClimb", nameof(MinTopNormalY), 0.7f, 0.3f, 1f, "Flattest allowed ledge top: up part of its surface normal (0.3-1.0; 0.7 = about 45 degrees).");
    /// <summary>0.5 - the share of the movement input that must point forward.</summary>
    internal static readonly Tunable<float> MinForwardInput = new Tunable<float>("LedgeClimb", nameof(MinForwardInput), 0.5f, 0f, 1f, "Share of the movement input that must point forward for walk + jump to climb (0-1).");
    /// <summary>0.35 m - where the player stands after the climb: past the ledge edge, on the top.</summary>
    internal static readonly Tunable<float> StandBeyondEdge = new Tunable<float>("LedgeClimb", nameof(StandBeyondEdge), 0.35f, 0.1f, 0.8f, "Where the player stands after the climb: m past the ledge edge (0.1-0.8).");
    /// <summary>0.25 s per metre - the time the body travels up and forward while reaching, so the palms touch the ledge before the grip.</summary>
    internal static readonly Tunable<float> ReachSecondsPerMetre = new Tunable<float>("LedgeClimb", nameof(ReachSecondsPerMetre), 0.25f, 0f, 1f, "Reach before the grip: extra s for every m the body travels to bring the palms to the ledge (0-1; D-018: a higher ledge gets a longer reach).");
    /// <summary>0.6 s - the longest reach before the grip.</summary>
    internal static readonly Tunable<float> MaxReachSeconds = new Tunable<float>("LedgeClimb", nameof(MaxReachSeconds), 0.6f, 0.2f, 1.5f, "Longest reach before the grip, in s (0.2-1.5).");
    /// <summary>0.15 s - how long the game's animation fades into the climb clip (and back out).</summary>
    internal static readonly Tunable<float> BlendSeconds = new Tunable<float>("LedgeClimb", nameof(BlendSeconds), 0.15f, 0f, 0.5f, "Fade between the game's animation and the climb clip at the start and the end, in s (0-0.5).");
  }
}
