namespace GrabAndClimbIt.Testing.TestHooks
{
    using GrabAndClimbIt.Bootstrap;
    using GrabAndClimbIt.Core;
    using GrabAndClimbIt.Features.LedgeClimb.Infrastructure;
    using GrabAndClimbIt.Presentation.Hub.Registration;
    using HarmonyLib;
    using KydlCore.Common;
    using KydlCore.Core;
    using KydlCore.Features.Hub.Contracts;
    using UnityEngine;

    internal static class ModTestHooks
    {
        // The height of the test wall at scale 1, which is four metres across and two tall.
        private const float WallPrefabHeight = 2f;

        // The test wall, which exists only between wallAhead and removeWall.
        private static GameObject s_wall;

        // Moves the player to the shared arena for the in game tests.
        [TestHook("GrabAndClimbIt.arena")]
        private static string Arena() => TestArena.MovePlayer();

        // Runs what this mod's own tests can prove, from inside a real running game.
        [TestHook("GrabAndClimbIt.selftest")]
        private static string SelfTest() => TestLabSupport.RunInGameTests(typeof(InGameTests), true);

        [TestHook("GrabAndClimbIt.featureRunning")]
        private static bool FeatureRunning(string id)
            => ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning(id);

        // What the ledge check makes of the spot ahead, walking into it or standing still.
        [TestHook("GrabAndClimbIt.probe")]
        private static string Probe(bool walking = true)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return "no player";
            }

