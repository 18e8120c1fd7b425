/*
 * Checks the climb's pure rules on fixed numbers: LedgeRules.Decide against one set of limits,
 * StandClearance, ClimbPath parsing with its offsets and timing on one four-sample path, and
 * GripWindow weights.
 */
using GrabAndClimbIt.Features.LedgeClimb.Domain;
using Xunit;

namespace GrabAndClimbIt.Tests
{
    /// <summary>The rules the climb rests on: LedgeRules, ClimbPath and GripWindow.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The cases meet these limits at their edges: total height 1.8 to 3.8 m (1.7 fails low,
        /// 2.4 + 1.5 = 3.9 high), wall 0.9 m too far and 0.8 kept, top normal 0.6 too steep and 0.7
        /// kept, forward input 0.4 too little.
        /// </summary>
        private static readonly LedgeLimits Limits = new LedgeLimits(1.8f, 3.8f, new LedgeReach(3f, 2.5f, 1.2f), 0.8f, 0.7f, 0.5f);
        private const float Inf = float.PositiveInfinity;

        [Theory]
        // The first failed rule wins: climber, wall, height, reach, top.
        [InlineData(LedgeRules.Busy, true, true, 0f, true, 0f, false, 0f, 0f, 0f, false)]
        [InlineData(LedgeRules.NoForwardInput, true, false, 0.4f, true, 0f, false, 0f, 0f, 0f, false)]
        [InlineData(LedgeRules.Encumbered, true, false, 1f, true, 0f, false, 0f, 0f, 0f, false)]
        [InlineData(LedgeRules.NoWall, true, false, 1f, false, 0f, false, 0.9f, 0f, 0f, false)]
        [InlineData(LedgeRules.WallTooFar, true, false, 1f, false, 0f, true, 0.9f, 1.5f, 0.5f, false)]
        [InlineData(LedgeRules.AboveJumpReach, true, false, 1f, false, 0f, true, 0.5f, Inf, 0f, false)]
        [InlineData(LedgeRules.AboveHandReach, false, false, 1f, false, 1f, true, 0.5f, Inf, 0f, false)]
        [InlineData(LedgeRules.TooLow, true, false, 1f, false, 0f, true, 0.5f, 1.7f, 0.5f, false)]
        [InlineData(LedgeRules.TooHigh, false, false, 1f, false, 1.5f, true, 0.5f, 2.4f, 0.5f, false)]
        [InlineData(LedgeRules.AboveJumpReach, true, false, 1f, false, 0f, true, 0.5f, 3.2f, 0.5f, false)]
        [InlineData(LedgeRules.AboveHandReach, false, false, 1f, false, 1f, true, 0.5f, 2.6f, 0.5f, false)]
        [InlineData(LedgeRules.BelowHands, false, false, 1f, false, 1f, true, 0.5f, 1f, 0.5f, false)]
        [InlineData(LedgeRules.TopTooSteep, true, false, 1f, false, 0f, true, 0.5f, 2.4f, 0.6f, false)]
        [InlineData(LedgeRules.NoHeadroom, true, false, 1f, false, 0f, true, 0.5f, 2.4f, 0.7f, false)]
        // The feet's height above the ground counts toward the height range: 1.5 + 0.5 is 2.0.
        [InlineData(LedgeRules.Accepted, true, false, 1f, false, 0.5f, true, 0.8f, 1.5f, 1f, true)]
        public void Decide_GivesTheFirstFailedRule_OrTheTopHeight(string expected, bool onGround, bool busy, float forward,
            bool encumbered, float aboveGround, bool wallHit, float wallDistance, float top, float normalY, bool headroom)
        {
            var shape = new LedgeShape(wallHit, wallDistance, top, normalY, headroom);
            var climber = new ClimberState(onGround, encumbered, busy, forward, aboveGround);
            var result = LedgeRules.Decide(shape, climber, Limits);
            Assert.Equal(expected, result.Reason);
            Assert.Equal(expected == LedgeRules.Accepted, result.IsSuccess);
            // The success value is the top as given, 1.5, not the 2.0 total with the feet's
            // height.
            if (result.IsSuccess) Assert.Equal(top, result.Value);
        }

        [Theory]
        [InlineData(0.8f, 0.02f, 0.245f)]
        [InlineData(1f, 0.05f, 0.05f)]
        [InlineData(0f, 0.05f, 0.35f)]
        [InlineData(1.2f, 0.05f, 0.35f)]
        public void StandClearance_LiftsTheCapsuleBySlope_AndFallsBackOutsideTheNormalRange(float normalY, float skin, float expected)
        {
            // The expected values fit radius × tan of the tilt plus skin: normal y 0.8 has tan 0.6
            // / 0.8 = 0.75, so 0.3 × 0.75 + 0.02 = 0.245, and flat gives the skin alone; a normal
            // y of 0 or above 1 gives radius plus skin, 0.35.
            Assert.Equal(expected, LedgeRules.StandClearance(normalY, 0.3f, skin), 3);
        }

        private const string Facts = "\"footLiftStart\":0.1,\"footLiftEnd\":0.05,\"ledgeHeight\":1,\"wallDistance\":0.5,\"gripStart\":0.5,\"gripEnd\":1.5";

