using GrabAndClimbIt.Core;
using KydlCore.Common;
using UnityEngine;

namespace GrabAndClimbIt.Features.LedgeClimb.Infrastructure;

/// <summary>
/// Puts each palm on the ledge's edge while the player hangs there.
///
/// Arm bones are resolved by their HumanBodyBones role. Target:
/// <list type="bullet">
/// <item>wrist altitude = top + <see cref="WristAboveTop"/>;</item>
/// <item>depth = <see cref="WristOutFromFace"/> off the wall's plane, on the face side.</item>
/// </list>
/// </summary>
internal sealed class PalmIk
{
    /// <summary>Wrist altitude above the ledge top - what puts the palms on the
    /// edge.</summary>
    internal const float WristAboveTop = 0.04f;

    /// <summary>The wrist's resting distance off the wall plane.</summary>
    internal const float WristOutFromFace = 0.03f;

    /// <summary>
    /// Fixed at creation; a ledge read again needs a new PalmIk.
    /// </summary>
    private readonly float _edgeHeight;
    private readonly Arm _left;
    private readonly Arm _right;
    private readonly Vector3 _wallNormal;
    private readonly Vector3 _wallPoint;


    private PalmIk(Arm left, Arm right, in LedgeGeometry ledge)
    {
        _left = left;
        _right = right;
        _wallPoint = ledge.WallPoint;
        _wallNormal = ledge.WallNormal;
        _edgeHeight = ledge.TopPoint.y;
        if (RuleLog.IsOn()) { ModLog.Verbose($"PalmIk: built - edge height={_edgeHeight:0.00}m, wall point={_wallPoint:F2}, " + $"normal={_wallNormal:F2}"); }
    }


    /// <summary>
    /// Resolves both arm chains by HumanBodyBones role off the animator, or
    /// returns null when either chain is missing.
    /// </summary>
    /// <param name="animator">The player's Visual Animator.</param>
    /// <param name="ledge">The ledge geometry to grip.</param>
    internal static PalmIk? Create(Animator animator, in LedgeGeometry ledge)
    {
        var left = Arm.Find(
            animator, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand);
        var right = Arm.Find(
            animator, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand);
        // Both arms are required; if one is missing, neither gets IK.
        var result = left != null && right != null ? new PalmIk(left, right, in ledge) : null;
        if (result == null)
        {
            ModLog.Warn($"LedgeClimb: palm IK off - arm bones missing (left={(left != null ? "found" : "<none>")}, " +
                        $"right={(right != null ? "found" : "<none>")})");
        }

        return result;
    }


    /// <summary>
    /// Pulls both wrists toward the ledge by <paramref name="weight" />.
    /// </summary>
    /// <param name="weight">The blend weight, 0 to 1; 0 or less returns immediately.</param>
    /// <returns>The worst residual across both arms, in metres; 0 when the weight is off.</returns>
    internal float Apply(float weight)
    {
        // No bone is touched, so the animated pose stands as it is.
        if (weight <= 0f)
        {
            if (RuleLog.IsOn()) { ModLog.Every("PalmIk.Apply:off", RuleLog.StatusSeconds, $"PalmIk.Apply: weight={weight:0.00}, nothing to do"); }

            return 0f;
        }

        // Each arm is solved independently, and the larger miss is reported.
        float residual = Mathf.Max(Solve(_left, weight), Solve(_right, weight));
        if (RuleLog.IsOn()) { ModLog.Every("PalmIk.Apply", RuleLog.FrameSeconds, $"PalmIk.Apply: weight={weight:0.00}, residual={residual * RuleLog.CentimetresPerMetre:0.0}cm"); }

        return residual;
    }


    /// <summary>
    /// Solves one arm's two-bone IK toward the wrist-above-the-edge target,
    /// keeping the hand's rotation across the solve.
    /// </summary>
    /// <param name="arm">The arm chain resolved by Create.</param>
    /// <param name="weight">Blend weight, 0 to 1.</param>
    /// <returns>The end-to-target residual in metres; Apply keeps the worst across both arms.</returns>
    private float Solve(Arm arm, float weight)
    {
        var wrist = arm.Hand.position;
        // Saved because rotating the upper and lower arm carries the child hand around; restored
        // after the solve.
        var handRotation = arm.Hand.rotation;
        // The wrist's current distance off the wall's plane, so the target sits
        // exactly WristOutFromFace in front of it.
        float planeOffset = Vector3.Dot(wrist - _wallPoint, _wallNormal);
        // Shifts the wrist only along the normal. A wrist 0.20 m off the plane moves by -0.17 m
        // and ends 0.03 m off it. With the flat normal LedgeProbe supplies, the height set next
        // leaves that distance alone.
        var target = wrist + (_wallNormal * (WristOutFromFace - planeOffset));
        // An edge at 1.50 m puts the wrist at 1.54 m.
        target.y = _edgeHeight + WristAboveTop;
        // Vector3.Lerp clamps its factor, so a weight above 1 acts as 1.
        var pulled = Vector3.Lerp(wrist, target, weight);
        var residual = TwoBoneIk.Solve(arm.Upper, arm.Lower, arm.Hand, pulled);
        arm.Hand.rotation = handRotation;
        if (RuleLog.IsOn()) { ModLog.Every("PalmIk.Solve." + arm.Hand.name, RuleLog.FrameSeconds, $"PalmIk.Solve: {arm.Hand.name} " + $"moved {Vector3.Distance(wrist, pulled) * RuleLog.CentimetresPerMetre:0.0}cm, " + $"residual={residual * RuleLog.CentimetresPerMetre:0.0}cm"); }

        return residual;
    }


    /// <summary>
    /// One arm's three-bone chain: upper arm, lower arm and hand transforms.
    /// </summary>
    private sealed class Arm
    {
        private Arm(Transform upper, Transform lower, Transform hand)
        {
            if (RuleLog.IsOn()) { ModLog.Every("Arm.Arm", RuleLog.StatusSeconds, $"Arm.Arm(upper={upper}, lower={lower}, hand={hand})"); }

            Upper = upper;
            Lower = lower;
            Hand = hand;
        }

        /// <summary>Upper arm bone.</summary>
        internal Transform Upper { get; }

        /// <summary>Lower arm bone.</summary>
        internal Transform Lower { get; }

        /// <summary>Hand bone - the IK end transform.</summary>
        internal Transform Hand { get; }


        /// <summary>
        /// Resolves the three bones by their HumanBodyBones role, or returns null when
        /// any is missing - the caller then runs without palm IK.
        /// </summary>
        /// <param name="animator">The Visual animator.</param>
        /// <param name="upper">The upper-arm role.</param>
        /// <param name="lower">The lower-arm role.</param>
        /// <param name="hand">The hand role.</param>
        internal static Arm? Find(Animator animator, HumanBodyBones upper, HumanBodyBones lower, HumanBodyBones hand)
        {
            // GetBoneTransform returns null for a role this rig does not map.
            var upperBone = animator.GetBoneTransform(upper);
            var lowerBone = animator.GetBoneTransform(lower);
            var handBone = animator.GetBoneTransform(hand);
            var result = upperBone != null && lowerBone != null && handBone != null
                ? new Arm(upperBone, lowerBone, handBone)
                : null;
            if (RuleLog.IsOn()) { ModLog.Verbose("PalmIk.Arm.Find: returns " + (result != null ? handBone!.name : "<none>") + $" - upper={(upperBone != null ? upperBone.name : "<none>")}" + $", lower={(lowerBone != null ? lowerBone.name : "<none>")}" + $", hand={(handBone != null ? handBone.name : "<none>")}"); }

            return result;
        }
    }
}
