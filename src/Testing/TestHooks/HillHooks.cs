namespace GrabAndClimbIt.Testing.TestHooks
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using GrabAndClimbIt.Core;
    using KydlCore.Common;
    using UnityEngine;

    internal static class HillHooks
    {
        // Thirty-six directions, ten degrees apart, to look along out from the hill.
        private const int SearchDirections = 36;
        private const float DirectionStepDegrees = 10f;
        /// <summary>
        /// Each direction is sampled at 2, 2.5, ... up to 69.5 m, which is 136 tries. Over 36
        /// directions that makes 4896 tries per call.
        /// </summary>
        private const float SearchStart = 2f;
        private const float SearchEnd = 70f;
        private const float SearchStep = 0.5f;
        private const float StandLift = 0.05f;

        // How far ahead the wider rise is read.
        private const float FarRiseDistance = 3f;

        // The layers a ray thrown down from the sky takes as the ground.
        private static int TerrainMask => LayerMask.GetMask(new string[] { "terrain", "static_solid", "Default" });

        // Where the ground is by a ray, falling back to the zone system's height and then to the player's own.
        private static float GroundOrFallback(float x, float z, Player p)
        {
            // The player's own height is the last resort, used when the ray misses and there is no
            // zone system.
            float value = p.transform.position.y;
            string from = "player";
            if (Ground(x, z, out float ground))
            {
                value = ground;
                from = "ray";
            }
            else if (ZoneSystem.instance != null)
            {
                // The zone system is asked at height 0. Only x and z are given as the point.
                value = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
                from = "zone system";
            }

            ModLog.Verbose($"HillHooks.GroundOrFallback: returns {value:0.00}m from the {from} - x={x:0.0}, z={z:0.0}");

            return value;
        }

        // The height of the ground under the given point, by a ray thrown down from the sky.
        internal static bool Ground(float x, float z, out float y)
        {
            // The ray starts at 400 m and runs 600 m, so only ground between -200 m and 400 m is
            // found.
            const float SkyY = 400f;
            bool hit = Physics.Raycast(
                new Vector3(x, SkyY, z),
                Vector3.down,
                out RaycastHit info,
                600f,
                TerrainMask,
                QueryTriggerInteraction.Ignore);
            // On a miss y is 0, which is not a real height, so callers must go by the return
            // value.
            y = hit ? info.point.y : 0f;
            return hit;
        }

        // Every hill near the player, as its top with the rise and the steepness of the head
        [TestHook("GrabAndClimbIt.findHills")]
        private static string FindHills(double radius = 200.0, double step = 4.0, double minRise = 2.0)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"HillHooks.FindHills(radius={radius}, step={step}, minRise={minRise})");
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }

            Vector3 c = player.transform.position;
            // Half the side is truncated: radius 200 and step 4 give 50, which is 101 x 101 =
            // 10201 rays.
            var grid = new HillGrid(c, (int)(radius / step), (float)step);
            if (grid.Hits == 0)
            {
                return $"0 hills: no terrain hit around {c:F0}";
            }

            float flat = grid.Flat;

            // The hills that rise or fall the most first, lost ground included.
            List<(Vector3 Pos, float Rise, float Steep, int Cells)> all = grid.Hills((float)minRise);
            // The list is refilled on every call, so the indices hillSpot takes always match the
            // order of the latest output.
            s_hills.Clear();
            List<(Vector3 Pos, float Rise, float Steep, int Cells)> best = all
                .OrderByDescending(f => Math.Abs(f.Rise))
                .Take(8)
                .ToList();
            s_hills.AddRange(best.Select(f => f.Pos));
            string output = best.Count.ToString() + " hills: " + string.Join("; ", best.Select((f, k) => $"#{k} ({f.Pos.x:0}, {f.Pos.z:0}) top {f.Pos.y:0.0}, rise {f.Rise:0.0} m, steepest {f.Steep:0} deg, {f.Cells} cells"));
            ModLog.Info($"HillHooks: scanned {grid.Hits} points around {c:F0}, flat ground {flat:0.0} - {output}");
            return output;
        }

        // Stands the player on the ground at the given point.
        [TestHook("GrabAndClimbIt.goTo")]
        private static string GoTo(double x, double z)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"HillHooks.GoTo(x={x}, z={z})");
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }

            // Where the ground truly is, then just above it so the feet settle onto it.
            float y = GroundOrFallback((float)x, (float)z, player);
            // The player is placed 0.3 m above the found ground, so they do not start inside it.
            var at = new Vector3((float)x, y + 0.3f, (float)z);
            Teleport(player, at, Vector3.forward);
            string here = "player at " + at.ToString("F1");
            ModLog.Info("HillHooks: " + here);
            return here;
        }

        // Writes the ground at every step of a grid around the player to a file.
        [TestHook("GrabAndClimbIt.terrainMap")]
        private static string TerrainMap(double radius = 300.0, double step = 5.0)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"HillHooks.TerrainMap(radius={radius}, step={step})");
            }

            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return "no player";
            }

            Vector3 c = p.transform.position;
            // The file is overwritten on every call.
            string dir = Path.Combine(BepInEx.Paths.CachePath, "GrabAndClimbIt");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "terrain-map.csv");
            var writer = new TerrainMapWriter();
            // Both ends are included: radius 300 and step 5 give 121 x 121 = 14641 points.
            for (float dx = -(float)radius; dx <= radius; dx += (float)step)
            {
                for (float dz = -(float)radius; dz <= radius; dz += (float)step)
                {
                    writer.Add(c.x + dx, c.z + dz);
                }
            }

            File.WriteAllText(path, writer.Csv);
            string s = writer.Summary;
            ModLog.Info("HillHooks: " + s + " -> " + path);
            return s;
        }

        // Stands the player on a pitch of more than the given number of degrees under the head of the hill at the given index from findHills.
        [TestHook("GrabAndClimbIt.hillSpot")]
        private static string HillSpot(double index, double degrees)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"HillHooks.HillSpot(index={index}, degrees={degrees})");
            }

            Player player = Player.m_localPlayer;
            // A fractional index is truncated toward zero.
            int n = (int)index;
            if (player != null && s_hills.Count == 0)
            {
                // With no list yet, findHills runs once with its default radius, step and rise. It
                // is skipped when there is no player.
                FindHills();
            }

            if (player == null || n < 0 || n >= s_hills.Count)
            {
                return $"no hill {n} (found {s_hills.Count}; run findHills first)";
            }

            Vector3 hill = s_hills[n];
            var spot = new SlopeSpot(hill, (float)degrees);
            for (int d = 0; d < SearchDirections; d++)
            {
                // Each step turns world forward (+z) 10 degrees about the vertical.
                Vector3 direction = Quaternion.AngleAxis(d * DirectionStepDegrees, Vector3.up) * Vector3.forward;
                for (float dist = SearchStart; dist < SearchEnd; dist += SearchStep)
                {
                    spot.Try(hill + (direction * dist), direction);
                }
            }

            float angle = spot.Angle;
            Vector3 at = spot.At;
            Vector3 dir = spot.Dir;

            // The feet step back off the spot, away from the way it faces uphill, and stand just above the ground there; the ground one and three metres ahead is read for the rise.
            Vector3 feet = at - dir * 0.6f;
            Ground(feet.x, feet.z, out float groundFeet);
            feet.y = groundFeet + StandLift;
            Ground(at.x + dir.x, at.z + dir.z, out float near);
            Ground(at.x + (dir.x * FarRiseDistance), at.z + (dir.z * FarRiseDistance), out float far);
            Teleport(player, feet, dir);
            // Both rises are measured from the spot's own height, not from the feet.
            string output = $"hill {n}: at {feet:F2} facing uphill {dir:F2}, slope ahead {angle:0} deg (asked {degrees}), rise over 1 m {near - at.y:0.00} m, over 3 m {far - at.y:0.00} m";
            ModLog.Info("HillHooks: " + output);
            return output;
        }

        // Moves the player to a place and turns it to face the given way.
        private static void Teleport(Player p, Vector3 pos, Vector3 facing)
        {
            Rigidbody body = p.GetComponent<Rigidbody>();
            // Transform and rigidbody are both moved and the velocity is cleared. This stops
            // physics from carrying the old position or momentum into the next step.
            p.transform.position = pos;
            p.transform.rotation = Quaternion.LookRotation(facing);
            if (body != null)
            {
                body.position = pos;
                body.linearVelocity = Vector3.zero;
            }

            p.SetLookDir(facing, 0f);
            // Makes colliders and raycasts see the new position at once, without waiting for the
            // next physics step.
            Physics.SyncTransforms();
        }
        /// <summary>
        /// Filled only by findHills and read by hillSpot. It lasts between calls.
        /// </summary>
        private static readonly List<Vector3> s_hills = new List<Vector3>();
    }
}
