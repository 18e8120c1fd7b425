using GrabAndClimbIt.Core;
using KydlCore.Common;
using UnityEngine;

namespace GrabAndClimbIt.Features.LedgeClimb.Infrastructure;

/// <summary>
/// The ledge the forward probe found: where the wall was hit, which way it faces,
/// and where the surface on top of it was hit.
/// </summary>
internal readonly struct LedgeGeometry : System.IEquatable<LedgeGeometry>
{
    /// <summary>
    /// Stores the three points exactly as given; nothing is normalized or checked here.
    /// </summary>
    internal LedgeGeometry(Vector3 wallPoint, Vector3 wallNormal, Vector3 topPoint)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Every("LedgeGeometry.LedgeGeometry", RuleLog.StatusSeconds, $"LedgeGeometry.LedgeGeometry(wallPoint={wallPoint}, wallNormal={wallNormal}, topPoint={topPoint})");
        }

        WallPoint = wallPoint;
        WallNormal = wallNormal;
        TopPoint = topPoint;
    }

    /// <summary>Where the wall's face was hit.</summary>
    internal Vector3 WallPoint { get; }

    /// <summary>The wall's face normal, level with the ground.</summary>
    internal Vector3 WallNormal { get; }

    /// <summary>Where a downward ray hit the surface on top of the wall.</summary>
    internal Vector3 TopPoint { get; }

    /// <summary>The ledge's corner: the wall point raised to the height of
    /// <see cref="TopPoint"/>.</summary>
    internal Vector3 EdgePoint => new Vector3(WallPoint.x, TopPoint.y, WallPoint.z);


    public override string ToString()
    {
        string result = $"wall={WallPoint:F2}, normal={WallNormal:F2}, top={TopPoint:F2}";
        // Built before the check so the logged text and the return value are the same string.
        if (ModLog.IsDue("LedgeGeometry.ToString", RuleLog.DetailSeconds))
        {
            ModLog.Every("LedgeGeometry.ToString", RuleLog.DetailSeconds, $"LedgeGeometry.ToString: returns {result}");
        }

        return result;
    }


    /// <summary>
    /// The tuple compares each Vector3 with its exact Equals, not Unity's approximate ==. Two reads
    /// of one ledge that differ by a rounding step are unequal.
    /// </summary>
    public bool Equals(LedgeGeometry other)
    {
        bool result = (WallPoint, WallNormal, TopPoint).Equals((other.WallPoint, other.WallNormal, other.TopPoint));
        if (RuleLog.IsOn())
        {
            RuleLog.Every("LedgeGeometry.Equals", RuleLog.DetailSeconds, $"LedgeGeometry.Equals: returns {result}");
        }

        return result;
    }


    public override bool Equals(object? obj)
    {
        bool result = obj is LedgeGeometry other && Equals(other);
        if (RuleLog.IsOn())
        {
            RuleLog.Every("LedgeGeometry.Equals(object)", RuleLog.DetailSeconds, $"LedgeGeometry.Equals(object): returns {result}");
        }

        return result;
    }


    /// <summary>
    /// Hashes the same three fields Equals compares, so equal ledges always hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        int result = (WallPoint, WallNormal, TopPoint).GetHashCode();
        if (RuleLog.IsOn())
        {
            RuleLog.Every("LedgeGeometry.GetHashCode", RuleLog.DetailSeconds, $"LedgeGeometry.GetHashCode: returns {result}");
        }

        return result;
    }


    /// <summary>
    /// Goes through Equals, so it is exact too.
    /// </summary>
    public static bool operator ==(LedgeGeometry left, LedgeGeometry right)
    {
        bool result = left.Equals(right);
        if (RuleLog.IsOn())
        {
            RuleLog.Every("LedgeGeometry.operator==", RuleLog.DetailSeconds, $"LedgeGeometry.operator==: returns {result}");
        }

        return result;
    }


    public static bool operator !=(LedgeGeometry left, LedgeGeometry right)
    {
        bool result = !left.Equals(right);
        if (RuleLog.IsOn())
        {
            RuleLog.Every("LedgeGeometry.operator!=", RuleLog.DetailSeconds, $"LedgeGeometry.operator!=: returns {result}");
        }

        return result;
    }
}
