/*
 * Keeps the best ground sample found so far for a target slope angle. Callers feed probe points to
 * Try, then read At, Dir and Angle.
 */
using System;
using GrabAndClimbIt.Core;
using KydlCore.Common;
using UnityEngine;

namespace GrabAndClimbIt.Testing.TestHooks {
  /// <summary>Finds a ground facet close to an angle by walking down slopes.</summary>
  internal sealed class SlopeSpot {
    private readonly float _degrees;
    private float _err = float.MaxValue;

    internal SlopeSpot(Vector3 start, float degrees) {
      _degrees = degrees;
      At = start;
      Dir = Vector3.forward;
      ModLog.Verbose($"SlopeSpot: looking for {degrees:0} deg from {start:F1}");
    }

    internal Vector3 At { get; private set; }
    internal Vector3 Dir { get; private set; }
    internal float Angle { get; private set; }

    /// <summary>
    /// Samples the ground at the probe and one step back along outward, and skips the probe if
    /// either ray misses. Atan of the drop treats the horizontal step as 1 m, so the angle is the
    /// true slope only when outward has a horizontal length of 1. For example, a 1 m drop gives
    /// 45°. Only a strictly smaller error replaces the best.
    /// </summary>
    internal void Try(Vector3 at, Vector3 outward) {
      float bottom, top;
      if (!HillHooks.Ground(at.x, at.z, out bottom)) return;
      if (!HillHooks.Ground(at.x - outward.x, at.z - outward.z, out top)) return;
      float drop = top - bottom;
      float deg = Mathf.Atan(Math.Abs(drop)) * Mathf.Rad2Deg;
      float err = Math.Abs(deg - _degrees);
      if (err < _err) {
        _err = err;
        Angle = deg;
        // At is always the lower of the two samples, and Dir points from it toward the higher one.
        At = drop >= 0f ? new Vector3(at.x, bottom, at.z) : new Vector3(at.x - outward.x, top, at.z - outward.z);
        Dir = drop >= 0f ? -outward : outward;
      }
      if (RuleLog.IsOn())
        ModLog.Every("SlopeSpot.Try", RuleLog.DetailSeconds, $"SlopeSpot.Try: {at:F1} slope {deg:0} deg, best {Angle:0} deg at {At:F1}");
    }
  }
}
