using System;

namespace GrabAndClimbIt.Ui;

/// <summary>
/// Pure math of the viewport (see <see cref="ModelViewportView"/>): orbit and fit, no Unity
/// dependencies. Angles are degrees at the edges, converted internally; Yaw turns around the
/// model (0 = front view from -Z, 90 = from -X), Pitch tilts the camera, positive values
/// look down.
/// </summary>
internal static class ViewerMath
{
    private const double Rad = Math.PI / 180.0;

    /// <summary>Lower bound of the usable vertical fov in FitDistance.</summary>
    private const float MinFovDeg = 1f;

    /// <summary>Upper bound of the usable vertical fov in FitDistance.</summary>
    private const float MaxFovDeg = 179f;

    /// <summary>Fallback for a vertical fov outside the bounds above (or NaN).</summary>
    private const float DefaultFovDeg = 30f;

    /// <summary>Floor for the aspect ratio in FitDistance; below it (or NaN/infinite) a square aspect is used.</summary>
    private const float MinAspect = 0.01f;

    /// <summary>Fallback for a bad model radius in FitDistance (NaN, infinite, non-positive).</summary>
    private const float DefaultRadius = 0.5f;

    /// <summary>Zoom's floor when <see cref="StepZoom"/> is given a non-positive minimum.</summary>
    private const float MinZoom = 0.01f;

    /// <summary>Upper pitch bound of ClampPitch.</summary>
    private const float MaxPitchLimit = 89f;

    /// <summary>Yaw is wrapped into (-180, 180] by WrapYaw.</summary>
    private const double HalfTurn = 180.0;

    /// <summary>See <see cref="HalfTurn"/>.</summary>
    private const double FullTurn = 360.0;

    /// <summary>
    /// Floor for the fit: the camera never comes closer than 1.5 model radii.
    /// </summary>
    internal const float MinDistanceRadii = 1.5f;

    /// <summary>
    /// Camera distance at which the model's half-extents fit in the frustum with
    /// <paramref name="margin"/> space around them: distance = halfExtent * (1 + margin) / tan(halfFov),
    /// using the vertical half fov for the height and the aspect-scaled tangent for the width;
    /// the larger of the two, but never below <see cref="MinDistanceRadii"/> radii.
    /// Bad inputs fall back to defaults; missing half-extents use the radius.
    /// </summary>
    internal static float FitDistance(float halfWidth, float halfHeight, float radius, float verticalFovDeg, float aspect, float margin)
    {
        // Written as negated comparisons, so a NaN fov also falls back to 30.
        if (!(verticalFovDeg > MinFovDeg) || !(verticalFovDeg < MaxFovDeg))
        {
            verticalFovDeg = DefaultFovDeg;
        }
        aspect = Above(aspect, MinAspect, 1f);
        margin = Above(margin, 0f, 0f);
        // The radius is fixed first, because the half-extents below fall back to it.
        radius = Above(radius, 0f, DefaultRadius);
        halfWidth = Above(halfWidth, 0f, radius);
        halfHeight = Above(halfHeight, 0f, radius);

        // Example: fov 30, aspect 1.5, margin 0.1, half-extents 0.5 x 1, radius 1: tanV 0.268,
        // tanH 0.402, byWidth 1.37, byHeight 4.10, floor 1.5, result 4.10.
        var tanV = Math.Tan(verticalFovDeg * 0.5 * Rad);
        var tanH = tanV * aspect;
        var scale = 1.0 + margin;
        var byWidth = halfWidth * scale / tanH;
        var byHeight = halfHeight * scale / tanV;
        return (float)Math.Max(radius * MinDistanceRadii, Math.Max(byWidth, byHeight));
    }

    /// <summary>Returns the value when it is above the floor and not infinite, the fallback otherwise (NaN fails the comparison).</summary>
    private static float Above(float value, float floor, float fallback)
        => value > floor && !float.IsInfinity(value) ? value : fallback;

    /// <summary>
    /// Clamps the pitch into [-limit, limit], with <paramref name="limit"/> itself clamped into
    /// [0, 89] (NaN read as 0). A NaN pitch gives the level plane.
    /// </summary>
    internal static float ClampPitch(float pitch, float limit)
    {
        // Example: a limit of 120 becomes 89, and -5 becomes 0, which forces the pitch to 0.
        limit = Math.Max(0f, Math.Min(MaxPitchLimit, float.IsNaN(limit) ? 0f : limit));
        if (float.IsNaN(pitch))
        {
            return 0f;
        }
        return Math.Max(-limit, Math.Min(limit, pitch));
    }

    /// <summary>Wraps the yaw into (-180, 180]; NaN or infinite inputs read as 0.</summary>
    internal static float WrapYaw(float yaw)
    {
        if (float.IsNaN(yaw) || float.IsInfinity(yaw))
        {
            return 0f;
        }
        // The % result keeps the sign of yaw. Example: 190 gives -170, -190 gives 170, and 540 and
        // -180 both give 180.
        var wrapped = yaw % FullTurn;
        if (wrapped > HalfTurn)
        {
            wrapped -= FullTurn;
        }
        if (wrapped <= -HalfTurn)
        {
            wrapped += FullTurn;
        }
        return (float)wrapped;
    }

