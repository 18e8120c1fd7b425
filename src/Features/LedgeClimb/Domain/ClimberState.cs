using GrabAndClimbIt.Core;
using KydlCore.Common;
using UnityEngine;

namespace GrabAndClimbIt.Features.LedgeClimb.Domain;

/// <summary>
/// The player values the climb decision reads this frame - one name per value, so
/// a caller cannot transpose a bool against the float by position.
/// </summary>
internal readonly struct ClimberState : System.IEquatable<ClimberState>
{
    /// <param name="onGround">Whether the player is grounded.</param>
    /// <param name="encumbered">Whether the player carries too much weight.</param>
    /// <param name="busy">Whether the player is otherwise unable to climb right now.</param>
    /// <param name="forwardInput">Forward input magnitude this frame.</param>
    /// <param name="heightAboveGround">How high above the ground the player is this frame.</param>
    internal ClimberState(bool onGround, bool encumbered, bool busy, float forwardInput, float heightAboveGround = default)
    {
        // heightAboveGround defaults to 0, so callers that omit it read as standing on ground.
        if (RuleLog.IsOn()) { RuleLog.Every("ClimberState.ClimberState", RuleLog.StatusSeconds, $"ClimberState.ClimberState(onGround={onGround}, encumbered={encumbered}, busy={busy}, " + $"forwardInput={forwardInput}, heightAboveGround={heightAboveGround})"); }

        OnGround = onGround;
        Encumbered = encumbered;
        Busy = busy;
        ForwardInput = forwardInput;
        HeightAboveGround = heightAboveGround;
    }

    /// <summary>Whether the player is grounded.</summary>
    internal bool OnGround { get; }

    /// <summary>Whether the player carries too much weight.</summary>
    internal bool Encumbered { get; }

    /// <summary>Whether the player is otherwise unable to climb right now.</summary>
    internal bool Busy { get; }

    /// <summary>Forward input magnitude this frame, 0 when the player is not pressing forward.</summary>
    internal float ForwardInput { get; }

    /// <summary>How high above the ground the player is this frame; 0 by default.</summary>
    internal float HeightAboveGround { get; }


    /// <summary>
    /// The five components formatted (two decimals on the floats).
    /// </summary>
    public override string ToString()
    {
        // Floats are shown to two decimals, so states that print alike can still be unequal.
        string result = $"onGround={OnGround}, encumbered={Encumbered}, busy={Busy}, forward={ForwardInput:0.00}, " +
                        $"aboveGround={HeightAboveGround:0.00}m";
        if (RuleLog.Due("ClimberState.ToString", RuleLog.DetailSeconds))
        {
            RuleLog.Every("ClimberState.ToString", RuleLog.DetailSeconds, $"ClimberState.ToString: returns {result}");
        }

        return result;
    }


    /// <summary>
    /// Compares the state component-wise.
    /// </summary>
    public bool Equals(ClimberState other)
    {
        // Exact comparison: ForwardInput 0.5 and 0.5000001 differ. float.Equals treats NaN as
        // equal to NaN, so NaN fields still match.
        bool result = (OnGround, Encumbered, Busy, ForwardInput, HeightAboveGround)
            .Equals((other.OnGround, other.Encumbered, other.Busy, other.ForwardInput, other.HeightAboveGround));
        if (RuleLog.IsOn())
        {
            RuleLog.Every("ClimberState.Equals", RuleLog.DetailSeconds, $"ClimberState.Equals: returns {result}");
        }

        return result;
    }


    /// <summary>
    /// The typed comparison on a boxed object - false for any other type.
    /// </summary>
    public override bool Equals(object? obj)
    {
        bool result = obj is ClimberState other && Equals(other);
        if (RuleLog.IsOn())
        {
            RuleLog.Every("ClimberState.Equals(object)", RuleLog.DetailSeconds, $"ClimberState.Equals(object): returns {result}");
        }

        return result;
    }


    /// <summary>
    /// The hash of the five components combined as a tuple.
    /// </summary>
    public override int GetHashCode()
    {
        // Built from the same five fields Equals compares, so equal states hash alike.
        int result = (OnGround, Encumbered, Busy, ForwardInput, HeightAboveGround).GetHashCode();
        if (RuleLog.IsOn())
        {
            RuleLog.Every("ClimberState.GetHashCode", RuleLog.DetailSeconds, $"ClimberState.GetHashCode: returns {result}");
        }

        return result;
    }


    /// <summary>
    /// Goes through Equals, so it is exact as well, NaN included.
    /// </summary>
    public static bool operator ==(ClimberState left, ClimberState right)
    {
        bool result = left.Equals(right);
        if (RuleLog.IsOn())
        {
            RuleLog.Every("ClimberState.operator==", RuleLog.DetailSeconds, $"ClimberState.operator==: returns {result}");
        }

        return result;
    }


    public static bool operator !=(ClimberState left, ClimberState right)
    {
        bool result = !left.Equals(right);
        if (RuleLog.IsOn())
        {
            RuleLog.Every("ClimberState.operator!=", RuleLog.DetailSeconds, $"ClimberState.operator!=: returns {result}");
        }

        return result;
    }
}
