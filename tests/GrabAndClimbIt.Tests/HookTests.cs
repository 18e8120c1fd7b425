/*
 * Calls the test hooks by their command names through a Lab session and checks each reply's text
 * and what it leaves in the scene; HillGrid and SlopeSpot are also built directly. In Hills the
 * platform spans -15 to 15 m at top 1, the hill -11 to -5 at top 4 and the knob 7 to 9 at top 3.
 */
using System.IO;
using System.Linq;
using GrabAndClimbIt.Testing.TestHooks;
using Host;
using UnityEngine;
using Xunit;

namespace GrabAndClimbIt.Tests
{
    /// <summary>J11: the test hooks, called by their [TestHook] names as the test lab calls them.</summary>
    public class HookTests
    {
        /// <summary>
        /// From the arena this wall reports its face at z 100.5, 0.5 m ahead of the player at z
        /// 100, and a top 2.4 m over the ground, so the two numbers read as distance and height.
        /// </summary>
        private const string Wall = "GrabAndClimbIt.wallAhead 0.5 2.4";

        /// <summary>A raised platform (top 1) over half the scan, a hill on it (top 4) and a one-cell knob (top 3).</summary>
        private static readonly string[] Hills =
        {
            "box 0 0.5 0 30 1 30 0 0 0 terrain", "box -8 2 -8 6 4 6 0 0 0 terrain", "box 8 1.5 8 2 3 2 0 0 0 terrain",
        };

        [Fact]
        public void SelfTest_PassesOnANormalStart_AndSkipsWithTheModOff()
        {
            using var s = Lab.Start();
            string[] lines = s.Do("GrabAndClimbIt.selftest").Split('\n');
            Assert.Equal(5, lines.Count(l => l.Contains(": PASS: ")));
            Assert.Equal("InGameTests: 5 pass, 0 fail, 0 skip of 5", lines.Last());
            // With EnableMod off two of the five in-game checks skip rather than fail.
            string off = s.Do("set General Enable Mod false", "GrabAndClimbIt.selftest");
            Assert.Contains("Startup_LedgeClimbAssetsLoaded: SKIP: EnableMod is off in the config", off);
            Assert.EndsWith("3 pass, 0 fail, 2 skip of 5", off);
        }

        [Fact]
        public void Arena_GoTo_LookSide_AndFaceWall_PlaceAndTurnThePlayer()
        {
            using var s = Lab.Start();
            Assert.Equal("player at the arena (0.0, 0.0, 100.0)", s.Do("GrabAndClimbIt.arena"));
            // goTo puts the player at the given x and z above the ground there, 2.3 over the 2 m
            // box top, and 30 ticks settle it to 2.
            Assert.Equal("player at (5.0, 2.3, 5.0)", s.Do("box 5 1 5 2 2 2 0 0 0 static_solid", "GrabAndClimbIt.goTo 5 5"));
            s.Do("tick 30");
            Assert.Equal(2f, s.Player.transform.position.y, 3);
            s.Do("GrabAndClimbIt.lookSide 90");
            // lookSide turns from +z toward +x in degrees: 90 gives (1, 0, 0) and -60 gives (sin
            // -60°, 0, cos -60°) = (-0.87, 0, 0.50).
            Assert.Equal("(1.00, 0.00, 0.00)", s.Player.GetLookDir().ToString());
            s.Do("GrabAndClimbIt.goTo 20 0", "tick 30", "GrabAndClimbIt.lookSide 0", "GrabAndClimbIt.wallAhead 1 2", "GrabAndClimbIt.lookSide -60");
            Assert.StartsWith("facing the wall: look (-0.87, 0.00, 0.50) -> (0.00, 0.00, 1.00)", s.Do("GrabAndClimbIt.faceWall"));
        }

        [Fact]
        public void WallAhead_StandsOnTheGround_HidesOnlyItsRenderers_AndIsRemoved()
        {
            using var s = Lab.Start();
            string wall = s.Do("GrabAndClimbIt.arena", Wall);
            Assert.Contains("solid bounds min (-2.00, 0.00, 100.50) max (2.00, 2.40, 101.50), top 2.40 m above the ground", wall);
            Assert.Equal("wall hidden (1 renderers)", s.Do("GrabAndClimbIt.wallVisible false"));
            Assert.False(GameObject.Find("stone_wall_4x2(Clone)").GetComponentInChildren<Renderer>(true).enabled);
            // Only renderers are turned off: the probe still finds the wall, and only after
            // removeWall does it report no wall in front.
            Assert.StartsWith("climb:", s.Do("GrabAndClimbIt.probe"));
            Assert.Equal("removed", s.Do("GrabAndClimbIt.removeWall"));
            Assert.Equal("no wall", s.Do("GrabAndClimbIt.removeWall"));
            Assert.StartsWith("vanilla jump (no wall in front)", s.Do("GrabAndClimbIt.probe"));
        }