    /// <summary>
    /// <paramref name="zoom"/> multiplied by <paramref name="factor"/> to the power of
    /// <paramref name="steps"/>, clamped into [<paramref name="min"/>, <paramref name="max"/>].
    /// A factor up to 1 is treated as 1, a non-positive minimum becomes MinZoom, a maximum
    /// below the minimum becomes the minimum, a bad zoom reads as 1 and NaN steps as 0.
    /// </summary>
    internal static float StepZoom(float zoom, float steps, float factor, float min, float max)
    {
        // Negated comparisons, so a NaN minimum, factor or zoom also takes its fallback.
        if (!(min > 0f))
        {
            min = MinZoom;
        }
        if (max < min)
        {
            max = min;
        }
        if (!(factor > 1f))
        {
            factor = 1f;
        }
        if (!(zoom > 0f) || float.IsInfinity(zoom))
        {
            zoom = 1f;
        }
        // Example: zoom 1, factor 1.25, steps -2 gives 0.64 before the clamp. A factor of 1 leaves
        // the zoom unchanged.
        var next = zoom * Math.Pow(factor, float.IsNaN(steps) ? 0f : steps);
        return (float)Math.Max(min, Math.Min(max, next));
    }

    /// <summary>
    /// The offset from the model origin of a camera orbiting at <paramref name="distance"/>.
    /// Yaw 0 puts the camera on the -Z axis (a front view), 90 on -X; Pitch positive looks
    /// down: x = -distance*cos(pitch)*sin(yaw), y = distance*sin(pitch),
    /// z = -distance*cos(pitch)*cos(yaw).
    /// </summary>
    internal static void Orbit(float yawDeg, float pitchDeg, float distance, out float x, out float y, out float z)
    {
        var yaw = yawDeg * Rad;
        var pitch = pitchDeg * Rad;
        // Example: yaw 0, pitch 30, distance 2 gives (0, 1, -1.73); yaw 90, pitch 0 gives (-2, 0,
        // 0).
        var planar = distance * Math.Cos(pitch);
        x = (float)(-planar * Math.Sin(yaw));
        y = (float)(distance * Math.Sin(pitch));
        z = (float)(-planar * Math.Cos(yaw));
    }

    /// <summary>
    /// Unit vector pointing screen-right at the current yaw, in the horizontal plane:
    /// (cos(yaw), 0, -sin(yaw)).
    /// </summary>
    internal static void CameraRight(float yawDeg, out float rx, out float ry, out float rz)
    {
        // Yaw 0 gives (1, 0, 0), and yaw 90 gives (0, 0, -1).
        var yaw = yawDeg * Rad;
        rx = (float)Math.Cos(yaw);
        ry = 0f;
        rz = (float)(-Math.Sin(yaw));
    }

    /// <summary>
    /// Unit vector pointing screen-up at the current yaw and pitch (<see cref="Orbit"/>'s
    /// convention): (sin(pitch)*sin(yaw), cos(pitch), sin(pitch)*cos(yaw)).
    /// </summary>
    internal static void CameraUp(float yawDeg, float pitchDeg, out float ux, out float uy, out float uz)
    {
        var yaw = yawDeg * Rad;
        var pitch = pitchDeg * Rad;
        // Pitch 0 gives (0, 1, 0) at any yaw; a positive pitch leans up toward the model side
        // facing away from the camera.
        var swing = Math.Sin(pitch);
        ux = (float)(swing * Math.Sin(yaw));
        uy = (float)Math.Cos(pitch);
        uz = (float)(swing * Math.Cos(yaw));
    }

    /// <summary>
    /// Shortens the vector (x, y, z) in place to length <paramref name="limit"/> when it is
    /// longer; returns true when it changed. A NaN component zeroes the vector; a NaN or
    /// negative limit reads as 0.
    /// </summary>
    internal static bool ClampLength(ref float x, ref float y, ref float z, float limit)
    {
        // NaN in any component resets the whole vector and counts as a change.
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z))
        {
            x = 0f;
            y = 0f;
            z = 0f;
            return true;
        }
        if (float.IsNaN(limit))
        {
            limit = 0f;
        }

        limit = Math.Max(0f, limit);
        // Squared in double, so large float components do not overflow before the root.
        var length = Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
        if (length <= limit)
        {
            return false;
        }

        // Example: (3, 4, 0) with limit 2.5 has length 5, scale 0.5, giving (1.5, 2, 0).
        var scale = length > 0.0 ? limit / length : 0.0;
        x = (float)(x * scale);
        y = (float)(y * scale);
        z = (float)(z * scale);
        return true;
    }
}
