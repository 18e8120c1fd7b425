namespace GrabAndClimbIt.Testing.TestHooks
{
    using System;
    using System.Collections.Generic;
    using GrabAndClimbIt.Core;
    using KydlCore.Common;
    using UnityEngine;

    // A square grid of ground heights, the half on each side plus the central cell.
    // Every cell has a height, or nothing where no terrain was hit.
    internal sealed class HillGrid
    {
        // A hill is at least four cells.
        private const int MinHillCells = 4;
        /// <summary>
        /// Serves both as the two sides of the grid and as the divisor that picks the median index.
        /// </summary>
        private const int Halves = 2;

        // The grid's centre, and its half size in cells.
        private readonly Vector3 _centre;
        private readonly int _half;
        private readonly float?[,] _height;

        // Whether a cell has already been looked at during a search, so that it is not looked at again.
        private readonly bool[,] _seen;

        // The side of the grid, which is twice the half plus the central cell
        private readonly int _size;

        // The distance across that one cell stands for
        private readonly float _step;

        internal HillGrid(Vector3 centre, int half, float step)
        {
            this._centre = centre;
            this._half = half;
            // Odd on purpose, so that index _half is the centre cell: half 50 gives 101 x 101
            // cells.
            this._size = (half * Halves) + 1;
            this._step = step;
            this._height = new float?[this._size, this._size];
            this._seen = new bool[this._size, this._size];
            // Collects only the heights that hit, so cells with no terrain never pull the median.
            var all = new List<float>();
            for (int i = 0; i < this._size; i++)
            {
                for (int j = 0; j < this._size; j++)
                {
                    this._height[i, j] = this.Sample(i, j, all);
                }
            }

            this.Hits = all.Count;
            all.Sort();
            // Takes the upper middle value of the sorted heights: with four hits, index 2. Zero
            // when nothing was hit.
            this.Flat = all.Count > 0 ? all[all.Count / Halves] : 0f;
            ModLog.Verbose($"HillGrid: {this._size}x{this._size} cells of {step:0.0}m around {centre:F0}, {this.Hits} hits, " +
                $"flat ground {this.Flat:0.0}m");
        }

        // How many of the cells found any terrain at all, the rest were off the edge of it.
        internal int Hits { get; }

        // The median height of the cells that had any, which is the ground away from a hill
        internal float Flat { get; }

        // Every rise of at least the given height, whether gained ground or lost ground, as where it is, its
        // height, how steeply it rises and how wide it is in cells.
        internal List<(Vector3 Pos, float Rise, float Steep, int Cells)> Hills(float minRise)
        {
            var found = new List<(Vector3 Pos, float Rise, float Steep, int Cells)>();
            for (int i = 0; i < this._size; i++)
            {
                for (int j = 0; j < this._size; j++)
                {
                    this.AddHillAt(i, j, minRise, found);
                }
            }

            ModLog.Verbose($"HillGrid.Hills: returns {found.Count} hill(s) - minRise={minRise:0.0}m");

            return found;
        }

        private float? Sample(int i, int j, List<float> all)
        {
            float? value = null;
            if (HillHooks.Ground(this.X(i), this.Z(j), out float ground))
            {
                value = ground;
                all.Add(ground);
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every("HillGrid.Sample", RuleLog.DetailSeconds, $"HillGrid.Sample: returns {(value.HasValue ? value.Value.ToString("0.00") : "<no hit>")} at ({i}, {j})");
            }

            return value;
        }

        /// <summary>
        /// Cell _half is the centre. With half 50 and step 4, cell 0 lies 200 m to one side of it.
        /// </summary>
        private float X(int i) => this._centre.x + ((i - this._half) * this._step);

        private float Z(int j) => this._centre.z + ((j - this._half) * this._step);

        private void AddHillAt(int i, int j, float minRise, List<(Vector3 Pos, float Rise, float Steep, int Cells)> found)
        {
            // Cells already taken by an earlier hill, cells with no terrain, and cells within
            // minRise of the flat ground never start a new hill.
            if (this._seen[i, j] || !this._height[i, j].HasValue || Math.Abs(this._height[i, j].Value - this.Flat) < minRise)
            {
                return;
            }

            // A cell exactly at the flat ground reaches this line only when minRise is zero or
            // less, and it counts as a hollow.
            int sign = this._height[i, j].Value > this.Flat ? 1 : -1;
            var flood = new Flood(this, sign, minRise);
            flood.Run(i, j);
            // Patches smaller than four cells are dropped, but their cells stay marked as seen and
            // are not searched again.
            if (flood.Cells >= MinHillCells)
            {
                // The x and z are the mean of the cell positions, and the y is the highest or
                // lowest point. The rise is negative for a hollow.
                found.Add((new Vector3(flood.SumX / flood.Cells, flood.Extreme, flood.SumZ / flood.Cells),
                    flood.Extreme - this.Flat,
                    flood.Steep,
                    flood.Cells));
            }

            ModLog.Verbose($"HillGrid.AddHillAt: ({i}, {j}) sign {sign} -> {flood.Cells} cells, kept " +
                $"{flood.Cells >= MinHillCells}");
        }

        // The four cells that stand one step out in each square direction.
        private static readonly (int Di, int Dj)[] Neighbours = new (int Di, int Dj)[] { (1, 0), (-1, 0), (0, 1), (0, -1) };

        // The finding of one hill, gaining ground from the one cell it begins on.
        private sealed class Flood
        {
            private readonly HillGrid _grid;
            private readonly float _minRise;

            // Whether the ground rises above the flat from it, or the ground falls away below it.
            private readonly int _sign;
            private readonly Queue<(int I, int J)> _queue = new Queue<(int, int)>();

            internal Flood(HillGrid grid, int sign, float minRise)
            {
                this._grid = grid;
                this._sign = sign;
                this._minRise = minRise;
                // Starting at the flat ground means Max or Min can only move away from it, toward
                // the hill's peak or the hollow's floor.
                this.Extreme = grid.Flat;
            }

            // How wide the hill is, in cells
            internal int Cells { get; private set; }

            // The sums of its cells' positions across, in world units.
            internal float SumX { get; private set; }
            internal float SumZ { get; private set; }

            // How high it gets above, or how low it gets below, ground away from it, in metres.
            internal float Extreme { get; private set; }

            // The steepest step between one of its cells and a neighbour, in degrees.
            internal float Steep { get; private set; }

            // The search itself, gaining ground a cell at a time until all of the ground beside the hill has been found.
            internal void Run(int i, int j)
            {
                this._queue.Enqueue((i, j));
                // A cell is marked when it is queued, not when it is taken, so it can be queued
                // only once.
                this._grid._seen[i, j] = true;
                while (this._queue.Count > 0)
                {
                    (int I, int J) cell = this._queue.Dequeue();
                    this.Take(cell.I, cell.J);
                }

                ModLog.Verbose($"HillGrid.Flood.Run: from ({i}, {j}) {this.Cells} cells, extreme {this.Extreme:0.0}m, " +
                    $"steepest {this.Steep:0}deg");
            }

            // Gains one cell, and looks at the four cells beside it.
            private void Take(int i, int j)
            {
                float height = this._grid._height[i, j].Value;
                this.Cells++;
                this.SumX += this._grid.X(i);
                this.SumZ += this._grid.Z(j);
                this.Extreme = this._sign > 0 ? Math.Max(this.Extreme, height) : Math.Min(this.Extreme, height);
                foreach ((int di, int dj) in Neighbours)
                {
                    this.Visit(i + di, j + dj, height);
                }

                if (RuleLog.IsOn())
                {
                    ModLog.Every("HillGrid.Flood.Take", RuleLog.DetailSeconds, $"HillGrid.Flood.Take: cell ({i}, {j}) at {height:0.00}m, {this.Cells} cells so far");
                }
            }

            // Looks at one cell, and gains it when the slope carries on.
            private void Visit(int na, int nb, float from)
            {
                // A cell past the edge is treated like a cell with no terrain.
                float? height = this.Inside(na, nb) ? this._grid._height[na, nb] : null;
                if (!height.HasValue)
                {
                    return;
                }

                // This is measured to every neighbour that has a height, including ones outside
                // the hill. That way the drop at its edge counts: a 4 m difference over a 4 m step
                // gives 45 degrees.
                this.Steep = Math.Max(this.Steep, Mathf.Atan(Math.Abs(height.Value - from) / this._grid._step) * Mathf.Rad2Deg);
                // Only cells beyond the flat by at least minRise on the same side join. Because of
                // this, a hill never merges with a hollow beside it.
                if (!this._grid._seen[na, nb] && ((height.Value - this._grid.Flat) * this._sign) >= this._minRise)
                {
                    this._grid._seen[na, nb] = true;
                    this._queue.Enqueue((na, nb));
                }

                if (RuleLog.IsOn())
                {
                    ModLog.Every("HillGrid.Flood.Visit", RuleLog.DetailSeconds, $"HillGrid.Flood.Visit: ({na}, {nb}) at {height.Value:0.00}m, queue {this._queue.Count}");
                }
            }

            private bool Inside(int a, int b)
            {
                bool inside = a >= 0 && b >= 0 && a < this._grid._size && b < this._grid._size;
                if (RuleLog.IsOn())
                {
                    ModLog.Every("HillGrid.Flood.Inside", RuleLog.DetailSeconds, $"HillGrid.Flood.Inside: returns {inside} for ({a}, {b})");
                }

                return inside;
            }
        }
    }
}
