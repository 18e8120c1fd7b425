using GrabAndClimbIt.Core;
using KydlCore.Common;
using UnityEngine;

namespace GrabAndClimbIt.Testing.TestHooks
{
    /// <summary>
    /// Test hooks to watch the climb from outside: a second camera that follows the player.
    /// </summary>
    internal static class ClimbCameraHooks
    {
        private const string CamName = "GrabAndClimbIt_TestCam";

        /// <summary>
        /// Places the follow camera. Azimuth turns it round the player from straight behind, elevation lifts it in
        /// degrees above level, and metres is its distance from a point 1.3 m above the feet.
        /// </summary>
        [TestHook("GrabAndClimbIt.freeCam")]
        private static string FreeCam(double azimuth, double elevation = 10, double metres = 3.2)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"ClimbCameraHooks.FreeCam(azimuth={azimuth}, elevation={elevation}, metres={metres})");
            }
            Player p = Player.m_localPlayer;
            Camera main = Camera.main;
            if (p == null || main == null)
            {
                return "no player or main camera";
            }
            // The camera and its components are looked up by name and reused, so repeated calls
            // move one camera instead of stacking new ones.
            GameObject go = GameObject.Find(CamName) ?? new GameObject(CamName);
            Camera cam = go.GetComponent<Camera>() ?? go.AddComponent<Camera>();
            // Settings are copied from the main camera on every call. The higher depth makes this
            // camera render after the main one.
            cam.CopyFrom(main);
            cam.depth = main.depth + 1;
            ClimbCamFollow follow = go.GetComponent<ClimbCamFollow>() ?? go.AddComponent<ClimbCamFollow>();
            follow.Set(p, (float)azimuth, (float)elevation, (float)metres);
            // Placed at once so the returned position is already current, not only after the next
            // LateUpdate.
            follow.Place();
            string info = $"camera at {go.transform.position:F1} (azimuth {azimuth}, elevation {elevation}, {metres} m)";
            ModLog.Info($"ClimbCameraHooks: {info}");
            return info;
        }

        [TestHook("GrabAndClimbIt.freeCamOff")]
        private static string FreeCamOff()
        {
            GameObject go = GameObject.Find(CamName);
            if (go == null)
            {
                return "no camera";
            }
            // Object.Destroy only takes effect at the end of the frame.
            Object.Destroy(go);
            ModLog.Info("ClimbCameraHooks: camera removed");
            return "camera removed";
        }
    }

    /// <summary>Keeps a camera at its place round the player and looking at it.</summary>
    internal sealed class ClimbCamFollow : MonoBehaviour
    {
        private float _azimuth;

        private Vector3 _behind;

        private float _elevation;

        private float _metres;

        private Player _player;

        private Vector3 _right;

        /// <summary>
        /// Runs in LateUpdate so the camera follows the player's position after it has moved this
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            Place();
        }

        internal void Set(Player player, float azimuth, float elevation, float metres)
        {
            _player = player;
            // Behind and right are fixed when Set is called. The camera does not swing round when
            // the player later turns.
            _behind = -Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            _right = Vector3.Cross(Vector3.up, -_behind);
            _azimuth = azimuth;
            _elevation = elevation;
            _metres = metres;
        }

        internal void Place()
        {
            if (_player == null)
            {
                return;
            }
            Vector3 target = _player.transform.position + Vector3.up * 1.3f;
            // Elevation lifts the camera about the right axis, then azimuth turns it about world
            // up. With azimuth 0, elevation 10 and 3.2 m, the camera sits about 3.15 m behind and
            // about 1.86 m above the feet.
            Vector3 dir = Quaternion.AngleAxis(-_azimuth, Vector3.up) * (Quaternion.AngleAxis(_elevation, _right) * _behind);
            transform.position = target + dir * _metres;
            transform.LookAt(target);
        }
    }
}
