/*
 * Represents a let binding that names a value for use in a body. Equality is structural over name,
 * value and body, and the expression renders as "let name = value in body".
 */
using System;

namespace Calca
{
	public class LetExpression : Expression
	{
		public string Name { get; private set; }
		public Expression Value { get; private set; }
		public Expression Body { get; private set; }

		/// <summary>
		/// All three parts are required, so Equals and GetHashCode use them without null checks.
		/// </summary>
		public LetExpression(string name, Expression value, Expression body)
		{
			if (name == null)
				throw new ArgumentNullException("name");
			if (value == null)
				throw new ArgumentNullException("value");
			if (body == null)
				throw new ArgumentNullException("body");
			
			Name = name;
			Value = value;
			Body = body;
		}

		public override bool Equals(object obj)
		{
			var let = obj as LetExpression;
			return let != null && let.Name.Equals(Name) && let.Value.Equals(Value) && let.Body.Equals(Body);
		}

		public override int GetHashCode()
		{														  
			// Summing the three hashes gives equal lets equal hashes, because Equals compares
			// these same three parts.
			return Name.GetHashCode() + Value.GetHashCode() + Body.GetHashCode();
		}

		public override Expression Accept(ExpressionVisitor visitor)
		{
			return visitor.VisitLet(this);
		}

		public override string ToCode(ExpressionFormat provider)
		{
			return "let " + Name + " = " + Value.ToCode(provider) + " in " + Body.ToCode(provider);
		}
	}
}
