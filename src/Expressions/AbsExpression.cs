/*
 * Represents the absolute value of one subexpression, with equality by that value, visitor
 * dispatch, a derivative and printing between vertical bars.
 */
namespace Calca;

using System;

public class AbsExpression : Expression
{
	public Expression Value { get; private set; }

	public AbsExpression(Expression value)
	{
		if (value == null)
			throw new ArgumentNullException(nameof(value));
		Value = value;
	}

	public override bool Equals(object obj)
	{
		var a = obj as AbsExpression;
		return a != null && a.Value.Equals(Value);
	}

	public override int GetHashCode()
	{
		return Value.GetHashCode();
	}

	public override Expression Accept(ExpressionVisitor visitor)
	{
		return visitor.VisitAbs(this);
	}

	/// <summary>
	/// Taking the absolute value again changes nothing, so the node returns itself instead of
	/// nesting.
	/// </summary>
	public override Expression Abs()
	{
		return this;
	}

	public override Expression Der(VariableExpression wrt)
	{
		// The derivative is piecewise: where Value is below zero it is the derivative of -Value,
		// otherwise the derivative of Value itself.
		return new IfExpression(
			Value.LessThan(ValueExpression.Zero),
			Value.Negate().Der(wrt),
			Value.Der(wrt));
	}

	class UsesAbs : DepthFirstExpressionVisitor
	{
		public bool Uses;

		public override Expression VisitAbs(AbsExpression expr)
		{
			Uses = true;
			return expr;
		}
	}

	/// <summary>
	/// Returning false makes ToCode add parentheses, both for if, let and binary operands and for
	/// operands containing another abs, whose bars would otherwise run together.
	/// </summary>
	static bool BindsTighterThanAbs(Expression e)
	{
		if (e is IfExpression || e is LetExpression || e is BinaryExpression)
			return false;

		var usesAbs = new UsesAbs();
		e.Accept(usesAbs);
		return !usesAbs.Uses;
	}

	public override string ToCode(ExpressionFormat provider)
	{
		var v = Value.ToCode(provider);
		if (BindsTighterThanAbs(Value))
			v = "|" + v + "|";
		else
			v = "|(" + v + ")|";
		return v;
	}
}
