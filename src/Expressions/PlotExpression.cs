/*
 * Models a plot as an ordered list of series, a range that defaults to the interval from -1 to 1,
 * and the Simplifier it was built with. Two plots are Equal only when their series match pairwise
 * in order, while SameAs matches series by name alone. Its code form is just the series count, and
 * IsValidRange decides which expressions may serve as a plot range.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;
using Praeclarum.Text;
using Calca.Internals;

namespace Calca
{
	public class PlotExpression : Expression
	{
		public List<PlotSeries> Series { get; private set; }
		public Expression Range { get; set; }
		public Simplifier Evaluator { get; private set; }

		public PlotExpression (Simplifier eval)
		{
			Evaluator = eval;
			Series = new List<PlotSeries> ();
			Range = new RangeExpression (ValueExpression.NegativeOne, ValueExpression.One);
		}

		public bool SameAs (PlotExpression plot)
		{
			// Unlike Equals, SameAs pairs series through PlotSeries.SameAs, which compares names
			// only, so changed data under the same names still counts as the same plot.
			return ListUtils.ElementsMatch (Series, plot.Series, (x, y) => x.SameAs (y));
		}

		public override bool Equals (object obj)
		{
			var plot = obj as PlotExpression;
			if (plot == null || plot.Series.Count != Series.Count) {
				return false;
			}
			for (var i = 0; i < Series.Count; i++) {
				if (!Series[i].Equals (plot.Series[i])) {
					return false;
				}
			}
			return true;
		}
		public override int GetHashCode ()
		{
			// A sum of element hashes ignores order, so plots equal under the ordered Equals
			// always hash alike.
			return Series.Sum (x => x.GetHashCode ());
		}

		public override Expression Accept (ExpressionVisitor visitor)
		{
			return visitor.VisitPlot (this);
		}

		static bool BindsTighterThanPower (Expression e, bool exponent)
		{
			return e is VariableExpression || e is NaturalNumberExpression || e is AbsExpression
			    || (e is ValueExpression && (exponent || ((ValueExpression)e).DoubleValue >= 0)) || e is FuncallExpression
			    || e is MatrixExpression || e is InternalExpression;
		}
		public override string ToCode (ExpressionFormat format)
		{
			// E.g. a plot with two series prints as "2", formatted with the format's provider.
			return Series.Count.ToString (format.Provider);
		}
		public static bool IsValidRange (Expression expr)
		{
			if (expr is MatrixExpression) {
				return true;
			}
			if (expr is RangeExpression) {
				return true;
			}
			var mult = expr as MultiplyExpression;
			if (mult != null) {
				// A product counts when any factor is a range, e.g. a range multiplied by a unit
				// value.
				return mult.Terms.Any (x => x is RangeExpression);
			}
			return false;
		}
	}

	public class PlotSeries
	{
		public MatrixExpression DiscreteValues;
		public LambdaExpression Function;

		/// <summary>
		/// Identity for SameAs rests on Name alone; the sampled values and the function are not
		/// compared.
		/// </summary>
		public bool SameAs (PlotSeries o)
		{
			return o != null && Name == o.Name;
		}
		public string Name = "";
	}
}
