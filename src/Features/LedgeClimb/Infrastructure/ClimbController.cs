using System;
using GrabAndClimbIt.Core;
using GrabAndClimbIt.Features.LedgeClimb.Domain;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;
using UnityEngine;

namespace GrabAndClimbIt.Features.LedgeClimb.Infrastructure
{
    /// <summary>
    /// Plays the ledge-grab climb on the climbing player. The recorded clip
    /// (<see cref="ClimbAnimation"/>) drives the pose while the body is pinned to the
    /// path from <see cref="ClimbPath"/>. Palm IK welds the hands to the edge during
    /// the grip. It ends when the clip finishes (handing control back), or when the
    /// climb is no longer valid. Lives on the climbing player only.
    /// </summary>
    internal sealed class ClimbController : MonoBehaviour
    {
        /// <summary>
        /// The one climbing player, or null. Only written by <see cref="Begin"/> and
        /// <see cref="Finish"/>.
        /// </summary>
        internal static Character Active { get; private set; }

        /// <summary>
        /// How far the clip has played (seconds). Only written as this controller
        /// drives the climb.
        /// </summary>
        internal static float ActiveTime { get; private set; }

        /// <summary>
        /// How strongly the pose drives the body this frame, 0 to 1. Only written as
        /// this controller drives the climb.
        /// </summary>
        internal static float ActiveWeight { get; private set; }

        /// <summary>How the last finished climb ended.</summary>
        internal static string LastResult { get; private set; } = "<none>";

        // ----------------------------------------------------------- invariants

        private const float InPlaceCheckAt = 0.6f;   // hips checked at 60 % of the path
        private const float HipsMinAboveRoot = 0.9f; // in-place clip, hips above the root
        private const float HipsMaxAboveRoot = 1.6f;
        private const float PalmResidualMax = 0.05f; // wrist to edge after IK, mid-grip
        private const float OnTopTolerance = 0.05f;

        // A test freeze stays just before the clip's end.
        private const float FreezeBeforeEnd = 0.01f;

        // ---------------------------------------------------------------- state

        private ClimbAnimation _anim;
        private Animator _animator;
        private float _blend;
        private Rigidbody _body;
        private float _clipWeight;
        private float _end;
        private bool _hidItems;
        private bool _inPlaceChecked;
        private Vector3 _inward;
        private PalmIk _palms;
        private bool _palmsChecked;
        private ClimbPath _path;
        private Player _player;
        private float _reachSeconds;
        private float _rise;
        private float _standDistance;
        private Vector3 _start;
        private float _wallDistance;

        // ------------------------------------------------------------ life cycle

        private void Update()
        {
            // StillActive disables this component when it is not the active climber. Update then
            // stops until Begin enables it again.
            if (!StillActive())
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClimbController.Update:idle", RuleLog.StatusSeconds, $"ClimbController.Update: returns idle - enabled={enabled}, last result={LastResult}");
                }

                return;
            }

