/*
 * Holds the six numbers a climb capture records besides its sample rows, as an immutable value.
 * ClimbPath.Build passes the same json text to Read. Read finds each key with a plain ordinal text
 * search, parses its literal in the invariant culture, and gathers the names of absent or
 * unreadable keys into one comma-separated string. ClimbPath.UsableError turns a non-empty list
 * into a parse error, so the zeros left for absent keys never reach a returned path. OffsetAt and
 * ReachSeconds then use these facts to shift the captured motion onto the real ledge.
 */
using System;
using System.Globalization;

using GrabAndClimbIt.Core;

namespace GrabAndClimbIt.Features.LedgeClimb.Domain
{
    /// <summary>What the capture records about the motion besides its rows, in the clip's own
    /// units: its foot lifts, the ledge height and wall distance it was made for, and the window
    /// in which it grips.
    /// </summary>
    internal readonly struct ClimbPathFacts : IEquatable<ClimbPathFacts>
    {
        /// <summary>
        /// A literal ends at the first comma or closing brace after its key. So `"gripEnd":1.27}`
        /// yields `1.27` whether or not it is the object's last member.
        /// </summary>
        private static readonly char[] ValueEnds = { ',', '}' };

        /// <summary>
        /// Stores the six values as given. A default instance holds zero in all six.
        /// </summary>
        internal ClimbPathFacts(
            float footLiftStart, float footLiftEnd, float ledgeHeight, float wallDistance, float gripStart,
            float gripEnd)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPathFacts.ClimbPathFacts", RuleLog.StatusSeconds,
                    $"ClimbPathFacts.ClimbPathFacts(footLiftStart={footLiftStart}, footLiftEnd={footLiftEnd}, " +
                    $"ledgeHeight={ledgeHeight}, wallDistance={wallDistance}, gripStart={gripStart}, gripEnd={gripEnd})");
            }

            FootLiftStart = footLiftStart;
            FootLiftEnd = footLiftEnd;
            LedgeHeight = ledgeHeight;
            WallDistance = wallDistance;
            GripStart = gripStart;
            GripEnd = gripEnd;
        }

        /// <summary>The foot lift at the start of the climb, in metres.</summary>
        internal float FootLiftStart { get; }

        /// <summary>The foot lift at the end of the climb, in metres.</summary>
        internal float FootLiftEnd { get; }

        /// <summary>The height of the ledge the clip was made for, in metres.</summary>
        internal float LedgeHeight { get; }

        /// <summary>How far off the wall the clip was made for, in metres.</summary>
        internal float WallDistance { get; }

        /// <summary>When along the clip's own motion the gripping window opens.</summary>
        internal float GripStart { get; }

        /// <summary>When along the clip's own motion it closes.</summary>
        internal float GripEnd { get; }

        /// <summary>Reads what the clip's own data records, filling `missing` with the keys of what
        /// is needed and absent.</summary>
        internal static ClimbPathFacts Read(string json, out string missing)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPathFacts.Read(json={(json == null ? "<none>" : json.Length + " chars")})");
            }

            // missing must start empty because Number appends to it. C# evaluates the arguments
            // left to right, so absent keys are listed in constructor order: with no ledgeHeight
            // and no gripEnd, missing reads `ledgeHeight, gripEnd`. Each absent key still leaves 0
            // in its field.
            missing = string.Empty;
            ClimbPathFacts facts = new(
                Number(json, "footLiftStart", ref missing),
                Number(json, "footLiftEnd", ref missing),
                Number(json, "ledgeHeight", ref missing),
                Number(json, "wallDistance", ref missing),
                Number(json, "gripStart", ref missing),
                Number(json, "gripEnd", ref missing));

            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPathFacts.Read: returns [{facts}], missing=[{missing}]");
            }

            return facts;
        }

        /// <summary>
        /// Lifts, ledge and wall print in metres and the grip window in seconds, each to three
        /// decimals. ClimbPath logs this text when it builds a path.
        /// </summary>
        public override string ToString()
        {
            string text = $"footLift={FootLiftStart:0.000}/{FootLiftEnd:0.000}m, ledge={LedgeHeight:0.000}m, " +
                          $"wall={WallDistance:0.000}m, grip={GripStart:0.000}..{GripEnd:0.000}s";

            if (RuleLog.Due("ClimbPathFacts.ToString", RuleLog.DetailSeconds))
            {
                RuleLog.Every("ClimbPathFacts.ToString", RuleLog.DetailSeconds,
                    $"ClimbPathFacts.ToString: returns {text}");
            }

            return text;
        }

        /// <summary>
        /// Returns the key's number, or 0 when the key is absent or its text does not parse; in
        /// that case the key is appended to missing after a `, ` separator. NumberStyles.Float
        /// allows surrounding whitespace, so `"gripStart": 0.2,` reads 0.2. A quoted value such as
        /// `"0.2"` fails to parse and counts as missing.
        /// </summary>
        private static float Number(string json, string key, ref string missing)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPathFacts.Number", RuleLog.StatusSeconds,
                    $"ClimbPathFacts.Number(json={(json == null ? "<none>" : json.Length + " chars")}, key={key}, missing={missing})");
            }

            string text = ValueText(json, key);
            float value = 0f;
            // The short-circuit skips parsing when the key is absent. Either way, value ends at 0
            // on failure, because TryParse writes 0 to its out argument when it fails.
            bool found = text != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            if (!found)
            {
                missing = missing.Length == 0 ? key : missing + ", " + key;
            }

            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPathFacts.Number: returns {value:0.####} - key={key}, found={found}");
            }

            return value;
        }

        /// <summary>The literal written after "key":, or null when that key is absent.</summary>
        private static string ValueText(string json, string key)
        {
            // The needle wraps the key in quotes and ends with the colon, so it matches only a
            // whole property name. For example, `gripStart` will not match a longer key that ends
            // in it. Only the first occurrence anywhere in the text is used, and a space before
            // the colon makes the key count as absent.
            string needle = $"\"{key}\":";
            int found = json?.IndexOf(needle, StringComparison.Ordinal) ?? -1;
            string text = null;
            if (found >= 0)
            {
                int start = found + needle.Length;
                int end = json.IndexOfAny(ValueEnds, start);
                // With no comma or brace after the key, the literal runs to the end of the text.
                text = json.Substring(start, (end < 0 ? json.Length : end) - start);
            }

            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPathFacts.ValueText", RuleLog.StatusSeconds,
                    $"ClimbPathFacts.ValueText: returns {text ?? "<null: key missing>"} - key={key}");
            }

            return text;
        }

        /// <summary>
        /// Compares all six fields through a value tuple, which uses float.Equals on each. Two NaN
        /// fields therefore count as equal, unlike with the float == operator.
        /// </summary>
        public bool Equals(ClimbPathFacts other)
        {
            bool equals =
                (FootLiftStart, FootLiftEnd, LedgeHeight, WallDistance, GripStart, GripEnd).Equals((other.FootLiftStart,
                    other.FootLiftEnd, other.LedgeHeight, other.WallDistance, other.GripStart, other.GripEnd));

            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPathFacts.Equals", RuleLog.DetailSeconds,
                    $"ClimbPathFacts.Equals: returns {equals}");
            }

            return equals;
        }

        public override bool Equals(object obj)
        {
            bool equals = obj is ClimbPathFacts other && Equals(other);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPathFacts.Equals(object)", RuleLog.DetailSeconds,
                    $"ClimbPathFacts.Equals(object): returns {equals}");
            }

            return equals;
        }

        /// <summary>
        /// Hashes the same six fields that Equals compares, so equal facts hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = (FootLiftStart, FootLiftEnd, LedgeHeight, WallDistance, GripStart, GripEnd).GetHashCode();
            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPathFacts.GetHashCode", RuleLog.DetailSeconds,
                    $"ClimbPathFacts.GetHashCode: returns {hash}");
            }

            return hash;
        }

        /// <summary>
        /// Built on Equals, so == follows the same field rules, including NaN matching NaN. The !=
        /// operator below is its exact negation.
        /// </summary>
        public static bool operator ==(ClimbPathFacts left, ClimbPathFacts right)
        {
            bool equals = left.Equals(right);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPathFacts.operator==", RuleLog.DetailSeconds,
                    $"ClimbPathFacts.operator==: returns {equals}");
            }

            return equals;
        }

        public static bool operator !=(ClimbPathFacts left, ClimbPathFacts right)
        {
            bool notEquals = !left.Equals(right);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPathFacts.operator!=", RuleLog.DetailSeconds,
                    $"ClimbPathFacts.operator!=: returns {notEquals}");
            }

            return notEquals;
        }
    }
}
