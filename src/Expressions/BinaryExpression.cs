/*
 * Models comparison and logical operators over two required operands, with Binop listing the
 * operators. Not pushes negation inward, and ToCode prints infix with operator symbols,
 * parenthesizing weaker operands. Equality compares the operator and both sides in order.
 */
namespace Calca;

using System;

public class BinaryExpression : Expression
{	
	public Expression Left { get; private set; }
	public Binop Op { get; private set; }
	public Expression Right { get; private set; }

	public BinaryExpression(Expression left, Binop op, Expression right)
	{
		if (left == null)
			throw new ArgumentNullException("left");
		if (right == null)
			throw new ArgumentNullException("right");
		Left = left;
		Op = op;
		Right = right;
	}

	public override Expression Not()
	{
		// Negation is pushed into the node. And and Or use De Morgan's laws, negating each side,
		// and each comparison becomes its complement, so a < b turns into a >= b. BinaryAnd and
		// BinaryOr fall back to the base behavior.
		switch (Op) {
		case Binop.And:
			return Left.Not().Or(Right.Not());
		case Binop.Or:
			return Left.Not().And(Right.Not());
		case Binop.LessThan:
			return new BinaryExpression(Left, Binop.GreaterThanOrEqual, Right);
		case Binop.LessThanOrEqual:
			return new BinaryExpression(Left, Binop.GreaterThan, Right);
		case Binop.GreaterThan:
			return new BinaryExpression(Left, Binop.LessThanOrEqual, Right);
		case Binop.GreaterThanOrEqual:
			return new BinaryExpression(Left, Binop.LessThan, Right);
		case Binop.EqualTo:
			return new BinaryExpression(Left, Binop.NotEqualTo, Right);
		case Binop.NotEqualTo:
			return new BinaryExpression(Left, Binop.EqualTo, Right);
		default:
			return base.Not();
		}
	}

	public override bool Equals(object obj)
	{
		var a = obj as BinaryExpression;
		return a != null && a.Op == Op && a.Left.Equals (Left) && a.Right.Equals (Right);
	}

	public override int GetHashCode()
	{
		// The sum ignores order, so a < b and b < a share a hash, but Equals still tells them
		// apart.
		return Op.GetHashCode () + Left.GetHashCode () + Right.GetHashCode ();
	}

	public override Expression Accept(ExpressionVisitor visitor)
	{
		return visitor.VisitBinary(this);
	}

	public static string OperatorSymbol(Binop op)
	{
		switch (op) {
		case Binop.LessThan: return "<";
		case Binop.LessThanOrEqual: return "<=";
		case Binop.GreaterThan: return ">";
		case Binop.GreaterThanOrEqual: return ">=";
		case Binop.EqualTo: return "==";
		case Binop.NotEqualTo: return "!=";
		case Binop.And: return "&&";
		case Binop.Or: return "||";
		case Binop.BinaryAnd: return "&";
		case Binop.BinaryOr: return "|";
		default: return op.ToString();
		}
	}

	/// <summary>
	/// Operands of the listed kinds print without parentheses, and anything else, including nested
	/// binary, if and let expressions, is wrapped.
	/// </summary>
	static bool BindsMoreTightly(Expression left)
	{
		if (left is ValueExpression ||
				left is VariableExpression ||
				left is MatrixExpression ||
				left is StringExpression ||
				left is ObjectExpression ||
				left is FuncallExpression ||
				left is AddExpression ||
				left is MultiplyExpression ||
				left is NotExpression)
			return true;
		return false;
	}

	public override string ToCode(ExpressionFormat provider)
	{
		var left = Left.ToCode(provider);
		// For example, in (a < b) && c the left comparison is not in the tight list, so it gets
		// parentheses, while the variable c does not.
		if (!BindsMoreTightly(Left))
			left = "(" + left + ")";

		var right = Right.ToCode(provider);
		if (!BindsMoreTightly(Right))
			right = "(" + right + ")";

		return left + " " + OperatorSymbol(Op) + " " + right;
	}
}

public enum Binop
{
	And,
	Or,
	BinaryAnd,
	BinaryOr,
	EqualTo,
	NotEqualTo,
	LessThan,
	LessThanOrEqual,
	GreaterThan,
	GreaterThanOrEqual,
}
