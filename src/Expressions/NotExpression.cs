using System;
using System.Linq;

namespace Calca
{
	/// <summary>
	/// Boolean NOT operator.
	/// </summary>
	public class NotExpression : Expression
	{
		/// <summary>Gets the value.</summary>
		///
		/// <value>The value.</value>
		public Expression Value { get; private set; }

		/// <summary>Initializes a new instance of the Calca.NotExpression class.</summary>
		///
		/// <param name="value">The value.</param>
		public NotExpression (Expression value)
		{
			// Value is never null after construction, which Equals, GetHashCode and ToCode rely on
			// when they call into it.
			if (value == null)
				throw new ArgumentNullException ("value");
			Value = value;
		}

		/// <summary>Creates a new Expression which is the logical opposite of this object.</summary>
		///
		/// <returns>An Expression.</returns>
		public override Expression Not ()
		{
			// Negating a NOT returns the inner expression itself, so double negation cancels
			// instead of nesting another NotExpression.
			return Value;
		}

		/// <summary>Determines whether the specified object is equal to the current object.</summary>
		///
		/// <param name="obj">The object to compare with the current object.</param>
		///
		/// <returns>true if the specified object  is equal to the current object; otherwise, false.</returns>
		public override bool Equals (object obj)
		{
			var other = obj as NotExpression;
			return other != null && other.Value.Equals (Value);
		}

		/// <summary>Serves as a hash function for a particular type.</summary>
		///
		/// <returns>A hash code for the current <see cref="T:System.Object"/>.</returns>
		public override int GetHashCode ()
		{
			// Uses only the inner hash, matching Equals, which compares only Value.
			return Value.GetHashCode ();
		}
		
		/// <summary>Accepts the given ExpressionVisitor.</summary>
		///
		/// <remarks>This provides dispatching from the specific expressions to the
		/// appropriate methods defined in the "visitor" interface.</remarks>
		/// <param name="visitor">The ExpressionVisitor to use.</param>
		/// <returns>Visited version.</returns>
		public override Expression Accept (ExpressionVisitor visitor)
		{
			return visitor.VisitNot (this);
		}
		/// <summary>Modify code transformation does this express bind be tighter than a not "!".</summary>
		/// <param name="e">The Expression to process.</param>
		/// <returns>true if it succeeds, false if it fails.</returns>
		static bool BindsTighterThanNot (Expression e)
		{
			// Only values and variables print without parentheses; any other operand is wrapped so
			// "!" covers all of it, e.g. "!(a + b)" rather than "!a + b".
			return e is ValueExpression || e is VariableExpression;
		}

		/// <summary>Converts to code.</summary>
		///
		/// <param name="provider">The provider.</param>
		///
		/// <returns>A string.</returns>
		public override string ToCode (ExpressionFormat provider)
		{
			var s = Value.ToCode (provider);
			if (!BindsTighterThanNot (Value)) {
				s = "(" + s + ")";
			}
			return "!" + s;
		}
	}
}
