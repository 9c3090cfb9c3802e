/*
 * Represents a base raised to an exponent, with power-specific rules for nesting, logarithms,
 * derivatives, integrals, evaluation and text output. Each operation tries a few recognizable
 * shapes of base and exponent, and otherwise falls back to the general Expression behaviour.
 * Equality and hashing are structural over the two children.
 */
using System;
using Calca.Internals;

namespace Calca
{
	public class PowerExpression : Expression
	{
		public Expression Base { get; private set; }
		public Expression Exponent { get; private set; }

		public PowerExpression(Expression bas, Expression exp)
		{
			Base = bas;
			Exponent = exp;
		}

		public override bool Equals(object obj)
		{
			var other = obj as PowerExpression;

			return other != null && other.Base.Equals(Base) && other.Exponent.Equals(Exponent);
		}

		public override int GetHashCode()
		{
			return Base.GetHashCode() + Exponent.GetHashCode();
		}

		public override Expression Power(Expression right)
		{
			// The combination is skipped when the base is itself a power or the exponent is the
			// variable T. For example, a^2 raised to 3 becomes a^(2*3), while a^T raised to 3
			// takes the general path.
			if (!(Base is PowerExpression) && CanCombineExponent(Exponent)) {
				// Just combine powers: (a^b)^c = a^(b*c)
				return Base.Power(Exponent * right);
			} else {
				return base.Power(right);
			}
		}

		public static bool CanCombineExponent(Expression expr)
		{
			var ve = expr as VariableExpression;
			
			if (ve != null && ve.Name == "T") {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Variable parts contribute 1.0 instead of being evaluated, so x^3 yields Math.Pow(1, 3) =
		/// 1.
		/// </summary>
		public override double DoubleValue {
			get {
				var bval = 1.0;
				var baseVar = Base as VariableExpression;
				if (baseVar == null) {
					bval = Base.DoubleValue;
				}
				var eval = 1.0;
				var exponentVar = Exponent as VariableExpression;
				if (exponentVar == null) {
					eval = Exponent.DoubleValue;
				}
				return Math.Pow (bval, eval);
			}
		}

		/// <summary>
		/// The log base b of b^e is e. For a negative exponent, the identity log(B^e) = -log(B^-e)
		/// retries with a positive exponent.
		/// </summary>
		public override Expression Log(Expression bas)
		{
			if (bas.Equals(Base)) {
				return Exponent;
			} else if (Exponent.IsNegative){
				return Base.Power (Exponent.Negate ()).Log (bas).Negate ();
			}
			return base.Log(bas);
		}

		public override Expression Der(VariableExpression wrt)
		{
			if (Exponent.IsZero) {
				return ValueExpression.Zero;
			}

			// Easy deriv using int exponent reduction rule
			var pex = Exponent as ValueExpression;
			// An integer value n applies n*B^(n-1)*B'. Any other exponent uses e*B^(e-1)*B' +
			// ln(B)*B^e*e', which also covers exponents that depend on wrt.
			if (pex != null && pex.IsInt) {
				var e = pex.IntValue;
				
				return pex * Base.Power(new ValueExpression(e - 1, pex)) * Base.Der(wrt);					
			}

			var powerTerm = Exponent * Base.Power(Exponent - ValueExpression.One) * Base.Der(wrt);
			var logTerm = Base.Ln () * this * Exponent.Der (wrt);

			return powerTerm + logTerm;
		}

		public override Expression Int(VariableExpression wrt)
		{
			if (Exponent.IsZero) {
				return IntExpression.WithConstant (wrt);
			}

			var ev = Exponent as VariableExpression;
			var bv = Base as VariableExpression;

			// When the base is the integration variable, exponent -1 gives ln|x|, and a value or a
			// different variable y gives x^(y+1)/(y+1). x^x matches no rule and reaches the
			// fallback.
			if (bv != null && bv.Name == wrt.Name) {
				var ex = Exponent as ValueExpression;
				if (ex != null && ex.IsInt && ex.IntValue == -1) {
					// x^-1 * dx = ln(|x|) + C
					return IntExpression.WithConstant (Base.Abs().Ln());
				} else if ((ev != null && ev.Name != wrt.Name) || ex != null) {
					// dx^y = x^(y+1) / (y+1) + C
					var yp1 = Exponent + ValueExpression.One;
					return IntExpression.WithConstant (Base.Power(yp1) / yp1);
				}
			}
			if (ev != null && ev.Name == wrt.Name) {
				var bx = Base as ValueExpression;
				var nbx = Base as NaturalNumberExpression;
				// The exponential rule b^x/ln(b) applies to a numeric base or another variable.
				if ((bv != null && bv.Name != wrt.Name) || (bx != null || nbx != null)) {
					return IntExpression.WithConstant (this/(Base.Ln()));
				}
			}

			return base.Int(wrt);
		}

		public override Expression Accept(ExpressionVisitor visitor)
		{
			return visitor.VisitPower(this);
		}

		/// <summary>
		/// A value needs parentheses only as a negative base, so (-2)^3 keeps them while 2^-1 does
		/// not.
		/// </summary>
		private static bool BindsTighterThanPower(Expression e, bool exponent)
		{
			return
				e is VariableExpression ||
				e is NaturalNumberExpression ||
				e is AbsExpression ||
				(e is ValueExpression && (exponent || ((ValueExpression)e).DoubleValue >= 0)) ||
				e is FuncallExpression ||
				e is MatrixExpression ||
				e is InternalExpression;
		}

		public override string ToCode(ExpressionFormat provider)
		{
			var bs = Base.ToCode(provider);
			var usedParens = false;
			if (!BindsTighterThanPower(Base, false)) {
				bs = "(" + bs + ")";
				usedParens = true;
			}

			var es = Exponent.ToCode(provider);
			if (!BindsTighterThanPower(Exponent, true)) {
				es = "(" + es + ")";
			}

			// These shortcuts compare formatted text. An exponent printed as -1 becomes a
			// reciprocal, and one printed as 0.5 becomes sqrt, reusing any base parentheses rather
			// than doubling them.
			if (es == "-1") {
				return "1/" + bs;
			}

			if (es == "0.5") {
				if (!usedParens) {
					return "sqrt(" + bs + ")";
				} else {
					return "sqrt" + bs;
				}
			}

			return bs + "^" + es;
		}
	}
}