            // FinishedNow may call Finish, which disposes and nulls _anim. Advance must not run
            // after that.
            if (FinishedNow())
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("ClimbController.Update: returns after the climb finished - result=" + LastResult);
                }

                return;
            }

            // Placement follows clip time, not frame time. It stays in step with the pose while
            // the speed is changed or the clip is frozen.
            Advance(_anim.Time);
        }

        // Runs after the Animator, so the palm IK sits on top of the evaluated pose.
        private void LateUpdate()
        {
            // _palms is null when no palm IK could be made; Begin logs IK off then.
            if (_palms == null || _anim == null || Active != _player)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClimbController.LateUpdate:skip", RuleLog.StatusSeconds,
                        "ClimbController.LateUpdate: no palm IK - palms=" + (_palms != null ? "ready" : "<none>") +
                        $", climbing={Active == _player}");
                }

                return;
            }

            // The grip weight is scaled by the clip fade weight, so the hands let go as the clip
            // fades out.
            float weight = GripWindow.GrabClimb.Weight(_anim.Time) * _clipWeight;
            float residual = _palms.Apply(weight);
            CheckPalmsOnce(_anim.Time, residual);
        }

        private void OnDestroy()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"ClimbController.OnDestroy: climbing={Active == _player}");
            }

            // Destroying the component mid-climb would otherwise leave the body kinematic and
            // Active pointing at this player, and TryStartClimb refuses every climb while Active
            // is set.
            if (Active == _player)
            {
                Finish(completed: false, why: "controller destroyed");
            }
        }

        // ------------------------------------------------------------ per frame

        private bool StillActive()
        {
            bool ok = Active != null && Active == _player;
            if (!ok)
            {
                enabled = false;
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every("ClimbController.StillActive", RuleLog.StatusSeconds, $"ClimbController.StillActive: returns {ok} - active={Active}, enabled={enabled}");
            }

            return ok;
        }

        private bool FinishedNow()
        {
            // Aborts are checked before the end time. A dead or teleporting player is finished as
            // not completed, so they are never snapped to the path's end.
            string interruption = BrokenReason();
            bool finished = interruption != null;
            if (finished)
            {
                Finish(completed: false, why: interruption);
                ModLog.Verbose($"ClimbController.FinishedNow: returns {finished} - aborted: {interruption}");
                return finished;
            }

            float t = _anim.Time;
            ActiveTime = t;
            bool done = t >= _end;
            if (done)
            {
                Finish(completed: true, why: $"clip ended at t={t:0.00}s");
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every("ClimbController.FinishedNow", RuleLog.FastFrameSeconds, $"ClimbController.FinishedNow: returns {done} - t={t:0.00}s, end={_end:0.00}s");
            }

            return done;
        }

        /// <summary>
        /// Why the climb can no longer go on: the player died or is teleporting, or the
        /// pose graph is gone. Null while the climb goes on.
        /// </summary>
        private string BrokenReason()
        {
            bool dead = _player.IsDead();
            bool teleporting = _player.IsTeleporting();
            bool valid = _anim != null && _anim.IsValid;
            string reason = dead || teleporting || !valid
                ? $"dead={dead}, teleporting={teleporting}, graph valid={valid}"
                : null;
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClimbController.BrokenReason", RuleLog.FastFrameSeconds, "ClimbController.BrokenReason: returns " + (reason ?? "<null: the climb goes on>"));
            }

            return reason;
        }

        private void Advance(float t)
        {
            // Once the hands reach the grip the clip plays at its real speed again.
            if (_reachSpeed < 1f)
            {
                if (t >= _path.Facts.GripStart)
                {
                    _reachSpeed = 1f;
                    _anim.SetSpeed(1f);
                }
            }

            // With _blend 0.25 s and _end 3 s: at t = 0.1 fadeIn is 0.4, and at t = 2.9 fadeOut is
            // 0.4. In between, both exceed 1 and the clamp gives 1. A zero blend skips the
            // division and holds full weight.
            float fadeIn = _blend > 0f ? t / _blend : 1f;
            float fadeOut = _blend > 0f ? (_end - t) / _blend : 1f;
            _clipWeight = Mathf.Clamp01(Mathf.Min(fadeIn, fadeOut));

            ClimbOffset offset = _path.OffsetAt(t, _rise, _wallDistance, _standDistance, _clipWeight);
            Place(offset);
            _anim.SetWeight(_clipWeight);

            ActiveWeight = _clipWeight;
            CheckInPlaceOnce(t);

            if (RuleLog.IsOn())
            {
                ModLog.Every("LedgeClimb.Update", RuleLog.FastFrameSeconds, $"LedgeClimb: climbing - t={t:0.00}s/{_end:0.00}s, {offset}, pos={_player.transform.position:F2}");
            }
        }

        /// <summary>
        /// Takes the player off physics onto the scripted path, turns them to face the
        /// wall, hides their hand items so they do not compete with the clip, and plays
        /// the clip. Returns whether the climb is running.
        /// </summary>
        internal bool Begin(Player player, ClimbPath path, AnimationClip clip, in LedgeGeometry ledge,
            float standBeyondEdge, float blendSeconds, in ReachTiming timing)
        {
            // _player is set before the checks, so Finish and OnDestroy compare against this
            // player. If Begin returns early, Active is left unchanged.
            _player = player;
            _body = player.GetComponent<Rigidbody>();
            _animator = player.GetComponentInChildren<Animator>();
            if (_body == null || _animator == null)
            {
                ModLog.Warn($"LedgeClimb: climb not started - body={(_body != null ? "found" : "<none>")}, animator={(_animator != null ? "found" : "<none>")}");
                return false;
            }

            _path = path;
            _end = path.EndTime(clip.length);
            _blend = blendSeconds;
            _start = player.transform.position;
            // _inward points into the wall. The rise is measured from the feet at the start; feet
            // at y 10.0 and a top at 11.4 give 1.4 m.
            _inward = -ledge.WallNormal;
            _rise = ledge.TopPoint.y - _start.y;
            // Only the distance along _inward counts; any sideways offset to the wall point is
            // dropped.
            _wallDistance = Vector3.Dot(ledge.WallPoint - _start, _inward);
            // Example: a wall 0.4 m ahead and standBeyondEdge 0.3 give a stand point 0.7 m in.
            _standDistance = _wallDistance + standBeyondEdge;
            _clipWeight = 0f;
            _inPlaceChecked = false;
            _palmsChecked = false;
            // -1 marks the grip as not measured yet. ResultText reports palmsOk false until a
            // value is recorded.
            _midGripResidual = -1f;
            _palms = PalmIk.Create(_animator, ledge);
            // Facing the wall lines the body up with the path's forward axis, _inward.
            player.transform.rotation = Quaternion.LookRotation(_inward);
            player.SetLookDir(_inward, 0f);
            _body.linearVelocity = Vector3.zero;
            // Velocity is zeroed first, then physics stops moving the body; from here only Place
            // moves it.
            _body.isKinematic = true;
            // Records whether anything was hidden, so release draws items again only when this
            // climb hid them.
            _hidItems = player.HideHandItems(false, true);
            _anim = ClimbAnimation.Play(_animator, clip);
            // Slow before the grip so the reach lasts about the paced reach time; once
            // the hands are on, Advance returns the real speed.
            _reachSeconds = path.ReachSeconds(_rise, _wallDistance, timing.SecondsPerMetre, timing.MaxSeconds);
            // Worked example: GripStart 0.5 s and a paced reach of 1.0 s give speed 0.5, so the
            // reach lasts 1 s. A reach shorter than GripStart clamps to 1, so the clip is never
            // sped up. A path without a grip start plays at full speed.
            _reachSpeed = path.Facts.GripStart > 0f
                ? Mathf.Clamp01(path.Facts.GripStart / _reachSeconds)
                : 1f;
            _anim.SetSpeed(_reachSpeed);
            // Active is set only after the clip plays, so an early return leaves no active
            // climber.
            Active = player;
            enabled = true;
            FlightRecorder.Track(player, "GrabAndClimbIt climber", ClimbFacts);

            ModLog.State(
                "ledge climb", "idle", "climbing",
                $"ledge [{ledge}], rise={_rise:0.00}m, wall={_wallDistance:0.00}m, stand={_standDistance:0.00}m, palm " +
                $"IK={(_palms != null ? "on" : "<off>")}, clip={clip.name} {clip.length:0.00}s, " +
                $"reach={_reachSeconds:0.00}s (clip speed {_reachSpeed:0.00} until the grip), start above " +
                $"ground={LedgeProbe.HeightAboveGround(_start):0.00}m, items hidden={_hidItems}");
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClimbController.Begin:69", RuleLog.StatusSeconds, $"ClimbController.Begin: returns {(Active == player && _anim.IsValid)} (line 69)");
            }

            // An invalid graph still leaves Active set; the next Update's BrokenReason then aborts
            // the climb.
            return Active == player && _anim.IsValid;
        }

        /// <summary>
        /// Test only: holds the climbing pose still at the given clip seconds instead of
        /// ending it, so the part that breaks can be seen. Does nothing when no climb is
        /// playing.
        /// </summary>
        internal string FreezeAt(float time)
        {
            bool frozen = Active == _player && _anim != null;
            if (frozen)
            {
                // Clamped 0.01 s short of _end, so FinishedNow (t >= _end) never completes a
                // frozen climb. A negative time holds the first frame.
                _anim.Freeze(Mathf.Clamp(time, 0f, _end - FreezeBeforeEnd));
            }

            string message = frozen
                ? $"frozen at t={_anim.Time:0.00}s of {_end:0.00}s"
                : "not climbing";
            ModLog.Info("LedgeClimb: test freeze - " + message);
            return message;
        }

        /// <summary>
        /// Test only: carries on playing a frozen climb from where it was held. Does
        /// nothing when no climb is playing.
        /// </summary>
        internal bool ResumeClimb()
        {
            bool resumed = Active == _player && _anim != null;
            if (resumed)
            {
                _anim.Resume();
            }

            ModLog.Info($"LedgeClimb: test resume - climbing={resumed}, t={(resumed ? _anim.Time : 0f):0.00}s");
            return resumed;
        }

        /// <summary>
        /// Hands control back: stops the clip, returns the body to physics, draws the
        /// items again and records the result. Returns true when no climb is playing any more.
        /// </summary>
        internal bool Finish(bool completed, string why)
        {
            // A controller that is not the active climber changes nothing, nor does one with no
            // climb running (never begun, so Active and _player are both null). It reports true
            // only when no climb at all is running.
            if (Active == null || Active != _player)
            {
                bool gone = Active == null;
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClimbController.Finish:75", RuleLog.StatusSeconds, $"ClimbController.Finish: returns {gone} (line 75)");
                }

                return gone;
            }

            // The clip is stopped, Active cleared and the component disabled before release. After
            // that, Update and LateUpdate no longer drive the body.
            _anim?.Dispose();
            _anim = null;
            Active = null;
            enabled = false;

            ReleasePlayer(completed);

            // ResultText runs after release, so a completed climb is measured at the path's end
            // position.
            LastResult = ResultText(completed);
            ModLog.State(
                "ledge climb", "climbing", completed ? "done" : "aborted",
                $"{why}, at " + (_player != null ? _player.transform.position.ToString("F2") : "<no player>") +
                $", items drawn again={_hidItems}, {LastResult}");
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClimbController.Finish:88", RuleLog.StatusSeconds, $"ClimbController.Finish: returns {Active == null} (line 88)");
            }

            return Active == null;
        }

        /// <summary>
        /// Unpins the player: a completed climb is placed at the path's end, the body goes
        /// back to physics and the hidden items are shown again.
        /// </summary>
        private void ReleasePlayer(bool completed)
        {
            if (_player == null)
            {
                ModLog.Verbose($"ClimbController.ReleasePlayer: no player to release - completed={completed}");
                return;
            }

            if (completed)
            {
                // Snaps a completed climb to the path's end, so the player stands on top even if
                // the last frame stopped short.
                Place(_path.OffsetAt(_path.Length, _rise, _wallDistance, _standDistance, 0f));
            }

            _body.isKinematic = false;
            // Velocity is cleared once the body is back on physics, so it resumes from rest.
            _body.linearVelocity = Vector3.zero;
            if (_hidItems)
            {
                // ShowHandItems is reached through the Harmony delegate bound to Humanoid.
                ShowHandItems(_player, false, true);
            }

            ModLog.Verbose($"ClimbController.ReleasePlayer: released - completed={completed}, items drawn={_hidItems}");
        }

        // ------------------------------------------------------- acceptance facts

        private static readonly Action<Humanoid, bool, bool> ShowHandItems = AccessTools.MethodDelegate<Action<Humanoid, bool, bool>>(
            AccessTools.Method(typeof(Humanoid), "ShowHandItems", new[] { typeof(bool), typeof(bool) }));
        private float _midGripResidual = -1f;
        private float _reachSpeed = 1f;
        private string ResultText(bool completed)
        {
            float climbed = _player != null ? _player.transform.position.y - _start.y : 0f;
            // Example: rise 1.40 m and climbed 1.43 m lie within 0.05 m, so the player is on top.
            // An aborted climb is never on top.
            bool ontop = completed && Mathf.Abs(climbed - _rise) <= OnTopTolerance;
            // An un-measured grip reports -1; the band check only judges a measured one.
            bool palmsOk = _midGripResidual >= 0f && _midGripResidual <= PalmResidualMax;
            string residual = _midGripResidual >= 0f ? $"{_midGripResidual * RuleLog.CentimetresPerMetre:0.0}cm" : "<not measured>";
            string result = $"{(completed ? "done" : "aborted")} ontop={ontop} palmsOk={palmsOk} rise={_rise:0.00}m " +
                            $"climbed={climbed:0.00}m palm={residual}";
            ModLog.Verbose("ClimbController.ResultText: returns " + result);
            return result;
        }

        // Once, halfway through the grip window: records how far the wrists stayed
        // from the edge target after the palm IK.
        private void CheckPalmsOnce(float t, float residual)
        {
            GripWindow gate = GripWindow.GrabClimb;
            // Example: a grip window of 0.5 to 1.3 s measures on the first frame at or after 0.9
            // s.
            bool measure = !_palmsChecked && t >= (gate.Start + gate.End) * 0.5f;
            if (measure)
            {
                _palmsChecked = true;
                _midGripResidual = residual;
                ModLog.CheckRange("LedgeClimb: wrist to edge target after palm IK, mid-grip",
                    residual, 0f, PalmResidualMax, "m");
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every("ClimbController.CheckPalmsOnce", RuleLog.StatusSeconds, $"ClimbController.CheckPalmsOnce: t={t:0.00}s, " +
                                                                  $"residual={residual * RuleLog.CentimetresPerMetre:0.0}cm, " +
                                                                  $"checked={_palmsChecked}, due now={measure}");
            }
        }

        // ------------------------------------------------- per-frame diagnostics

        private string ClimbFacts()
        {
            float t = _anim != null ? _anim.Time : 0f;
            string summary = Active == _player
                ? $"climbing t={t:0.00}s, rise={_rise:0.00}m, wall={_wallDistance:0.00}m, " +
                  $"weight={_clipWeight:0.00}, " +
                  $"kinematic={_body != null && _body.isKinematic}"
                : "not climbing";
            if (ModLog.IsDue("ClimbController.ClimbFacts", RuleLog.DetailSeconds))
            {
                ModLog.Every("ClimbController.ClimbFacts", RuleLog.DetailSeconds, "ClimbController.ClimbFacts: returns " + summary);
            }

            return summary;
        }

        private void Place(ClimbOffset offset)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClimbController.Place", RuleLog.StatusSeconds, $"ClimbController.Place(offset={offset})");
            }

            // Only up and _inward are applied, so the path never moves the player sideways from
            // the start.
            Vector3 position = _start + (Vector3.up * offset.Up) + (_inward * offset.Forward);
            // Body and transform are both written, so physics and rendering agree on the pinned
            // spot this frame.
            _body.position = position;
            _player.transform.position = position;
        }

        // Once, at 60 % of the path: the clip is in place, so the hips must stay
        // between 0.9 and 1.6 m above the player root.
        private void CheckInPlaceOnce(float t)
        {
            // Example: a path length of 2.0 s checks on the first frame with t >= 1.2 s.
            if (_inPlaceChecked || t < _path.Length * InPlaceCheckAt)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClimbController.CheckInPlaceOnce:126", RuleLog.StatusSeconds, $"ClimbController.CheckInPlaceOnce: returns (line 126) - inputs (t={t})");
                }

                return;
            }

            // Marked before the bone lookup, so a rig without a hips bone is not searched every
            // frame.
            _inPlaceChecked = true;
            Transform hips = _animator.GetBoneTransform(HumanBodyBones.Hips);
            if (hips == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClimbController.CheckInPlaceOnce:129", RuleLog.StatusSeconds, $"ClimbController.CheckInPlaceOnce: returns (line 129) - inputs (t={t})");
                }

                return;
            }

            // Measured in the player's local frame, so neither world height nor facing affects it.
            float hipsAboveRoot = _player.transform.InverseTransformPoint(hips.position).y;
            ModLog.CheckRange("LedgeClimb: hips above the player root at 60 % of the climb (in-place clip)",
                hipsAboveRoot, HipsMinAboveRoot, HipsMaxAboveRoot, "m");
        }
    }
}
