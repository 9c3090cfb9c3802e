/*
 * Holds an assignment of Right to Left plus the source positions of its markers, where -1 means a
 * marker is absent. WantsEval is true only when a therefore position was recorded. Action,
 * Definition and Value are settable slots, while equality, hashing and printing look only at Left
 * and Right.
 */
namespace Calca;

using System;

public class AssignExpression : Expression
{
	public Expression Left { get; private set; }
	public Expression Right { get; private set; }

	public bool IsSum {get; private set; }

	public int EqIndex { get; private set; }
	public int QuestionIndex { get; set; }
	public int ThereforeIndex { get; private set; }
	public int EndIndex { get; set; }

	public bool WantsEval { 
		get {
			return ThereforeIndex >= 0;
		}
	}

	public Calca.ExpressionAction Action { get; set; }
	public Calca.Definition Definition { get; set; }
	public Expression Value { get; set; }

	/// <summary>
	/// Right may be null, and Equals, GetHashCode and ToCode each treat a null Right as empty, so a
	/// null Right prints as "x = ".
	/// </summary>
	public AssignExpression (Expression left, Expression right)
	{
		if (left == null)
			throw new ArgumentNullException ("left");
		Left = left;
		Right = right;
		EqIndex = -1;
		ThereforeIndex = -1;
		QuestionIndex = -1;
		EndIndex = -1;
	}

	public AssignExpression (Expression left, int eqIndex, Expression right, int thereforeIndex = -1, int questionIndex = -1, bool isSum = false)
	{
		if (left == null)
			throw new ArgumentNullException ("left");				
		Left = left;
		EqIndex = eqIndex;
		Right = right;
		ThereforeIndex = thereforeIndex;
		QuestionIndex = questionIndex;
		EndIndex = -1;
		IsSum = isSum;
	}

	public override bool Equals(object obj)
	{
		var a = obj as AssignExpression;
		return a != null && a.Left.Equals(Left) && (((a.Right == null && Right == null) || (a.Right != null && Right != null && a.Right.Equals (Right))));
	}

	public override int GetHashCode()
	{
		// Adding the hashes keeps equal assignments equal, and a null Right contributes 0.
		return Left.GetHashCode () + (Right != null ? Right.GetHashCode () : 0);
	}

	public override Expression Accept(ExpressionVisitor visitor)
	{
		return visitor.VisitAssign(this);
	}
	
	public override string ToCode(ExpressionFormat provider)
	{
		return Left.ToCode(provider) + " = " + (Right != null ? Right.ToCode(provider) : "");
	}
}
