using GrabAndClimbIt.Core;
using UnityEngine;

namespace GrabAndClimbIt.Features.LedgeClimb.Domain;

/// <summary>
/// Where a climb target sits relative to the ledge: how far up and how far out.
/// </summary>
internal readonly struct ClimbOffset : System.IEquatable<ClimbOffset>
{
    /// <param name="up">Meters above the ledge.</param>
    /// <param name="forward">Meters out from the ledge.</param>
    internal ClimbOffset(float up, float forward)
    {
        // Neither value is checked; negative or non-finite offsets are stored as given.
        if (RuleLog.IsOn())
        {
            RuleLog.Every("ClimbOffset.ClimbOffset", RuleLog.StatusSeconds, $"ClimbOffset.ClimbOffset(up={up}, forward={forward})");
        }

        Up = up;
        Forward = forward;
    }

    /// <summary>Meters above the ledge the climb target sits.</summary>
    internal float Up { get; }

    /// <summary>Meters out from the ledge the climb target sits.</summary>
    internal float Forward { get; }


    /// <summary>
    /// Both values to three decimals, in metres - "up=U, forward=F".
    /// </summary>
    /// <returns>The formatted offset.</returns>
    public override string ToString()
    {
        // Three decimals, so 0.0004 and 0 print alike while comparing unequal.
        string result = $"up={Up:0.000}m, forward={Forward:0.000}m";
        if (RuleLog.Due("ClimbOffset.ToString", RuleLog.DetailSeconds))
        {
            RuleLog.Every("ClimbOffset.ToString", RuleLog.DetailSeconds, $"ClimbOffset.ToString: returns {result}");
        }

        return result;
    }


    /// <summary>
    /// Compares the offset component-wise.
    /// </summary>
    public bool Equals(ClimbOffset other)
    {
        // Exact float comparison of both values, with no tolerance.
        bool result = (Up, Forward).Equals((other.Up, other.Forward));
        if (RuleLog.IsOn())
        {
            RuleLog.Every("ClimbOffset.Equals", RuleLog.DetailSeconds, $"ClimbOffset.Equals: returns {result}");
        }

        return result;
    }


    /// <summary>
    /// The typed comparison on a boxed object - false for any other type.
    /// </summary>
    /// <param name="obj">The object to compare.</param>
    public override bool Equals(object? obj)
    {
        bool result = obj is ClimbOffset other && Equals(other);
        if (RuleLog.IsOn())
        {
            RuleLog.Every("ClimbOffset.Equals(object)", RuleLog.DetailSeconds, $"ClimbOffset.Equals(object): returns {result}");
        }

        return result;
    }


    /// <summary>
    /// The two values combined as a tuple.
    /// </summary>
    public override int GetHashCode()
    {
        // Uses the same two fields as Equals, so equal offsets hash alike.
        int result = (Up, Forward).GetHashCode();
        if (RuleLog.IsOn())
        {
            RuleLog.Every("ClimbOffset.GetHashCode", RuleLog.DetailSeconds, $"ClimbOffset.GetHashCode: returns {result}");
        }

        return result;
    }


    /// <summary>
    /// Goes through Equals, so it is exact as well.
    /// </summary>
    public static bool operator ==(ClimbOffset left, ClimbOffset right)
    {
        bool result = left.Equals(right);
        if (RuleLog.IsOn())
        {
            RuleLog.Every("ClimbOffset.operator==", RuleLog.DetailSeconds, $"ClimbOffset.operator==: returns {result}");
        }

        return result;
    }


    public static bool operator !=(ClimbOffset left, ClimbOffset right)
    {
        bool result = !left.Equals(right);
        if (RuleLog.IsOn())
        {
            RuleLog.Every("ClimbOffset.operator!=", RuleLog.DetailSeconds, $"ClimbOffset.operator!=: returns {result}");
        }

        return result;
    }
}
