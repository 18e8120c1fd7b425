/*
 * Holds the viewer's tunable values as plain mutable fields, each with its own Min, Max and
 * Default constants. Fields start at their defaults but can be set to anything. Clamp brings them
 * back into range one after another through Fix, then checks that the start pitch fits inside the
 * pitch limit, and returns how many corrections it made. ToString gives a one-line summary with
 * units, which Clamp logs at its end.
 */
using System;
using System.Globalization;

namespace GrabAndClimbIt.Ui
{
    internal sealed class ViewerSettings
    {
        internal const float RotateSpeedMin = 0.05f;
        internal const float RotateSpeedMax = 2f;
        internal const float RotateSpeedDefault = 0.4f;
        internal const float ZoomStepMin = 1.02f;
        internal const float ZoomStepMax = 2f;
        internal const float ZoomStepDefault = 1.2f;
        /// <summary>
        /// ZoomMax can go no lower than 1 and ZoomMin no higher than 1, so after Clamp ZoomMin
        /// never exceeds ZoomMax without any check between the two.
        /// </summary>
        internal const float ZoomMaxMin = 1f;
        internal const float ZoomMaxMax = 20f;
        internal const float ZoomMaxDefault = 8f;
        internal const float ZoomMinMin = 0.2f;
        internal const float ZoomMinMax = 1f;
        internal const float ZoomMinDefault = 0.5f;
        internal const float PitchLimitMin = 0f;
        internal const float PitchLimitMax = 89f;
        internal const float PitchLimitDefault = 80f;
        internal const float FrameHeightMin = 200f;
        internal const float FrameHeightMax = 800f;
        internal const float FrameHeightDefault = 420f;
        internal const float MarginMin = 0f;
        internal const float MarginMax = 0.5f;
        internal const float MarginDefault = 0.08f;
        internal const float StartYawMin = -180f;
        internal const float StartYawMax = 180f;
        internal const float StartYawDefault = 20f;
        internal const float StartPitchMin = -89f;
        internal const float StartPitchMax = 89f;
        internal const float StartPitchDefault = 12f;
        internal const float PanSpeedMin = 0.2f;
        internal const float PanSpeedMax = 3f;
        internal const float PanSpeedDefault = 1f;
        internal const float PanLimitMin = 0f;
        internal const float PanLimitMax = 3f;
        internal const float PanLimitDefault = 0.8f;
        internal const float KeyLightMin = 0f;
        internal const float KeyLightMax = 2f;
        internal const float KeyLightDefault = 0.7f;
        internal const float FillLightMin = 0f;
        internal const float FillLightMax = 1.5f;
        internal const float FillLightDefault = 0.25f;
        internal const float AmbientMin = 0f;
        internal const float AmbientMax = 1f;
        internal const float AmbientDefault = 0.22f;
        /// <summary>
        /// Tolerance for deciding whether Fix really changed a value, so a value equal to its clamp
        /// within float noise is neither counted nor logged.
        /// </summary>
        private const float RoundingNoise = 1e-06f;

        internal float RotateSpeed = RotateSpeedDefault;

        internal float ZoomStep = ZoomStepDefault;

        internal float ZoomMax = ZoomMaxDefault;

        internal float ZoomMin = ZoomMinDefault;

        internal float PitchLimit = PitchLimitDefault;

        internal float FrameHeight = FrameHeightDefault;

        internal float Margin = MarginDefault;

        internal float StartYaw = StartYawDefault;

        internal float StartPitch = StartPitchDefault;

        internal float PanSpeed = PanSpeedDefault;

        internal float PanLimit = PanLimitDefault;

        internal float KeyLight = KeyLightDefault;

        internal float FillLight = FillLightDefault;

        internal float Ambient = AmbientDefault;

