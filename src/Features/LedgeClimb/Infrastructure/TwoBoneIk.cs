using GrabAndClimbIt.Core;
using KydlCore.Common;
using UnityEngine;

namespace GrabAndClimbIt.Features.LedgeClimb.Infrastructure;

/// <summary>
/// Solves a two-bone arm chain (upper arm + lower arm) so its end transform reaches
/// a target position: the target distance is clamped to the chain's reach, both
/// joints are bent to the law-of-cosines angles about the chain's plane, and the
/// upper arm is then swung toward the target.
/// </summary>
internal static class TwoBoneIk
{
    /// <summary>Distances below this are treated as degenerate (coincident bones).</summary>
    private const float Epsilon = 0.001f;


    /// <summary>
    /// Pulls the chain toward <paramref name="target" /> in one pass.
    /// </summary>
    /// <param name="upper">Upper arm bone.</param>
    /// <param name="lower">Lower arm bone.</param>
    /// <param name="end">Hand bone - the chain's end transform to bring to target.</param>
    /// <param name="target">World position the end is pulled toward.</param>
    /// <returns>The distance left between the end and the target, in metres.</returns>
    internal static float Solve(Transform upper, Transform lower, Transform end, Vector3 target)
    {
        if (RuleLog.IsOn()) { ModLog.Every("TwoBoneIk.Solve", RuleLog.StatusSeconds, $"TwoBoneIk.Solve(upper={upper}, lower={lower}, end={end}, target={target})"); }

        var shoulder = upper.position;
        var elbow = lower.position;
        var tip = end.position;

        // Lengths come from the current pose on every call, so any rig scale is taken as it is.
        float upperLength = Vector3.Distance(shoulder, elbow);
        float lowerLength = Vector3.Distance(elbow, tip);

        // Kept within (0, total length). With bones of 0.30 and 0.25, a target 0.70 away is
        // clamped to 0.549; the arm goes almost straight and about 0.15 is left over.
        float distance = Mathf.Clamp(
            Vector3.Distance(shoulder, target),
            Epsilon,
            upperLength + lowerLength - Epsilon);

        float shoulderAngle = Angle(tip - shoulder, elbow - shoulder);
        float elbowAngle = Angle(shoulder - elbow, tip - elbow);
        float pullAngle = Angle(tip - shoulder, target - shoulder);

        // Law of cosines; clamping the cosine keeps Acos from returning NaN on rounding past ±1.
        var targetShoulderAngle = Mathf.Acos(Mathf.Clamp(
            (lowerLength * lowerLength - upperLength * upperLength - distance * distance) / (-2f * upperLength * distance),
            -1f,
            1f));
        var targetElbowAngle = Mathf.Acos(Mathf.Clamp(
            (distance * distance - upperLength * upperLength - lowerLength * lowerLength) / (-2f * upperLength * lowerLength),
            -1f,
            1f));

        // The turn axis is the chain's own plane; a straight arm has none, so the
        // upper arm's forward stands in.
        var turnAxis = Vector3.Cross(tip - shoulder, elbow - shoulder);
        // A squared length under about 1e-6 counts as no plane.
        if (turnAxis.sqrMagnitude < 1.0000001e-06f)
        {
            turnAxis = Vector3.Cross(tip - shoulder, upper.forward);
        }

        turnAxis.Normalize();
        var turnDirection = Vector3.Cross(tip - shoulder, target - shoulder);
        // When the tip already points at the target there is no axis, and no swing is applied.
        bool hasTurnDirection = turnDirection.sqrMagnitude > 1.0000001e-06f;

        var upperRotationBefore = upper.rotation;
        var lowerRotationBefore = lower.rotation;

        // World axes are brought into local space with the rotations saved before any change.
        // Reading them after the first assignment would turn the wrong axis.
        var upperRotation = Quaternion.AngleAxis(
            (targetShoulderAngle - shoulderAngle) * Mathf.Rad2Deg,
            Quaternion.Inverse(upperRotationBefore) * turnAxis);
        var lowerRotation = Quaternion.AngleAxis(
            (targetElbowAngle - elbowAngle) * Mathf.Rad2Deg,
            Quaternion.Inverse(lowerRotationBefore) * turnAxis);
        var directionalRotation = hasTurnDirection
            ? Quaternion.AngleAxis(pullAngle * Mathf.Rad2Deg,
                Quaternion.Inverse(upperRotationBefore) * turnDirection.normalized)
            : Quaternion.identity;

        // The bend is applied first, then the swing, in local space. The swing angle was measured
        // on the pose from before the solve.
        upper.localRotation = upper.localRotation * upperRotation * directionalRotation;
        lower.localRotation = lower.localRotation * lowerRotation;

        // Read after both bones are set, so it reflects the hand's new position.
        float residual = Vector3.Distance(end.position, target);
        if (RuleLog.IsOn()) { ModLog.Every("TwoBoneIk.Solve:46", RuleLog.StatusSeconds, $"TwoBoneIk.Solve: returns {residual} (line 46)"); }

        return residual;
    }


    /// <summary>
    /// Unsigned angle between two vectors - the arc cosine of the clamped dot
    /// product of their normalized forms, in radians.
    /// </summary>
    private static float Angle(Vector3 from, Vector3 to)
    {
        // Unity normalizes a near-zero vector to zero, which gives a dot of 0 and so a 90° result.
        var result = Mathf.Acos(
            Mathf.Clamp(Vector3.Dot(from.normalized, to.normalized), -1f, 1f));
        if (ModLog.IsDue("TwoBoneIk.Angle", RuleLog.DetailSeconds))
        {
            ModLog.Every("TwoBoneIk.Angle", RuleLog.DetailSeconds, $"TwoBoneIk.Angle: returns {result * Mathf.Rad2Deg:0.0}deg - from={from:F3}, to={to:F3}");
        }

        return result;
    }
}
