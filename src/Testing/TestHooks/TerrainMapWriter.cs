/*
 * Accumulates one CSV row per sampled x,z with the rounded coordinates, the raycast ground height
 * (blank when the ray misses) and the world generator's height. It also counts points and hits and
 * tracks the height range and highest point for Summary. Add fills it one point at a time, and Csv
 * and Summary can be read at any time.
 */
using System.Globalization;
using System.Text;
using GrabAndClimbIt.Core;
using KydlCore.Common;
using UnityEngine;

namespace GrabAndClimbIt.Testing.TestHooks {
  /// <summary>Builds the "ray,gen" CSV and its summary line for the terrain map dump.</summary>
  internal sealed class TerrainMapWriter {
    private readonly StringBuilder _csv = new StringBuilder("x,z,ray,gen\n");
    private int _hits;
    private float _hi = float.MinValue, _lo = float.MaxValue;
    private int _points;
    private Vector3 _top;

    internal string Csv => _csv.ToString();

    internal string Summary => $"map written: {_points} points, {_hits} hits, heights {_lo:0.0}..{_hi:0.0} m (highest at {_top.x:0}, {_top.z:0})";

    internal void Add(float x, float z) {
      bool hit = HillHooks.Ground(x, z, out float ray);
      float gen = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;
      // Invariant culture keeps '.' as the decimal point, so a comma locale does not split the columns.
      CultureInfo inv = CultureInfo.InvariantCulture;
      _csv.Append(x.ToString("0", inv)).Append(',').Append(z.ToString("0", inv)).Append(',')
        .Append(hit ? ray.ToString("0.00", inv) : "").Append(',').Append(gen.ToString("0.00", inv)).Append('\n');
      _points++;
      _hits += hit ? 1 : 0;
      // The range uses the ray height when there is a hit and the generator height otherwise,
      // which is 0 when no WorldGenerator exists.
      float h = hit ? ray : gen;
      _lo = Mathf.Min(_lo, h);
      // Strict > keeps the first point that reaches the maximum as the reported top.
      if (h > _hi) {
        _hi = h;
        _top = new Vector3(x, h, z);
      }
      if (RuleLog.IsOn())
        ModLog.Every("TerrainMapWriter.Add", RuleLog.DetailSeconds, $"TerrainMapWriter.Add: ({x:0}, {z:0}) ray {(hit ? ray.ToString("0.00") : "<none>")}, gen {gen:0.00}, " +
          $"{_points} points");
    }
  }
}
