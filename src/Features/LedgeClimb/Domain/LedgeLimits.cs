using System;

using GrabAndClimbIt.Core;

namespace GrabAndClimbIt.Features.LedgeClimb.Domain
{
    /// <summary>
    /// Which ledges count for a grab: their height, how far a hand may reach for them, how far
    /// off the wall the player may be, how level their top must be, and how hard the player must
    /// push forward.
    /// </summary>
    internal readonly struct LedgeLimits : IEquatable<LedgeLimits>
    {
        /// <summary>
        /// `in` passes the reach by read-only reference. Reach, being a struct property, keeps its
        /// own copy.
        /// </summary>
        internal LedgeLimits(
            float minHeight, float maxHeight, in LedgeReach reach, float maxWallDistance, float minTopNormalY,
            float minForwardInput)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LedgeLimits.LedgeLimits", RuleLog.StatusSeconds,
                    $"LedgeLimits.LedgeLimits(minHeight={minHeight}, maxHeight={maxHeight}, reach=[{reach}], " +
                    $"maxWallDistance={maxWallDistance}, minTopNormalY={minTopNormalY}, " +
                    $"minForwardInput={minForwardInput})");
            }

            MinHeight = minHeight;
            MaxHeight = maxHeight;
            Reach = reach;
            MaxWallDistance = maxWallDistance;
            // For a unit normal, y is the cosine of the top's tilt: 1 admits only flat tops, and
            // 0.9 admits tilts up to about 26°.
            MinTopNormalY = minTopNormalY;
            MinForwardInput = minForwardInput;
        }

        /// <summary>The lowest ledge a grab counts for, in metres.</summary>
        internal float MinHeight { get; }

        /// <summary>The highest ledge a grab counts for, in metres.</summary>
        internal float MaxHeight { get; }

        /// <summary>How far the hand may reach for the ledge.</summary>
        internal LedgeReach Reach { get; }

        /// <summary>What `Reach.MaxGround` reads as.</summary>
        internal float MaxGroundReach => Reach.MaxGround;

        /// <summary>What `Reach.MaxAir` reads as.</summary>
        internal float MaxAirReach => Reach.MaxAir;

        /// <summary>What `Reach.MinAir` reads as.</summary>
        internal float MinAirReach => Reach.MinAir;

        /// <summary>How far out from the player the ledge's face may be and still be gripped.</summary>
        internal float MaxWallDistance { get; }

        /// <summary>How level the ledge's top must be, as its normal's y.</summary>
        internal float MinTopNormalY { get; }

        /// <summary>How far forward the player has to be pushing to grip, from 0 (standing still) to
        /// 1 (full forward).</summary>
        internal float MinForwardInput { get; }

        public override string ToString()
        {
            string text = $"height={MinHeight:0.00}..{MaxHeight:0.00}m, groundReach<={MaxGroundReach:0.00}m, " +
                          $"airReach={MinAirReach:0.00}..{MaxAirReach:0.00}m, wallDist<={MaxWallDistance:0.00}m, " +
                          $"topNormalY>={MinTopNormalY:0.00}, forward>={MinForwardInput:0.00}";

            if (RuleLog.Due("LedgeLimits.ToString", RuleLog.DetailSeconds))
            {
                RuleLog.Every("LedgeLimits.ToString", RuleLog.DetailSeconds, $"LedgeLimits.ToString: returns {text}");
            }

            return text;
        }

        public bool Equals(LedgeLimits other)
        {
            // The reach is compared through its three accessors, so two limits are equal only when
            // every reach value matches too. All floats are compared exactly.
            bool equals =
                (MinHeight, MaxHeight, MaxGroundReach, MaxAirReach, MinAirReach, MaxWallDistance, MinTopNormalY,
                    MinForwardInput).Equals((other.MinHeight, other.MaxHeight, other.MaxGroundReach, other.MaxAirReach,
                    other.MinAirReach, other.MaxWallDistance, other.MinTopNormalY, other.MinForwardInput));

            if (RuleLog.IsOn())
            {
                RuleLog.Every("LedgeLimits.Equals", RuleLog.DetailSeconds,
                    $"LedgeLimits.Equals: returns {equals}");
            }

            return equals;
        }

        public override bool Equals(object obj)
        {
            bool equals = obj is LedgeLimits other && Equals(other);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LedgeLimits.Equals(object)", RuleLog.DetailSeconds,
                    $"LedgeLimits.Equals(object): returns {equals}");
            }

            return equals;
        }

        public override int GetHashCode()
        {
            // Hashes the same eight values Equals compares, so equal limits hash alike.
            int hash = (MinHeight, MaxHeight, MaxGroundReach, MaxAirReach, MinAirReach, MaxWallDistance, MinTopNormalY,
                MinForwardInput).GetHashCode();
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LedgeLimits.GetHashCode", RuleLog.DetailSeconds,
                    $"LedgeLimits.GetHashCode: returns {hash}");
            }

            return hash;
        }

        public static bool operator ==(LedgeLimits left, LedgeLimits right)
        {
            bool equals = left.Equals(right);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LedgeLimits.operator==", RuleLog.DetailSeconds,
                    $"LedgeLimits.operator==: returns {equals}");
            }

            return equals;
        }

        public static bool operator !=(LedgeLimits left, LedgeLimits right)
        {
            bool notEquals = !left.Equals(right);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("LedgeLimits.operator!=", RuleLog.DetailSeconds,
                    $"LedgeLimits.operator!=: returns {notEquals}");
            }

            return notEquals;
        }
    }
}
