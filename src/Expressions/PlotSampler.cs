using System;
using System.Linq;
using System.Collections.Generic;

namespace Calca
{
	/// <summary>
	/// Turns each series of a plot into points (X[i], Y[i]) and finds the bounds that hold them,
	/// so that a plot view only has to draw them. Y is NaN where the series has no value.
	/// </summary>
	public class PlotSampler
	{
		public List<PlotPoints> Series { get; private set; }
		public double MinX { get; private set; }
		public double MaxX { get; private set; }
		public double MinY { get; private set; }
		public double MaxY { get; private set; }

		public PlotSampler (PlotExpression plot, int functionPointCount)
		{
			Series = plot.Series.Select (s => Sample (plot, s, functionPointCount)).ToList ();

			var xs = Series.SelectMany (s => s.X).Where (IsFinite).ToList ();
			var ys = Series.SelectMany (s => s.Y).Where (IsFinite).ToList ();
			MinX = xs.Count > 0 ? xs.Min () : -1;
			MaxX = xs.Count > 0 ? xs.Max () : 1;
			MinY = ys.Count > 0 ? ys.Min () : -1;
			MaxY = ys.Count > 0 ? ys.Max () : 1;
			if (MaxX <= MinX) {
				MinX -= 1;
				MaxX += 1;
			}
			if (MaxY <= MinY) {
				MinY -= 1;
				MaxY += 1;
			}
		}

		static PlotPoints Sample (PlotExpression plot, PlotSeries series, int functionPointCount)
		{
			var points = new PlotPoints { Name = series.Name, IsDiscrete = series.DiscreteValues != null };
			if (points.IsDiscrete) {
				var values = series.DiscreteValues.Elements;
				var xs = RangeValues (plot.Range, values.Length);
				for (var i = 0; i < values.Length && i < xs.Count; i++) {
					points.X.Add (xs[i]);
					points.Y.Add (ToDouble (values[i]));
				}
			}
			else if (series.Function != null) {
				foreach (var x in RangeValues (plot.Range, functionPointCount)) {
					points.X.Add (x);
					points.Y.Add (Evaluate (plot, series.Function, x));
				}
			}
			return points;
		}

		/// <summary>
		/// The x values of a range: a matrix's elements, or count values evenly spread from first to last.
		/// </summary>
		static List<double> RangeValues (Expression range, int count)
		{
			var matrix = range as MatrixExpression;
			if (matrix != null) {
				return matrix.Elements.Select (ToDouble).ToList ();
			}
			var r = range as RangeExpression;
			if (r == null || !r.IsNumeric || count < 1) {
				return new List<double> ();
			}
			var first = ToDouble (r.First);
			var last = ToDouble (r.Last);
			if (count == 1) {
				return new List<double> { first };
			}
			return Enumerable.Range (0, count).Select (i => first + (last - first) * i / (count - 1)).ToList ();
		}

		static double Evaluate (PlotExpression plot, LambdaExpression function, double x)
		{
			try {
				var y = function.Call (new ValueExpression (x, 10, false, 0)).Accept (plot.Evaluator);
				return ToDouble (y);
			}
			catch (Exception) {
				return double.NaN;
			}
		}

		static double ToDouble (Expression e)
		{
			ValueExpression value;
			Expression units;
			if (e != null && e.TryGetValueAndUnits (out value, out units, false) && value.Value is double) {
				return value.DoubleValue;
			}
			return double.NaN;
		}

		static bool IsFinite (double d)
		{
			return !double.IsNaN (d) && !double.IsInfinity (d);
		}

		/// <summary>
		/// Round values between min and max, at most about maxCount of them, for the grid lines of an axis.
		/// </summary>
		public static List<double> Ticks (double min, double max, int maxCount)
		{
			var ticks = new List<double> ();
			if (!(max > min) || maxCount < 1) {
				return ticks;
			}
			var rough = (max - min) / maxCount;
			var magnitude = Math.Pow (10, Math.Floor (Math.Log10 (rough)));
			var step = new[] { 1.0, 2.0, 5.0, 10.0 }.Select (m => m * magnitude).First (s => s >= rough);
			for (var t = Math.Ceiling (min / step) * step; t <= max + step * 1e-9; t += step) {
				ticks.Add (Math.Abs (t) < step * 1e-9 ? 0 : t);
			}
			return ticks;
		}
	}

	public class PlotPoints
	{
		public string Name;
		public bool IsDiscrete;
		public readonly List<double> X = new List<double> ();
		public readonly List<double> Y = new List<double> ();
	}
}