            Vector3 saved = MoveDir(p);
            // The probe reads the move input, so walking is faked as the look direction laid flat,
            // or as no movement at all. The player's real input is restored straight after.
            MoveDir(p) = walking ? Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized : Vector3.zero;
            OperationResponse<float> r = LedgeClimbFeature.Evaluate(p, out LedgeGeometry g, out string t);
            MoveDir(p) = saved;
            return (r.IsSuccess ? "climb" : "vanilla jump (" + r.Reason + ")") + ": " + t;
        }

        // Whether the player is on a wall right now.
        [TestHook("GrabAndClimbIt.climbing")] private static bool Climbing() => ClimbController.Active != null;

        // Places a stone wall of the given height ahead of the player, for the ledge check.
        [TestHook("GrabAndClimbIt.wallAhead")]
        private static string WallAhead(double distance, double height = 2.0)
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("stone_wall_4x2") : null;
            if (p == null || prefab == null)
            {
                return "no wall: player=" + (p != null) + ", prefab=" + (prefab != null);
            }

            if (s_wall != null)
            {
                // Only one test wall exists at a time; the previous one goes first.
                RemoveWall();
            }

            Vector3 facing = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
            // The first placement is half a metre beyond the asked distance. Its height is
            // corrected below.
            Vector3 likely = p.transform.position + (facing * ((float)distance + 0.5f));
            s_wall = UnityEngine.Object.Instantiate(prefab, likely, Quaternion.LookRotation(facing));
            s_wall.transform.localScale = new Vector3(1f, (float)height / WallPrefabHeight, 1f);

            // The build's colliders must reflect the new scale before their bounds can be read.
            Physics.SyncTransforms();

            // Sets the wall's lowest solid point on the ground under the player.
            Bounds b = SolidBounds(s_wall, likely);
            // The ground is the player's height minus their measured height above it.
            float ground = p.transform.position.y - LedgeProbe.HeightAboveGround(p.transform.position);
            // Moves the wall so that its lowest solid point meets the ground: a lowest point of
            // 10.2 with ground at 10.0 moves it down 0.2 m.
            s_wall.transform.position += Vector3.up * (ground - b.min.y);
            // Synced again so that the bounds read next include the move.
            Physics.SyncTransforms();
            b = SolidBounds(s_wall, s_wall.transform.position);
            string output = "wall at " + s_wall.transform.position.ToString("F2") + ", solid bounds min " + b.min.ToString("F2") + " max " + b.max.ToString("F2") + ", top " + (b.max.y - ground).ToString("F2") + " m above the ground, player " + p.transform.position.ToString("F2");
            ModLog.Info("ModTestHooks: " + output);
            return output;
        }

        // Where a prefab's actual walls now stand, from the bounds of its enabled solid colliders, or the fallback point when it has none.
        private static Bounds SolidBounds(GameObject go, Vector3 fallback)
        {
            // A zero-size box at the fallback point. The first collider replaces it instead of
            // being added to it, so the point does not stretch the bounds.
            var result = new Bounds(fallback, Vector3.zero);
            bool any = false;
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
            {
                // Triggers and disabled colliders are not part of what the player can stand on or
                // grab.
                if (c.isTrigger || !c.enabled)
                {
                    continue;
                }

                if (any)
                {
                    result.Encapsulate(c.bounds);
                }
                else
                {
                    result = c.bounds;
                }

                any = true;
            }

            return result;
        }

        // Hides or shows the test wall, by its renderers rather than the object itself.
        [TestHook("GrabAndClimbIt.wallVisible")]
        private static string WallVisible(bool visible)
        {
            if (s_wall == null)
            {
                return "no wall";
            }

            // Only renderers are switched, so the colliders stay and a hidden wall still counts
            // for the ledge check.
            Renderer[] rs = s_wall.GetComponentsInChildren<Renderer>();
            foreach (Renderer r in rs)
            {
                r.enabled = visible;
            }

            string output = (visible ? "wall shown" : "wall hidden") + " (" + rs.Length + " renderers)";
            ModLog.Info("ModTestHooks: " + output);
            return output;
        }

        // Turns the player to look the way the test wall faces.
        [TestHook("GrabAndClimbIt.faceWall")]
        private static string FaceWall()
        {
            Player p = Player.m_localPlayer;
            string output;
            if (s_wall == null || p == null)
            {
                output = s_wall == null ? "no wall" : "no player";
            }
            else
            {
                Vector3 before = p.GetLookDir();
                p.SetLookDir(s_wall.transform.forward, 0f);
                output = "facing the wall: look " + before.ToString("F2") + " -> " + p.GetLookDir().ToString("F2");
            }

            ModLog.Info("ModTestHooks.FaceWall: " + output);
            return output;
        }

        // Removes the wall ahead once checked.
        [TestHook("GrabAndClimbIt.removeWall")]
        private static string RemoveWall()
        {
            if (s_wall == null)
            {
                return "no wall";
            }

            ZNetView view = s_wall.GetComponent<ZNetView>();
            // Objects with a valid network view go through ZNetScene. Everything else is destroyed
            // locally. Either way the reference is cleared.
            if (view != null && view.IsValid())
            {
                ZNetScene.instance.Destroy(s_wall);
            }
            else
            {
                UnityEngine.Object.Destroy(s_wall);
            }

            s_wall = null;
            ModLog.Info("ModTestHooks: test wall removed");
            return "removed";
        }

        // A look towards one side of where the player is walking, so that the climb can be watched turning the player back to it.
        [TestHook("GrabAndClimbIt.lookSide")]
        private static string LookSide(double degrees)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return "no player";
            }

            // The turn is from where the body faces, not from the current look. Positive degrees
            // turn to the right, seen from above.
            Vector3 look = Quaternion.AngleAxis((float)degrees, Vector3.up) * p.transform.forward;
            p.SetLookDir(look, 0f);
            return "look " + look.ToString("F2") + " (body faces " + p.transform.forward.ToString("F2") + ")";
        }

        // Freezes the climb at an elapsed time and returns where the player stands, which is what checks that the climb steps rather than glides.
        [TestHook("GrabAndClimbIt.climbFreeze")]
        private static string ClimbFreeze(double time)
        {
            ClimbController c = ClimbController.Active != null ? ClimbController.Active.GetComponent<ClimbController>() : null;
            return c != null ? c.FreezeAt((float)time) : "not climbing";
        }

        // Resumes a frozen climb.
        [TestHook("GrabAndClimbIt.climbResume")]
        private static bool ClimbResume()
        {
            ClimbController c = ClimbController.Active != null ? ClimbController.Active.GetComponent<ClimbController>() : null;
            return c != null && c.ResumeClimb();
        }

        // The most recent climb's result, which is what surfaces an error rather than leaving no sign.
        [TestHook("GrabAndClimbIt.lastClimb")]
        private static string LastClimb() => ClimbController.LastResult;

        // Whether the mod's own tab is in the hub, the same check the menu itself relies on.
        [TestHook("GrabAndClimbIt.settingsTab")]
        private static bool SettingsTab() => KyHub.HasTab(PluginInfo.GUID, HubTabs.SettingsId);

        // The protected, but otherwise unreachable move input, for driving the ledge probe.
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
            AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
    }
}
