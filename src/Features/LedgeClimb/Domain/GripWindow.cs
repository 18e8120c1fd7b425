using GrabAndClimbIt.Core;

namespace GrabAndClimbIt.Features.LedgeClimb.Domain
{
    /// <summary>
    /// The window in which the hand should be on the ledge, with a linear fade at either edge.
    /// </summary>
    internal sealed class GripWindow
    {
        /// <summary>The hand on the ledge from 1/6 s to 76/60 s of the clip, fading in 0.1 s early
        /// and back out 0.1 s late.</summary>
        internal static readonly GripWindow GrabClimb = new(1f / 6f, 76f / 60f, 0.1f);

        internal GripWindow(float start, float end, float fade)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"GripWindow.GripWindow(start={start}, end={end}, fade={fade})");
            }

            Start = start;
            End = end;
            Fade = fade;
        }

        /// <summary>When the window opens.</summary>
        internal float Start { get; }

        /// <summary>When it closes.</summary>
        internal float End { get; }

        /// <summary>How long either edge takes.</summary>
        internal float Fade { get; }

        /// <summary>How much the grip holds at `time`, from 1 inside the window to 0 beyond its
        /// fades.</summary>
        internal float Weight(float time)
        {
            float weight;
            // Both edges are inclusive: exactly Start or End weighs 1.
            if (time >= Start && time <= End)
            {
                weight = 1f;
            }
            else if (Fade <= 0f)
            {
                // A zero or negative fade gives hard edges, with no blending outside the window.
                weight = 0f;
            }
            else
            {
                float distance = time < Start ? Start - time : time - End;
                // Linear fall-off. Example: with GrabClimb, 0.05 s before 1/6 s or 0.05 s after
                // 76/60 s weighs 0.5, and 0.1 s or more away weighs 0.
                weight = distance >= Fade ? 0f : 1f - (distance / Fade);
            }

            if (RuleLog.IsOn())
            {
                RuleLog.Every("GripWindow.Weight", RuleLog.StatusSeconds,
                    $"GripWindow.Weight: returns {weight:0.00} - time={time:0.000}s, window={Start:0.000}..{End:0.000}s, " +
                    $"fade={Fade:0.00}s");
            }

            return weight;
        }
    }
}
