/*
 * Represents the logarithm of Value in a given Base, with derivative and integral rules for bases
 * that do not depend on the variable, and printing that chooses ln, log10, log2 or the general
 * two-argument log.
 */
using System;

namespace Calca
{
	public class LogExpression : Expression
	{
		public Expression Value { get; private set; }
		public Expression Base { get; private set; }

		public LogExpression(Expression value, Expression bas)
		{
			Value = value;
			Base = bas;
		}

		public override bool Equals(object obj)
		{
			var log = obj as LogExpression;
			return log != null && log.Base.Equals(Base) && log.Value.Equals(Value);
		}

		public override int GetHashCode()
		{														  
			// The sum of both hashes is consistent with Equals, which compares both parts.
			return Base.GetHashCode() + Value.GetHashCode();
		}

		public override Expression Der(VariableExpression wrt)
		{
			// For a base independent of wrt, d/dx log_b(u) = log_b(e) · u′ / u, where E.Log(Base)
			// supplies log_b(e). Other bases fall back to the general rule.
			var constant = Base as ValueExpression;
			var natural = Base as NaturalNumberExpression;
			var variable = Base as VariableExpression;
			// A base that is the differentiation variable itself is treated as non-constant.
			if (variable != null && variable.Name == wrt.Name)
				variable = null;
			if (constant != null || variable != null || natural != null)
				return (VariableExpression.E.Log(Base) / Value) * Value.Der(wrt);
			return base.Der(wrt);
		}

		public override Expression Int(VariableExpression wrt)
		{
			// Applies only when the logarithm's argument is exactly wrt and the base is free of
			// it: ∫log_b(x) dx = x·log_b(x) − x/ln(b), plus a constant.
			var variable = Value as VariableExpression;
			if (variable != null && variable.Name == wrt.Name)
			{
				{
					var variableBase = Base as VariableExpression;
					var constant = Base as ValueExpression;
					var natural = Base as NaturalNumberExpression;
					if ((variableBase != null && variableBase.Name != wrt.Name) || constant != null || natural != null)
						return Internals.IntExpression.WithConstant((wrt * this) - (wrt / Base.Ln()));
				}
			}
			return base.Int(wrt);
		}
		
		public override Expression Accept(ExpressionVisitor visitor)
		{
			return visitor.VisitLog(this);
		}

		public override string ToCode(ExpressionFormat provider)
		{
			var valueStr = Value.ToCode(provider);
			if (VariableExpression.E == Base)
			{
				return "ln(" + valueStr + ")";
			}
			if (ValueExpression.Ten.Equals(Base))
				return "log10(" + valueStr + ")";
			if (ValueExpression.Two.Equals(Base))
				return "log2(" + valueStr + ")";
			// Bases other than e, 10 and 2 are printed as a second argument.
			var baseStr = Base.ToCode(provider);
			return "log(" + valueStr + ", " + baseStr + ")";
		}
	}
}
