/*
 * Holds the three hand-reach limits for a ledge grab as one immutable value: a single maximum for
 * the ground and a minimum-to-maximum range for the air. LedgeLimits carries it as Reach and
 * re-exposes its fields as MaxGroundReach, MaxAirReach and MinAirReach. The values are stored as
 * given. Equality, hashing and both operators all compare the three floats through one value
 * tuple.
 */
using System;

using GrabAndClimbIt.Core;

namespace GrabAndClimbIt.Features.LedgeClimb.Domain
{
    /// <summary>How far a hand may reach for a ledge, in metres: the most while on the ground, and
    /// the range while in the air.</summary>
    internal readonly struct LedgeReach : IEquatable<LedgeReach>
    {
        /// <summary>
        /// The argument order is ground maximum, air maximum, air minimum. This is the reverse of
        /// the min..max order ToString prints, so swapping the last two arguments silently reverses
        /// the air range.
        /// </summary>
        internal LedgeReach(float maxGround, float maxAir, float minAir)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LedgeReach.LedgeReach", RuleLog.StatusSeconds,
                    $"LedgeReach.LedgeReach(maxGround={maxGround}, maxAir={maxAir}, minAir={minAir})");
            }

            MaxGround = maxGround;
            MaxAir = maxAir;
            MinAir = minAir;
        }

        /// <summary>
        /// LedgeLimits.Equals compares these three again through its own forwarding properties, so
        /// its equality agrees with comparing its Reach.
        /// </summary>
        internal float MaxGround { get; }
        internal float MaxAir { get; }
        internal float MinAir { get; }

        public override string ToString()
        {
            // Prints the air range as MinAir..MaxAir to two decimals. For example, minAir 0.3 and
            // maxAir 1.2 print `air=0.30..1.20m`.
            string text = $"ground<={MaxGround:0.00}m, air={MinAir:0.00}..{MaxAir:0.00}m";
            if (RuleLog.Due("LedgeReach.ToString", RuleLog.DetailSeconds))
            {
                RuleLog.Every("LedgeReach.ToString", RuleLog.DetailSeconds, $"LedgeReach.ToString: returns {text}");
            }

            return text;
        }

        public bool Equals(LedgeReach other)
        {
            // Tuple equality uses float.Equals on each field, so NaN matches NaN. The result can
            // therefore differ from comparing the fields one by one with ==.
            bool equals = (MaxGround, MaxAir, MinAir).Equals((other.MaxGround, other.MaxAir, other.MinAir));
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LedgeReach.Equals", RuleLog.DetailSeconds,
                    $"LedgeReach.Equals: returns {equals}");
            }

            return equals;
        }

        public override bool Equals(object obj)
        {
            bool equals = obj is LedgeReach other && Equals(other);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LedgeReach.Equals(object)", RuleLog.DetailSeconds,
                    $"LedgeReach.Equals(object): returns {equals}");
            }

            return equals;
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares, so equal reaches hash alike.
            int hash = (MaxGround, MaxAir, MinAir).GetHashCode();
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LedgeReach.GetHashCode", RuleLog.DetailSeconds,
                    $"LedgeReach.GetHashCode: returns {hash}");
            }

            return hash;
        }

        /// <summary>
        /// Delegates to Equals rather than comparing the floats directly. This keeps == and !=
        /// consistent with Equals and GetHashCode.
        /// </summary>
        public static bool operator ==(LedgeReach left, LedgeReach right)
        {
            bool equals = left.Equals(right);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LedgeReach.operator==", RuleLog.DetailSeconds,
                    $"LedgeReach.operator==: returns {equals}");
            }

            return equals;
        }

        public static bool operator !=(LedgeReach left, LedgeReach right)
        {
            bool notEquals = !left.Equals(right);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LedgeReach.operator!=", RuleLog.DetailSeconds,
                    $"LedgeReach.operator!=: returns {notEquals}");
            }

            return notEquals;
        }
    }
}
