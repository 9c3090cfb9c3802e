using System;
using System.Collections.Generic;
using System.Linq;

namespace Calca
{
	/// <summary>
	/// An expression that represents another code object.
	/// </summary>
	public class ObjectExpression : Expression
	{

		/// <summary>
		/// One instance shared by every user, and its Members dictionary is mutable, so anything
		/// added to it is seen everywhere Empty is used.
		/// </summary>
		static public readonly ObjectExpression Empty = new ObjectExpression();

		/// <summary>Gets the members.</summary>
		///
		/// <value>The members.</value>
		public Dictionary<string, Expression> Members { get; private set; }

		/// <summary>Initializes a new instance of the Calca.ObjectExpression class.</summary>
		///
		/// <param name="members">The members.</param>
		public ObjectExpression (IDictionary<string, Expression> members)
		{
			// Copies the entries so later changes to the caller's dictionary do not reach this
			// expression; a null argument throws from the Dictionary constructor.
			this.Members = new Dictionary<string, Expression> (members);
		}
		
		/// <summary>Initializes a new instance of the Calca.ObjectExpression class.</summary>
		/// <remarks>This is called from child classes that wish to be an empty ObjectExpression until
		/// they fill in fields.</remarks>
		protected ObjectExpression ()
		{
			this.Members = new Dictionary<string, Expression> ();
		}

		/// <summary>Determines whether the specified object is equal to the current object.</summary>
		///
		/// <param name="obj">The object to compare with the current object.</param>
		///
		/// <returns>true if the specified object  is equal to the current object; otherwise, false.</returns>
		public override bool Equals (object obj)
		{
			var other = obj as ObjectExpression;
			// Equal counts plus every key of this object being found in the other means the key
			// sets match, so one pass in one direction is enough.
			if (other == null || Members.Count != other.Members.Count)
				return false;
			foreach (var entry in Members) {
				Expression value;
				if (!other.Members.TryGetValue (entry.Key, out value))
					return false;
				if (!value.Equals (entry.Value))
					return false;
			}
			return true;
		}

		/// <summary>Serves as a hash function for a particular type.</summary>
		///
		/// <returns>A hash code for the current <see cref="T:System.Object"/>.</returns>
		public override int GetHashCode ()
		{
			// A plain sum of entry hashes does not depend on enumeration order, which matches the
			// order-insensitive Equals.
			var ret = 111;
			foreach (var kvp in Members) {
				ret += kvp.Key.GetHashCode () + kvp.Value.GetHashCode ();
			}
			return ret;
		}
		/// <summary>Accepts the given ExpressionVisitor.</summary>
		///
		/// <remarks>This provides dispatching from the specific expressions to the
		/// appropriate methods defined in the "visitor" interface.</remarks>
		/// <param name="visitor">The ExpressionVisitor to use.</param>
		/// <returns>Visited version.</returns>
		public override Expression Accept (ExpressionVisitor visitor)
		{
			return visitor.VisitObject (this);
		}

		/// <summary>
		/// Index the specified indices.
		/// </summary>
		/// <param name="indices">Indices.</param>
		public override Expression Index (params Expression[] indices)
		{
			// Only the first index is used, and only a string or a variable name selects a member;
			// other index kinds go to the base behaviour.
			if (indices.Length > 0) {
				var i = indices[0];
				var si = i as StringExpression;
				string key = null;
				if (si != null) {
					key = si.Text;
				}
				else {
					var vi = i as VariableExpression;
					if (vi != null) {
						key = vi.Name;
					}
				}
				if (key != null) {
					Expression r;
					if (Members.TryGetValue (key, out r)) {
						return r;
					}
					// A missing member reads as zero rather than failing, e.g. {a: 1}["b"] gives
					// 0.
					return ValueExpression.Zero;
				}
			}
			return base.Index(indices);
		}

		/// <summary>
		/// Length this instance.
		/// </summary>
		public override Expression Length ()
		{
			return ValueExpression.GetInt (Members.Count);
		}

