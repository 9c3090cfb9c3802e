/*
 * Represents a "value in units" expression and simplifies it. Simplify evaluates both sides in a
 * unit-aware environment and handles radix and percent targets directly. Otherwise it divides the
 * value by the target units and multiplies the quotient by them again. When that does not reduce,
 * the conversion is kept unevaluated. Convert wraps this with a fresh evaluator.
 */
using System;

namespace Calca
{
	public class UnitConvertExpression : Expression
	{
		public Expression Value { get; private set; }
		public Expression Units { get; private set; }

		public UnitConvertExpression (Expression value, Expression units)
		{
			Value = value;
			Units = units;
		}

		/// <summary>
		/// Structural equality on both parts; the hash sums the part hashes, so equal expressions
		/// hash alike.
		/// </summary>
		public override bool Equals (object obj)
		{
			var c = obj as UnitConvertExpression;
			return c != null && c.Value.Equals (Value) && c.Units.Equals (Units);
		}

		public override int GetHashCode ()
		{
			return Value.GetHashCode () + Units.GetHashCode ();
		}

		public override Expression Accept (ExpressionVisitor visitor)
		{
			return visitor.VisitUnitConvert (this);
		}

		public static Expression Convert (Expression value, Expression units, ExpressionFormat format, MathUIMode uiMode)
		{
			var c = new UnitConvertExpression (value, units);
			return c.Simplify (new Evaluator (EvalEnvironment.ForDefinitions (null), format, uiMode));
		}

		public Expression Simplify (Simplifier simp)
		{
			// Both sides are evaluated in a unit environment that wraps the caller's environment.
			var unitEnv = new UnitEnvironment (simp.Environment);
			var usimp = simp.CreateSimplifier (unitEnv);

			var v = Value.Accept (usimp);
			var u = Units.Accept (usimp);

			var cv = v as ValueExpression;
			var cu = u as VariableExpression;

			// Radix and percent names apply only when the value reduced to a plain number and the
			// target is a single variable.
			if (cv != null && cu != null) {
				switch (cu.Name) {
				case "dec":
				case "decimal":
				case "base 10":
					return cv.SetRadix (10);
				case "hex":
				case "hexadecimal":
				case "base 16":
					return cv.SetRadix (16);
				case "bin":
				case "binary":
				case "base 2":
					return cv.SetRadix (2);
				case "oct":
				case "octal":
				case "base 8":
					return cv.SetRadix (8);
				case "%":
				case "percent":
					return ValueExpression.GetPercent (cv.DoubleValue);
				}
			}

			if (cv != null) {
				// A plain number takes the original Units unconverted.
				return cv * Units;
			}
			else {
				var firstUnitVar = FirstVar (Units);

				// If the quotient reduces to a number n, then converted becomes n × Units.
				var q = v / u;
				var converted = q.Accept (usimp);
				converted *= Units;

				// The result is accepted only if it has no more variables than Units and still
				// uses the first unit variable; otherwise the conversion would not actually be
				// expressed in the requested units.
				if ((converted.NumVariablesAndArguments <= Units.NumVariablesAndArguments) && (firstUnitVar == null || converted.UsesVariable (firstUnitVar))) {
					return converted;
				}

				// Div didn't simplify
				if (!Value.Equals (v)) {
					// Keeps the simplified value and returns this unchanged when simplification
					// altered nothing.
					return new UnitConvertExpression (v, Units);
				}
				else {
					return this;
				}
			}
		}

		/// <summary>
		/// Depth-first search through variables, product terms in order, and power bases; any other
		/// shape yields null.
		/// </summary>
		private static string FirstVar (Expression e)
		{
			var v = e as VariableExpression;
			if (v != null) {
				return v.Name;
			}
			var m = e as MultiplyExpression;
			if (m != null) {
				foreach (var t in m.Terms) {
					var name = FirstVar (t);
					if (name != null) {
						return name;
					}
				}
			}
			var p = e as PowerExpression;
			if (p != null) {
				return FirstVar (p.Base);
			}
			return null;
		}

		/// <summary>
		/// Produces the source form, for example "x in hex".
		/// </summary>
		public override string ToCode (ExpressionFormat provider)
		{
			var vs = Value.ToCode (provider);
			var us = Units.ToCode (provider);
			return vs + " in " + us;
		}
	}
}
