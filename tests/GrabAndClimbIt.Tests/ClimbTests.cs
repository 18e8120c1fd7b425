/*
 * Plays the ledge climb end to end through a Lab session: each test places boxes and feeds walk,
 * jump, tick and flag commands through Do, then reads Lab.Decision, ClimbController.Active and
 * LastResult, and the player. A box's numbers read as centre then size, so Wall's top is 1.2 + 2.4
 * / 2 = 2.4 m and its front face is at z 0.5.
 */
using GrabAndClimbIt.Features.LedgeClimb.Infrastructure;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GrabAndClimbIt.Tests
{
    /// <summary>J2-J5: the climb jobs, played from the example host.</summary>
    public class ClimbTests
    {
        private const string Wall = "box 0 1.2 1.0 4 2.4 1";

        [Fact]
        public void WalkAndJumpAtAWall_ClimbsOntoItsTop()
        {
            using var s = Lab.Start();
            // Stopping the walk one tick after the decision leaves the end position to the climb:
            // z 0.85 lies on the wall's top, between its faces at 0.5 and 1.5.
            s.Do(Wall, "walk", "jump", "tick 1", "stop");
            Assert.StartsWith("climb:", Lab.Decision);
            s.Do("tick 150");
            Assert.StartsWith("done ontop=True palmsOk=True", ClimbController.LastResult);
            Vector3 feet = s.Player.transform.position;
            Assert.Equal(2.4f, feet.y, 2);
            Assert.Equal(0.85f, feet.z, 2);
            Assert.True(s.Player.IsOnGround());
        }

        /// <summary>
        /// Each setup breaks one rule: a box at z 1.5 moves the face from 0.5 to 1.0, tops of 0.75
        /// + 0.75 = 1.5 and 1.7 + 1.7 = 3.4 m fall out of range, and a slab from 3.3 to 3.5 m sits
        /// only 1.3 m over a 2.0 m top.
        /// </summary>
        [Theory]
        [InlineData("player busy", "flag attack on", Wall, "walk")]
        [InlineData("not moving forward", Wall)]
        [InlineData("encumbered", "flag encumbered on", Wall, "walk")]
        [InlineData("no wall in front", "walk")]
        [InlineData("wall too far", "box 0 1.2 1.5 4 2.4 1", "walk")]
        [InlineData("top below the climb range", "box 0 0.75 1.0 4 1.5 1", "walk")]
        [InlineData("top above a jump's reach", "box 0 1.7 1.0 4 3.4 1", "walk")]
        [InlineData("top too steep", "box 0 0.9 0.9 4 1.8 0.8", "box 0 2.32 1.1 4 0.1 1.4 -50 0 0", "walk")]
        [InlineData("no room to stand", "box 0 1.0 1.0 4 2 1", "box 0 3.4 1.0 4 0.2 1", "walk")]
        public void AFailedRule_LeavesTheGamesOwnJump_WithItsReason(string reason, params string[] setup)
        {
            using var s = Lab.Start();
            s.Do(setup);
            s.Do("jump", "tick 1");
            Assert.StartsWith("vanilla jump (" + reason, Lab.Decision);
            s.Do("tick 10");
            Assert.Null(ClimbController.Active);
            // Rising over 0.5 m within ten ticks shows the game's own jump ran after the refusal.
            Assert.True(s.Player.transform.position.y > 0.5f);
        }

        [Fact]
        public void ATallerWall_IsGrabbedWithASecondPressInTheAir()
        {
            using var s = Lab.Start();
            s.Do("box 0 1.7 1.0 4 3.4 1", "walk", "jump", "tick 1");
            Assert.StartsWith("vanilla jump (top above a jump's reach", Lab.Decision);
            // After 17 ticks in the air a second press grabs the 3.4 m top the first press was
            // refused, and the decision records onGround=False.
            s.Do("tick 17", "jump", "tick 1", "stop");
            Assert.StartsWith("climb:", Lab.Decision);
            Assert.Contains("onGround=False", Lab.Decision);
            s.Do("tick 150");
            Assert.StartsWith("done ontop=True", ClimbController.LastResult);
            Assert.Equal(3.4f, s.Player.transform.position.y, 2);
        }

        [Fact]
        public void WhileClimbing_InputAndMotionAreTheClimbs_AndDeathAbortsIt()
        {
            using var s = Lab.Start();
            s.Do(Wall, "walk", "jump", "tick 20", "jump", "tick 1");
            Assert.NotNull(ClimbController.Active);
            // TakeInput and UpdateMotion are called by name through AccessTools; while the climb
            // runs, input is refused and the hand items are hidden.
            Assert.False((bool)AccessTools.Method(typeof(Player), "TakeInput").Invoke(s.Player, null));
            Rigidbody body = s.Player.GetComponent<Rigidbody>();
            Assert.False(s.Player.HandItemsShown);
            // The game's motion is skipped even for a body that physics would move.
            body.isKinematic = false;
            Vector3 held = s.Player.transform.position;
            AccessTools.Method(typeof(Character), "UpdateMotion").Invoke(s.Player, new object[] { 0.5f });
            body.isKinematic = true;
            Assert.Equal(held, s.Player.transform.position);
            s.Do("stop", "tick 150");
            Assert.Contains("palmsOk=True", ClimbController.LastResult);
            Assert.DoesNotContain(s.Log, l => l.Contains("CHECK OFF"));
            Assert.False(body.isKinematic);
            Assert.True(s.Player.HandItemsShown);
            Assert.True((bool)AccessTools.Method(typeof(Player), "TakeInput").Invoke(s.Player, null));
            float top = s.Player.transform.position.z;
            // Walking on past the top's z proves control came back after the finish.
            s.Do("walk", "tick 5", "stop");
            Assert.True(s.Player.transform.position.z > top);

            // The second run starts at z -3 before a wall whose face is at -2.5; the dead flag 20
            // ticks into that climb must end it and still give back the body and the hand items.
            s.Do("tick 60", "GrabAndClimbIt.goTo 0 -3", "tick 30", "box 0 1.2 -2 4 2.4 1", "walk", "jump", "tick 20", "flag dead on", "tick 1");
            Assert.Null(ClimbController.Active);
            Assert.StartsWith("aborted", ClimbController.LastResult);
            Assert.False(body.isKinematic);
            Assert.True(s.Player.HandItemsShown);
        }
    }
}
