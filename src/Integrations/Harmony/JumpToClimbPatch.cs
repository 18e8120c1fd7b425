/*
 * Intercepts Character.Jump so that the local player's jump can start a ledge climb. The original
 * jump runs when it is forced, when the feature is missing or not running, or for any other
 * character. Otherwise a climb that starts returns false, which makes Harmony skip the jump, and a
 * refused climb lets the jump run.
 */
using GrabAndClimbIt.Core; using GrabAndClimbIt.Features.LedgeClimb.Infrastructure; using HarmonyLib; using KydlCore.Common;

namespace GrabAndClimbIt.Integrations.Harmony {
  [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
  internal static class JumpToClimbPatch {
    internal static bool Prefix(Character __instance, bool force) {
      if (RuleLog.IsOn()) ModLog.Every("JumpToClimbPatch.Prefix", RuleLog.StatusSeconds, $"JumpToClimbPatch.Prefix(__instance={__instance}, force={force})");
      LedgeClimbFeature ledge = LedgeClimbFeature.Instance;
      if (force || ledge == null || !ledge.Running || __instance != Player.m_localPlayer) {
        if (RuleLog.IsOn()) ModLog.Every("JumpToClimbPatch.Prefix:19", RuleLog.StatusSeconds, $"JumpToClimbPatch.Prefix: returns true (line 19) - inputs (__instance={__instance}, force={force})");
        return true;
      }
      bool result = !ledge.TryStartClimb((Player)__instance);
      if (RuleLog.IsOn()) ModLog.Every("JumpToClimbPatch.Prefix:20", RuleLog.StatusSeconds, $"JumpToClimbPatch.Prefix: returns {result} (line 20)");
      return result;
    }
  }
}
