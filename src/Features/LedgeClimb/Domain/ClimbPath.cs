using System;
using System.Collections.Generic;
using System.Globalization;

using GrabAndClimbIt.Core;

namespace GrabAndClimbIt.Features.LedgeClimb.Domain
{
    /// <summary>The body's motion through one climb clip, read from a captured path of `[t, x, y, z]`
    /// rows. The up (y) and forward (z) columns are followed over time. The clip's facts shift the
    /// path so that a climb fits the ledge it is made on.
    /// </summary>
    internal sealed class ClimbPath
    {
        // The key that opens the row listing in the capture.
        private const string SamplesKey = "\"samples\":[";
        // A curve needs two ends: a lone sample cannot be followed from one to the other.
        private const int MinSamples = 2;
        // 1 cm: below this the clip holds still and there is nothing to climb.
        private const float MinTravel = 0.01f;

        // Row layout: [t, x, y, z].
        private const int TimeColumn = 0;
        /// <summary>
        /// Only t, y and z feed the path. Column 1 (x) must parse as a number, but sideways motion
        /// is not followed.
        /// </summary>
        private const int UpColumn = 2;
        private const int ForwardColumn = 3;

        private readonly float[] _forward;
        private readonly float[] _time;
        private readonly float[] _up;

        /// <summary>
        /// Keeps the arrays it is given without copying them. Build passes arrays that Column has
        /// just made, so nothing else holds them.
        /// </summary>
        private ClimbPath(float[] time, float[] up, float[] forward, ClimbPathFacts facts)
        {
            _time = time;
            _up = up;
            _forward = forward;
            Facts = facts;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPath: built - samples={time.Length}, facts=[{facts}]");
            }
        }

        /// <summary>The motion's readable stops.</summary>
        internal ClimbPathFacts Facts { get; }

        /// <summary>How long the motion lasts.</summary>
        internal float Length => _time[_time.Length - 1];

        /// <summary>How far up the motion ends, in metres - the body's rise over the whole climb.</summary>
        internal float ClipRise => _up[_up.Length - 1];

        /// <summary>How far out the motion ends, in metres - the body's distance ahead over the whole
        /// climb.</summary>
        internal float ClipForward => _forward[_forward.Length - 1];

        /// <summary>How many samples the motion was built with.</summary>
        internal int SampleCount => _time.Length;

