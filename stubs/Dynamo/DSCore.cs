// Stand-in for Dynamo's core colour library (DSCore): a plain ARGB colour, a one-dimensional
// colour range with linear interpolation, and the default analysis range.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DSCore
{
    public class Color
    {
        private Color(byte a, byte r, byte g, byte b) { Alpha = a; Red = r; Green = g; Blue = b; }

        /// <summary>Channels are clamped to 0..255.</summary>
        public static Color ByARGB(int a = 255, int r = 0, int g = 0, int b = 0) =>
            new Color(Clamp(a), Clamp(r), Clamp(g), Clamp(b));

        public byte Alpha { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        private static byte Clamp(int v) => (byte)Math.Max(0, Math.Min(255, v));

        public override bool Equals(object obj) =>
            obj is Color c && c.Alpha == Alpha && c.Red == Red && c.Green == Green && c.Blue == Blue;

        public override int GetHashCode() => (Alpha << 24) | (Red << 16) | (Green << 8) | Blue;

        public override string ToString() => $"Color(Red = {Red}, Green = {Green}, Blue = {Blue}, Alpha = {Alpha})";
    }

    /// <summary>
    /// Colours placed at parameters along 0..1; a parameter between two of them gets the linear
    /// mix of the two, one outside gets the nearest end colour.
    /// </summary>
    public class ColorRange1D
    {
        private readonly List<Color> colors;
        private readonly List<double> parameters;

        private ColorRange1D(List<Color> colors, List<double> parameters)
        {
            this.colors = colors;
            this.parameters = parameters;
        }

        /// <summary>
        /// With no parameters (or not one per colour) the colours are spaced evenly from 0 to 1.
        /// With no colours the default analysis range is used.
        /// </summary>
        public static ColorRange1D ByColorsAndParameters(List<Color> colors, List<double> parameters)
        {
            var cols = colors == null || colors.Count == 0 ? DefaultColorRanges.Analysis.ToList() : colors.ToList();
            List<double> pars;
            if (parameters != null && parameters.Count == cols.Count)
                pars = parameters.ToList();
            else
                pars = cols.Select((c, i) => cols.Count == 1 ? 0.0 : (double)i / (cols.Count - 1)).ToList();
            var order = Enumerable.Range(0, cols.Count).OrderBy(i => pars[i]).ToList();
            return new ColorRange1D(order.Select(i => cols[i]).ToList(), order.Select(i => pars[i]).ToList());
        }

        public static Color GetColorAtParameter(ColorRange1D colorRange, double parameter = 0)
        {
            var cols = colorRange.colors;
            var pars = colorRange.parameters;
            if (double.IsNaN(parameter) || parameter <= pars[0]) return cols[0];
            if (parameter >= pars[pars.Count - 1]) return cols[cols.Count - 1];
            int i = 0;
            while (parameter > pars[i + 1]) i++;
            double span = pars[i + 1] - pars[i];
            double t = span == 0 ? 0 : (parameter - pars[i]) / span;
            Color a = cols[i], b = cols[i + 1];
            Func<byte, byte, int> mix = (x, y) => (int)Math.Round(x + (y - x) * t);
            return Color.ByARGB(mix(a.Alpha, b.Alpha), mix(a.Red, b.Red), mix(a.Green, b.Green), mix(a.Blue, b.Blue));
        }
    }

    public static class DefaultColorRanges
    {
        /// <summary>The analysis range, from low to high: blue, cyan, green, yellow, red (a new list each time).</summary>
        public static IList<Color> Analysis => new List<Color>
        {
            Color.ByARGB(255, 0, 0, 255),
            Color.ByARGB(255, 0, 255, 255),
            Color.ByARGB(255, 0, 255, 0),
            Color.ByARGB(255, 255, 255, 0),
            Color.ByARGB(255, 255, 0, 0),
        };
    }
}
