/*
 * Decide runs five rule groups in a fixed order: climber, wall, height, reach, then top. They are
 * joined by a null-coalescing chain, so the first group that returns a reason stops the rest and
 * becomes the rejection. When no group fails, the success carries shape.TopHeight, in metres above
 * the feet. StandClearance is separate geometry for placing the body on a sloped top. Every log
 * line goes through RuleLog.Every with a per-method key, so calls made each frame write at most
 * once per StatusSeconds.
 */
using System;
using GrabAndClimbIt.Core;
using KydlCore.Core;

namespace GrabAndClimbIt.Features.LedgeClimb.Domain
{
  /// <summary>Decides whether a ledge in front of the player can be climbed: the first failed rule gives the reason, else the top height is returned.</summary>
  internal static class LedgeRules
  {
    /// <summary>
    /// Every rejection Decide returns uses one of these strings unchanged as its reason, so editing
    /// a text changes what callers receive.
    /// </summary>
    internal const string Busy = "player busy";
    internal const string NoForwardInput = "not moving forward";
    internal const string Encumbered = "encumbered";
    internal const string NoWall = "no wall in front";
    internal const string WallTooFar = "wall too far";
    internal const string TooLow = "top below the climb range (vanilla jump)";
    internal const string TooHigh = "top above the climb range";
    internal const string AboveJumpReach = "top above a jump's reach (jump again at the wall to grab it)";
    internal const string AboveHandReach = "top above the hands' reach";
    internal const string BelowHands = "top below the hands (landing on it)";
    internal const string TopTooSteep = "top too steep to stand on";
    internal const string NoHeadroom = "no room to stand on the top";
    internal const string Accepted = "ledge accepted";

    /// <summary>
    /// Example with MinHeight 1.8, MaxHeight 3.8 and MaxGroundReach 3.0, on the ground with feet at
    /// 0. A top of 2.5 passes height (2.5 is within 1.8-3.8) and reach (2.5 ≤ 3.0), then goes to
    /// the top checks. A top of 3.2 passes height but is rejected by reach with AboveJumpReach.
    /// </summary>
    internal static OperationResponse<float> Decide(in LedgeShape shape, in ClimberState climber, in LedgeLimits limits)
    {
      if (RuleLog.IsOn()) RuleLog.Every("LedgeRules.Decide", RuleLog.StatusSeconds, $"LedgeRules.Decide(shape=[{shape}], climber=[{climber}], limits=[{limits}])");
      var failure = FirstFailure(in shape, in climber, in limits);
      var result = failure == null ? OperationResponse<float>.Success(shape.TopHeight, Accepted) : OperationResponse<float>.Rejected(failure);
      if (RuleLog.IsOn()) RuleLog.Every("LedgeRules.Decide:result", RuleLog.StatusSeconds, "LedgeRules.Decide: returns " + (result.IsSuccess ? "Success" : "Rejected") + ": " + result.Reason);
      return result;
    }

    /// <summary>How far above a sloped top the body must stand so its capsule clears the slope.</summary>
    internal static float StandClearance(float topNormalY, float radius, float skin)
    {
      // With n as the normal's up part, sqrt(1-n²)/n is the tangent of the slope angle. Example:
      // n=0.7, radius 0.3, skin 0.05 gives sqrt(0.51)=0.714, /0.7=1.020, ×0.3=0.306, +0.05=0.356
      // m. A flat top (n=1) needs only the skin. Zero, negative, above-one or NaN normals fall
      // back to skin+radius, and the result grows steeply as n nears 0.
      var clearance = topNormalY > 0f && topNormalY <= 1f
        ? skin + radius * (float)(Math.Sqrt(1d - topNormalY * topNormalY) / topNormalY)
        : skin + radius;
      if (RuleLog.IsOn()) RuleLog.Every("LedgeRules.StandClearance", RuleLog.StatusSeconds, $"LedgeRules.StandClearance: returns {clearance:0.000}m - normalY={topNormalY:0.000}, radius={radius:0.000}, skin={skin:0.000}");
      return clearance;
    }

    private static string? FirstFailure(in LedgeShape shape, in ClimberState climber, in LedgeLimits limits)
    {
      // Because ?? short-circuits, later groups are not evaluated. A busy player reports Busy even
      // with no wall in front.
      var failure = ClimberFailure(in climber, in limits) ?? WallFailure(in shape, in limits) ?? HeightFailure(in shape, in climber, in limits) ?? ReachFailure(in shape, in climber, in limits) ?? TopFailure(in shape, in limits);
      if (RuleLog.IsOn()) RuleLog.Every("LedgeRules.FirstFailure", RuleLog.StatusSeconds, $"LedgeRules.FirstFailure: returns {(failure ?? "<none>")} - shape=[{shape}], climber=[{climber}], limits=[{limits}]");
      return failure;
    }

