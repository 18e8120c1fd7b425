/*
 * Immutable value that carries one probe result into LedgeRules.Decide and into its log text.
 * Equality, hashing and both operators compare all five fields through value tuples, so two shapes
 * are equal only when every field matches. The float fields compare with float.Equals, under which
 * NaN equals NaN.
 */
using System;
using GrabAndClimbIt.Core;

namespace GrabAndClimbIt.Features.LedgeClimb.Domain
{
  /// <summary>What the probes found in front of the player: the wall, the ledge top above the feet, its slope, and room to stand.</summary>
  internal readonly struct LedgeShape : IEquatable<LedgeShape>
  {
    /// <summary>
    /// Values are stored unchecked. WallDistance means nothing when wallHit is false, and
    /// LedgeRules never reads it then. A positive-infinity topHeight is treated there as out of
    /// reach.
    /// </summary>
    internal LedgeShape(bool wallHit, float wallDistance, float topHeight, float topNormalY, bool headroomFree)
    {
      if (RuleLog.IsOn()) RuleLog.Every("LedgeShape.LedgeShape", RuleLog.StatusSeconds, $"LedgeShape.LedgeShape(wallHit={wallHit}, wallDistance={wallDistance}, topHeight={topHeight}, topNormalY={topNormalY}, headroomFree={headroomFree})");
      WallHit = wallHit;
      WallDistance = wallDistance;
      TopHeight = topHeight;
      TopNormalY = topNormalY;
      HeadroomFree = headroomFree;
    }

    internal bool WallHit { get; }
    internal float WallDistance { get; }
    internal float TopHeight { get; }
    internal float TopNormalY { get; }
    internal bool HeadroomFree { get; }

    public override string ToString()
    {
      // The two-decimal format is for display only, so shapes that differ below a centimetre print
      // alike yet compare unequal.
      var text = $"wall={WallHit}, wallDist={WallDistance:0.00}m, top={TopHeight:0.00}m, topNormalY={TopNormalY:0.00}, headroom={HeadroomFree}";
      // Due and Every share one key. Due only reads the last stamp while Every records it, so this
      // line appears at most once per DetailSeconds.
      if (RuleLog.Due("LedgeShape.ToString", RuleLog.DetailSeconds)) RuleLog.Every("LedgeShape.ToString", RuleLog.DetailSeconds, "LedgeShape.ToString: returns " + text);
      return text;
    }

    public bool Equals(LedgeShape other)
    {
      var equal = (WallHit, WallDistance, TopHeight, TopNormalY, HeadroomFree).Equals((other.WallHit, other.WallDistance, other.TopHeight, other.TopNormalY, other.HeadroomFree));
      if (RuleLog.IsOn()) RuleLog.Every("LedgeShape.Equals", RuleLog.DetailSeconds, $"LedgeShape.Equals: returns {equal}");
      return equal;
    }

    public override bool Equals(object? obj)
    {
      var equal = obj is LedgeShape other && Equals(other);
      if (RuleLog.IsOn()) RuleLog.Every("LedgeShape.Equals(object)", RuleLog.DetailSeconds, $"LedgeShape.Equals(object): returns {equal}");
      return equal;
    }

    /// <summary>
    /// Hashes the same field tuple that Equals compares, which keeps equal shapes on equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
      var hash = (WallHit, WallDistance, TopHeight, TopNormalY, HeadroomFree).GetHashCode();
      if (RuleLog.IsOn()) RuleLog.Every("LedgeShape.GetHashCode", RuleLog.DetailSeconds, $"LedgeShape.GetHashCode: returns {hash}");
      return hash;
    }

    /// <summary>
    /// Delegates to Equals, so == follows the per-field tuple rule rather than float ==, and a NaN
    /// field does not make a shape unequal to itself.
    /// </summary>
    public static bool operator ==(LedgeShape left, LedgeShape right)
    {
      var equal = left.Equals(right);
      if (RuleLog.IsOn()) RuleLog.Every("LedgeShape.operator==", RuleLog.DetailSeconds, $"LedgeShape.operator==: returns {equal}");
      return equal;
    }

    public static bool operator !=(LedgeShape left, LedgeShape right)
    {
      var different = !left.Equals(right);
      if (RuleLog.IsOn()) RuleLog.Every("LedgeShape.operator!=", RuleLog.DetailSeconds, $"LedgeShape.operator!=: returns {different}");
      return different;
    }
  }
}