        [Fact]
        public void TheReadingHooks_TellWhatTheLedgeCheckAndTheLastClimbFound()
        {
            using var s = Lab.Start();
            s.Do(Wall);
            Assert.StartsWith("climb:", s.Do("GrabAndClimbIt.probe true"));
            // The probe's argument stands for forward input: on the same wall, true climbs and
            // false fails on not moving forward.
            Assert.StartsWith("vanilla jump (not moving forward)", s.Do("GrabAndClimbIt.probe false"));
            Assert.Equal("True", s.Do("GrabAndClimbIt.featureRunning ledgeclimb"));
            Assert.Equal("True", s.Do("GrabAndClimbIt.settingsTab"));
            Assert.Equal("no top", s.Do("GrabAndClimbIt.lastTopCheck"));
            s.Do("walk", "jump", "tick 10");
            Assert.Equal("True", s.Do("GrabAndClimbIt.climbing"));
            s.Do("stop", "tick 150");
            Assert.Equal("False", s.Do("GrabAndClimbIt.climbing"));
            Assert.StartsWith("climb:", s.Do("GrabAndClimbIt.lastDecision"));
            Assert.StartsWith("done ontop=True", s.Do("GrabAndClimbIt.lastClimb"));
            Assert.StartsWith("top matches (probe 2.40, world 2.40", s.Do("GrabAndClimbIt.lastTopCheck"));
            s.Do("GrabAndClimbIt.clearDecision");
            Assert.Equal("<none>", s.Do("GrabAndClimbIt.lastDecision"));
            Assert.Equal("no top", s.Do("GrabAndClimbIt.lastTopCheck"));
        }

        [Fact]
        public void JumpAfter_PressesTwiceThroughTheInjector_AndTrackHeightMeasuresTheRise()
        {
            using var s = Lab.Start();
            s.Do("GrabAndClimbIt.wallAhead 0.5 3.4", "walk");
            // The second delay counts from the first press, 0.05 + 0.3 = 0.35 s; the 3.4 m top
            // needs that press in the air, as onGround=False shows.
            Assert.Equal("jump armed at +0.05 s and +0.35 s", s.Do("GrabAndClimbIt.jumpAfter 0.05 0.3"));
            Assert.Equal("tracking from 0.00", s.Do("GrabAndClimbIt.trackHeight"));
            s.Do("tick 30");
            Assert.Contains(s.Log, l => l.Contains("Jump press 2"));
            Assert.StartsWith("climb:", Lab.Decision);
            Assert.Contains("onGround=False", Lab.Decision);
            s.Do("stop", "tick 150");
            Assert.Equal("feet rose 3.43 m", s.Do("GrabAndClimbIt.trackedHeight"));
        }

        [Fact]
        public void ClimbFreeze_HoldsTheClimb_AndClimbResumeLetsItFinish()
        {
            using var s = Lab.Start();
            Assert.Equal("not climbing", s.Do("GrabAndClimbIt.climbFreeze 0.7"));
            s.Do(Wall, "walk", "jump", "tick 20", "stop");
            // Freezing needs a running climb; here it holds 0.7 s into a 2.00 s climb, and the
            // position read one tick later must not move over 60 more ticks.
            Assert.Equal("frozen at t=0.70s of 2.00s", s.Do("GrabAndClimbIt.climbFreeze 0.7"));
            s.Do("tick 1");
            Vector3 held = s.Player.transform.position;
            s.Do("tick 60");
            Assert.Equal(held, s.Player.transform.position);
            Assert.Equal("True", s.Do("GrabAndClimbIt.climbResume"));
            s.Do("tick 90");
            Assert.StartsWith("done ontop=True", s.Do("GrabAndClimbIt.lastClimb"));
        }

        [Fact]
        public void FreeCam_FollowsThePlayer_UntilFreeCamOff()
        {
            using var s = Lab.Start();
            // Elevation 10° at 3.2 m puts the camera 3.2 × cos 10° = 3.151 m behind and 3.2 × sin
            // 10° = 0.556 m above a point 1.3 m over the feet; the reply rounds this to (0.0, 1.9,
            // -3.2), and the same offset after walking shows it follows.
            Assert.Equal("camera at (0.0, 1.9, -3.2) (azimuth 0, elevation 10, 3.2 m)", s.Do("GrabAndClimbIt.freeCam 0 10 3.2"));
            s.Do("walk", "tick 30", "stop");
            Transform cam = GameObject.Find("GrabAndClimbIt_TestCam").transform;
            Vector3 offset = cam.position - s.Player.transform.position;
            Assert.Equal(1.856f, offset.y, 2);
            Assert.Equal(-3.151f, offset.z, 2);
            Assert.Equal("camera removed", s.Do("GrabAndClimbIt.freeCamOff"));
            Assert.Null(GameObject.Find("GrabAndClimbIt_TestCam"));
        }

