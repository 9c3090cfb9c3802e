/*
 * Defines the abstract base of an expression tree, a source-linked action record, and number
 * formatting for rendering. Tree queries each create a fresh visitor, run it through Accept and
 * then read the state that visitor built up, so no visitor is shared between calls. The default
 * algebraic methods either build a generic node, fold an easy case straight to a constant, or wrap
 * the operands in a call to an internal function; the operator overloads route to these virtual
 * methods. ExpressionFormat turns numbers into text using a precision, grouping, radix prefixes
 * and format strings cached in static arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calca
{
	public abstract class Expression
	{
		/// <summary>
		/// Accept returns an Expression so that transforming visitors can hand back a rebuilt tree;
		/// the depth-first visitors below return each node unchanged and report through their own
		/// fields instead.
		/// </summary>
		public abstract Expression Accept (ExpressionVisitor visitor);
		public abstract string ToCode (ExpressionFormat format);

		public virtual bool IsOutputable {
			get {
				return true;
			}
		}

		public virtual bool IsInputable {
			get {
				// The non-strict form also accepts "(value) units". Because the base
				// TryGetValueAndUnits always fails, a node is inputable only if its type overrides
				// that method.
				return IsValueAndUnits (strict: false);
			}
		}

		/// <summary>
		/// True if the expression is of the form "value" or "value units"
		/// If strict, it can't be of the form "(value) units"
		/// </summary>
		public bool IsValueAndUnits (bool strict)
		{
			ValueExpression value;
			Expression units;
			return TryGetValueAndUnits (out value, out units, strict);
		}
		
		public virtual bool TryGetValueAndUnits (out ValueExpression value, out Expression units, bool strict)
		{
			value = null;
			units = null;
			return false;
		}
		
		/// <summary>
		/// Records each call whose function is a variable named "input". The span runs from the
		/// name's location to the call's end, e.g. a name at 10 and EndLocation 18 gives length 8.
		/// This override does not visit the call's arguments.
		/// </summary>
		public class UIActionsVisitor : DepthFirstExpressionVisitor {
			public List<ExpressionAction> Actions = new List<ExpressionAction> ();
			public override Expression VisitFuncall (FuncallExpression expr)
			{
				var fn = expr.Function as VariableExpression;
				if (fn != null && fn.Name == "input") {
					var loc = fn.Location;
					var len = expr.EndLocation - loc;
					var action = new ExpressionAction (fn.Name, fn, loc, len);
					Actions.Add (action);
				}
				return expr;
			}
		}
		
		public List<ExpressionAction> UIActions {
			get {
				// A new visitor runs on every read, so each access walks the tree again and
				// returns a new list.
				var v = new UIActionsVisitor ();
				Accept (v);
				return v.Actions;
			}
		}
		
		/// <summary>
		/// Replaces each variable or imaginary node whose name is in Vars with an
		/// ArgumentExpression that keeps the same location. All other nodes are returned as they
		/// are, and the lookup is a linear IndexOf.
		/// </summary>
		class MakeArgumentsVisitor : TransformingExpressionVisitor {
			public List<string> Vars;
			public override Expression VisitVariable (VariableExpression expr)
			{
				if (Vars.IndexOf (expr.Name) >= 0) {
					return new ArgumentExpression (expr.Name, expr.Location);
				} else {
					return expr;
				}
			}
			public override Expression VisitImaginary (ImaginaryExpression expr)
			{
				if (Vars.IndexOf (expr.Name) >= 0) {
					return new ArgumentExpression (expr.Name, expr.Location);
				} else {
					return expr;
				}
			}
		}
		/// <summary>
		/// Transform all variables into arguments
		/// </summary>
		public Expression MakeArguments (List<string> vars)
		{
			// With an empty list, the same instance is returned with no traversal and no copy.
			if (vars.Count < 1) {
				return this;
			}
			return Accept (new MakeArgumentsVisitor {
				Vars = vars,
			});
		}
		
		/// <summary>
		/// Counts occurrences rather than distinct names, so every visited variable or argument
		/// node adds one.
		/// </summary>
		class NumVariablesAndArgumentsVisitor : DepthFirstExpressionVisitor {
			public int C;
			public override Expression VisitArgument (ArgumentExpression expr)
			{
				C++;
				return expr;
			}
			public override Expression VisitVariable (VariableExpression expr)
			{
				C++;
				return expr;
			}
		}
		
		public int NumVariablesAndArguments {
			get {
				var v = new NumVariablesAndArgumentsVisitor ();
				Accept (v);
				return v.C;
			}
		}
		
		class UsesVariableVisitor : DepthFirstExpressionVisitor {
			readonly string variable;
			public bool UsesVariable { get; private set; }
			public UsesVariableVisitor(string variable) {
				this.variable = variable;
				UsesVariable = false;
			}
			public override Expression VisitVariable (VariableExpression expr)
			{
				// The |= keeps the flag set once any variable matches. The name comparison is
				// ordinal, and only VariableExpression nodes are checked.
				UsesVariable |= expr.Name == variable;
				return expr;
			}
		}
		public bool UsesVariable (string variable)
		{
			var v = new UsesVariableVisitor (variable);
			Accept (v);
			return v.UsesVariable;
		}
		
		/// <summary>
		/// Collects variables that Env.Lookup cannot resolve, leaving out names that start with
		/// '_'. Imaginary names are added whatever the environment holds.
		/// </summary>
		class GetUndefinedVariablesVisitor : DepthFirstExpressionVisitor {
			public List <string> Variables = new List<string> ();
			public EvalEnvironment Env;
			public override Expression VisitVariable (VariableExpression expr)
			{
				if (Env.Lookup (expr.Name) == null) {
					if (expr.Name [0] != '_') {
						Variables.Add (expr.Name);
					}
				}
				return expr;
			}
			public override Expression VisitImaginary (ImaginaryExpression expr)
			{
				Variables.Add (expr.Name);
				return expr;
			}
			public override Expression VisitFuncall (FuncallExpression expr)
			{
				// A function named by a plain variable is skipped, so function names are not
				// reported as undefined. Only other callee expressions, and arguments with a
				// non-null Value, are visited.
				if (!(expr.Function is VariableExpression)) {
					expr.Function.Accept (this);
				}
				foreach (var arg in expr.Arguments) {
					if (arg.Value != null) {
						arg.Value.Accept (this);
					}
				}
				return expr;
			}
			public override Expression VisitUnitConvert (UnitConvertExpression expr)
			{
				// Only the converted value is walked; the target units of a conversion are not
				// searched for variables.
				expr.Value.Accept (this);
				return expr;
			}
		}
		public List<string> GetUndefinedVariables (EvalEnvironment env)
		{
			var v = new GetUndefinedVariablesVisitor {
				Env = env,
			};
			Accept (v);
			// One name can be reported from several nodes, so duplicates are removed before
			// returning.
			return v.Variables.Distinct ().ToList ();
		}
		
		class HasVariablesOrSymbolsVisitor : DepthFirstExpressionVisitor {
			public bool HasVariables { get; private set; }
			public bool HasSymbols { get; private set; }
			public override Expression VisitVariable (VariableExpression expr)
			{
				HasVariables = true;
				return expr;
			}
		}
		
		public bool HasVariablesOrSymbols {
			get {
				var v = new HasVariablesOrSymbolsVisitor ();
				Accept (v);
				// In the shown visitor only HasVariables is ever set, so this is true when any
				// variable node is reached.
				return v.HasVariables || v.HasSymbols;
			}
		}
		
		/// <summary>
		/// Collects the names of variables used inside an If condition; variables in the branches
		/// are not collected.
		/// </summary>
		class ConditionalVariableVisitor : DepthFirstExpressionVisitor {
			public HashSet<string> Variables = new HashSet<string> ();
			bool insideCondition = false;
			public override Expression VisitVariable (VariableExpression expr)
			{
				if (insideCondition) {
					Variables.Add (expr.Name);
				}
				return expr;
			}
			public override Expression VisitIf (IfExpression expr)
			{
				// The flag is saved and restored so that an If nested inside a condition keeps it
				// set, and the branches go back to the outer state. In "if a then (if b then c
				// else d) else e", both a and b are collected, but c, d and e are not.
				var ic = insideCondition;
				insideCondition = true;
				expr.Condition.Accept (this);
				insideCondition = ic;
				expr.TrueValue.Accept (this);
				expr.FalseValue.Accept (this);
				return expr;
			}
		}
		
		public string[] GetConditionalVariables ()
		{
			var v = new ConditionalVariableVisitor();
			Accept(v);
			return v.Variables.ToArray ();
		}
		
		protected virtual bool BindsTighter (Expression expr)
		{
			return false;
		}
		
		protected string ChildToString (Expression child, ExpressionFormat format)
		{
			var s = child.ToCode (format);
			// BindsTighter defaults to false, so unless a subclass overrides it every child is
			// wrapped in parentheses, e.g. "a + b" becomes "(a + b)".
			if (!BindsTighter (child)) {
				return "(" + s + ")";
			} else {
				return s;
			}
		}

		public override string ToString ()
		{
			// Uses the current culture and a default precision of 4, unlike Parse, which reads
			// with the invariant culture.
			return ToCode (new ExpressionFormat (System.Globalization.CultureInfo.CurrentCulture, ExpressionFormat.DefaultNumberPrecision));
		}
		
		public virtual LambdaExpression ToLambdaWithImplicitParameters (EvalEnvironment env)
		{
			// The lambda's parameters are the undefined variables in the order the visitor first
			// found them.
			return new LambdaExpression(GetUndefinedVariables (env), this);
		}
		
		public virtual double DoubleValue {
			get {
				return 0;
			}
		}
		
		public virtual Expression Multiply (Expression right)
		{
			// Seeds a MultiplyExpression with this, folds right into it, and returns its
			// MinimalExpression. Divide turns into Multiply by right raised to -1, and Subtract
			// turns into Add of the negated right.
			var mul = new MultiplyExpression (this);
			mul.MultiplySelf (right);
			return mul.MinimalExpression;
		}
		
		public virtual Expression Divide (Expression right)
		{
			return Multiply (right.Reciprocate ());
		}
		
		public virtual Expression Add (Expression right)
		{
			var add = new AddExpression (this);
			add.AddSelf (right);
			return add.MinimalExpression;
		}
		
		public virtual Expression Subtract (Expression right)
		{
			return Add (right.Negate ());
		}
		
		public virtual Expression Negate ()
		{
			return new MultiplyExpression(this).Negate ();
		}

		public virtual Expression Expand ()
		{
			return this;
		}

		public virtual Expression Abs ()
		{
			return new AbsExpression (this);
		}

		public virtual Expression Norm (int p)
		{
			return new NormExpression (this, p);
		}

		public virtual Expression EqualTo (Expression other)
		{
			// When both operands have the same runtime type, the result folds to True or False
			// through Equals. Mixed types stay a symbolic comparison. NotEqualTo mirrors this with
			// the constants swapped.
			if (GetType () == other.GetType ()) {
				return Equals (other) ? ValueExpression.True : ValueExpression.False;
			} else {
				return new BinaryExpression (this, Binop.EqualTo, other);
			}
		}
		
		public virtual Expression NotEqualTo (Expression other)
		{
			if (GetType () == other.GetType ()) {
				return Equals (other) ? ValueExpression.False : ValueExpression.True;
			} else {
				return new BinaryExpression (this, Binop.NotEqualTo, other);
			}
		}
		
		public virtual Expression LessThan (Expression other)
		{
			return new BinaryExpression (this, Binop.LessThan, other);
		}

		public virtual Expression LessThanOrEqual (Expression other)
		{
			return new BinaryExpression (this, Binop.LessThanOrEqual, other);
		}

		public virtual Expression GreaterThan (Expression other)
		{
			return new BinaryExpression (this, Binop.GreaterThan, other);
		}

		public virtual Expression GreaterThanOrEqual (Expression other)
		{
			return new BinaryExpression (this, Binop.GreaterThanOrEqual, other);
		}

		public virtual Expression Not ()
		{
			return new NotExpression (this);
		}

		public virtual Expression Reciprocate ()
		{
			return Power (ValueExpression.NegativeOne);
		}
		
		public virtual Expression Inv ()
		{
			// Goes through operator/, so this becomes One.Divide(this), which is One multiplied by
			// this to the power -1.
			return ValueExpression.One / this;
		}

		public virtual Expression Dot (Expression other)
		{
			// A constant right-hand operand makes the dot product a plain multiplication; anything
			// else is deferred to the internal dot function.
			if (other is ValueExpression) {
				return Multiply (other);
			} else {
				return InternalExpression.DotInternal.Call (this, other);
			}
		}

		public virtual Expression Call (List<Definition> arguments)
		{
			return new FuncallExpression (this, arguments, 0);
		}

		/// <summary>
		/// Invoke the current expression on the arguments as the function
		/// </summary>
		public Expression Call (params Expression[] arguments)
		{
			// Wraps each argument in a Definition and then dispatches to the virtual list
			// overload.
			return Call (arguments.Select (x => new Definition (x)).ToList ());
		}
		
		public virtual Expression Cross (Expression other)
		{
			return InternalExpression.CrossInternal.Call (this, other);
		}
		
		public virtual Expression Choose (Expression other)
		{
			return InternalExpression.ChooseInternal.Call (this, other);
		}

		public Expression Square ()
		{
			return Power (ValueExpression.Two);
		}
		
		public Expression Cube ()
		{
			return Power (ValueExpression.Three);
		}
		
		public Expression Sqrt ()
		{
			return Power (ValueExpression.Half);
		}

		public virtual Expression Power (Expression exponent)
		{
			// A zero exponent gives One for any base, including zero, and an exponent of one
			// returns the base itself. Square, Cube and Sqrt all take this path.
			if (exponent.IsZero) {
				return ValueExpression.One;
			} else if (exponent.IsOne) {
				return this;
			} else {
				return new PowerExpression (this, exponent);
			}
		}
		
		public virtual Expression Log (Expression bas)
		{
			// A logarithm whose base Equals its argument folds to One; Ln uses this with E as the
			// base.
			if (!Equals (bas)) {
				return new LogExpression (this, bas);
			} else {
				return ValueExpression.One;
			}
		}

		public virtual Expression Ln ()
		{
			return Log(VariableExpression.E);
		}
		
		public virtual Expression Exp ()
		{
			return new PowerExpression (VariableExpression.E, this);
		}
		
		public virtual Expression Mod (Expression divisor)
		{
			return new ModExpression (this, divisor);
		}
		
		public virtual Expression Sign ()
		{
			return InternalExpression.SignInternal.Call (this);
		}

		public virtual Expression Floor ()
		{
			return InternalExpression.FloorInternal.Call (this);
		}

		public virtual Expression Ceil ()
		{
			return InternalExpression.CeilInternal.Call (this);
		}

		public virtual Expression Truncate ()
		{
			return InternalExpression.TruncateInternal.Call (this);
		}
		
		public virtual Expression Round (int decimalPlaces)
		{
			return InternalExpression.RoundInternal.Call (this);
		}
		
		public virtual Expression Length ()
		{
			return InternalExpression.LenInternal.Call (this);
		}
		
		public virtual Expression Conj ()
		{
			return InternalExpression.ConjInternal.Call (this);
		}
		
		public virtual Expression Der (VariableExpression wrt)
		{
			return InternalExpression.DerInternal.Call (this, wrt);
		}

		public virtual Expression Int (VariableExpression wrt)
		{
			return InternalExpression.IntInternal.Call (this, wrt);
		}

		public virtual Expression And (Expression right)
		{
			// Only a constant right operand is folded: a truthy right returns the left side
			// unchanged, and a falsy right returns the right itself. Or mirrors this, returning
			// the right when it is truthy and the left otherwise.
			var r = right as ValueExpression;
			if (r != null) {
				return r.IsTruish ? this : r;
			}
			return new BinaryExpression (this, Binop.And, right);
		}

		public virtual Expression Or (Expression right)
		{
			var r = right as ValueExpression;
			if (r != null) {
				return r.IsTruish ? r : this;
			}
			return new BinaryExpression (this, Binop.Or, right);
		}
		
		public virtual Expression BinaryAnd (Expression right)
		{
			return new BinaryExpression (this, Binop.BinaryAnd, right);
		}

		public virtual Expression BinaryOr (Expression right)
		{
			return new BinaryExpression (this, Binop.BinaryOr, right);
		}
		
		public virtual Expression Index (params Expression[] indices)
		{
			return new IndexExpression (this, indices);
		}
		
		public virtual bool IsZero {
			get {
				return false;
			}
		}
		
		public virtual bool IsOne {
			get {
				return false;
			}
		}
		
		public virtual bool IsNegative {
			get {
				return false;
			}
		}
		
		public bool IsPositive {
			get {
				// Zero, and any type that doesn't override IsNegative, count as positive.
				return !IsNegative;
			}
		}
		

		/// <summary>
		/// Each operator calls the virtual method on the left operand, so the left operand's
		/// runtime type decides how the operation is handled.
		/// </summary>
		public static Expression operator+ (Expression left, Expression right)
		{
			return left.Add (right);
		}
		
		public static Expression operator- (Expression left, Expression right)
		{
			return left.Subtract (right);
		}
		
		public static Expression operator* (Expression left, Expression right)
		{
			return left.Multiply (right);
		}
		
		public static Expression operator/ (Expression left, Expression right)
		{
			return left.Divide (right);
		}

		public static Expression Parse (string s)
		{
			var p = new ExpressionParser ();
			// Prefixing "x = " makes the parser read the text as an assignment; its right side is
			// the parsed expression. First throws if no assignment was produced.
			p.Parse ("x = " + s, System.Globalization.CultureInfo.InvariantCulture);
			return p.Assigns.First ().Right;
		}
	}

	/// <summary>
	/// Links an expression key to a value, either through a MathBlock or through a range in the
	/// source text.
	/// </summary>
	public class ExpressionAction {
		public Expression KeyExpression { get; private set; }
		string key;
		public string Key {
			get {
				// In the block-bound form, the key text is produced from KeyExpression with the
				// block's formatter on first read and cached from then on.
				if (key == null) {
					key = KeyExpression.ToCode (Block.Formatter);
				}
				return key;
			}
		}
		public Expression Value { get; private set;}
		public bool IsInput { get; private set; }
		public bool IsOutput { get {  return !IsInput; } }
		public MathBlock Block { get; private set; }
		public Praeclarum.StringRange InputBlockRange { get; set; }
		public IFormatProvider FormatProvider {  get { return Block.FormatProvider; } }
		
		public ExpressionAction (Expression key, Expression value, bool isInput, MathBlock block)
		{
			KeyExpression = key;
			Value = value;
			IsInput = isInput;
			Block = block;
		}
		
		/// <summary>
		/// In the range-based form the key string is set directly, so the null KeyExpression is
		/// never formatted. IsInput is false and no block is attached.
		/// </summary>
		public ExpressionAction (string key, Expression value, int location, int length)
		{
			KeyExpression = null;
			IsInput = false;
			Block = null;
			this.key = key;
			Value = value;
			InputBlockRange = new Praeclarum.StringRange (location, length);
		}
		
		public ExpressionAction OffsetLocation (int offset)
		{
			// The offset range is assigned back to the property, and this is returned so calls can
			// be chained.
			InputBlockRange = InputBlockRange.Offset (offset);
			return this;
		}
	}
	
	public class ExpressionFormat {
		/// <summary>
		/// Static caches holding 25 slots, for precisions 0 through MaxNumberPrecision, shared by
		/// every instance.
		/// </summary>
		static string[] FormatStrings = new string[25];
		static string[] GroupedFormatStrings = new string[25];
		
		public const int DefaultNumberPrecision = 4;
		public const int MaxNumberPrecision = 24;
		
		public IFormatProvider Provider { get; set; }
		
		public int NumberPrecision { get; set; }
		public bool NumberGrouped { get; set; }

		//
		// Options for renderers
		//
		public string Indent { get; set; }

		public ExpressionFormat () : this (System.Globalization.CultureInfo.InvariantCulture, DefaultNumberPrecision)
		{
		}

		public ExpressionFormat (IFormatProvider provider, int numberPrecision)
		{
			Provider = provider;
			// A negative precision is clamped to 0.
			NumberPrecision = Math.Max (0, numberPrecision);
			NumberGrouped = true;
			Indent = "";
		}

		public string FormatNumber (double number, int radix, bool group, int numDigits)
		{
			// The radix branches apply only to integral values. Values below the base are written
			// as plain decimals with no prefix, since the digits are the same; for example 9 in
			// hex gives "9" and 255 gives "0xFF". Negative integers also fall into the
			// plain-decimal case, and non-integers fall through to decimal formatting.
			if (radix == 2 && ValueExpression.IsInteger (number)) {
				var n = ValueExpression.LongIntegerValue (number);
				if (n < 2) {
					return n.ToString (Provider);
				} else {
					return "0b" + Convert.ToString (n, 2);
				}
			}
			if (radix == 16 && ValueExpression.IsInteger (number)) {
				var n = ValueExpression.LongIntegerValue (number);
				if (n < 10) {
					return n.ToString (Provider);
				} else {
					return "0x" + Convert.ToString (n, 16).ToUpperInvariant ();
				}
			}
			if (radix == 8 && ValueExpression.IsInteger (number)) {
				var n = ValueExpression.LongIntegerValue (number);
				if (n < 8) {
					return n.ToString (Provider);
				} else {
					return "0o" + Convert.ToString (n, 8);
				}
			}

			var a = Math.Abs (number);
			// Magnitudes of 1e15 or more use exponential form; "e-0" shows a sign only for
			// negative exponents. At precision 4, 1.23456e20 gives "1.2346e20".
			if (a >= 1e15) {
				return number.ToString (GetFormatString (false, NumberPrecision) + "e-0", Provider);
			}
			// The threshold is 10 to the power of minus the precision, so 0.0001 at precision 4.
			// Values below Epsilon print as "0", and values between Epsilon and the threshold use
			// exponential form, e.g. 0.00005 gives "5e-5".
			var small = Math.Pow(10, -NumberPrecision);
			if (a < small) {
				if (a < ValueExpression.Epsilon.DoubleValue) {
					return "0";
				} else {
					return number.ToString (GetFormatString (false, NumberPrecision) + "e-0", Provider);
				}
			}

			// Grouping is used if either the argument or the NumberGrouped property asks for it.
			var formatString = GetFormatString (group || NumberGrouped, NumberPrecision);
			return number.ToString (formatString, Provider);
		}

		static string GetFormatString (bool grouped, int numDigits)
		{
			// The digit count is clamped to 0..24 and becomes a custom format of "0." or "#,0."
			// followed by that many '#', e.g. "#,0.####" for grouped precision 4. Each string is
			// built once per slot and then reused.
			var n = Math.Min (Math.Max (numDigits, 0), MaxNumberPrecision);
			var s = grouped ? GroupedFormatStrings : FormatStrings;
			var fs = s[n];
			if (fs == null) {
				var ds = new string('#', n);
				fs = (grouped ? "#,0." : "0.") + ds;
				s[n] = fs;
			}
			return fs;
		}

		static string FormatBinary (long i)
		{
			var s = new List<char> ();
			while (i > 0) {
				s.Add (((i & 1) != 0) ? '1' : '0');
				i /= 2;
			}
			s.Reverse ();
			return new string (s.ToArray ());
		}

		public ExpressionFormat WithProvider (IFormatProvider provider)
		{
			// Each With method builds a new instance through the constructor, so NumberGrouped
			// goes back to true and Indent to "". Only the values passed, or set in the
			// initializer, carry over.
			return new ExpressionFormat(provider, NumberPrecision);
		}

		public ExpressionFormat WithPrecision (int precision)
		{
			return new ExpressionFormat(Provider, precision);
		}
		
		public ExpressionFormat WithGrouping (bool group)
		{
			return new ExpressionFormat(Provider, NumberPrecision) {
				NumberGrouped = group,
			};
		}
	}
}
