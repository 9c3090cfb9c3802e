/*
 * Builds and simplifies sums of expressions. AddSelf is the single insertion path: it drops zeros,
 * flattens nested sums, merges a new constant into a trailing constant, and folds terms that
 * differ only in their leading coefficient. Transform, ExpandIntPower and Factor all build fresh
 * sums through AddSelf and return MinimalExpression, so an empty sum becomes zero and a one-term
 * sum becomes that term. Comparisons against a constant move the constant terms to the other side,
 * and ToCode prints the terms with signs, adding parentheses where needed.
 */
namespace Calca;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


public class AddExpression : Expression
{
	public List<Expression> Terms { get; set; }

	public AddExpression()
	{
		Terms = new List<Expression>();
	}

	public AddExpression(Expression term) : this()
	{
		AddSelf(term);
	}

	/// <summary>
	/// Callers should use this rather than the sum itself, since AddSelf can leave zero or one
	/// term.
	/// </summary>
	public Expression MinimalExpression
	{
		get
		{
			if (Terms.Count == 0)
				return ValueExpression.Zero;
			if (Terms.Count == 1)
				return Terms[0];
			return this;
		}
	}

	public override double DoubleValue
	{
		get
		{
			var value = 0.0;

			foreach (var term in Terms) {
				// Variable terms add nothing to the value; only the remaining terms are summed.
				if (term is VariableExpression)
					continue;
				value += term.DoubleValue;
			}

			return value;
		}
	}

	/// <summary>
	/// Applies tx to each term and re-adds the results through AddSelf, so they are simplified
	/// again.
	/// </summary>
	public Expression Transform(Func<Expression, Expression> tx)
	{
		var ret = new AddExpression();

		foreach (var term in Terms) {
			var t = tx(term);
			ret.AddSelf(t);
		}

		return ret.MinimalExpression;
	}

	public override Expression Conj()
	{
		return Transform(x => x.Conj());
	}

	public override Expression Der(VariableExpression wrt)
	{
		return Transform(x => x.Der(wrt));
	}

	public override Expression Int(VariableExpression wrt)
	{
		return Transform(x => x.Int(wrt));
	}

	public override Expression Floor()
	{
		return Transform(x => x.Floor());
	}

	public override Expression Ceil()
	{
		return Transform(x => x.Ceil());
	}

	public override Expression Truncate()
	{
		return Transform(x => x.Truncate());
	}

	public override Expression Round(int decimalPlaces)
	{
		return Transform(x => x.Round(decimalPlaces));
	}

	public override Expression LessThan(Expression other)
	{
		// Example: (x + 3) < 5 starts with left = 5 and right = 0, then subtracts 3 from left and
		// adds x to right, giving x < 2.
		var otherV = other as ValueExpression;
		if (otherV != null && HasConstant) {
			Expression left = otherV;
			var right = ValueExpression.Zero as Expression;
			foreach (var term in Terms) {
				var c = term as ValueExpression;
				if (c != null)
					left -= c;
				else
					right += term;
			}
			return new BinaryExpression(right, Binop.LessThan, left);
		}
		return base.LessThan(other);
	}

	public override Expression GreaterThan(Expression other)
	{
		var otherV = other as ValueExpression;
		if (otherV != null && HasConstant) {
			Expression left = otherV;
			var right = ValueExpression.Zero as Expression;
			foreach (var term in Terms) {
				var c = term as ValueExpression;
				if (c != null)
					left -= c;
				else
					right += term;
			}
			return new BinaryExpression(right, Binop.GreaterThan, left);
		}
		return base.GreaterThan(other);
	}
	
	/// <summary>
	/// True for plain values, imaginary values, and products made only of such factors.
	/// </summary>
	static bool IsValuish(Expression e)
	{
		if (e is ValueExpression)
			return true;
		if (e is ImaginaryExpression)
			return true;
		var m = e as MultiplyExpression;
		if (m != null)
			return m.Terms.All(IsValuish);
		return false;
	}

	public override Expression Power(Expression exponent)
	{
		var exponentV = exponent as ValueExpression;
		// Only sums of valuish terms raised to an integer exponent are multiplied out; everything
		// else falls back to the base power.
		if (exponentV != null && exponentV.IsInt && Terms.All(IsValuish)) {			
			return ExpandIntPower(exponentV);
		}
		return base.Power(exponent);
	}