        internal int Clamp(Action<string> log = null)
        {
            // This counts corrections, not fields. A StartPitch of -100 with PitchLimit 80 is
            // first raised to -89 by Fix and then to -80 by the check below, counting twice.
            int changed = 0;
            RotateSpeed = Fix("RotateSpeed", RotateSpeed, RotateSpeedMin, RotateSpeedMax, RotateSpeedDefault, ref changed, log);
            ZoomStep = Fix("ZoomStep", ZoomStep, ZoomStepMin, ZoomStepMax, ZoomStepDefault, ref changed, log);
            ZoomMax = Fix("ZoomMax", ZoomMax, ZoomMaxMin, ZoomMaxMax, ZoomMaxDefault, ref changed, log);
            ZoomMin = Fix("ZoomMin", ZoomMin, ZoomMinMin, ZoomMinMax, ZoomMinDefault, ref changed, log);
            // PitchLimit is fixed before the StartPitch check below, which relies on it being in
            // range.
            PitchLimit = Fix("PitchLimit", PitchLimit, PitchLimitMin, PitchLimitMax, PitchLimitDefault, ref changed, log);
            FrameHeight = Fix("FrameHeight", FrameHeight, FrameHeightMin, FrameHeightMax, FrameHeightDefault, ref changed, log);
            Margin = Fix("Margin", Margin, MarginMin, MarginMax, MarginDefault, ref changed, log);
            StartYaw = Fix("StartYaw", StartYaw, StartYawMin, StartYawMax, StartYawDefault, ref changed, log);
            StartPitch = Fix("StartPitch", StartPitch, StartPitchMin, StartPitchMax, StartPitchDefault, ref changed, log);
            PanSpeed = Fix("PanSpeed", PanSpeed, PanSpeedMin, PanSpeedMax, PanSpeedDefault, ref changed, log);
            PanLimit = Fix("PanLimit", PanLimit, PanLimitMin, PanLimitMax, PanLimitDefault, ref changed, log);
            KeyLight = Fix("KeyLight", KeyLight, KeyLightMin, KeyLightMax, KeyLightDefault, ref changed, log);
            FillLight = Fix("FillLight", FillLight, FillLightMin, FillLightMax, FillLightDefault, ref changed, log);
            Ambient = Fix("Ambient", Ambient, AmbientMin, AmbientMax, AmbientDefault, ref changed, log);
            // StartPitch's own range of -89..89 is wider than the pitch limit. A value such as 85
            // passes Fix, but with PitchLimit 80 it is brought down to 80 here.
            if (StartPitch > PitchLimit || StartPitch < 0f - PitchLimit)
            {
                float before = StartPitch;
                StartPitch = Math.Max(0f - PitchLimit, Math.Min(PitchLimit, StartPitch));
                changed++;
                if (log != null)
                {
                    log("ViewerSettings: StartPitch " + F(before) + " is outside PitchLimit " + F(PitchLimit) + ", using " + F(StartPitch));
                }
            }
            // The summary line is logged even when nothing changed.
            if (log != null)
            {
                log("ViewerSettings: " + this + " (" + changed + " value(s) put into range)");
            }
            return changed;
        }

        private static float Fix(string name, float v, float min, float max, float def, ref int changed, Action<string> log)
        {
            // NaN and infinities fall back to the default rather than to min or max. Finite values
            // are clamped to min..max.
            float clamped = (float.IsNaN(v) || float.IsInfinity(v)) ? def : Math.Max(min, Math.Min(max, v));
            // Negated <= so that NaN or infinite input, whose difference from the default is NaN
            // or infinite, is always counted and logged as changed.
            if (!(Math.Abs(clamped - v) <= RoundingNoise))
            {
                changed++;
                if (log != null)
                {
                    log("ViewerSettings: " + name + " " + F(v) + " is outside " + F(min) + ".." + F(max) + ", using " + F(clamped));
                }
            }
            return clamped;
        }

        /// <summary>
        /// Invariant culture with up to three decimals, so logged values read the same in every
        /// locale.
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return "rotate " + F(RotateSpeed) + " deg/px, zoom step x" + F(ZoomStep) + ", zoom " + F(ZoomMin) + ".." + F(ZoomMax) + ", pitch limit " + F(PitchLimit) + " deg, frame " + F(FrameHeight) + " px, margin " + F(Margin) + ", start yaw " + F(StartYaw) + " / pitch " + F(StartPitch) + " deg, pan speed x" + F(PanSpeed) + ", pan limit " + F(PanLimit) + " view heights, light key " + F(KeyLight) + " / fill " + F(FillLight) + " / ambient " + F(Ambient);
        }
    }
}
