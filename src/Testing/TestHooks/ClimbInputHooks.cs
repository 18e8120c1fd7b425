using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using GrabAndClimbIt.Core;
using GrabAndClimbIt.Features.LedgeClimb.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GrabAndClimbIt.Testing.TestHooks
{
    /// <summary>
    /// Test hooks that drive and measure the ledge climb. Jump presses go through an input injector that is
    /// looked up by name, so they only work where that injector is loaded.
    /// </summary>
    internal static class ClimbInputHooks
    {
        /// <summary>
        /// Resolved by name at runtime, so there is no compile-time dependency. Where the type is
        /// absent, Press is null.
        /// </summary>
        private const string InjectorType = "DrakesTestLab.Automation.InputInjector";

        private const int FirstPress = 1;

        private const int SecondPress = 2;

        private static MethodInfo s_press;

        private static float s_startY;

        private static float s_maxY;

        private static bool s_tracking;

        private static int s_trackedFrame;

        /// <summary>
        /// Presses Jump after the given seconds and, if again is above zero, a second time that many seconds later.
        /// Each press is held for at least four frames and for 80 ms.
        /// </summary>
        [TestHook("GrabAndClimbIt.jumpAfter")]
        private static string JumpAfter(double seconds, double again = 0)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"ClimbInputHooks.JumpAfter(seconds={seconds}, again={again})");
            }
            Player p = Player.m_localPlayer;
            if (p == null || Press == null)
            {
                string gap = p == null ? "no player" : $"no input injector ({InjectorType}.PressButton not found)";
                ModLog.Warn("ClimbInputHooks: jump not armed - " + gap);
                return gap;
            }
            // The coroutine runs on the player, so the presses are dropped if that object is
            // destroyed or disabled.
            p.StartCoroutine(Presses((float)seconds, (float)again));
            string info = $"jump armed at +{seconds:0.00} s" + (again > 0 ? $" and +{seconds + again:0.00} s" : "");
            ModLog.Info($"ClimbInputHooks: {info} (frame {Time.frameCount})");
            return info;
        }

        private static IEnumerator Presses(float seconds, float again)
        {
            // WaitForSeconds uses scaled time, but the hold length in Fire is based on unscaled
            // frame time.
            yield return new WaitForSeconds(seconds);
            Fire(FirstPress);
            if (again <= 0f)
            {
                yield break;
            }
            yield return new WaitForSeconds(again);
            Fire(SecondPress);
        }

        private static void Fire(int n)
        {
            Player p = Player.m_localPlayer;
            // Hold for max(4, ceil(0.08 / dt)) frames. At 60 fps that is 5 frames, and at 144 fps
            // it is 12. Flooring dt at 1 ms avoids dividing by zero and caps the hold at 80
            // frames.
            int frames = Mathf.Max(4, Mathf.CeilToInt(0.08f / Mathf.Max(0.001f, Time.unscaledDeltaTime)));
            // PressButton is static, so the target is null. It takes the button name and the frame
            // count.
            Press.Invoke(null, new object[] { "Jump", frames });
            ModLog.Info($"ClimbInputHooks: Jump press {n} at frame {Time.frameCount} held {frames} frames" + (p != null ? $", feet {p.transform.position:F2}, on ground {p.IsOnGround()}, above ground {LedgeProbe.HeightAboveGround(p.transform.position):0.00} m" : ""));
        }

        [TestHook("GrabAndClimbIt.clearDecision")]
        private static string ClearDecision()
        {
            LedgeClimbFeature.ResetLastDecision();
            ModLog.Info("ClimbInputHooks: last decision cleared");
            return "cleared";
        }

        [TestHook("GrabAndClimbIt.lastDecision")]
        private static string LastDecision()
        {
            string d = LedgeClimbFeature.LastDecision;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"ClimbInputHooks.LastDecision: returns {d}");
            }
            return d;
        }

        /// <summary>
        /// Casts down through the last top and reports how far the ground found there lies from it.
        /// </summary>
        [TestHook("GrabAndClimbIt.lastTopCheck")]
        private static string LastTopCheck()
        {
            Vector3 top = LedgeClimbFeature.LastTop;
            // Vector3.zero marks "no top", so a real top at the world origin would read as none.
            if (top == Vector3.zero)
            {
                ModLog.Info("ClimbInputHooks: last top check - no top");
                return "no top";
            }
            int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // The ray starts 10 m above the top and reaches 20 m down, so it finds ground within
            // 10 m either side. Triggers are ignored. The first surface from above is the one
            // measured.
            bool hit = Physics.Raycast(top + Vector3.up * 10f, Vector3.down, out RaycastHit rh, 20f, solid, QueryTriggerInteraction.Ignore);
            // Infinity when nothing is hit, so the result falls into "top OFF".
            float off = hit ? Mathf.Abs(rh.point.y - top.y) : float.PositiveInfinity;
            string info = $"{(off <= 0.1f ? "top matches" : "top OFF")} (probe {top.y:0.00}, world {(hit ? rh.point.y.ToString("0.00") : "<none>")}, off {off:0.00} m)";
            ModLog.Info($"ClimbInputHooks: last top check - {info} at {top:F2}");
            return info;
        }

        private static MethodInfo Press
        {
            get
            {
                // A failed lookup stores null, so the lookup is retried on every access until the
                // injector appears.
                MethodInfo m = s_press;
                if (m == null)
                {
                    m = AccessTools.TypeByName(InjectorType)?.GetMethod("PressButton", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    s_press = m;
                }
                return m;
            }
        }

        /// <summary>
        /// Starts tracking the highest feet height from the current one.
        /// </summary>
        [TestHook("GrabAndClimbIt.trackHeight")]
        private static string TrackHeight()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return "no player";
            }
            // Calling this again restarts from the current height. A coroutine that stepped in the
            // last frame is reused, not started a second time; one that stopped with its player
            // (gone, destroyed, deactivated or respawned) is started again.
            s_startY = s_maxY = p.transform.position.y;
            bool wasTracking = s_tracking && s_trackedFrame >= Time.frameCount - 1;
            s_tracking = true;
            if (!wasTracking)
            {
                p.StartCoroutine(Track());
            }
            ModLog.Info($"ClimbInputHooks: tracking the feet height from {s_startY:0.00}");
            return $"tracking from {s_startY:0.00}";
        }

        private static IEnumerator Track()
        {
            // Ends once tracking is stopped or the player is gone. After that, s_maxY stays
            // frozen.
            while (s_tracking && Player.m_localPlayer != null)
            {
                s_maxY = Math.Max(s_maxY, Player.m_localPlayer.transform.position.y);
                s_trackedFrame = Time.frameCount;
                yield return null;
            }
        }

        /// <summary>Stops the track and reports how far the feet rose since it started.</summary>
        [TestHook("GrabAndClimbIt.trackedHeight")]
        private static string TrackedHeight()
        {
            // If tracking never ran, both heights are 0 and this reports 0.00. The coroutine exits
            // on its next frame.
            s_tracking = false;
            string info = $"feet rose {s_maxY - s_startY:0.00} m";
            ModLog.Info($"ClimbInputHooks: {info} (from {s_startY:0.00} to {s_maxY:0.00})");
            return info;
        }
    }
}
