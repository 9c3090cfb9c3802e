/*
 * Represents named symbols such as variables, units and currency signs, with shared instances for
 * common units and the constant E. A variable splits into value 1 with itself as units.
 * Derivative, integral, log and equality rules all compare symbols by name. ArgumentExpression is
 * a separate kind with its own equality and visitor entry.
 */
using System;
using System.Numerics;
using Praeclarum.Text;
using Calca.Internals;

namespace Calca
{
	public class VariableExpression : Expression
	{
		public readonly static Expression E = new NaturalNumberExpression();

		public readonly static VariableExpression Percent = new VariableExpression ("%");
		public readonly static VariableExpression Dollar = new VariableExpression ("$");
		public readonly static VariableExpression Cent = new VariableExpression ("¢");
		public readonly static VariableExpression Gbp = new VariableExpression ("£");
		public readonly static VariableExpression Euro = new VariableExpression ("€");
		public readonly static VariableExpression Yen = new VariableExpression ("¥");
		public readonly static VariableExpression Rupee = new VariableExpression ("₹");
		public readonly static VariableExpression Ruble = new VariableExpression ("rub");
		public readonly static VariableExpression Real = new VariableExpression ("brl");
		public readonly static VariableExpression Rad = new VariableExpression ("rad");

		public readonly static VariableExpression Hours = new VariableExpression ("hr");
		public readonly static VariableExpression Minutes = new VariableExpression ("mins");
		public readonly static VariableExpression Seconds = new VariableExpression ("s");

		public string Name { get; private set; }
		public int Location { get; private set; }

		/// <summary>
		/// Blank names are rejected, so Name is never blank and GetHashCode can rely on it.
		/// </summary>
		public VariableExpression (string name, int location = -1)
		{
			if (Praeclarum.StringHelper.IsBlank (name)) {
				throw new ArgumentNullException ("name");
			}
			Name = name;
			Location = location;
		}
		/// <summary>
		/// Non-strict splitting treats any variable as a unit, so x becomes value 1 with units x.
		/// Strict mode accepts only names that IsBuiltinUnit recognizes.
		/// </summary>
		public override bool TryGetValueAndUnits (out ValueExpression value, out Expression units, bool strict)
		{
			if (strict && !IsBuiltinUnit (Name)) {
				value = null;
				units = null;
				return false;
			} else {
				value = ValueExpression.One;
				units = this;
				return true;
			}
		}
		public override double DoubleValue {
			get {
				return 1.0;
			}
		}
		public override Expression Power (Expression exponent)
		{
			// Only the shared E instance turns a power into an exponential; every other symbol
			// falls back to the generic power.
			if (E == this) {
				return exponent.Exp ();
			}
			return base.Power (exponent);
		}
		public override Expression Der (VariableExpression wrt)
		{
			if (Name == wrt.Name) {
				return ValueExpression.One;
			}
			return ValueExpression.Zero;
		}
		public override Expression Int (VariableExpression wrt)
		{
			if (Name == wrt.Name) {
				// Integrating x with respect to x gives x*x/2. Any other variable is treated as a
				// constant, so y gives y*x.
				return IntExpression.WithConstant (this * this / ValueExpression.Two);
			}
			return IntExpression.WithConstant (this * wrt);
		}
		public override Expression Log (Expression bas)
		{
			var variableBase = bas as VariableExpression;
			// The log of a symbol in its own base is 1, as in log of x base x.
			if (variableBase != null && variableBase.Name == Name) {
				return ValueExpression.One;
			}
			if (bas is ValueExpression && E == this) {
				return E.Log (bas);
			}
			return base.Log (bas);
		}
		public virtual VariableExpression ToSymbol ()
		{
			return new VariableExpression (Name, Location);
		}
		/// <summary>
		/// The runtime types must match exactly, so a plain variable never equals an
		/// ArgumentExpression of the same name.
		/// </summary>
		public override bool Equals (object obj)
		{
			var variable = obj as VariableExpression;
			return variable != null && variable.Name == Name && GetType ().Equals (obj.GetType ());
		}
		public override int GetHashCode ()
		{
			return Name.GetHashCode ();
		}
		public override Expression EqualTo (Expression other)
		{
			// Two variables compare to a definite True or False. Anything else stays as a symbolic
			// equation.
			if (other is VariableExpression) {
				if (Equals (other)) {
					return ValueExpression.True;
				}
				else {
					return ValueExpression.False;
				}
			}
			return new BinaryExpression (this, Binop.EqualTo, other);
		}
		public override Expression NotEqualTo (Expression other)
		{
			if (other is VariableExpression) {
				if (Equals (other)) {
					return ValueExpression.False;
				}
				else {
					return ValueExpression.True;
				}
			}
			return new BinaryExpression (this, Binop.NotEqualTo, other);
		}
		public override Expression Accept (ExpressionVisitor visitor)
		{
			return visitor.VisitVariable (this);
		}
		public override string ToCode (ExpressionFormat provider)
		{
			return Name;
		}

		/// <summary>
		/// An identifier must start with a letter or underscore. Later characters may be letters,
		/// digits, underscores or spaces, so "total cost" passes but "2x" fails.
		/// </summary>
		public static bool IdentifierIsValid (string ident)
		{
			int len = ident.Length;
			if (len == 0) {
				return false;
			}
			if (ident[0] != '_' && !char.IsLetter (ident[0])) {
				return false;
			}
			for (int i = 0; i < len; i++) {
				if (!char.IsLetterOrDigit (ident[i]) && ident[i] != '_' && ident[i] != ' ') {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns false until MathText.UnitIndex exists. If the full name is not found, one
		/// leading magnitude prefix is stripped and the rest is retried recursively.
		/// </summary>
		public static bool IsBuiltinUnit (string name)
		{
			if (MathText.UnitIndex == null) {
				return false;
			}
			var r = MathText.UnitIndex.ContainsKey (name);
			if (!r && name.Length > 1 && name.IndexOfAny (ValueExpression.MagnitudePrefixes) == 0) {
				r = IsBuiltinUnit (name.Substring (1));
			}
			return r;
		}
	}

	public class ArgumentExpression : VariableExpression
	{
		public ArgumentExpression (string name, int location = -1)
			: base (name, location)
		{
		}
		/// <summary>
		/// Matches any ArgumentExpression with the same name. The +1 in GetHashCode keeps its hash
		/// apart from a plain variable with that name.
		/// </summary>
		public override bool Equals (object obj)
		{
			var e = obj as ArgumentExpression;
			return e != null && e.Name == Name;
		}
		public override int GetHashCode ()
		{
			return Name.GetHashCode () + 1;
		}
		public override Expression Accept (ExpressionVisitor visitor)
		{
			// Dispatches to VisitArgument instead of VisitVariable, so visitors can handle
			// arguments apart from ordinary variables.
			return visitor.VisitArgument (this);
		}
	}
}
