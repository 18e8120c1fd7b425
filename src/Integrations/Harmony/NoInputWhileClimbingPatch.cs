/*
 * A Harmony postfix that turns a true TakeInput result into false while this player is
 * ClimbController.Active, so the game reads no input from them.
 */
using GrabAndClimbIt.Core; using GrabAndClimbIt.Features.LedgeClimb.Infrastructure; using HarmonyLib; using KydlCore.Common;

namespace GrabAndClimbIt.Integrations.Harmony {
  /// <summary>
  /// Silences input for the climbing player during a climb.
  /// </summary>
  [HarmonyPatch(typeof(Player), "TakeInput")]
  internal static class NoInputWhileClimbingPatch {
    /// <summary>
    /// A false result stays false, and players other than the active climber keep their result.
    /// </summary>
    internal static void Postfix(Player __instance, ref bool __result) {
      if (RuleLog.IsOn()) ModLog.Every("NoInputWhileClimbingPatch.Postfix", RuleLog.StatusSeconds, $"NoInputWhileClimbingPatch.Postfix(__instance={__instance}, __result={__result})");
      if (__result && __instance == ClimbController.Active) __result = false;
    }
  }
}
