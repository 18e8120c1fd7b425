/*
 * Loads a recorded climb clip and a climb path from the mod bundle, then, on each jump press,
 * reads the ledge ahead of the player, decides whether it can be climbed and, if so, hands the
 * climb to a ClimbController on that player. Start must succeed first: it sets Running, and
 * TryStartClimb refuses every press while Running is false. Evaluate builds limits from the
 * current settings, reads the climber and the ledge, and passes both to LedgeRules for the
 * decision. Stop clears Running and ends any climb on the local player. LastDecision and LastTop
 * keep the last attempt for diagnostics.
 */
using System;
using GrabAndClimbIt.Bootstrap;
using GrabAndClimbIt.Configuration;
using GrabAndClimbIt.Core;
using GrabAndClimbIt.Features.LedgeClimb.Domain;
using GrabAndClimbIt.Features.LedgeClimb.Infrastructure;
using KydlCore.Common;
using KydlCore.Core;
using UnityEngine;

namespace GrabAndClimbIt.Features.LedgeClimb.Infrastructure
{
    /// <summary>
    /// Switchable ledge-climb feature. Start() loads the clip and the climb path from
    /// the mod bundle; TryStartClimb answers the jump gate. Infrastructure/ holds the
    /// implementation details (the scripted climb controller).
    /// </summary>
    internal sealed class LedgeClimbFeature : IFeature
    {
        internal const string FeatureId = "ledgeclimb";

        internal LedgeClimbFeature()
        {
            // Read before Instance is overwritten, so it reports whether an earlier feature object
            // existed; Instance always holds the most recently constructed one.
            bool wasCreated = Instance != null;
            Instance = this;
            ModLog.Verbose(
                $"LedgeClimbFeature: created - replaced an older instance={wasCreated}, id={FeatureId}");
        }

        internal static LedgeClimbFeature Instance { get; private set; }

        internal bool Running { get; private set; }

        // ------------------------------------------------- diagnostics

        /// <summary>What the last climb attempt decided.</summary>
        internal static string LastDecision { get; private set; } = "<none>";

        /// <summary>Where the last reach was aimed.</summary>
        internal static Vector3 LastTop { get; private set; }

        private const string ClipAsset = "GrabClimb";
        private const string PathAsset = "GrabClimbPath";

        private AnimationClip _clip;
        private ClimbPath _path;

        public string Id => FeatureId;

        public bool IsEnabled()
        {
            bool on = ModSettings.FeatureOn(null);
            if (ModLog.IsDue("LedgeClimbFeature.IsEnabled", RuleLog.DetailSeconds))
            {
                ModLog.Every("LedgeClimbFeature.IsEnabled", RuleLog.DetailSeconds, $"LedgeClimbFeature.IsEnabled: returns {on} - running={Running}");
            }

            return on;
        }

        /// <summary>
        /// Loads the ledge-climb clip and climb path from the mod bundle.
        /// </summary>
        public bool Start()
        {
            // Running is true only when LoadAssets found no problem; otherwise problem names the
            // first failure found by AssetProblem.
            Running = LoadAssets(out string problem);
            // The clip and path are read for the message only on success, since either may be null
            // after a failed load.
            ModLog.State("ledge climb feature", "stopped", Running ? "started" : "failed",
                Running
                    ? $"clip {_clip.name} {_clip.length:0.00}s, path {_path.SampleCount} samples, " +
                      $"rise {_path.ClipRise:0.00}m"
                    : problem);
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"LedgeClimbFeature.Start: returns {Running} (line 42)");
            }

