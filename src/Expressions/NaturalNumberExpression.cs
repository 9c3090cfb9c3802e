/*
 * Represents the constant e as an expression: any two instances compare equal, it prints as "e",
 * its derivative is zero and its natural log is one. Power and Log fold to a number only when the
 * other operand is a ValueExpression, whose formatting the result copies.
 */
using System;
using System.Numerics;
using Praeclarum.Text;
using Calca.Internals;

namespace Calca
{
	public class NaturalNumberExpression : Expression
	{
		public override bool Equals (object obj)
		{
			return obj is NaturalNumberExpression;
		}
		public override Expression Power (Expression exponent)
		{
			var valueExponent = exponent as ValueExpression;
			if (valueExponent != null) {
				return new ValueExpression (Math.Exp (valueExponent.DoubleValue), valueExponent);
			}
			return base.Power (exponent);
		}
		public override Expression Log (Expression bas)
		{
			var valueBas = bas as ValueExpression;
			if (valueBas != null) {
				// Math.Log(a, newBase) gives log of e in base b, e.g. base 10 gives about 0.434.
				return new ValueExpression (Math.Log (Math.E, valueBas.DoubleValue), valueBas);
			}
			return base.Log (bas);
		}
		public override Expression Ln ()
		{
			return ValueExpression.One;
		}
		public override Expression Der (VariableExpression wrt)
		{
			return ValueExpression.Zero;
		}
		public override int GetHashCode ()
		{
			return 272;
		}
		public override Expression Accept (ExpressionVisitor visitor)
		{
			return this;
		}
		public override string ToCode (ExpressionFormat format)
		{
			return "e";
		}
	}
}