        [Fact]
        public void PoseReport_JudgesTheWatchedClimbFrames()
        {
            using var s = Lab.Start();
            Assert.Equal("pose watch on", s.Do("GrabAndClimbIt.poseWatch"));
            Assert.Equal("no climb frames", s.Do("GrabAndClimbIt.poseReport"));
            s.Do(Wall, "walk", "jump", "tick 1", "stop", "tick 150");
            string report = s.Do("GrabAndClimbIt.poseReport");
            Assert.StartsWith("pose ok (frames ", report);
            Assert.Contains("hand gap min 0.40 m", report);
        }

        [Fact]
        public void FindHills_HillSpot_AndTerrainMap_ReadTheGround()
        {
            using var s = Lab.Start();
            s.Do(Hills);
            // The hill covers the samples at x and z of -10, -8 and -6, 9 cells, rising 4 − 1 = 3
            // m over the flat level, and its steepest 56° is atan(3 / 2) over one 2 m step; the
            // hollow off the platform drops 0 − 1 = −1 m at atan(1 / 2) = 27°.
            Assert.Equal("2 hills: #0 (-8, -8) top 4.0, rise 3.0 m, steepest 56 deg, 9 cells; #1 (0, 0) top 0.0, rise -1.0 m, steepest 27 deg, 216 cells",
                s.Do("GrabAndClimbIt.findHills 20 2 0.5"));
            Assert.StartsWith("hill 0: at ", s.Do("GrabAndClimbIt.hillSpot 0 45"));
            Assert.Contains("slope ahead 45 deg (asked 45)", s.Do("GrabAndClimbIt.hillSpot 0 45"));
            Assert.Equal("no hill 5 (found 2; run findHills first)", s.Do("GrabAndClimbIt.hillSpot 5 45"));
            s.Do("GrabAndClimbIt.goTo 0 0");
            // terrainMap 4 2 samples -4 to 4 m in 2 m steps, 5 × 5 = 25 points, all on the
            // platform at 1 m; the CSV has one line before the points, which start at (-4, -4).
            Assert.StartsWith("map written: 25 points, 25 hits, heights 1.0..1.0 m", s.Do("GrabAndClimbIt.terrainMap 4 2"));
            string[] csv = File.ReadAllLines(Path.Combine(Lab.Root, "BepInEx", "cache", "GrabAndClimbIt", "terrain-map.csv"));
            Assert.Equal(26, csv.Length);
            Assert.Equal("-4,-4,1.00,1.00", csv[1]);
        }

        [Fact]
        public void HillGrid_FloodsEachRiseAndHollowApart_AndDropsPatchesUnderFourCells()
        {
            using var s = Lab.Start();
            s.Do(Hills);
            var grid = new HillGrid(Vector3.zero, 10, 2f);
            // Ten cells each way at 2 m give 21 × 21 = 441 samples, all hitting, and Flat is the
            // platform's top, 1.
            Assert.Equal(441, grid.Hits);
            Assert.Equal(1f, grid.Flat);
            // The knob covers only the sample at (8, 8), one cell, and is dropped; the hollow's
            // 216 is 441 less the platform's 15 × 15 samples from -14 to 14.
            var hills = grid.Hills(0.5f);
            Assert.Equal(2, hills.Count);
            var hill = hills.Single(h => h.Rise > 0f);
            Assert.Equal((9, 3f), (hill.Cells, hill.Rise));
            Assert.Equal(new Vector3(-8f, 4f, -8f), hill.Pos);
            Assert.Equal(56.3f, hill.Steep, 1);
            var hollow = hills.Single(h => h.Rise < 0f);
            Assert.Equal((216, -1f), (hollow.Cells, hollow.Rise));
        }

        [Fact]
        public void SlopeSpot_KeepsTheClosestAngle_AtTheLowerPoint_FacingUphill()
        {
            using var s = Lab.Start();
            // Two steps end at x 10: a 0.5 m top over z -5 to 5 and a 1 m top over z 15 to 25,
            // with bare ground at 0 beyond.
            s.Do("box 5 0.25 0 10 0.5 10 0 0 0 terrain", "box 5 0.5 20 10 1 10 0 0 0 terrain");
            var spot = new SlopeSpot(Vector3.zero, 30f);
            spot.Try(new Vector3(10.5f, 0f, 20f), Vector3.right);
            Assert.Equal(45f, spot.Angle, 1);
            spot.Try(new Vector3(9.5f, 0f, 0f), Vector3.left);
            spot.Try(new Vector3(10.5f, 0f, 2f), Vector3.right);
            // 45° and 26.57° are atan(1 / 1) and atan(0.5 / 1); 26.57° is nearer the asked 30°, so
            // it replaces 45°, and the third try does not displace it.
            Assert.Equal(26.57f, spot.Angle, 1);
            // The spot from x 9.5 facing left is kept at the lower point, x 10.5 off the box,
            // facing left up onto it.
            Assert.Equal(new Vector3(10.5f, 0f, 0f), spot.At);
            Assert.Equal(Vector3.left, spot.Dir);
        }
    }
}
