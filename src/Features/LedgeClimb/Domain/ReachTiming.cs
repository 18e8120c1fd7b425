/*
 * Immutable pair of reach settings, seconds per metre and a cap in seconds, kept together so they
 * can be passed and compared as one value. Equality, hashing and both operators go through a
 * two-field value tuple, and every member logs through RuleLog with its own key.
 */
using System;
using GrabAndClimbIt.Core;

namespace GrabAndClimbIt.Features.LedgeClimb.Domain
{
  /// <summary>How long the reach before the grip takes: seconds per metre travelled, capped.</summary>
  internal readonly struct ReachTiming : IEquatable<ReachTiming>
  {
    /// <summary>
    /// Both values are stored as given, with no clamp or check here, so zero or negative numbers
    /// pass through unchanged.
    /// </summary>
    internal ReachTiming(float secondsPerMetre, float maxSeconds)
    {
      if (RuleLog.IsOn()) RuleLog.Every("ReachTiming.ReachTiming", RuleLog.StatusSeconds, $"ReachTiming.ReachTiming(secondsPerMetre={secondsPerMetre}, maxSeconds={maxSeconds})");
      SecondsPerMetre = secondsPerMetre;
      MaxSeconds = maxSeconds;
    }

    internal float SecondsPerMetre { get; }
    internal float MaxSeconds { get; }

    public override string ToString()
    {
      // Rounds to two decimals for display only. 0.333 shows as 0.33, so two timings can print
      // alike yet compare unequal.
      var text = $"reach={SecondsPerMetre:0.00}s/m, max={MaxSeconds:0.00}s";
      if (RuleLog.Due("ReachTiming.ToString", RuleLog.DetailSeconds)) RuleLog.Every("ReachTiming.ToString", RuleLog.DetailSeconds, "ReachTiming.ToString: returns " + text);
      return text;
    }

    public bool Equals(ReachTiming other)
    {
      // Per-field float.Equals, so NaN matches NaN and both fields must match exactly.
      var equal = (SecondsPerMetre, MaxSeconds).Equals((other.SecondsPerMetre, other.MaxSeconds));
      if (RuleLog.IsOn()) RuleLog.Every("ReachTiming.Equals", RuleLog.DetailSeconds, $"ReachTiming.Equals: returns {equal}");
      return equal;
    }

    public override bool Equals(object? obj)
    {
      var equal = obj is ReachTiming other && Equals(other);
      if (RuleLog.IsOn()) RuleLog.Every("ReachTiming.Equals(object)", RuleLog.DetailSeconds, $"ReachTiming.Equals(object): returns {equal}");
      return equal;
    }

    public override int GetHashCode()
    {
      // Built from the same tuple Equals compares, so equal timings always hash alike.
      var hash = (SecondsPerMetre, MaxSeconds).GetHashCode();
      if (RuleLog.IsOn()) RuleLog.Every("ReachTiming.GetHashCode", RuleLog.DetailSeconds, $"ReachTiming.GetHashCode: returns {hash}");
      return hash;
    }

    /// <summary>
    /// Uses Equals rather than float ==, so the operators follow the same per-field rule, NaN
    /// included.
    /// </summary>
    public static bool operator ==(ReachTiming left, ReachTiming right)
    {
      var equal = left.Equals(right);
      if (RuleLog.IsOn()) RuleLog.Every("ReachTiming.operator==", RuleLog.DetailSeconds, $"ReachTiming.operator==: returns {equal}");
      return equal;
    }

    public static bool operator !=(ReachTiming left, ReachTiming right)
    {
      var different = !left.Equals(right);
      if (RuleLog.IsOn()) RuleLog.Every("ReachTiming.operator!=", RuleLog.DetailSeconds, $"ReachTiming.operator!=: returns {different}");
      return different;
    }
  }
}
