/*
 * Builds a PlotExpression from the "plot" built-in's unevaluated arguments, with one series per
 * argument. A trailing argument that evaluates to a valid range replaces the default x range.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;
using Praeclarum.Text;
using Calca.Internals;

namespace Calca
{
	public class PlotFunction : InternalExpression
	{
		public PlotFunction ()
			: base ("plot")
		{
		}
		public override bool ShouldEvalArgs {
			get {
				return false;
			}
		}
		public override Expression Apply (List<Definition> args, Simplifier eval)
		{
			if (args.Count < 1) {
				return CantApply (args);
			}

			var plot = new PlotExpression(eval);
			var defaultRange = plot.Range;

			IEnumerable<Definition> series = args;

			var finalArg = args.Last().Value.Accept (eval);
			// A lone argument is always a series, even if it evaluates to a valid range.
			if (PlotExpression.IsValidRange (finalArg) && args.Count > 1) {
				series = args.Take (args.Count - 1);
				plot.Range = finalArg;
			}

			var xs = series.Select (x => new Definition (x.Value.ToString(), x.Value.Accept (eval)));

			plot.Series.AddRange (xs.Select (x => new PlotSeries {
				Name = x.Name,
				DiscreteValues = new Func<MatrixExpression>(() => {
					var v = x.Value.Accept (eval);
					var m = v as MatrixExpression;
					// A matrix series with no explicit range gets index x values in the same
					// shape: a 2x3 matrix gets range elements 0 through 5.
					if (m != null && plot.Range == defaultRange) {
						var es = Enumerable.Range (0, m.Elements.Length).Select(i => ValueExpression.GetInt(i)).ToArray ();
						plot.Range = new MatrixExpression (m.RowCount, m.ColumnCount, es);
					}
					return m;
				})(),
				Function = new Func<LambdaExpression>(() => {
					var lam = x.Value.ToLambdaWithImplicitParameters (new UnitEnvironment (eval.Environment));
					// Parameterless lambdas get a placeholder parameter "_" on a clone, so the
					// original lambda's parameter list is left as it was.
					if (lam.Parameters.Count == 0) {
						lam = lam.Clone ();
						lam.Parameters.Add ("_");
					}
					return lam;
				})()
			}));

			return plot;
		}
	}
}