    private static string? ClimberFailure(in ClimberState climber, in LedgeLimits limits)
    {
      string? failure = null;
      // Busy wins over the other climber checks. The forward test uses <, so input exactly at
      // MinForwardInput passes.
      if (climber.Busy) failure = Busy;
      else if (climber.ForwardInput < limits.MinForwardInput) failure = NoForwardInput;
      else if (climber.Encumbered) failure = Encumbered;
      if (RuleLog.IsOn()) RuleLog.Every("LedgeRules.ClimberFailure", RuleLog.StatusSeconds, $"LedgeRules.ClimberFailure: returns {(failure ?? "<none>")} - climber=[{climber}]");
      return failure;
    }

    private static string? WallFailure(in LedgeShape shape, in LedgeLimits limits)
    {
      string? failure = null;
      // WallDistance is read only when a wall was hit. A distance equal to MaxWallDistance still
      // passes.
      if (!shape.WallHit) failure = NoWall;
      else if (shape.WallDistance > limits.MaxWallDistance) failure = WallTooFar;
      if (RuleLog.IsOn()) RuleLog.Every("LedgeRules.WallFailure", RuleLog.StatusSeconds, $"LedgeRules.WallFailure: returns {(failure ?? "<none>")} - wallHit={shape.WallHit}, wall={shape.WallDistance:0.00}m");
      return failure;
    }

    private static string? HeightFailure(in LedgeShape shape, in ClimberState climber, in LedgeLimits limits)
    {
      string? failure = null;
      // The range is measured from the ground. Feet 1.0 m up in the air plus a top 2.2 m above the
      // feet gives 3.2. A positive-infinity top skips the range compare and is rejected with the
      // jump-reach reason on the ground or the hand-reach reason in the air.
      var aboveGround = shape.TopHeight + climber.HeightAboveGround;
      if (float.IsPositiveInfinity(shape.TopHeight)) failure = climber.OnGround ? AboveJumpReach : AboveHandReach;
      else if (aboveGround < limits.MinHeight) failure = TooLow;
      else if (aboveGround > limits.MaxHeight) failure = TooHigh;
      if (RuleLog.IsOn()) RuleLog.Every("LedgeRules.HeightFailure", RuleLog.StatusSeconds, $"LedgeRules.HeightFailure: returns {(failure ?? "<none>")} - top={shape.TopHeight:0.00}m above the feet, feet {climber.HeightAboveGround:0.00}m above the ground");
      return failure;
    }

    private static string? ReachFailure(in LedgeShape shape, in ClimberState climber, in LedgeLimits limits)
    {
      string? failure = null;
      // Unlike the height check, reach uses TopHeight from the feet. On the ground only the upper
      // bound applies. In the air the top must lie between MinAirReach and MaxAirReach; with 1.2
      // and 2.5, a top of 1.0 gives BelowHands.
      if (climber.OnGround) failure = shape.TopHeight > limits.MaxGroundReach ? AboveJumpReach : null;
      else if (shape.TopHeight > limits.MaxAirReach) failure = AboveHandReach;
      else if (shape.TopHeight < limits.MinAirReach) failure = BelowHands;
      if (RuleLog.IsOn()) RuleLog.Every("LedgeRules.ReachFailure", RuleLog.StatusSeconds, $"LedgeRules.ReachFailure: returns {(failure ?? "<none>")} - top={shape.TopHeight:0.00}m, onGround={climber.OnGround}");
      return failure;
    }

    private static string? TopFailure(in LedgeShape shape, in LedgeLimits limits)
    {
      string? failure = null;
      // Headroom is only checked once the slope passes. A normal exactly at MinTopNormalY is
      // allowed.
      if (shape.TopNormalY < limits.MinTopNormalY) failure = TopTooSteep;
      else if (!shape.HeadroomFree) failure = NoHeadroom;
      if (RuleLog.IsOn()) RuleLog.Every("LedgeRules.TopFailure", RuleLog.StatusSeconds, $"LedgeRules.TopFailure: returns {(failure ?? "<none>")} - topNormalY={shape.TopNormalY:0.00}, headroom={shape.HeadroomFree}");
      return failure;
    }
  }
}