        [Theory]
        [InlineData(null, "no \"samples\" array")]
        [InlineData("{\"samples\":[[0,0,0,0]]}", "1 sample(s), expected at least 2")]
        [InlineData("{\"samples\":[[0,0,0,0], [1,0,1,1]]}", "1 sample(s), expected at least 2")]
        [InlineData("{\"samples\":[[0,0,x,0],[1,0,1,1]]}", "sample 0 cell 2 is not a number: 'x'")]
        [InlineData("{\"samples\":[[0,0,0,0,0],[1,0,1,1]]}", "sample 0 has 5 values, expected 4 (t, x, y, z)")]
        [InlineData("{\"samples\":[[0,0,0,0],[0,0,1,1]]}", "sample 1 time 0s is not after 0s")]
        [InlineData("{\"samples\":[[0,0,0,0],[1,0,0.005,1]]," + Facts + "}", "travel too small: rise 0.005m, forward 1m")]
        [InlineData("{\"samples\":[[0,0,0,0],[1,0,1,1]],\"ledgeHeight\":1}", "clip facts missing: footLiftStart, footLiftEnd, wallDistance, gripStart, gripEnd")]
        public void Parse_RefusesABrokenPath_WithItsError(string json, string error)
        {
            // Samples are [t, x, y, z] rows with rising times; a refused path is null, with the
            // reason in the out string.
            Assert.Null(ClimbPath.Parse(json, out string actual));
            Assert.Equal(error, actual);
        }

        private static ClimbPath Path() =>
            ClimbPath.Parse("{" + Facts + ",\"samples\":[[0,0,0,0],[0.5,0,0.2,0.1],[1.5,0,1.0,0.3],[2,0,1.2,0.6]]}", out _);

        [Theory]
        // Start: the foot lift the weight does not carry is added back, so the body has not moved.
        [InlineData(0f, 0f, 0f, 0f)]
        // Grip: the path shifted by the ledge's offset from the clip's (up 2 - 1, forward 0.8 - 0.5).
        [InlineData(1f, 1f, 1.6f, 0.5f)]
        // End: the rise less the weighted end foot lift, at the stand distance; past the end holds it.
        [InlineData(2f, 0f, 2f, 1.1f)]
        [InlineData(2f, 1f, 1.95f, 1.1f)]
        [InlineData(5f, 0f, 2f, 1.1f)]
        public void OffsetAt_FollowsThePathShiftedOntoTheLedge(float time, float weight, float up, float forward)
        {
            // At t 1, halfway between the samples at 0.5 and 1.5, the path is at y 0.6 and z 0.2
            // before the shift adds 1 and 0.3; with weight 1 the end loses the whole 0.05 end
            // lift, 2 − 0.05 = 1.95.
            ClimbOffset offset = Path().OffsetAt(time, 2f, 0.8f, 1.1f, weight);
            Assert.Equal(up, offset.Up, 3);
            Assert.Equal(forward, offset.Forward, 3);
        }

        [Theory]
        // The travel from the gripping pose: span 2 - 1 + 0.1 = 1.1 up, 0.8 - 0.5 = 0.3 across.
        [InlineData(0.5f, 3f, 1.070f)]
        [InlineData(0.5f, 0.8f, 0.8f)]
        [InlineData(0.5f, 0.2f, 0.5f)]
        public void ReachSeconds_PacesTheTravelToTheGrip_WithinGripStartAndTheMaximum(float secondsPerMetre, float max, float expected)
        {
            // √(1.1² + 0.3²) = 1.140 m at 0.5 s/m takes 0.570 s, which after gripStart 0.5 gives
            // 1.070; a maximum of 0.8 caps that, and one of 0.2, below gripStart, still leaves
            // 0.5.
            Assert.Equal(expected, Path().ReachSeconds(2f, 0.8f, secondsPerMetre, max), 3);
        }

        [Theory]
        [InlineData(1.2f, 1.2f)]
        [InlineData(0f, 2f)]
        [InlineData(3f, 2f)]
        public void EndTime_IsAShorterPositiveClip_ElseThePath(float clip, float end)
        {
            // The path's own end is its last sample's time, 2 s.
            Assert.Equal(end, Path().EndTime(clip));
        }

        [Theory]
        [InlineData(1f / 6f, 1f)]
        [InlineData(76f / 60f, 1f)]
        [InlineData(1f / 6f - 0.05f, 0.5f)]
        [InlineData(76f / 60f + 0.05f, 0.5f)]
        [InlineData(0f, 0f)]
        public void GripWeight_IsFullInTheWindow_AndFadesLinearlyOutside(float time, float weight)
        {
            // GrabClimb's window runs from 1/6 to 76/60 s; 0.05 s outside it weighs 0.5, so the
            // fade lasts 0.1 s, and t 0, 1/6 s early, is past it.
            Assert.Equal(weight, GripWindow.GrabClimb.Weight(time), 3);
        }

        [Fact]
        public void GripWeight_WithoutAFade_HasHardEdges()
        {
            // With no fade, even 0.01 s before the window weighs 0.
            Assert.Equal(0f, new GripWindow(1f, 2f, 0f).Weight(0.99f));
        }
    }
}
