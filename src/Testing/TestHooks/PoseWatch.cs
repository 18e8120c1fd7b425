/*
 * A test-only component that samples the local player's humanoid bones each LateUpdate while that
 * player is the active climber, keeping the worst values seen and the climb time of each. The
 * poseWatch hook attaches a fresh watcher, and poseReport judges the recorded extremes against
 * fixed limits. Frames where the clip weight is below full are counted as blend frames and logged
 * but never judged. Execution order 10000 runs this LateUpdate after scripts with a lower order.
 */
using GrabAndClimbIt.Core;
using GrabAndClimbIt.Features.LedgeClimb.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace GrabAndClimbIt.Testing.TestHooks {
  /// <summary>
  /// Pose test limits while visible testing: any segment crossed on itself (knees or feet
  /// past each other, hands across) fails, and so does any bone stretched over 2cm. Log
  /// only, the climb is untouched.
  /// </summary>
  [DefaultExecutionOrder(10000)]
  internal sealed class PoseWatch : MonoBehaviour {
    /// <summary>
    /// A gap below Crossed fails, while a gap below Touch is only noted. MaxKneeBack is in degrees
    /// and MaxStretch in metres. A clip weight of 0.999 or more counts as full.
    /// </summary>
    private const float Touch = 0.03f, Crossed = 0f, MaxKneeBack = 5f, MaxStretch = 0.02f, FullClipWeight = 0.999f;
    /// <summary>
    /// Each entry holds a segment's start bone, end bone and label. TrackStretch compares each
    /// segment's length with its length on the first judged frame.
    /// </summary>
    private static readonly (HumanBodyBones, HumanBodyBones, string)[] Bones = {
      (HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, "left thigh"), (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, "left shin"),
      (HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, "right thigh"), (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, "right shin"),
      (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, "left upper arm"), (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, "left forearm"),
      (HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, "right upper arm"), (HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, "right forearm") };
    private static PoseWatch s_watch;
    private Animator _animator;
    private int _frames, _blendFrames;
    private float _kneeBack, _stretch, _kneeGapT, _footGapT, _handGapT, _kneeBackT, _stretchT;
    private float _blendFootGap = float.MaxValue, _blendKneeGap = float.MaxValue;
    private Player _player;
    private float[] _rest;
    /// <summary>
    /// The minimum gaps start at float.MaxValue, so the first sample always replaces them. The knee
    /// and stretch maxima start at 0, so knee angles of 0 or less are never recorded.
    /// </summary>
    private float _kneeGap = float.MaxValue, _footGap = float.MaxValue, _handGap = float.MaxValue;
    private string _stretchBone = "-";

    private void LateUpdate() {
      // Sampling happens only while this watcher's player is the active climber, and stops if the
      // animator or player is gone.
      if (_animator == null || _player == null || ClimbController.Active != _player) return;
      float t = ClimbController.ActiveTime;
      Transform root = _player.transform;
      // Fade frames update only the blend knee and foot minima and do not count toward _frames.
      if (ClimbController.ActiveWeight < FullClipWeight) { WatchBlend(root); return; }
      TrackGaps(-root.right, t);
      TrackKnees(root, t);
      TrackStretch(t);
      _frames++;
    }

    /// <summary>
    /// A missing bone falls back to the player's root position, so the measurements still return a
    /// value.
    /// </summary>
    private Vector3 Bone(HumanBodyBones b) {
      Transform t = _animator.GetBoneTransform(b);
      return t != null ? t.position : _player.transform.position;
    }

    /// <summary>
    /// This is the signed separation of a from b along left, positive when a lies further left. For
    /// example, a left knee 0.1 m left of the root and a right knee 0.08 m right of it give 0.18.
    /// If the knees swap sides the value goes negative, which Problems reports as crossed.
    /// </summary>
    private float Gap(HumanBodyBones a, HumanBodyBones b, Vector3 left) => Vector3.Dot(Bone(a) - Bone(b), left);

    private void WatchBlend(Transform root) {
      _blendKneeGap = Mathf.Min(_blendKneeGap, Gap(HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg, -root.right));
      _blendFootGap = Mathf.Min(_blendFootGap, Gap(HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot, -root.right));
      _blendFrames++;
    }

    private void TrackGaps(Vector3 left, float t) {
      Track(ref _kneeGap, ref _kneeGapT, Gap(HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg, left), t);
      Track(ref _footGap, ref _footGapT, Gap(HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot, left), t);
      Track(ref _handGap, ref _handGapT, Gap(HumanBodyBones.LeftHand, HumanBodyBones.RightHand, left), t);
    }

    private void TrackKnees(Transform root, float t) {
      TrackKnee(HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, root, t);
      TrackKnee(HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, root, t);
    }

    private void TrackKnee(HumanBodyBones hipBone, HumanBodyBones kneeBone, HumanBodyBones ankleBone, Transform root, float t) {
      Vector3 hip = Bone(hipBone), knee = Bone(kneeBone), ankle = Bone(ankleBone);
      Vector3 thigh = (knee - hip).normalized, shin = (ankle - knee).normalized;
      // The cross of the unit thigh and shin vectors, projected on the root's right axis, is the
      // sine of the bend about that axis, and the minus sign sets which bend direction counts as
      // positive. The clamp keeps Asin defined when rounding pushes the dot past ±1. For example,
      // a dot of -0.5 gives Asin of -30°, so deg is 30.
      float deg = -Mathf.Asin(Mathf.Clamp(Vector3.Dot(Vector3.Cross(thigh, shin), root.right), -1f, 1f)) * Mathf.Rad2Deg;
      if (deg <= _kneeBack) return;
      _kneeBack = deg;
      _kneeBackT = t;
    }

    private void TrackStretch(float t) {
      // Rest lengths are taken on the first judged frame, so stretch is measured against that
      // frame's pose.
      if (_rest == null) {
        _rest = new float[Bones.Length];
        for (int i = 0; i < Bones.Length; i++) _rest[i] = Vector3.Distance(Bone(Bones[i].Item1), Bone(Bones[i].Item2));
      }
      for (int i = 0; i < Bones.Length; i++) {
        // Shrinking counts as well as growing. For example, a rest length of 0.40 m that becomes
        // 0.425 m is a stretch of 0.025, over the 0.02 limit.
        float stretch = Mathf.Abs(Vector3.Distance(Bone(Bones[i].Item1), Bone(Bones[i].Item2)) - _rest[i]);
        if (stretch <= _stretch) continue;
        _stretch = stretch;
        _stretchT = t;
        _stretchBone = Bones[i].Item3;
      }
    }

    [TestHook("GrabAndClimbIt.poseWatch")]
    private static string Watch() {
      Player p = Player.m_localPlayer;
      Animator anim = p != null ? p.GetComponentInChildren<Animator>() : null;
      if (anim == null || !anim.isHuman) return "no player / humanoid animator";
      // The old watcher is dropped and the static points at the new one, so recording starts again
      // from nothing.
      if (s_watch != null) Destroy(s_watch);
      s_watch = p.gameObject.AddComponent<PoseWatch>();
      s_watch._animator = anim;
      s_watch._player = p;
      ModLog.Info($"PoseWatch: on - limits: limbs not crossed (gap >= {Crossed} m, < {Touch} m reported as touching), " +
                  $"knee bent backward <= {MaxKneeBack} deg, stretch <= {MaxStretch} m");
      return "pose watch on";
    }

    [TestHook("GrabAndClimbIt.poseReport")]
    private static string Report() {
      // A run that saw only blend frames has no judged frames and gives no verdict.
      if (s_watch == null || s_watch._frames == 0) { ModLog.Warn("PoseWatch: report - no climb frames watched"); return "no climb frames"; }
      PoseWatch w = s_watch;
      string problems = w.Problems();
      string result = problems.Length == 0 ? $"pose ok ({w.Values()})" : $"pose BAD: {problems}({w.Values()})";
      ModLog.Info($"PoseWatch: {result}");
      return result;
    }

    /// <summary>
    /// Only these fail the pose. Gaps that are merely close are listed as notes by Values.
    /// </summary>
    private string Problems() =>
      (_kneeGap < Crossed ? "knees crossed; " : "") + (_footGap < Crossed ? "feet crossed; " : "") + (_handGap < Crossed ? "hands crossed; " : "") +
      (_kneeBack > MaxKneeBack ? "knee bends backward; " : "") + (_stretch > MaxStretch ? "bone stretched; " : "");

    private string Values() {
      string near = (_kneeGap < Touch ? " knees touched;" : "") + (_footGap < Touch ? " feet touched;" : "") + (_handGap < Touch ? " hands touched;" : "");
      string s = $"frames {_frames}, knee gap min {_kneeGap:0.00} m at t={_kneeGapT:0.00}, " +
        $"foot gap min {_footGap:0.00} m at t={_footGapT:0.00}, hand gap min {_handGap:0.00} m at t={_handGapT:0.00}, " +
        $"knee bent backward max {_kneeBack:0} deg at t={_kneeBackT:0.00}, stretch max {_stretch * RuleLog.CentimetresPerMetre:0.0} cm ({_stretchBone}) at t={_stretchT:0.00}";
      if (near.Length > 0) s += ", note:" + near;
      if (_blendFrames > 0) s += $", blend (fade frames, not judged): {_blendFrames} frames, knee gap min {_blendKneeGap:0.00} m, foot gap min {_blendFootGap:0.00} m";
      return s;
    }

    /// <summary>
    /// Keeps the smallest value and the climb time it was seen. A tie keeps the earlier time.
    /// </summary>
    private static void Track(ref float min, ref float at, float value, float t) {
      if (value >= min) return;
      min = value;
      at = t;
    }
  }
}