            return Running;
        }

        public bool Stop()
        {
            // Cleared first, so TryStartClimb refuses new presses from here on.
            Running = false;
            // Only the local player's controller is ended here; a player with no controller counts
            // as having no climb to end.
            var climbing = Player.m_localPlayer != null
                ? Player.m_localPlayer.GetComponent<ClimbController>()
                : null;
            // Finish reports whether any climb is still running, so ended is false only when a
            // climb other than this controller's is still active.
            bool ended = climbing == null || climbing.Finish(completed: false, why: "feature stopped");
            ModLog.State("ledge climb feature", "started", "stopped", $"running climb ended={ended}");
            return ended;
        }

        internal static void ResetLastDecision()
        {
            LastDecision = "<none>";
            LastTop = Vector3.zero;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"LedgeClimbFeature.ResetLastDecision: cleared - decision={LastDecision}, top={LastTop:F2}");
            }
        }

        /// <summary>
        /// The jump gate's attempt: try a ledge climb and say whether one started for
        /// this press.
        /// </summary>
        internal bool TryStartClimb(Player player)
        {
            // ClimbController.Active is static, so a climb by any player blocks a new one until it
            // finishes.
            if (!Running || ClimbController.Active != null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("LedgeClimbFeature.TryStartClimb:57", RuleLog.StatusSeconds,
                        $"LedgeClimbFeature.TryStartClimb: returns false (line 57) - inputs (player={player})");
                }

                return false;
            }

            // Evaluate always fills ledge and facts, so the diagnostics below record the aimed top
            // point even when the press falls back to the normal jump.
            OperationResponse<float> decision = Evaluate(player, out LedgeGeometry ledge, out string facts);
            ModLog.Decision("ledge climb",
                decision.IsSuccess ? "climb" : "vanilla jump (" + decision.Reason + ")", facts);
            LastDecision = (decision.IsSuccess ? "climb" : "vanilla jump (" + decision.Reason + ")") + ": " + facts;
            LastTop = ledge.TopPoint;
            if (!decision.IsSuccess)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("LedgeClimbFeature.TryStartClimb:rejected", RuleLog.StatusSeconds, "LedgeClimbFeature.TryStartClimb: returns false - " + decision.Reason);
                }

                return false;
            }

            // An existing controller is reused; Begin resets its per-climb state before playing.
            var climb = player.GetComponent<ClimbController>();
            if (climb == null)
            {
                climb = player.gameObject.AddComponent<ClimbController>();
            }

            var timing = new ReachTiming(ModSettings.ReachSecondsPerMetre.Value, ModSettings.MaxReachSeconds.Value);
            // False when the player has no Rigidbody or Animator, or when the clip graph is not
            // valid after starting.
            bool climbed = climb.Begin(player, _path, _clip, ledge, ModSettings.StandBeyondEdge.Value, ModSettings.BlendSeconds.Value, timing);
            if (RuleLog.IsOn())
            {
                ModLog.Every("LedgeClimbFeature.TryStartClimb:71", RuleLog.StatusSeconds, $"LedgeClimbFeature.TryStartClimb: returns {climbed} (line 71)");
            }

            return climbed;
        }

        /// <summary>
        /// Reads the ledge ahead of the player and decides whether it can be climbed.
        /// </summary>
        internal static OperationResponse<float> Evaluate(Player player, out LedgeGeometry ledge, out string facts)
        {
            // Built fresh on every call, so changed settings apply from the next press onward.
            var reach = new LedgeReach(
                ModSettings.MaxGroundReach.Value,
                ModSettings.MaxAirReach.Value,
                ModSettings.MinAirReach.Value);
            var limits = new LedgeLimits(
                ModSettings.MinLedgeHeight.Value,
                ModSettings.MaxLedgeHeight.Value,
                reach,
                ModSettings.MaxWallDistance.Value,
                ModSettings.MinTopNormalY.Value,
                ModSettings.MinForwardInput.Value);
            Vector3 move = player.GetMoveDir();
            Vector3 look = player.GetLookDir();
            // Without move input the climb direction falls back to the facing.
            Vector3 facing = Vector3.ProjectOnPlane(look, Vector3.up).normalized;
            // Move input counts only above a squared length of 0.01, a length of 0.1: a move of
            // length 0.05 gives 0.0025 and the flattened facing is used instead.
            Vector3 climb = move.sqrMagnitude > 0.01f ? move : facing;
            ClimberState climber = ReadClimber(player, move, facing);

            // A grounded player searches up to the ground reach, a player in the air up to the air
            // reach.
            float levelReach = climber.OnGround ? limits.MaxGroundReach : limits.MaxAirReach;
            LedgeShape shape = LedgeProbe.Read(player.transform.position, climb, levelReach, limits, out ledge);
            OperationResponse<float> response = LedgeRules.Decide(shape, climber, limits);
            facts = shape + ", " + climber + ", feet=" + player.transform.position.ToString("F2");
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"LedgeClimbFeature.Evaluate: returns {response} - {facts}, limits=[{limits}]");
            }

            return response;
        }

        private static ClimberState ReadClimber(Player player, Vector3 move, Vector3 facing)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("LedgeClimbFeature.ReadClimber", RuleLog.StatusSeconds, $"LedgeClimbFeature.ReadClimber(player={player}, move={move}, facing={facing})");
            }

            // Every state getter is called while building the array; IndexOf finds a true entry
            // when any one condition holds, and then the climb counts as interrupted.
            bool interrupted = Array.IndexOf(new[]
            {
                player.IsDead(), player.InAttack(), player.InDodge(), player.IsSwimming(), player.IsAttached(),
                player.IsStaggering(), player.IsKnockedBack(), player.IsSitting(), player.IsTeleporting(),
                player.IsDebugFlying(), player.InPlaceMode(),
            }, true) >= 0;
            // Cosine between the move and the flattened facing, clamped to 0 to 1: moving straight
            // ahead gives 1, sideways 0, backwards a negative value clamped to 0, and no input 0.
            float alignment = move.sqrMagnitude > 0.01f ? Mathf.Clamp01(Vector3.Dot(move.normalized, facing)) : 0f;
            var state = new ClimberState(
                player.IsOnGround(), player.IsEncumbered(), interrupted, alignment, LedgeProbe.HeightAboveGround(player.transform.position));
            if (RuleLog.IsOn())
            {
                ModLog.Every("LedgeClimbFeature.ReadClimber:80", RuleLog.StatusSeconds, $"LedgeClimbFeature.ReadClimber: returns {state} (line 80)");
            }

            return state;
        }

        private bool LoadAssets(out string problem)
        {
            // A missing bundle leaves both assets null through FromBundle, and AssetProblem
            // reports it as the root cause.
            AssetBundle bundle = Plugin.Bundle;
            ModLog.Verbose($"LedgeClimbFeature.LoadAssets: bundle={NameOf(bundle)}, clip={ClipAsset}, path={PathAsset}");
            _clip = FromBundle<AnimationClip>(bundle, ClipAsset);
            var pathText = FromBundle<TextAsset>(bundle, PathAsset);
            string parseError = null;
            // The path text is parsed only when the text asset was found; parseError stays null
            // otherwise.
            _path = pathText != null ? ClimbPath.Parse(pathText.text, out parseError) : null;
            // Success is judged only by problem being null, not by checking the loaded fields
            // again.
            problem = AssetProblem(bundle, pathText, parseError);
            bool ok = problem == null;
            ModLog.Verbose($"LedgeClimbFeature.LoadAssets: returns {ok} - problem={problem ?? "<none>"}");
            return ok;
        }

        private static T FromBundle<T>(AssetBundle bundle, string name) where T : UnityEngine.Object
        {
            // Bundle lookup: the assets the mod ships are searched for in the bundle.
            T result = bundle != null ? bundle.LoadAsset<T>(name) : null;
            ModLog.Verbose($"LedgeClimbFeature.FromBundle: returns {NameOf(result)} - {typeof(T).Name} '{name}', bundle={NameOf(bundle)}");
            return result;
        }

        private string AssetProblem(AssetBundle bundle, TextAsset pathText, string parseError)
        {
            string problem = null;
            // Checked in this order so only the first missing piece is reported: with no bundle
            // the clip is also null, yet the bundle is named.
            if (bundle == null)
            {
                problem = "no mod bundle loaded";
            }
            else if (_clip == null)
            {
                problem = $"clip '{ClipAsset}' missing in the bundle";
            }
            else if (pathText == null)
            {
                problem = $"path '{PathAsset}' missing in the bundle";
            }
            else if (_path == null)
            {
                // Reached when the text asset exists but ClimbPath.Parse returned null; parseError
                // then carries the parser's message.
                problem = $"path '{PathAsset}' unreadable: {parseError}";
            }

            ModLog.Verbose("LedgeClimbFeature.AssetProblem: returns " + (problem ?? "<none>"));
            return problem;
        }

        private static string NameOf(UnityEngine.Object asset)
        {
            // Unity's overloaded comparison treats a destroyed object as null too, so it is logged
            // as none.
            string name = asset != null ? asset.name : "<none>";
            ModLog.Verbose("LedgeClimbFeature.NameOf: returns " + name);
            return name;
        }
    }
}
