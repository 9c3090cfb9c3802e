using System;
using System.Linq;

namespace Calca
{
	/// <summary>
	/// An expression that represents the p-norm of a vector or matrix.
	/// </summary>
	public class NormExpression : Expression
	{
		/// <summary>Gets the value.</summary>
		///
		/// <value>The value.</value>
		public Expression Value { get; private set; }

		/// <summary>Gets the ordinality of the norm, i.e.the p in the p-norm.</summary>
		///
		/// <value>The ordinality.</value>
		public int P { get; private set; }

		/// <summary>Initializes a new instance of the Calca.NormExpression class.</summary>
		///
		/// <param name="value">The value.</param>
		/// <param name="p">The p to process.</param>
		public NormExpression (Expression value, int p)
		{
			if (value == null)
				throw new ArgumentNullException ("value");
			this.Value = value;
			// A negative p is clamped to 0, so P is never negative.
			this.P = Math.Max (0, p);
		}

		/// <summary>Determines whether the specified object is equal to the current object.</summary>
		///
		/// <param name="obj">The object to compare with the current object.</param>
		///
		/// <returns>true if the specified object  is equal to the current object; otherwise, false.</returns>
		public override bool Equals (object obj)
		{
			var other = obj as NormExpression;
			// Both P and Value must match, and GetHashCode combines the same two fields.
			return other != null && other.P == P && other.Value.Equals (Value);
		}

		/// <summary>Serves as a hash function for a particular type.</summary>
		///
		/// <returns>A hash code for the current <see cref="T:System.Object"/>.</returns>
		public override int GetHashCode ()
		{
			return Value.GetHashCode () + P.GetHashCode ();
		}

		/// <summary>Accepts the given ExpressionVisitor.</summary>
		///
		/// <remarks>This provides dispatching from the specific expressions to the
		/// appropriate methods defined in the "visitor" interface.</remarks>
		/// <param name="visitor">The ExpressionVisitor to use.</param>
		/// <returns>Visited version.</returns>
		public override Expression Accept (ExpressionVisitor visitor)
		{
			return visitor.VisitNorm (this);
		}

		/// <summary>
		/// Sets Uses when the visit reaches an abs or a norm node.
		/// </summary>
		class UsesNormOrAbs : DepthFirstExpressionVisitor
		{
			public bool Uses;

			public override Expression VisitAbs (AbsExpression expr)
			{
				Uses = true;
				return expr;
			}

			public override Expression VisitNorm (NormExpression expr)
			{
				Uses = true;
				return expr;
			}
		}
		/// <summary>Modify code transformation does this expression bind tighter than an abs "||"?.</summary>
		/// <param name="e">The Expression to process.</param>
		/// <returns>true if it succeeds, false if it fails.</returns>
		static bool BindsTighterThanAbs (Expression e)
		{
			// if, let, and binary operators required, otherwise no
			if (e is IfExpression || e is LetExpression || e is BinaryExpression) {
				// If, let and binary operators are always wrapped in parentheses inside the bars.
				return false;
			}
			var v = new UsesNormOrAbs ();
			e.Accept (v);
			// A nested abs or norm would put bars next to the outer "||" and make the output
			// ambiguous, so it gets parentheses: "||(|a|)||" rather than "|||a|||".
			return !v.Uses;
		}

		/// <summary>Converts to code.</summary>
		///
		/// <param name="provider">The provider.</param>
		///
		/// <returns>A string.</returns>
		public override string ToCode (ExpressionFormat provider)
		{
			var s = Value.ToCode (provider);
			if (BindsTighterThanAbs (Value)) {
				s = "||" + s + "||";
			}
			else {
				s = "||(" + s + ")||";
			}
			// A p of 1 is left off the output, so P = 2 prints as "||v||2" while P = 1 prints as
			// just "||v||".
			if (P != 1) {
				s += P.ToString(provider.Provider);
			}
			return s;
		}
	}
}
