/*
 * Drives one animation clip on a character's Animator through a PlayableGraph of its own. Play
 * builds the graph, starts it with output weight 0 and returns the owner. Callers then fade the
 * clip in with SetWeight, hold a frame with Freeze, restart playback with Resume, and must call
 * Dispose to destroy the graph. Every member checks that the graph is still valid, so after
 * Dispose the calls do nothing and Time reads 0.
 */
using System;
using GrabAndClimbIt.Core; using KydlCore.Common; using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace GrabAndClimbIt.Features.LedgeClimb.Infrastructure {
  internal sealed class ClimbAnimation : IDisposable {
    private AnimationClipPlayable _clip;
    private PlayableGraph _graph;
    private AnimationPlayableOutput _output;

    private ClimbAnimation() {
      if (RuleLog.IsOn()) ModLog.Verbose($"ClimbAnimation: created - graphValid={_graph.IsValid()}");
    }

    internal float Time => _graph.IsValid() ? (float)_clip.GetTime() : 0f;

    internal bool IsValid => _graph.IsValid();

    public void Dispose() {
      if (RuleLog.IsOn()) ModLog.Verbose($"ClimbAnimation.Dispose: graph={(_graph.IsValid() ? "valid, destroying" : "<none>")}, clip " +
        $"time={Time:0.00}s");
      if (_graph.IsValid()) _graph.Destroy();
    }

    /// <summary>
    /// The graph is ticked by game time, so the clip follows the game's time scale. The clip is the
    /// output's only source, with foot IK off and its duration set to the clip length. Weight
    /// starts at 0 so the pose does not snap in before SetWeight raises it.
    /// </summary>
    internal static ClimbAnimation Play(Animator animator, AnimationClip clip) {
      if (RuleLog.IsOn()) ModLog.Every("ClimbAnimation.Play", RuleLog.StatusSeconds, $"ClimbAnimation.Play(animator={animator}, clip={clip})");
      ClimbAnimation result = new ClimbAnimation {
        _graph = PlayableGraph.Create("GrabAndClimbIt.GrabClimb")
      };
      result._graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
      result._clip = AnimationClipPlayable.Create(result._graph, clip);
      result._clip.SetApplyFootIK(false);
      result._clip.SetDuration(clip.length);
      result._output = AnimationPlayableOutput.Create(result._graph, "climb", animator);
      result._output.SetSourcePlayable(result._clip);
      result._output.SetWeight(0f);
      result._graph.Play();
      if (RuleLog.IsOn()) ModLog.Every("ClimbAnimation.Play:44", RuleLog.StatusSeconds, $"ClimbAnimation.Play: returns {result} (line 44)");
      return result;
    }

    /// <summary>
    /// Speed 0 holds the pose at the given time. SetSpeed ignores a held clip, so only Resume
    /// starts it again.
    /// </summary>
    internal void Freeze(float time) {
      if (!_graph.IsValid()) {
        ModLog.Warn($"ClimbAnimation.Freeze: no graph - t={time:0.00}s not held");
        return;
      }
      _clip.SetTime(time);
      _clip.SetSpeed(0d);
      if (RuleLog.IsOn()) ModLog.Verbose($"ClimbAnimation.Freeze: clip held at t={time:0.00}s");
    }

    /// <summary>
    /// The rate changes only while the clip is moving, so a frozen clip keeps its hold.
    /// </summary>
    internal void SetSpeed(float speed) {
      if (!_graph.IsValid() || _clip.GetSpeed() == 0d) {
        if (RuleLog.IsOn()) ModLog.Verbose($"ClimbAnimation.SetSpeed: returns without a change - graphValid={_graph.IsValid()}, " +
          $"speed={speed:0.00}");
        return;
      }
      _clip.SetSpeed(speed);
      if (RuleLog.IsOn()) ModLog.Verbose($"ClimbAnimation.SetSpeed: speed={speed:0.00}");
    }

    internal void Resume() {
      if (!_graph.IsValid()) {
        ModLog.Warn($"ClimbAnimation.Resume: no graph - graphValid={_graph.IsValid()}");
        return;
      }
      _clip.SetSpeed(1d);
      if (RuleLog.IsOn()) ModLog.Verbose($"ClimbAnimation.Resume: clip plays on from t={Time:0.00}s");
    }

    /// <summary>
    /// The weight is clamped to 0..1, so 1.3 becomes 1 and -0.2 becomes 0.
    /// </summary>
    internal void SetWeight(float weight) {
      if (RuleLog.IsOn()) ModLog.Every("ClimbAnimation.SetWeight", RuleLog.StatusSeconds, $"ClimbAnimation.SetWeight(weight={weight})");
      if (_graph.IsValid()) _output.SetWeight(Mathf.Clamp01(weight));
    }
  }
}
