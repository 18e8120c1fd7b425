/*
 * A Harmony prefix that returns false for the character that is ClimbController.Active, so Harmony
 * skips Character.UpdateMotion for it while it climbs. All other characters run the original.
 */
using GrabAndClimbIt.Core; using GrabAndClimbIt.Features.LedgeClimb.Infrastructure; using HarmonyLib; using KydlCore.Common;

namespace GrabAndClimbIt.Integrations.Harmony {
  /// <summary>
  /// Skips the per-character motion update while that character is climbing.
  /// </summary>
  [HarmonyPatch(typeof(Character), "UpdateMotion")]
  internal static class SkipMotionWhileClimbingPatch {
    internal static bool Prefix(Character __instance) {
      bool result = __instance != ClimbController.Active;
      // IsDue is checked first, so the message string is built only when the throttled log would
      // write it.
      if (!result && ModLog.IsDue("SkipMotionWhileClimbingPatch.Prefix", RuleLog.StatusSeconds))
        ModLog.Every("SkipMotionWhileClimbingPatch.Prefix", RuleLog.StatusSeconds, $"SkipMotionWhileClimbingPatch.Prefix: returns {result} - the game's motion " +
          $"of {__instance.name} is skipped while it climbs");
      return result;
    }
  }
}