	Expression ExpandIntPower(ValueExpression exponentV)
	{
		//
		// (x + y + z)^n = (x + y + z)(x + y + z)...(x + y + z)^{n-1}
		//
		var intExponent = exponentV.IntValue;
		// An exponent of 1 returns the sum itself; zero or negative exponents are not expanded.
		if (intExponent <= 1)
			return intExponent == 1 ? this : base.Power(exponentV);
		var rightTerms = Terms;
		// For n of 3 or more, this recurses on n-1 and multiplies that expansion. For (a+b)^3, the
		// inner call returns the expanded (a+b)^2, and each of a and b is multiplied by each of
		// its terms.
		if (intExponent >= 3) {
			var nextExponent = exponentV.SubtractValue (ValueExpression.One);
			var rest = ExpandIntPower (nextExponent);
			var restAdd = rest as AddExpression;
			rightTerms = restAdd != null ? restAdd.Terms : new List<Expression> { rest };
		}
		var ret = new AddExpression();
		foreach (var left in Terms) {
			foreach (var right in rightTerms)
				ret.AddSelf(left * right);
		}
		return ret.MinimalExpression;
	}

	public void AddSelf(Expression term)
	{
		//
		// Skip zeros
		//
		if (term.IsZero)
			return;
		
		//
		// Constants can be combined
		//
		var termValue = term as ValueExpression;
		if (termValue != null) {
			if (Terms.Count > 0) {
				// Merging with the last term only works because non-constant terms are inserted
				// before a trailing constant.
				var last = Terms [Terms.Count - 1] as ValueExpression;
				if (last != null) {
					var newValue = last.Add (termValue);
					// Constants that cancel out remove the trailing term, so no zero is stored.
					if (newValue.IsZero) {						
						Terms.RemoveAt (Terms.Count - 1);
					}
					else {
						Terms [Terms.Count - 1] = newValue;
					}
					return;
				}
			}
			Terms.Add (term);
			return;
		}

		//
		// Add expressions should be inlined
		//
		var addTerm = term as AddExpression;
		if (addTerm != null) {
			foreach (var x in addTerm.Terms) {
				AddSelf (x);
			}
			return;
		}

		//
		// Normalize the term into a series of multiply terms to
		// look for factors that match
		//
		var normalizedTerm = NormalizeIntoMultiplyTerms (term);

		//
		// Is there a term that has the same factors that we can combine with?
		//
		for (var i = 0; i < Terms.Count; i++) {
			var existing = Terms [i];
			var existingTerms = NormalizeIntoMultiplyTerms (existing);
						
			// Example: adding 3*x when 2*x is stored normalizes both to [3, x] and [2, x]. The
			// lists match apart from the coefficient, so a new product (2+3)*x is built.
			if (ListUtils.ElementOutOfOrderEquals (normalizedTerm, existingTerms, 1)) {

				//
				// We have a match sans coefficient
				//
				// y*x + z*x = (y+z)x
				//

				//
				// Multiple out the new expression
				//
				var newMub = new MultiplyExpression ();
				for (var j = 0; j < existingTerms.Count; j++) {
					if (j == 0)
						newMub.MultiplySelf (existingTerms [0] + normalizedTerm [0]);
					else
						newMub.MultiplySelf (existingTerms [j]);
				}
					
				// The combined term is removed and re-added through AddSelf rather than replaced
				// in place, so it can merge further.
				Expression replaceExpr = newMub.MinimalExpression;

				//
				// Remove the previous expression
				//
				Terms.RemoveAt (i);

				//
				// Readd it
				//
				AddSelf (replaceExpr);

				return;
			}
		}

		//
		// Absolutely new terms (no constants) are appended
		//
		if (this.HasConstant) {
			// Inserting before the constant keeps it last, which HasConstant and the constant
			// merging depend on.
			Terms.Insert (Terms.Count - 1, term);
		}
		else {
			Terms.Add (term);
		}
	}

	/// <summary>
	/// Returns a factor list whose first element is always the coefficient. A product that already
	/// starts with a constant is returned as its own Terms list, not a copy, so callers must not
	/// modify the result.
	/// </summary>
	List<Expression> NormalizeIntoMultiplyTerms(Expression e)
	{
		//
		// Constants have no other variables and no exponent
		//
		if (e is ValueExpression) {
			return new List<Expression>{e};
		}
		//
		// Multiplies already have a variable list
		//
		var m = e as MultiplyExpression;
		if (m != null) {
			//
			// Alreay starts with a constant, so we're done
			//
			if (m.Terms [0] is ValueExpression)
				return m.Terms;

			//
			// Otherwise, make it
			//
			var normExps = new List<Expression> { ValueExpression.One };
			normExps.AddRange (m.Terms);
			return normExps;
		}

		//
		// Everything else just has an invisible 1 coefficient
		//
		return new List<Expression> { ValueExpression.One, e };
	}

