/*
 * Keeps the last 60 values of one figure and turns them into sparkline points. Add drops the
 * oldest value once the window is full. BuildPoints right-aligns the values at fixed spacing, so a
 * partly filled history starts partway across.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ProcLens.Ui
{
    /// <summary>The latest samples of one tile's figure, for its sparkline.</summary>
    public sealed class MetricHistory
    {
        private const int Capacity = 60;
        private readonly Queue<double> _samples = new();

        public void Add(double value)
        {
            _samples.Enqueue(value);
            if (_samples.Count > Capacity) _samples.Dequeue();
        }

        /// <summary>Newest at the right edge; <paramref name="max"/> at the top.</summary>
        public PointCollection BuildPoints(double width, double height, double max)
        {
            var points = new PointCollection(_samples.Count);
            // The spacing fits 60 points across the width. For example, width 118 gives a step of
            // 2. With 10 samples, the first lands at x = 118 − 9×2 = 100 and the newest at 118.
            var step = width / (Capacity - 1);
            var x = width - (_samples.Count - 1) * step;
            foreach (var value in _samples)
            {
                // Values are scaled against max and clamped to the range 0 to 1. A non-positive
                // max draws a flat line along the bottom.
                var fraction = max > 0 ? Math.Clamp(value / max, 0, 1) : 0;
                points.Add(new Point(x, height - fraction * height));
                x += step;
            }
            return points;
        }
    }
}