		/// <summary>Adds the given term to this Expression and returns the sum.</summary>
		///
		/// <param name="right">The other Expression to process.</param>
		///
		/// <returns>An Expression.</returns>
		public override Expression Add (Expression right)
		{
			// Keys in both objects are added together and keys in only one are copied, e.g. {a: 1,
			// b: 2} + {b: 3, c: 4} gives {a: 1, b: 5, c: 4}.
			var ov = right as ObjectExpression;
			if (ov != null) {
				// Get key names
				var ret = new ObjectExpression ();
				foreach (var kvp in Members) {
					Expression rve;
					if (ov.Members.TryGetValue (kvp.Key, out rve)) {
						ret.Members.Add (kvp.Key, kvp.Value + rve);
					}
					else {
						ret.Members.Add (kvp.Key, kvp.Value);
					}
				}
				foreach (var kvp in ov.Members) {
					if (!Members.ContainsKey (kvp.Key)) {
						ret.Members.Add (kvp.Key, kvp.Value);
					}
				}
				return ret;
			}
			return base.Add (right);
		}
		/// <summary>Bitwise OR with the given Expression.</summary>
		///
		/// <param name="right">The Expression to process.</param>
		///
		/// <returns>An Expression.</returns>
		public override Expression BinaryOr (Expression right)
		{
			// Union where this object wins on shared keys, e.g. {a: 1} | {a: 2, b: 3} gives {a: 1,
			// b: 3}.
			var ov = right as ObjectExpression;
			if (ov != null) {
				var ret = new ObjectExpression ();
				foreach (var kvp in Members) {
					ret.Members.Add (kvp.Key, kvp.Value);
				}
				foreach (var kvp in ov.Members) {
					if (!Members.ContainsKey (kvp.Key)) {
						ret.Members.Add (kvp.Key, kvp.Value);
					}
				}
				return ret;
			}
			return base.BinaryOr (right);
		}

		/// <summary>Negates this object.</summary>
		///
		/// <returns>An Expression.</returns>
		public override Expression Negate ()
		{
			var ret = new ObjectExpression ();
			foreach (var kvp in Members) {
				ret.Members.Add (kvp.Key, kvp.Value.Negate ());
			}
			return ret;
		}

		/// <summary>Multiplies the given Expression by this object.</summary>
		///
		/// <param name="right">The Expression to process.</param>
		///
		/// <returns>An Expression.</returns>
		public override Expression Multiply (Expression right)
		{
			var ov = right as ObjectExpression;
			if (ov != null) {
				// Keys present in only one object are dropped, e.g. {a: 2, b: 3} * {b: 4, c: 5}
				// gives {b: 12}.
				return MultiplyByObject (ov); // Element-wise mult only
			}
			var rv = right as ValueExpression;
			if (rv != null) {
				// With true each member is computed as rv * member, with the value on the left.
				return MultiplyElements (rv, true); // Multiplication
			}
			return base.Multiply (right);
		}
		/// <summary>Multiply this instance by another object.
        /// For Objects, multiplication is element-wise only on elements in both</summary>
		/// <param name="o">The object to process.</param>
		/// <returns>A new object.</returns>
		Expression MultiplyByObject (ObjectExpression o)
		{
			var ret = new ObjectExpression ();
			// Multiplies elementwise
			foreach (var kvp in Members) {
				Expression rve;
				if (o.Members.TryGetValue (kvp.Key, out rve)) {
					ret.Members.Add (kvp.Key, kvp.Value * rve);
				}
			}
			return ret;
		}

		/// <summary>
		/// Multiplies each member of the object by a value
		/// </summary>
		/// <param name="v">Value to multiply elements by</param>
		/// <param name="left">If <c>true</c> then this is the left operand, else right operand</param>
		public Expression MultiplyElements (Expression v, bool left)
		{
			var result = new ObjectExpression ();
			foreach (var kvp in Members) {
				// Operand order is kept as requested, since member multiplication is not assumed
				// to be commutative.
				result.Members.Add (kvp.Key, left ? v*kvp.Value : kvp.Value*v);
			}
			return result;
		}

		/// <summary>Converts to code.</summary>
		///
		/// <param name="provider">The provider.</param>
		///
		/// <returns>A string.</returns>
		public override string ToCode (ExpressionFormat provider)
		{
			var s = new System.Text.StringBuilder ();
			s.Append ("{");
			var sep = "";
            // Sort here so that documents are prettier and order doesn't exist
            //   'randomly' depending on how we build it!
            // Keys is a dictionary, so there's no inherent ordering so we must do our own
			var ordered_keys = Members.Keys.OrderBy (x => x);
 			foreach (var key in ordered_keys) {
				// Keys that are not valid identifiers are written in string form so the key text
				// is kept intact.
				var sk = VariableExpression.IdentifierIsValid (key) ? key : StringExpression.GetCode (key);
				var vs = Members[key].ToCode (provider);
				s.Append (sep);
				s.Append(sk);
				s.Append (": ");
				s.Append (vs);
				sep = ", ";
			}
			s.Append ("}");
			return s.ToString ();
		}
	}
}