	public bool HasConstant
	{
		get {
			// Only the last term is checked, which matches the ordering AddSelf keeps.
			return Terms.Count > 0 && Terms[Terms.Count-1] is ValueExpression;
		}
	}

	/// <summary>
	/// On success, left is the product of the factors shared by every term and right is the sum of
	/// what remains.
	/// </summary>
	public bool Factor(out Expression left, out Expression right)
	{
		left = right = null;

		if (Terms.Count <= 1)
			return false;

		//
		// Count the number of terms for each expression
		//
		var normalizedTerms = Terms.Select (t => NormalizeIntoMultiplyTerms (t)).ToList ();

		var allTerms = new Dictionary<Expression, int> ();
		for (var i = 0; i < normalizedTerms.Count; i++) {
			// Index 0 is the coefficient, so it is never counted as a shared factor.
			for (var j = 1; j < normalizedTerms[i].Count; j++) {
				var e = normalizedTerms[i][j];
				var existing = 0;
				// Counting uses Expression equality and hashing as dictionary keys.
				allTerms.TryGetValue (e, out existing);
				existing += 1;
				allTerms [e] = existing;
			}
		}

		//
		// Build the factored expression
		//
		var foundTerms = new HashSet<Expression> ();
		var factored = new MultiplyExpression();
		// Example: 2*x*y + 3*x gives x a count of 2, equal to the number of terms, so left = x and
		// right = 2*y + 3.
		foreach (var e in allTerms.Where (kv => kv.Value == normalizedTerms.Count).Select (kv => kv.Key)) {
			factored.MultiplySelf (e);
			foundTerms.Add (e);
		}
		// If no factor is shared, the method returns false with both outputs null.
		if (foundTerms.Count == 0)
			return false;

		left = factored.MinimalExpression;

		//
		// Build the other side of the expression
		//
		var otherSide = new AddExpression ();
		foreach (var term in normalizedTerms) {
			var m = new MultiplyExpression ();
			foreach (var x in term) {
				if (foundTerms.Contains (x))
					continue;
				m.MultiplySelf (x);
			}
			otherSide.AddSelf (m.MinimalExpression);
		}
		right = otherSide.MinimalExpression;
		return true;
	}

	public override bool Equals(object obj)
	{
		var a = obj as AddExpression;
			// Two sums compare as equal by their term lists, with order not taken into account.
			return a != null && ListUtils.ElementOutOfOrderEquals<Expression>(a.Terms, Terms, 0);
	}

	public override int GetHashCode()
	{
		return ListUtils.ElementHash<Expression>(Terms);
	}

	public override Expression Accept(ExpressionVisitor visitor)
	{
		return visitor.VisitAdd(this);
	}

	static bool BindsTighterThanAdd(Expression e)
	{	
		// Terms of these kinds are printed without parentheses; any other term gets wrapped.
		return e is VariableExpression ||
				e is NaturalNumberExpression ||
				e is ValueExpression ||
				e is XmlExpression ||
				e is FuncallExpression ||
				e is LogExpression ||
				e is MatrixExpression ||
				e is ObjectExpression ||
				e is AbsExpression ||
				e is NormExpression ||
				e is MultiplyExpression ||
				e is PowerExpression;
	}
	
	public override string ToCode(ExpressionFormat provider)
	{
		var s = new StringBuilder ();
		var first = true;

		foreach (var t in Terms) {
			var t2 = t;
			// Negative terms are negated and printed after a minus sign, so Terms [x, -3] print as
			// "x - 3" and a leading negative prints as "-x".
			if (t.IsNegative) {
				t2 = t.Negate();
				if (first)
					s.Append ("-");
				else
					s.Append (" - ");
			}
			else if (!first) {
				s.Append (" + ");
			}

			var ss = t2.ToCode(provider);
			if (!BindsTighterThanAdd (t2)) {
				ss = "(" + ss + ")";
			}

			s.Append (ss);

			first = false;
		}
		return s.ToString();
	}
}
