using System;

namespace Calca
{
	/// <summary>
	/// Numerical solver.
	/// </summary>
	public class NumericalSolver
	{
	    delegate double SingleValueFunc (double x);

		const int MaxBracketTries = 50;
		const double BracketFactor = 1.6;

		/// <summary>Finds the roots.</summary>
		///
		/// <param name="expr">The Expression to process.</param>
		/// <param name="wrt">The wrt to process.</param>
		///
		/// <returns>.</returns>
		public static Expression FindRoots (Expression expr, VariableExpression wrt, ExpressionFormat format)
		{
			// Each call evaluates with only wrt bound to x; a result that is not a number counts
			// as 0.0.
			SingleValueFunc func = delegate (double x) {
				var env = EvalEnvironment.ForDefinitions (null);
				env.AddDefinition (wrt.Name, new ValueExpression (x, ValueExpression.Zero));
				var simp = new NumericalEvaluator (env, wrt, format);
				var eval = expr.Accept (simp) as ValueExpression;
				return eval != null ? eval.DoubleValue : 0.0;
			};
			// Starts from a narrow interval around zero that Bracket widens until the sign
			// changes.
			var x1 = -1e-3;
			var x2 = 1e-3;
			if (Bracket (func, ref x1, ref x2)) {
				var solution = Ridder (func, x1, x2, 1e-8);
				var maxDigits = new GetValueWithMaxDigits ();
				expr.Accept (maxDigits);
				// The root takes the digit setting of the value in expr that has the most digits.
				return new ValueExpression (solution, maxDigits.MaxDigitsValue);
			}
			return null;
		}

		/// <summary>Bracket.</summary>
		///
		/// <param name="func">The function.</param>
		/// <param name="x1">The first x coordinate.</param>
		/// <param name="x2">The second x coordinate.</param>
		///
		/// <returns>true if the root is bracketed, false if not.</returns>
		static bool Bracket (SingleValueFunc func, ref double x1, ref double x2)
		{
			if (x1 == x2)
				throw new ArgumentException ("x1 and x2 have to be different");
			double f1 = func (x1);
			double f2 = func (x2);
			for (var j = 0; j < MaxBracketTries; j++) {
				// Opposite signs at the two ends mean a root lies between them for a continuous
				// function.
				if (f1 * f2 < 0)
					return true;
				// Moves the end with the smaller |f| outward by 1.6 times the width, e.g. x1 =
				// -0.001, x2 = 0.001 gives new x1 = -0.001 - 1.6*0.002 = -0.0042.
				if (Math.Abs (f1) < Math.Abs (f2)) {
					x1 = x1 + BracketFactor*(x1-x2);
					f1 = func (x1);
				} else {
					x2 = x2 + BracketFactor*(x2-x1);
					f2 = func (x2);
				}
			}
			// Gives up after 50 expansions with no sign change.
			return false;
		}

		/// <summary>Ridders.</summary>
		///
		/// <param name="func">The function.</param>
		/// <param name="x1">The first x coordinate.</param>
		/// <param name="x2">The second x coordinate.</param>
		/// <param name="xacc">The xacc.</param>
		///
		/// <returns>.</returns>
		static double Ridder (SingleValueFunc func, double x1, double x2, double xacc)
		{
			const int MAXIT = 60; // Ridders' might as well not need more than this
			const double UNUSED = -1.11e+30; // Obvious bad value
			var fl = func (x1);
			var fh = func (x2);
			if ((fl > 0.0 && fh < 0.0) || (fl < 0.0 && fh > 0.0)) {
				var xl = x1;
				var xh = x2;
				var ans = UNUSED;
				for (var j = 0; j < MAXIT; j++) {
					var xm = 0.5*(xl + xh);
					var fm = func (xm);
					// Because fl and fh have opposite signs, fm*fm - fl*fh is positive, so the
					// square root is real.
					var s = Math.Sqrt (fm*fm - fl*fh);
					if (s == 0.0)
						return ans;
					var xnew = xm + (xm - xl) * ((fl >= fh ? 1.0 : -1.0) * fm / s);
					// ans starts at -1.11e+30, so this cannot stop the first pass; afterwards it
					// stops once successive estimates agree within xacc.
					if (Math.Abs (xnew - ans) <= xacc)
						return ans;
					ans = xnew;
					var fnew = func (ans);
					if (fnew == 0.0)
						return ans;
					// Sign(fm, fnew) differs from fm only when fm and fnew have opposite signs, so
					// the root lies between xm and the new estimate.
					if (Sign (fm, fnew) != fm) {
						xl = xm;
						fl = fm;
						xh = ans;
						fh = fnew;
					} else if (Sign (fl, fnew) != fl) {
						xh = ans;
						fh = fnew;
					} else if (Sign (fh, fnew) != fh) {
						xl = ans;
						fl = fnew;
					} else
						throw new InvalidOperationException ("Ridder cannot decide how to bisect " + xl + ", " + xh);
					if (Math.Abs (xh - xl) <= xacc)
						return ans;
				}
				throw new Exception ("Numerical solution exceeded max iterations (" + MAXIT + ")");
			}
			// With no sign change, an end that is exactly a root is still accepted.
			if (fl == 0.0)
				return x1;
			if (fh == 0.0)
				return x2;
			throw new Exception ("Numerical solution is poorly bracketed");
		}

		/// <summary>Signs.</summary>
		///
		/// <param name="a">The Expression to process.</param>
		/// <param name="b">The Expression to process.</param>
		///
		/// <returns>.</returns>
		static double Sign (double a, double b)
		{
			// Returns the magnitude of a with the sign of b, and b equal to zero counts as
			// positive.
			if (b >= 0) {
				if (a >= 0)
					return a;
				return -a;
			}
			if (a >= 0)
				return -a;
			return a;
		}

		class GetValueWithMaxDigits : DepthFirstExpressionVisitor
		{
			/// <summary>
			/// Starts at Zero so that any value with more digits replaces it.
			/// </summary>
			public ValueExpression MaxDigitsValue = ValueExpression.Zero;
			public override Expression VisitValue (ValueExpression expr)
			{
				if (expr.NumDigits > MaxDigitsValue.NumDigits) {
					MaxDigitsValue = expr;
				}
				return expr;
			}
		}

		class NumericalEvaluator : Evaluator
		{
			public NumericalEvaluator (EvalEnvironment env, VariableExpression wrt, ExpressionFormat format)
				: base(env, format, MathUIMode.None) // Don't allow solving again!
			{
			}
		}
	}
}
