/*
 * Keeps the orbit view of a viewer: yaw and pitch in degrees, a zoom factor, and a pan offset
 * measured in view heights. These change only through Reset, Pan, Drag, StepZoom and Wheel. Each
 * of these returns whether the view really changed, judged with the Tiny tolerance. Limits and
 * speeds come from a ViewerSettings, range handling is passed to ViewerMath, and messages go to an
 * optional log callback.
 */
using System;
using System.Globalization;

namespace GrabAndClimbIt.Ui
{
    internal sealed class ViewerOrbit
    {
        private const float Tiny = 1e-06f;
        private readonly Action<string> _log;
        private readonly ViewerSettings _settings;

        /// <summary>
        /// A null settings falls back to defaults. Reset runs while Zoom is still 0, so this first
        /// Reset always reports a change.
        /// </summary>
        internal ViewerOrbit(ViewerSettings settings, Action<string> log = null)
        {
            _settings = settings ?? new ViewerSettings();
            _log = log;
            Reset();
        }

        internal float Yaw { get; private set; }

        internal float Pitch { get; private set; }

        internal float Zoom { get; private set; }

        internal float PanX { get; private set; }

        internal float PanY { get; private set; }

        internal float PanZ { get; private set; }

        private static bool Differs(float a, float b)
        {
            // Negated so that NaN on either side counts as a difference.
            return !(Math.Abs(a - b) <= Tiny);
        }

        internal bool Reset()
        {
            float yaw = ViewerMath.WrapYaw(_settings.StartYaw);
            float pitch = ViewerMath.ClampPitch(_settings.StartPitch, _settings.PitchLimit);
            bool panned = PanX != 0f || PanY != 0f || PanZ != 0f;
            // Computed before the fields are overwritten, because it compares the start view with
            // the current one.
            bool result = Differs(yaw, Yaw) || Differs(pitch, Pitch) || Differs(Zoom, 1f) || panned;
            Yaw = yaw;
            Pitch = pitch;
            Zoom = 1f;
            PanX = 0f;
            PanY = 0f;
            PanZ = 0f;
            Log("ViewerOrbit: reset to " + this + (result ? "" : " (already there)"));
            return result;
        }

        internal bool Pan(float dx, float dy, float frameHeightPx)
        {
            if (float.IsNaN(dx) || float.IsNaN(dy))
            {
                Log("ViewerOrbit: pan with NaN ignored");
                return false;
            }
            // The negated >= also rejects NaN, so a frame height below one pixel, NaN or infinite
            // means no pan.
            if (!(frameHeightPx >= 1f) || float.IsInfinity(frameHeightPx))
            {
                Log("ViewerOrbit: pan ignored, frame height " + F(frameHeightPx) + " px is not usable");
                return false;
            }
            // Example: PanSpeed 1, a 420 px frame and zoom 2 give a scale of 1/840, so an 84 px
            // move shifts the pan by 0.1 view heights. The 0.01 floor keeps a zero zoom from
            // dividing by zero.
            float scale = _settings.PanSpeed / (frameHeightPx * Math.Max(0.01f, Zoom));
            ViewerMath.CameraRight(Yaw, out var rx, out var ry, out var rz);
            ViewerMath.CameraUp(Yaw, Pitch, out var ux, out var uy, out var uz);
            float x = PanX + (0f - rx * dx + ux * dy) * scale;
            float y = PanY + (0f - ry * dx + uy * dy) * scale;
            float z = PanZ + (0f - rz * dx + uz * dy) * scale;
            bool clamped = ViewerMath.ClampLength(ref x, ref y, ref z, _settings.PanLimit);
            // Moves within Tiny are dropped and the old pan is kept. A clamp that led to no move
            // is logged as being at the limit.
            bool moved = Math.Abs(x - PanX) > Tiny || Math.Abs(y - PanY) > Tiny || Math.Abs(z - PanZ) > Tiny;
            if (moved)
            {
                PanX = x;
                PanY = y;
                PanZ = z;
                return moved;
            }
            if (clamped)
            {
                Log("ViewerOrbit: pan at the limit (" + F(_settings.PanLimit) + " view heights), view " + this);
            }
            return moved;
        }

        internal bool Drag(float dx, float dy)
        {
            if (float.IsNaN(dx) || float.IsNaN(dy))
            {
                Log("ViewerOrbit: drag with NaN ignored");
                return false;
            }
            // Positive dx lowers the yaw and positive dy raises the pitch. With RotateSpeed 0.4, a
            // 10 px drag lowers the yaw by 4 degrees.
            float yaw = ViewerMath.WrapYaw(Yaw - dx * _settings.RotateSpeed);
            float pitch = ViewerMath.ClampPitch(Pitch + dy * _settings.RotateSpeed, _settings.PitchLimit);
            bool result = Differs(yaw, Yaw) || Differs(pitch, Pitch);
            Yaw = yaw;
            Pitch = pitch;
            return result;
        }

        internal bool StepZoom(float steps)
        {
            float zoom = ViewerMath.StepZoom(Zoom, steps, _settings.ZoomStep, _settings.ZoomMin, _settings.ZoomMax);
            bool changed = Differs(zoom, Zoom);
            Log("ViewerOrbit: zoom " + F(Zoom) + " -> " + F(zoom) + " (" + F(steps) + " step(s), range " + F(_settings.ZoomMin) + ".." + F(_settings.ZoomMax) + ")" + (changed ? "" : " - at the limit"));
            Zoom = zoom;
            return changed;
        }

        internal bool Wheel(float deltaY)
        {
            if (deltaY == 0f || float.IsNaN(deltaY))
            {
                return false;
            }
            // Only the sign of deltaY counts: positive gives one step of -1 and negative one step
            // of +1. Zero and NaN return false without logging.
            return StepZoom(deltaY > 0f ? -1f : 1f);
        }

        private static string F(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return "yaw " + F(Yaw) + " deg, pitch " + F(Pitch) + " deg, zoom x" + F(Zoom) + ", pan (" + F(PanX) + ", " + F(PanY) + ", " + F(PanZ) + ") view heights";
        }

        private void Log(string s)
        {
            if (_log != null)
            {
                _log(s);
            }
        }
    }
}
