using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace Calca
{
	/// <summary>
	/// A list of terms multiplied together.  Constant multiplications have been collapsed, leaving a single
	/// constant as the first element of the list.
	/// </summary>
	public class MultiplyExpression : Expression
	{
		const char Space = ' ';

		/// <summary>Gets the terms.</summary>
		///
		/// <value>The terms.</value>
		public List<Expression> Terms { get; private set; }

		/// <summary>
		/// The list is used as given, not copied, so the caller must not modify or reuse it
		/// afterwards.
		/// </summary>
		MultiplyExpression (List<Expression> terms)
		{
			Terms = terms;
		}

		/// <summary>Initializes a new instance of the Calca.MultiplyExpression class.</summary>
		public MultiplyExpression ()
		{
			Terms = new List<Expression> ();
		}

		/// <summary>Initializes a new instance of the Calca.MultiplyExpression class.</summary>
		///
		/// <param name="other">The other.</param>
		public MultiplyExpression (MultiplyExpression other)
		{
			// A new list holding the same term objects, so changing the copy's list leaves the
			// original's list alone.
			Terms = new List<Expression> (other.Terms);
		}

		/// <summary>Initializes a new instance of the Calca.MultiplyExpression class.</summary>
		///
		/// <param name="term">The term.</param>
		public MultiplyExpression (Expression term)
			: this ()
		{
			// Going through MultiplySelf flattens a product argument and drops a 1, which leaves
			// the list empty.
			MultiplySelf (term);
		}

		#region Expression

		/// <summary>
		/// Creates a new Expression which is the most succinct way to write this object.
		///
		/// e.g. Multiply(1, 5, x) -> Multiply(5, x)
		/// e.g. Multiply(5, x) -> Multiply(5, x)
		/// e.g. Multiply(x) -> x
		/// e.g. Multiply(2) -> 2
		/// </summary>
		///
		/// <value>The minimal expression.</value>
		public Expression MinimalExpression {
			get
			{
				switch (Terms.Count) {
				// An empty product is 1.
				case 0: return ValueExpression.One;
				case 1: return Terms[0];
				case 2:
					var valueTerm = Terms[0] as ValueExpression;
					// A leading constant within 1e-15 of 1 is dropped only in the two-term case;
					// with three or more terms it stays.
					if (valueTerm != null && Math.Abs (valueTerm.DoubleValue - 1) < 1e-15)
						return Terms[1];
					return this;
				default:
					return this;
				}
			}
		}

		/// <summary>Gets values of the associated double.</summary>
		///
		/// <value>values of the associated double.</value>
		public override double DoubleValue {
			get {
				var r = 1.0;
				// Variable terms contribute no factor, so 5*x gives 5.
				foreach (var t in Terms) {
					var vt = t as VariableExpression;
					if (vt == null) {
						r *= t.DoubleValue;
					}
				}
				return r;
			}
		}

		/// <summary>Performs an abs operation on the expression.</summary>
		///
		/// <returns>The result of the operation.</returns>
		public override Expression Abs ()
		{
			if (HasConstant) {
				// Splits off the leading constant: -3*x*y gives abs(-3) * abs(x*y) = 3*abs(x*y).
				Expression lv=ValueExpression.One, rv=ValueExpression.One;
				for (var i = 0; i < Terms.Count; i++) {
					if (i == 0) {
						lv = Terms[i];
					} else {
						rv *= Terms[i];
					}
				}
				return lv.Abs () * rv.Abs ();
			}
			if (IsNegative) {
				return Negate ().Abs ();
			}
			return base.Abs ();
		}

		/// <summary>Norms.</summary>
		///
		/// <param name="p">The Expression to process.</param>
		///
		/// <returns>.</returns>
		public override Expression Norm (int p)
		{
			if (IsNegative) {
				return Negate ().Norm (p);
			}
			return base.Norm (p);
		}

		/// <summary>Gets a value indicating whether this object is negative.</summary>
		///
		/// <value>true if this object is negative, false if not.</value>
		public override bool IsNegative { get { return HasConstant && ((ValueExpression)Terms[0]).DoubleValue < 0; } }

		/// <summary>Negates this object.</summary>
		///
		/// <returns>An Expression.</returns>
		public override Expression Negate ()
		{
			// Works on a copy so this product is left untouched. A missing constant becomes -1 at
			// index 0, and [-1, x] negates to [1, x], which collapses to x.
			var newTerms = new List<Expression> (Terms);
			if (Terms.Count > 0 && Terms[0] is ValueExpression) {
				newTerms[0] = ((ValueExpression)Terms[0]).Negate ();
			} else {
				newTerms.Insert (0, ValueExpression.NegativeOne);
			}
			return new MultiplyExpression (newTerms).MinimalExpression;
		}

		/// <summary>Powers.</summary>
		/// <param name="exp">The Expression to process.</param>
		/// <returns>.</returns>
		public override Expression Power (Expression exp)
		{
			// (x*y)^2 -> x^2 * y^2
			if (exp is ValueExpression) {
				// Each factor is raised separately and rebuilt through MultiplySelf, so resulting
				// constants merge: (2x)^2 gives 4*x^2.
				var p = new MultiplyExpression ();
				foreach (var t in Terms) {
					p.MultiplySelf (t.Power (exp));
				}
				return p.MinimalExpression;
			}
			return base.Power (exp);
		}

		/// <summary>Logs.</summary>
		///
		/// <param name="bas">The bas.</param>
		///
		/// <returns>.</returns>
		public override Expression Log (Expression bas)
		{
			// log of a product is the sum of the logs; an empty product gives 0, matching log 1.
			var r = (Expression) ValueExpression.Zero;
			foreach (var t in Terms) {
				r += t.Log (bas);
			}
			return r;
		}

		/// <summary>Less than.</summary>
		///
		/// <param name="other">The other Expression to process.</param>
		///
		/// <returns>.</returns>
		public override Expression LessThan (Expression other) {
			Expression result = null;

			result = CompareConstants (Binop.LessThan, other);
			if (result == null) {
				result = RemoveConstantInComparison (Binop.LessThan, other);
			}
			return result ?? base.LessThan (other);
		}

		/// <summary>Less than or equal.</summary>
		///
		/// <param name="other">The other Expression to process.</param>
		///
		/// <returns>.</returns>
        public override Expression LessThanOrEqual (Expression other) {
			return CompareConstants (Binop.LessThanOrEqual, other) ?? base.LessThanOrEqual (other);
		}

		/// <summary>Greater than.</summary>
		///
		/// <param name="other">The other Expression to process.</param>
		///
		/// <returns>.</returns>
		public override Expression GreaterThan (Expression other) {
			Expression result = null;

			result = CompareConstants (Binop.GreaterThan, other);
			if (result == null) {
				result = RemoveConstantInComparison (Binop.GreaterThan, other);
			}
			return result ?? base.GreaterThan (other);
		}

		/// <summary>Greater than or equal.</summary>
		///
		/// <param name="other">The other Expression to process.</param>
		///
		/// <returns>.</returns>
        public override Expression GreaterThanOrEqual (Expression other) {
			return CompareConstants (Binop.GreaterThanOrEqual, other) ?? base.GreaterThanOrEqual (other);
		}

		/// <summary>
		/// Given a comparison between ' from + to*x ' and ' from + to*x ', pairwise compare
		/// the components for non-identity.  If the ranks of the from exprs are unequal, return
		/// null (base case, return false).  If the ranks are identical, compare them and
		/// return whatever that gives.  If we reach the end (all identical), simply compare
		/// the two constants and return whatever that gives.
		/// 
		/// This also has to handle situations such as 2x op 4: the idea is that the lists
		/// won't be of same length because a stand-in "1" for the empty one would be placed there.
		/// 
		/// The precondition is that it must appear that the authors are comparing constants,
		/// else the result is undefined.
		/// </summary>
		/// <returns>The constants.</returns>
		/// <param name="op">Op.</param>
		/// <param name="other">Object.</param>
		Expression CompareConstants (Binop op, Expression other)
		{
			var x = other as MultiplyExpression;
			if (x == null) {
				return null;
			}

			// A leading constant is skipped so only the symbolic factors must match, in the same
			// positions. A side without a constant counts as 1: 2*x < 3*x reduces to 2 < 3, and x
			// < 3*x to 1 < 3.
			int startIndex = HasConstant ? 1 : 0;
			int otherStartIndex = x.HasConstant ? 1 : 0;
			// Different numbers of symbolic factors cannot be reduced to a constant comparison.
			if (Terms.Count - startIndex != x.Terms.Count - otherStartIndex)
				return null;

			// The above actually means comparing x and y; 2x == 1x ==> 2 == 1
			while (startIndex < Terms.Count) {
				if (!Terms[startIndex].Equals (x.Terms[otherStartIndex]))
					return null;
				startIndex++;
				otherStartIndex++;
			}

			var v1 = HasConstant ? Terms[0] : ValueExpression.One;
			var v2 = x.HasConstant ? x.Terms[0] : ValueExpression.One;

	        switch (op) {
	        case Binop.LessThan:
	            return v1.LessThan (v2);
	        case Binop.LessThanOrEqual:
	            return v1.LessThanOrEqual (v2);
	        case Binop.GreaterThan:
	            return v1.GreaterThan (v2);
	        case Binop.GreaterThanOrEqual:
	            return v1.GreaterThanOrEqual (v2);
	        }
	        return null;
		}

		// x*5 = 20 -> x = 20/5
		Expression RemoveConstantInComparison (Binop op, Expression other)
		{
			var vother = other as ValueExpression;
			if (vother != null && HasConstant) {
				Expression lval = vother;
				Expression rval = ValueExpression.One;

				foreach (var t in Terms) {
					var vt = t as ValueExpression;
					if (vt != null) {
						if (vt.IsNegative) {
							// Dividing by a negative constant flips the direction, and each
							// negative constant flips it again. Only LessThan and GreaterThan
							// reach here. Example: -2*x < 6 becomes x > -3.
							op = op == Binop.LessThan ? Binop.GreaterThan : Binop.LessThan;
						}
						lval = lval / vt;
					} else {
						rval = rval * t;
					}
				}
				// The constant is moved to the other side: 5*x < 20 becomes x < 20/5, i.e. x < 4.
				return new BinaryExpression (rval, op, lval);
			}
			return null;
		}

		/// <summary>Perform an essentially arbitrary transformation on each term in this expression, returning
		/// a possibly different expression with the same number of terms.</summary>
		/// <param name="tx">A function that modifies an expression.</param>
		/// <returns>A new expression after applying the transformation function to each term of the multiplication.</returns>
		public Expression Transform (Func<Expression, Expression> tx)
		{
			// Rebuilt through MultiplySelf so transformed values merge into one constant and
			// products are flattened.
			var r = new MultiplyExpression ();
			foreach (var term in Terms) {
				r.MultiplySelf (tx (term));
			}
			return r.MinimalExpression;
		}

		/// <summary>Gets a value indicating whether this object is zero.</summary>
		///
		/// <value>true if this object is zero, false if not.</value>
        public override bool IsZero { get { return Terms.Count == 1 && Terms[0].IsZero; } }

		/// <summary>Gets a value indicating whether this object is one.</summary>
		///
		/// <value>true if this object is one, false if not.</value>
        public override bool IsOne { get { return Terms.Count == 1 && Terms[0].IsOne; } }

		/// <summary>Attempts to get a value and units from the given data.</summary>
		///
		/// <param name="value">The value.</param>
		/// <param name="units">The units.</param>
		/// <param name="strict">true to strict.</param>
		///
		/// <returns>true if it succeeds, false if it fails.</returns>
		public override bool TryGetValueAndUnits (out ValueExpression value, out Expression units, bool strict)
		{
			value = ValueExpression.One;
			units = ValueExpression.One;
			foreach (var t in Terms) {
				var vt = t as ValueExpression;
				if (vt != null) {
					// The leading constant is the value; variables, and powers of variables with
					// numeric exponents, become units. Example: 3*m*s^-1 gives value 3 and units
					// m*s^-1. With strict set, only built-in unit names are accepted, and any
					// other kind of factor fails.
					value = vt;
				} else {
					var vrt = t as VariableExpression;
					if (vrt != null) {
						if (!strict || VariableExpression.IsBuiltinUnit (vrt.Name)) {
							units = units * t;
						} else {
							return false;
						}
					} else {
						var pt = t as PowerExpression;
						if (pt != null && pt.Exponent is ValueExpression && pt.Base is VariableExpression) {
							if (!strict || VariableExpression.IsBuiltinUnit (((VariableExpression)pt.Base).Name)) {
								units = units * t;
							} else {
								return false;
							}
						} else {
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Compute the floor of the result of this computation.
		/// x -> floor(x)
		/// x*pi -> floor(x)*pi
		/// pi -> floor(pi)   -- this method is unimplementable in the base class
		/// </summary>
		///
		/// <returns>An Expression.</returns>
		public override Expression Floor ()
		{
			ValueExpression value;
			Expression units;

			// Only the numeric part is rounded and the units are kept: 2.7*m gives 2*m. Products
			// with non-unit factors fall back to the base.
			if (TryGetValueAndUnits (out value, out units, true)) {
				return value.Floor () * units;
			}
			return base.Floor ();
		}

		/// <summary>
		/// Compute the ceiling of the result of this computation.
		/// x -> ceiling(x)
		/// x*pi -> ceiling(x)*pi
		/// pi -> ceiling(pi)   -- this method is unimplementable in the base class
		/// </summary>
		///
		/// <returns>An Expression.</returns>
		public override Expression Ceil ()
		{
			ValueExpression value;
			Expression units;

			if (TryGetValueAndUnits (out value, out units, true)) {
				return value.Ceil () * units;
			}
			return base.Ceil ();
		}

		/// <summary>
		/// Compute the truncation of the result of this computation.
		/// x -> truncate(x)
		/// x*pi -> truncate(x)*pi
		/// pi -> truncate(pi)   -- this method is unimplementable in the base class
		/// </summary>
		///
		/// <returns>An Expression.</returns>
		public override Expression Truncate ()
		{
			ValueExpression value;
			Expression units;

			if (TryGetValueAndUnits (out value, out units, true)) {
				return value.Truncate () * units;
			}
			return base.Truncate ();
		}

		/// <summary>
		/// Compute the rounding of the result of this computation.
		/// x -> round(x)
		/// x*pi -> round(x)*pi
		/// pi -> round(pi)   -- this method is unimplementable in the base class
		/// </summary>
		/// <param name="decimalPlaces">Decimal places.</param>
		/// <returns>An Expression.</returns>
		public override Expression Round (int decimalPlaces)
		{
			ValueExpression value;
			Expression units;

			if (TryGetValueAndUnits (out value, out units, true)) {
				return value.Round (decimalPlaces) * units;
			}
			return base.Round (decimalPlaces);
		}

		/// <summary>Return the symbolic derivative of the expression with respect to the given variable.
		/// This assumes the value varies with "v", e.g. if you're solving movement
		/// d(5t)/dt -> 5
		/// d(5Kt)/dt -> 5K
		/// d(4)/dx -> 0
		/// d(2x)/dx -> 2</summary>
		/// <param name="wrt">The variable of differentiation.</param>
		/// <returns>The derivative with respect to "wrt" or 0 if the expression does not depend on wrt.</returns>
		public override Expression Der (VariableExpression wrt)
		{
			var r = (Expression) ValueExpression.Zero;
			for (int i = 0; i < Terms.Count; i++) {
				Expression product = ValueExpression.One;
				// Product rule: the sum over i of the derivative of term i times all other terms.
				// Example: d(5*x)/dx = 0*x + 5*1 = 5.
				var p_i = Terms[i].Der (wrt);
				for (int j = 0; j < Terms.Count; j++) {
					if (i == j) {
						product *= p_i;
					} else {
						product *= Terms[j];
					}
				}
				r += product;
			}
			return r;
		}

		/// <summary>Return the symbolic integral of the expression with respect to the given variable.
		/// Factors that do not depend on the variable are pulled out of the integral.</summary>
		/// <param name="wrt">The variable of integration.</param>
		/// <returns>The integral with respect to "wrt".</returns>
		public override Expression Int (VariableExpression wrt)
		{
			var coef = (Expression) ValueExpression.One;
			var found = false;
			var rest = (Expression) ValueExpression.One;
			foreach (var t in Terms) {
				if (t is ValueExpression) {
					coef *= t;
					found = true;
				} else if (t is VariableExpression) {
					if (((VariableExpression)t).Name == wrt.Name) {
						rest *= t;
					} else {
						coef *= t;
						found = true;
					}
				} else {
					rest *= t;
				}
			}
			// Without a pulled-out factor, rest holds the same factors as this product, so
			// integrating it here would not make progress. Example: 3*x wrt x gives 3 * Int(x).
			if (found) {
				return coef * rest.Int (wrt);
			}
			return base.Int (wrt);
		}
		
		/// <summary>Conjugates the expression by distributing the operation over terms
		/// and changing i -> -i.</summary>
		public override Expression Conj ()
		{
			var r = (Expression)this;
			// Each imaginary factor flips the sign once, so two of them cancel: 3*i gives -3*i.
			foreach (var t in Terms) {
				if (t is ImaginaryExpression) {
					r = r.Negate ();
				}
			}
			return r;
		}

		#endregion

		/// <summary>Multiplies the self by the given term E.g. if this object
		/// contains the set of terms (1, x, y) and term z, this method will make
		/// this object contain the terms (1, x, y, z).</summary>
		///
		/// <param name="term">The term.</param>
		public void MultiplySelf (Expression term)
		{
			// x*(2 + 3) -> 2x + 3x
			if (IsZero) {
				return;
			}
			if (term.IsOne) {
				return;
			}
			if (term.IsZero) {
				Terms.Clear ();
				Terms.Add (ValueExpression.Zero);
				return;
			}

			var termV = term as ValueExpression;
			if (termV != null) {
				MultiplySelfByValue (termV);
				return;
			}
			var termM = term as MultiplyExpression;
			if (termM != null) {
				// Nested products are flattened factor by factor so their constants merge into
				// ours rather than sitting inside as one term.
				foreach (var t in termM.Terms) {
					MultiplySelf (t);
				}
				return;
			}

			Expression termB, termP;
			BreakTerm (term, out termB, out termP);
			if (PowerExpression.CanCombineExponent (termP)) {
				for (int i = 0; i < Terms.Count; i++) {
					var t = Terms[i];
					Expression tbas, texp;
					BreakTerm (t, out tbas, out texp);
					// Only the first matching factor is merged, so x*x^2 becomes x^3 in place. If
					// the combined power reduces to a value (x^-1 * x gives a value), it leaves
					// the list and joins the leading constant so the constant stays at index 0.
					if (PowerExpression.CanCombineExponent (texp) && termB.Equals (tbas)) {
						var r = tbas.Power (texp + termP);
						var rVal = r as ValueExpression;
						if (rVal != null) {
							Terms.RemoveAt (i);
							MultiplySelfByValue (rVal);
						} else {
							Terms[i] = r;
						}
						return;
					}
				}
			}

			var termA = term as AddExpression;
			// Distribute only when every existing factor is a simple variable, value or power of
			// one. 2*x*(a+b) becomes the single term 2*x*a + 2*x*b.
			if (termA != null && Terms.Count > 0 &&
				Terms.All (t => ShouldDistribute (t))) {
				var r = DistributeLeft (this, termA);
				Terms.Clear ();
				Terms.Add (r);
				return;
			}

			{
				// Expand right away (i.e. (A)*(B+C) -> (AB+AC))
				var hasConst = HasConstant;
				// Index of the first non-constant term: 1 when a constant leads, otherwise 0.
				var constIndex = hasConst ? 1 : 0;
				var nonConstCount = Terms.Count - constIndex;
				var termBin = nonConstCount > 0 ? Terms[constIndex] as AddExpression : null;

				// The list is exactly [constant?, sum] and the new factor is simple, so it goes
				// into the sum: 2*(a+b)*x becomes 2*(a*x + b*x).
				if (termBin != null && nonConstCount == 1 && ShouldDistribute (term)) {
					var r = DistributeRight (termBin, term);
					// A sum that collapses to a number is folded into the leading constant,
					// keeping at most one value at index 0.
					if (r is ValueExpression) {
						if (hasConst) {
							Terms[0] = Terms[0] * r;
							Terms.RemoveAt (constIndex);
						} else {
							Terms[constIndex] = r;
						}
					} else {
						Terms[constIndex] = r;
					}
					return;
				}
			}

			Terms.Add (term);
		}

		/// <summary>Multiply out all additions within this expression. E.g. (2+3)*(x+y) becomes
		/// 2x + 2y + 3x + 3y.</summary>
		///
		/// <returns>An Expression.</returns>
		public override Expression Expand ()
		{
			// e.g. multiply(2, add(3, x), y)
			Expression result = ValueExpression.One;
			foreach (var t in Terms) {
				// Starts from 1 and folds terms in left to right. Two sums multiply every pair:
				// (2+3)*(x+y) gives 2x + 2y + 3x + 3y.
				var resultA = result as AddExpression;
				var tA = t as AddExpression;
				if (resultA == null && tA == null) {
					result = result*t; // Just multiply them (e.g. 2x)
				}
				else if (resultA == null && tA != null) {
					result = DistributeLeft (result, tA);
				}
				else if (resultA != null && tA == null) {
					result = DistributeRight (resultA, t);
				}
				else {
					// Both are add
					result = ValueExpression.Zero;
					foreach (var ra in resultA.Terms) {
						foreach (var ta in tA.Terms) {
							result += ra * ta;
						}
					}
				}
			}
			return result;
		}

		static Expression DistributeLeft (Expression term, AddExpression add)
		{
			var newAdd = new AddExpression ();
			foreach (var t in add.Terms) {
				// The term is built through MultiplySelf, so each addend is merged with it the
				// same way a product would merge it.
				var m = new MultiplyExpression (term);
				m.MultiplySelf (t);
				newAdd.AddSelf (m.MinimalExpression);
			}
			return newAdd.MinimalExpression;
		}
		static Expression DistributeRight (AddExpression add, Expression term)
		{
			var newAdd = new AddExpression ();
			foreach (var t in add.Terms) {
				newAdd.AddSelf (t * term);
			}
			return newAdd.MinimalExpression;
		}

		/// <summary>Assuming that termV is a value, this method will multiple this instance
		/// by the value correctly.</summary>
		///
		/// <param name="termV">The term v.</param>
		void MultiplySelfByValue (ValueExpression termV)
		{
			// Keeps the invariant that the only constant is the first term, e.g. 3 times [2, x]
			// gives [6, x].
			if (Terms.Count > 0 && Terms[0] is ValueExpression) {
				var oldValue = Terms[0] as ValueExpression;
				Terms[0] = oldValue.Multiply(termV);
			} else {
				Terms.Insert (0, termV);
			}
		}

		/// <summary>Gets a value indicating whether this instance has constant.</summary>
		///
		/// <value>true if this instance has constant, false if not.</value>
		public bool HasConstant {
			get {
				return Terms.Count > 0 && Terms[0] is ValueExpression;
			}
		}

		/// <summary>Gets the constant.</summary>
		///
		/// <value>The constant.</value>
		public ValueExpression Constant {
			get {
				return Terms.Count > 0 ? Terms[0] as ValueExpression : null;
			}
		}

		void BreakTerm (Expression term, out Expression bas, out Expression exp)
		{
			// A non-power counts as base^1 so x and x^2 can combine into one power.
			var pTerm = term as PowerExpression;
			if (pTerm != null) {
				bas = pTerm.Base;
				exp = pTerm.Exponent;
			} else {
				bas = term;
				exp = ValueExpression.One;
			}
		}

		#region Equals and GetHashCode implementation

		/// <summary>Determines whether the specified object is equal to the current object.</summary>
		///
		/// <param name="obj">The object to compare with the current object.</param>
		///
		/// <returns>true if the specified object  is equal to the current object; otherwise, false.</returns>
		public override bool Equals (object obj)
		{
			var other = obj as MultiplyExpression;
			// Term order is ignored, so x*2 equals 2*x.
			return other != null && ListUtils.ElementOutOfOrderEquals (other.Terms, Terms, 0);
		}

		/// <summary>Serves as a hash function for a particular type.</summary>
		///
		/// <returns>A hash code for the current <see cref="T:System.Object"/>.</returns>
		public override int GetHashCode ()
		{
			// Equal products must hash alike, so this hash must not depend on term order while
			// Equals ignores it.
			return Terms.ElementHash ();
		}

		/// <summary>Accepts the given ExpressionVisitor.</summary>
		///
		/// <remarks>This provides dispatching from the specific expressions to the
		/// appropriate methods defined in the "visitor" interface.</remarks>
		/// <param name="visitor">The ExpressionVisitor to use.</param>
		/// <returns>Visited version.</returns>
		public override Expression Accept (ExpressionVisitor visitor)
		{
			return visitor.VisitMultiply (this);
		}

		#endregion

		/// <summary>Modify code transformation does this expression bind tighter than a multiplication *.</summary>
		/// <param name="e">The Expression to process.</param>
		/// <returns>true if it succeeds, false if it fails.</returns>
		static bool BindsTighterThanMultiply (Expression e)
		{
			// Terms not listed here get parentheses when printed inside a product.
			return e is VariableExpression ||
					e is ValueExpression ||
					e is XmlExpression ||
					e is FuncallExpression ||
					e is LogExpression ||
					e is NaturalNumberExpression ||
					e is MatrixExpression ||
					e is ObjectExpression ||
					e is AbsExpression ||
					e is PowerExpression;
		}

		/// <summary>Determines whether the term is simple enough to be distributed over an addition.</summary>
		/// <param name="e">The Expression to process.</param>
		/// <returns>true if it succeeds, false if it fails.</returns>
		static bool ShouldDistribute (Expression e)
		{
			if (e is VariableExpression || e is ValueExpression) {
				return true;
			}
			var ePow = e as PowerExpression;
			// Powers qualify only with a numeric exponent and a simple base: x^2 and (x^2)^3
			// distribute, x^y does not.
			if (ePow != null && ShouldDistribute (ePow.Base) && ePow.Exponent is ValueExpression) {
				return true;
			}
			return false;
		}

		/// <summary>Make a numerator and denominator of this expression.</summary>
		/// <param name="num">Output corresponding to numerator.</param>
		/// <param name="denom">Output corresponding to denominator.</param>
		/// <returns>true if this expression should be displayed in numerator / denominator form.</returns>
		bool MakeNumDenom (out Expression num, out Expression denom)
		{
			num = ValueExpression.One;
			denom = ValueExpression.One;
			var hadDenom = false;
			foreach (var term in Terms) {
				var pt = term as PowerExpression;
				// Negative exponents go to the denominator with the sign removed: 3*x*y^-2 prints
				// as 3*x/y^2.
				if (pt != null && pt.Exponent.IsNegative) {
					denom = denom * pt.Base.Power (pt.Exponent.Negate ());
					hadDenom = true;
				} else {
					num = num * term;
				}
			}
			return hadDenom;
		}

		/// <summary>Converts to code.</summary>
		///
		/// <param name="provider">The provider.</param>
		///
		/// <returns>A string.</returns>
		public override string ToCode (ExpressionFormat provider)
		{
			Expression num, denom;
			if (MakeNumDenom (out num, out denom)) {
				var s = num.ToCode (provider);
				// Anything that is not a product and binds looser than * is wrapped so the
				// division applies to all of it.
				if (!(num is MultiplyExpression) && !BindsTighterThanMultiply (num)) {
					s = "(" + s + ")";
				}
				var ds = denom.ToCode (provider);
				if (!BindsTighterThanMultiply (denom) || ds == "in") { // Hack... otherwise, 1/1 inches would become 1/inch3, for reasons unknown
					ds = "(" + ds + ")";
				}
				return s + "/" + ds;
			}
			return ToSimpleString (provider);
		}

		static bool IsFrontCurrency (Expression e)
		{
			var v = e as VariableExpression;
			// These symbols print before the amount rather than after it.
			return v != null && (v.Name == "$" || v.Name == "£" || v.Name == "¥" || v.Name == "₹");
		}

		static bool IsNumber (Expression e)
		{
			var v = e as ValueExpression;
			if (v != null) {
				var d = v.DoubleValue;
				// NaN and infinities are excluded so they never get currency or juxtaposed
				// formatting.
				return !(double.IsNaN (d) || double.IsInfinity (d));
			}
			return false;
		}

		string ToSimpleString (ExpressionFormat provider) {
			// Currency code
			var currencyTerm = Terms.Count > 1 ? Terms[1] : null;
			VariableExpression currencyExpr;
			// Where a symbol is listed for the second factor's name, that symbol is shown in its
			// place, but only after a numeric constant.
			if (currencyTerm is VariableExpression && IsNumber (Terms[0]) && CurrencyData.CurrencySymbols.TryGetValue (((VariableExpression)currencyTerm).Name, out currencyExpr)) {
				currencyTerm = currencyExpr;
			}
			if (Terms.Count == 2 && IsNumber (Terms[0]) && IsFrontCurrency (currencyTerm)) {
				// Grouping is forced for money and then restored. The minus goes before the
				// symbol: -5 times $ prints as -$5.
				var oldGroup = provider.NumberGrouped;
				provider.NumberGrouped = true;
				var currencyName = ((VariableExpression)currencyTerm).Name;
				var result = Terms[0].IsNegative
					? "-" + currencyName + Terms[0].Negate ().ToCode (provider)
					: currencyName + Terms[0].ToCode (provider);
				provider.NumberGrouped = oldGroup;
				return result;
			}

			var sb = new StringBuilder ();
			string sep = "";
			int i = 0;
			var hadFirst = false;
			foreach (var tt in Terms) {
				var t = tt;
				// Position 1 prints the currency substitute when there is one.
				if (i == 1) {
					t = currencyTerm;
				}
				if (t.IsOne) {
					i++;
					hadFirst = true;
				} else if (i == 0 && Terms[i].Equals (ValueExpression.NegativeOne)) {
					sb.Append ("-");
					i++;
					hadFirst = true;
				} else {
					var ts = t.ToCode (provider);
					if (ts == "1") {
						i++;
						hadFirst = true;
					} else {
						if (!BindsTighterThanMultiply (t) || ts == "in") { // Hack... otherwise, 1/1 inches would become 1/inch3, for reasons unknown
							ts = "(" + ts + ")";
						}
						// The second item may sit next to a finite base-10 number without a *. A
						// space goes in unless it is a single i, j, k or non-ASCII character, or a
						// leading 1 or -1 was skipped. Example: 2*i prints 2i and 2*m prints 2 m.
						if (i == 1 && IsNumber (Terms[0]) && ((ValueExpression)Terms[0]).Radix == 10 && !((ValueExpression)Terms[0]).IsInfinity && CanBeNextToANumber (t, ts)) {
							if (ts.Length != 1 || (ts[0] != 'i' && ts[0] != 'j' && ts[0] != 'k' && ts[0] != '\u00B0' && ts[0] < 127)) {
								if (!hadFirst) {
									sb.Append(Space);
								}
							}
							sb.Append (ts);
						} else {
							sb.Append (sep);
							sb.Append (ts);
						}
						sep = "*";
						i++;
					}
				}
			}
			var codeString = sb.ToString ();
			if (codeString.Length > 0) {
				return codeString;
			}
			// Everything was skipped as 1, so the product prints as 1.
			return "1";
		}

		/// <summary>Determines whether this expression can be next to a number without needing to be separated by a *.
		/// For example, 2x binds tighter than *, but 2cos(x) does not and should be converted to 2*cos(x) for code display.</summary>
		/// <param name="t">The Expression to process.</param>
		/// <param name="ts">The untransformed code for the original expression.</param>
		/// <returns>true if it succeeds, false if it fails.</returns>
		static bool CanBeNextToANumber (Expression t, string ts)
		{
			if (t is VariableExpression) {
				return true;
			}
			var pt = t as PowerExpression;
			if (pt != null) {
				// Powers of variables or natural numbers can follow a number directly; anything
				// else needs its code to start with a parenthesis.
				return pt.Base is VariableExpression || pt.Base is NaturalNumberExpression;
			}
			return ts[0] == '('; // Binds very tight (eg unary op, parens)
		}
	}
}