        /// <summary>Seconds a climb of this rise and wall distance takes at `secondsPerMetre`: the
        /// grip start plus the travel from the gripping pose, clamped into
        /// `[Facts.GripStart, max(Facts.GripStart, maxSeconds)]`.
        /// </summary>
        internal float ReachSeconds(float rise, float wallDistance, float secondsPerMetre, float maxSeconds)
        {
            // The rise is measured from the gripping pose: the clip's own ledge height, less the
            // foot lift below the start. Example: ledge 1.0 m and foot lift 0.1 m, with rise 1.5 m
            // and wall 0.8 m against a clip wall of 0.5 m, give span 0.6, across 0.3 and travel ≈
            // 0.671 m.
            float span = rise - Facts.LedgeHeight + Facts.FootLiftStart;
            float across = wallDistance - Facts.WallDistance;
            float travel = (float)Math.Sqrt((span * span) + (across * across));
            // Math.Max keeps the range from inverting when maxSeconds is below GripStart; such a
            // climb then takes GripStart. Example: GripStart 0.2 s, travel 0.671 m at 0.5 s/m and
            // max 2 s give ≈ 0.535 s.
            float seconds =
                Clamp(Facts.GripStart + (travel * secondsPerMetre), Facts.GripStart, Math.Max(Facts.GripStart, maxSeconds));
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPath.ReachSeconds: returns {seconds:0.000}s - rise={rise:0.00}m, wall={wallDistance:0.00}m, " +
                                $"travel={travel:0.00}m, {secondsPerMetre:0.00}s/m, max={maxSeconds:0.00}s");
            }

            return seconds;
        }

        /// <summary>The time the climb ends at: `clipLength` when it is positive and shorter than the
        /// path, otherwise the path's own length.</summary>
        internal float EndTime(float clipLength)
        {
            // A zero, negative or overlong clipLength falls back to the path. Example: path 1.5 s
            // with clip 1.2 s ends at 1.2 s; clip 0 or 2 s ends at 1.5 s.
            float end = clipLength > 0f && clipLength < Length ? clipLength : Length;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPath.EndTime: returns {end:0.0000}s - path={Length:0.0000}s, clip={clipLength:0.0000}s");
            }

            return end;
        }

        /// <summary>Reads a captured path from its json text, or returns null with `error` set.</summary>
        internal static ClimbPath Parse(string json, out string error)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPath.Parse(json={(json == null ? "<none>" : json.Length + " chars")})");
            }

            // Build runs only once the rows have read cleanly. Either step's error is passed on,
            // and a null path always comes with an error.
            List<float[]> samples = ReadSamples(json, out error);
            ClimbPath path = samples == null ? null : Build(samples, json, ref error);

            if (RuleLog.IsOn())
            {
                string detail = path == null
                    ? "<none>"
                    : $"{path.SampleCount} samples, length={path.Length:0.###}s, rise={path.ClipRise:0.###}m, " +
                      $"forward={path.ClipForward:0.###}m";
                RuleLog.Verbose($"ClimbPath.Parse: returns {detail}, error={error ?? "<none>"}");
            }

            return path;
        }

        /// <summary>The body's offset from its own start at `time` seconds in, for a ledge `rise`
        /// metres up and `wallDistance` metres out, finishing `standDistance` metres ahead.
        ///
        /// Three stretches:
        ///
        /// *Gripping*, before `GripStart`: the shift eases from the foot lift below the start to the
        /// ledge's offset from the clip's own ledge.
        /// *Climbing*, up to `GripEnd`: the path is shifted by that ledge offset.
        /// *Finishing*, after `GripEnd`: the shift eases from the ledge offset to the one that ends
        /// the climb at `rise` less the end foot lift, and at `standDistance`.
        /// </summary>
        internal ClimbOffset OffsetAt(float time, float rise, float wallDistance, float standDistance, float clipWeight)
        {
            // Times before 0 hold the start pose and times past Length hold the end pose.
            float t = Clamp(time, 0f, Length);
            Sample(t, out float up, out float forward);

            ClimbPathFacts facts = Facts;
            float liftUp = rise - facts.LedgeHeight;
            float shiftForward = wallDistance - facts.WallDistance;
            float liftFinal;
            float shiftFinal;

            // Both edges belong to the climbing stretch: t == GripStart and t == GripEnd apply the
            // full ledge offset with no easing.
            if (t < facts.GripStart)
            {
                float k = Smooth(facts.GripStart > 0f ? t / facts.GripStart : 1f);
                liftFinal = Lerp(-facts.FootLiftStart, liftUp, k);
                shiftFinal = Lerp(0f, shiftForward, k);
            }
            else if (t <= facts.GripEnd)
            {
                liftFinal = liftUp;
                shiftFinal = shiftForward;
            }
            else
            {
                // Smooth has zero slope at both ends, so easing out of the fixed climbing shift
                // starts without a jump in speed.
                float k = Smooth(Length > facts.GripEnd
                    ? (t - facts.GripEnd) / (Length - facts.GripEnd)
                    : 1f);
                // At t = Length, k = 1, so the path's own end cancels out. Raise becomes rise −
                // weight·FootLiftEnd, and forward becomes exactly standDistance.
                liftFinal = Lerp(liftUp, rise - facts.FootLiftEnd - ClipRise, k);
                shiftFinal = Lerp(shiftForward, standDistance - ClipForward, k);
            }

            // Weights outside [0, 1] are clamped, so the add-back below never goes negative or
            // exceeds the full lift.
            float weight = Clamp(clipWeight, 0f, 1f);

            // The part of the foot lift the clip's weight does not carry is added back, and the
            // result never drops below the weighted start lift.
            float lift = t < Length * 0.5f ? facts.FootLiftStart : facts.FootLiftEnd;
            // The lift swaps from start to end at half the length. At t = 0 with up(0) = 0, raise
            // is −weight·FootLiftStart, exactly the floor.
            float raise = up + liftFinal + ((1f - weight) * lift);
            float floor = -weight * facts.FootLiftStart;
            ClimbOffset offset = new(raise < floor ? floor : raise, forward + shiftFinal);

            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPath.OffsetAt", RuleLog.StatusSeconds,
                    $"ClimbPath.OffsetAt: returns {offset} - t={t:0.000}s, clip=({up:0.000}, {forward:0.000})m, " +
                    $"shift=({liftFinal:0.000}, {shiftFinal:0.000})m, weight={clipWeight:0.00}");
            }

            return offset;
        }

        /// <summary>The rows, or null with `error` set.</summary>
        private static List<float[]> ReadSamples(string json, out string error)
        {
            // A missing key gives its own error. The row-count check runs only when no earlier
            // error is set, and any error discards the rows read so far.
            int start = SamplesStart(json);
            List<float[]> rows = new();
            error = start < 0 ? "no \"samples\" array" : null;
            if (error == null)
            {
                ReadRows(json, start + SamplesKey.Length, rows, ref error);
            }

            error = error ?? TooFewError(rows.Count);

            List<float[]> result = error == null ? rows : null;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPath.ReadSamples: {rows.Count} rows read, returns them={result != null}, " +
                                $"error={error ?? "<none>"}");
            }

            return result;
        }

        /// <summary>Where the row listing opens, or `-1` when it is missing.</summary>
        private static int SamplesStart(string json)
        {
            // The key is matched ordinally and must be written exactly, with no space before '['.
            // Null json counts as missing.
            int start = json == null ? -1 : json.IndexOf(SamplesKey, StringComparison.Ordinal);
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPath.SamplesStart: returns {start} - json of {json?.Length ?? 0} chars");
            }

            return start;
        }

        /// <summary>The error for a path with fewer than two rows, or none.</summary>
        private static string TooFewError(int count)
        {
            string message = count < MinSamples ? $"{count} sample(s), expected at least {MinSamples}" : null;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPath.TooFewError: returns {message ?? "<none>"}");
            }

            return message;
        }

        /// <summary>Appends each `[t,x,y,z]` row until a row breaks or the listing ends.</summary>
        private static void ReadRows(string json, int pos, List<float[]> rows, ref string error)
        {
            // Walking forward, one bracketed row at a time; a row that fails to read ends the loop
            // with error already set.
            int end = 0;
            // Rows must follow one another as `[..],[..]` with nothing between. A space or newline
            // after a comma ends the listing, keeping the rows read so far without an error.
            while (error == null && end >= 0 && pos < json.Length && json[pos] == '[')
            {
                // A row with no closing ']' ends the loop without setting an error. The rows
                // before it stay.
                end = json.IndexOf(']', pos);
                float[] row = end < 0 ? null : ReadRow(json.Substring(pos + 1, end - pos - 1), rows.Count, ref error);
                if (row != null)
                {
                    rows.Add(row);
                }

                pos = SkipComma(json, end + 1);
            }

            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPath.ReadRows: read {rows.Count} rows, error={error ?? "<none>"}");
            }
        }

        /// <summary>Past the comma the capture puts between rows, when there is one.</summary>
        private static int SkipComma(string json, int pos)
        {
            // The pos > 0 test covers a row with no ']', where end + 1 is 0.
            int moved = pos > 0 && pos < json.Length && json[pos] == ',' ? pos + 1 : pos;
            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPath.SkipComma", RuleLog.DetailSeconds, $"ClimbPath.SkipComma: returns {moved}");
            }

            return moved;
        }

        /// <summary>One `[t,x,y,z]` row, or `null` with `error` set when it does not hold exactly four
        /// numbers.</summary>
        private static float[] ReadRow(string text, int index, ref string error)
        {
            // NumberStyles.Float lets cells carry surrounding spaces. An empty row "[]" splits
            // into one empty cell and fails as "not a number".
            string[] cells = text.Split(',');
            float[] all = new float[cells.Length];
            for (int i = 0; i < cells.Length && error == null; i++)
            {
                if (!float.TryParse(cells[i], NumberStyles.Float, CultureInfo.InvariantCulture, out all[i]))
                {
                    error = $"sample {index} cell {i} is not a number: '{cells[i]}'";
                }
            }

            // Every cell is parsed before the count is checked, so a five-number row reports the
            // count, not a cell.
            if (error == null && all.Length != 4)
            {
                error = $"sample {index} has {all.Length} values, expected 4 (t, x, y, z)";
            }

            float[] row = error == null ? all : null;
            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPath.ReadRow", RuleLog.StatusSeconds,
                    $"ClimbPath.ReadRow: returns {(row == null ? "<none>" : row.Length + " values")} - " +
                    $"index={index}, error={error ?? "<none>"}");
            }

            return row;
        }

        /// <summary>The motion must go somewhere, and its facts must all be present.</summary>
        private static string UsableError(ClimbPath path, string missing)
        {
            string message = null;
            // Travel is checked first. Rise and forward must each be at least 1 cm, so a clip
            // ending lower or behind its start is refused. Missing facts are reported only once
            // the travel passes.
            if (path.ClipRise < MinTravel || path.ClipForward < MinTravel)
            {
                message = $"travel too small: rise {path.ClipRise:0.###}m, forward {path.ClipForward:0.###}m";
            }
            else if (missing.Length > 0)
            {
                message = $"clip facts missing: {missing}";
            }

            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPath.UsableError: returns {message ?? "<none>"}");
            }

            return message;
        }

        /// <summary>Times must rise through the whole capture - a clip that runs backwards at any
        /// point is a clip the curve cannot be followed through.</summary>
        private static string TimeOrderError(float[] time)
        {
            string message = null;
            // Times must strictly rise: a repeated time fails just as a backward one does.
            for (int i = 1; i < time.Length && message == null; i++)
            {
                if (time[i] <= time[i - 1])
                {
                    message = $"sample {i} time {time[i]:0.###}s is not after {time[i - 1]:0.###}s";
                }
            }

            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPath.TimeOrderError: returns {message ?? "<none>"} - {time.Length} samples");
            }

            return message;
        }

        /// <summary>The checked path built from the rows and the facts in `json`, or null with
        /// `error` set.</summary>
        private static ClimbPath Build(List<float[]> rows, string json, ref string error)
        {
            float[] time = Column(rows, TimeColumn);
            float[] up = Column(rows, UpColumn);
            float[] forward = Column(rows, ForwardColumn);

            error = error ?? TimeOrderError(time);

            ClimbPath path = null;
            if (error == null)
            {
                // Facts come from the same text as the rows. Absent facts read as 0 and are listed
                // in missing for UsableError.
                path = new ClimbPath(time, up, forward, ClimbPathFacts.Read(json, out string missing));
                error = UsableError(path, missing);
            }

            ClimbPath result = error == null ? path : null;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPath.Build: returns {(result == null ? "<none>" : result.SampleCount + " samples")}, " +
                                $"error={error ?? "<none>"}");
            }

            return result;
        }

        private static float[] Column(List<float[]> rows, int column)
        {
            float[] values = new float[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                values[i] = rows[i][column];
            }

            if (RuleLog.IsOn())
            {
                RuleLog.Verbose($"ClimbPath.Column: returns {values.Length} values of column {column}");
            }

            return values;
        }

        /// <summary>Where the motion stands at `t`: segment `k` carries it from sample `k - 1` to
        /// sample `k`, and `t` is in `[0, Length]`, so the search stops at the last segment.</summary>
        private void Sample(float t, out float up, out float forward)
        {
            int k = 1;
            // Stops at the first sample at or after t, never past the last. Example: times [0,
            // 0.5, 1.0] and t = 0.75 give k = 2 and a blend of 0.5.
            while (k < _time.Length - 1 && _time[k] < t)
            {
                k++;
            }

            float span = _time[k] - _time[k - 1];
            float blend = span > 0f ? (t - _time[k - 1]) / span : 1f;
            up = Lerp(_up[k - 1], _up[k], blend);
            forward = Lerp(_forward[k - 1], _forward[k], blend);
            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPath.Sample", RuleLog.StatusSeconds,
                    $"ClimbPath.Sample: t={t:0.000}s -> segment {k}, up={up:0.000}m, forward={forward:0.000}m");
            }
        }

        private static float Clamp(float value, float min, float max)
        {
            float clamped = value;
            if (value < min)
            {
                clamped = min;
            }
            else if (value > max)
            {
                clamped = max;
            }

            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPath.Clamp", RuleLog.StatusSeconds,
                    $"ClimbPath.Clamp: returns {clamped:0.###} - value={value:0.###}, range={min:0.###}..{max:0.###}");
            }

            return clamped;
        }

        private static float Lerp(float a, float b, float k)
        {
            float value = a + ((b - a) * k);
            if (RuleLog.Due("ClimbPath.Lerp", RuleLog.DetailSeconds))
            {
                RuleLog.Every("ClimbPath.Lerp", RuleLog.DetailSeconds,
                    $"ClimbPath.Lerp: returns {value:0.###} - a={a:0.###}, b={b:0.###}, k={k:0.###}");
            }

            return value;
        }

        private static float Smooth(float k)
        {
            float clamped = Clamp(k, 0f, 1f);
            // Smoothstep 3k² − 2k³: 0.25 gives 0.156 and 0.5 gives 0.5, with zero slope at 0 and
            // 1.
            float eased = (clamped * clamped) * (3f - (2f * clamped));

            if (RuleLog.IsOn())
            {
                RuleLog.Every("ClimbPath.Smooth", RuleLog.StatusSeconds,
                    $"ClimbPath.Smooth: returns {eased:0.###} - k={k:0.###}");
            }

            return eased;
        }
    }
}
