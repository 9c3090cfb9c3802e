/*
 * Defines parser token codes, a visitor base class whose every Visit method returns its node
 * unchanged, and two visitors built on it, plus the lambda, function-call, if and imaginary-unit
 * expression nodes. Each node's Accept calls the one Visit method for its type, so a visitor picks
 * its behaviour by overriding that method. DepthFirstExpressionVisitor walks a tree in pre-order
 * and leaves it as it is. TransformingExpressionVisitor rebuilds the tree from its transformed
 * children, and for several node kinds it calls algebra methods such as Power, Mod or Abs instead
 * of building a new node, so its output may be a simplified or evaluated form.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.CodeDom.Compiler;

namespace Calca {
	/// <summary>
	/// Token codes start above 256 so they cannot clash with single characters passed as their own
	/// codes.
	/// </summary>
	internal class Token {
		public const int IDENTIFIER = 257;
		public const int NUMBER = 258;
		public const int STRING = 259;
		public const int TRUE = 260;
		public const int FALSE = 261;
		public const int GBP = 262;
		public const int EURO = 263;
		public const int YEN = 264;
		public const int RUPEE = 265;
		public const int LE_OP = 266;
		public const int GE_OP = 267;
		public const int EQ_OP = 268;
		public const int NE_OP = 269;
		public const int AND_OP = 270;
		public const int OR_OP = 271;
		public const int IF = 272;
		public const int THEN = 273;
		public const int ELSE = 274;
		public const int LET = 275;
		public const int IN = 276;
		public const int RANGE = 277;
		public const int IMPORT = 278;
		public const int PLUSEQUALS_OP = 279;
		public const int MOD = 280;
		public const int XML = 281;

		/// <summary>
		/// Kept apart from the keyword and operator codes, which begin one above it.
		/// </summary>
		public const int yyErrorCode = 256;
	}

	/// <summary>
	/// Every method here is an identity on its node, so a subclass only overrides the node kinds it
	/// cares about and leaves the rest untouched.
	/// </summary>
	public class ExpressionVisitor {
		public virtual Expression VisitXml (XmlExpression expr) {
			return expr;
		}
		public virtual Expression VisitPlot (PlotExpression expr) {
			return expr;
		}
		public virtual Expression VisitRange (RangeExpression expr) {
			return expr;
		}
		public virtual Expression VisitValue (ValueExpression expr) {
			return expr;
		}
		public virtual Expression VisitString (StringExpression expr) {
			return expr;
		}
		public virtual Expression VisitObject (ObjectExpression expr) {
			return expr;
		}
		public virtual Expression VisitArgument (ArgumentExpression expr) {
			return expr;
		}
		public virtual Expression VisitVariable (VariableExpression expr) {
			return expr;
		}
		public virtual Expression VisitFuncall (FuncallExpression expr) {
			return expr;
		}
		public virtual Expression VisitInternal (InternalExpression expr) {
			return expr;
		}
		public virtual Expression VisitUnitConvert (UnitConvertExpression expr) {
			return expr;
		}
		public virtual Expression VisitIf (IfExpression expr) {
			return expr;
		}
		public virtual Expression VisitMod (ModExpression expr) {
			return expr;
		}
		public virtual Expression VisitLet (LetExpression expr) {
			return expr;
		}
		public virtual Expression VisitAssign (AssignExpression expr) {
			return expr;
		}
		public virtual Expression VisitMatrix (MatrixExpression expr) {
			return expr;
		}
		public virtual Expression VisitIndex (IndexExpression expr) {
			return expr;
		}
		public virtual Expression VisitAdd (AddExpression expr) {
			return expr;
		}
		public virtual Expression VisitMultiply (MultiplyExpression expr) {
			return expr;
		}
		public virtual Expression VisitPower (PowerExpression expr) {
			return expr;
		}
		public virtual Expression VisitLog (LogExpression expr) {
			return expr;
		}
		public virtual Expression VisitBinary (BinaryExpression expr) {
			return expr;
		}
		public virtual Expression VisitNot (NotExpression expr) {
			return expr;
		}
		public virtual Expression VisitAbs (AbsExpression expr) {
			return expr;
		}
		public virtual Expression VisitNorm (NormExpression expr) {
			return expr;
		}
		public virtual Expression VisitImaginary (ImaginaryExpression expr) {
			return expr;
		}
		public virtual Expression VisitLambda (LambdaExpression expr) {
			return expr;
		}
	}
	
	/// <summary>
	/// Pre-order walk: each override first calls VisitAny on the node and then visits its children
	/// in source order, ignoring what they return. Plot, string and internal nodes are not
	/// overridden, so VisitAny is not called for them and nothing below them is visited.
	/// </summary>
	public class DepthFirstExpressionVisitor : ExpressionVisitor {
		/// <summary>
		/// Hook for subclasses; it runs once for each visited node, before any of that node's
		/// children.
		/// </summary>
		protected virtual void VisitAny (Expression expr) {
		}
		
		public override Expression VisitXml (XmlExpression expr) {
			VisitAny (expr);
			return expr;
		}
					
		public override Expression VisitArgument (ArgumentExpression expr) {
			VisitAny (expr);
			return expr;
		}
		
		public override Expression VisitVariable (VariableExpression expr) {
			VisitAny (expr);
			return expr;
		}
		
		public override Expression VisitValue (ValueExpression expr) {
			VisitAny (expr);
			return expr;
		}
		
		/// <summary>
		/// Only the bound value and the body are visited, so the let's name never reaches VisitAny.
		/// </summary>
		public override Expression VisitLet (LetExpression expr) {
			VisitAny (expr);
			expr.Value.Accept (this);
			expr.Body.Accept (this);
			return expr;
		}
		
		public override Expression VisitLambda (LambdaExpression expr) {
			VisitAny (expr);
			expr.Value.Accept (this);
			return expr;
		}
		
		public override Expression VisitFuncall (FuncallExpression expr) {
			VisitAny (expr);
			expr.Function.Accept (this);
			foreach (var v in expr.Arguments)
			{
				// Arguments with no value are skipped, such as a named argument given without
				// "=value".
				if (v.Value != null) {
					v.Value.Accept (this);
				}
			}
			return expr;
		}
		
		public override Expression VisitMatrix (MatrixExpression expr) {
			VisitAny (expr);
			for (int i = expr.Elements.Length, j = 0; j < i; j++) {
				expr.Elements [j].Accept (this);
			}
			return expr;
		}

		public override Expression VisitObject (ObjectExpression expr) {
			VisitAny (expr);
			foreach (var v in expr.Members) {
				v.Value.Accept (this);
			}
			return expr;
		}

		public override Expression VisitIndex (IndexExpression expr) {
			VisitAny (expr);
			expr.Value.Accept (this);
			for (int i = expr.Indices.Length, j = 0; j < i; j++) {
				expr.Indices [j].Accept (this);
			}
			return expr;
		}
		public override Expression VisitRange (RangeExpression expr) {
			VisitAny (expr);
			expr.First.Accept (this);
			expr.Last.Accept (this);
			return expr;
		}
			
		public override Expression VisitUnitConvert (UnitConvertExpression expr) {
			VisitAny (expr);
			expr.Value.Accept (this);
			expr.Units.Accept (this);
			return expr;
		}
		
		public override Expression VisitIf (IfExpression expr) {
			VisitAny (expr);
			expr.Condition.Accept (this);
			expr.TrueValue.Accept (this);
			expr.FalseValue.Accept (this);
			return expr;
		}
		
		public override Expression VisitAssign (AssignExpression expr) {
			VisitAny (expr);
			expr.Left.Accept (this);
			// A null right side is allowed and is skipped.
			if (expr.Right != null) {
				expr.Right.Accept (this);
			}
			return expr;
		}
			
		public override Expression VisitAdd (AddExpression expr) {
			VisitAny (expr);
			foreach (var v in expr.Terms) {
				v.Accept (this);
			}
			return expr;
		}

		public override Expression VisitMultiply (MultiplyExpression expr) {
			VisitAny (expr);
			foreach (var v in expr.Terms) {
				v.Accept (this);
			}
			return expr;
		}

		public override Expression VisitPower (PowerExpression expr) {
			VisitAny (expr);
			expr.Base.Accept (this);
			expr.Exponent.Accept (this);
			return expr;
		}

		public override Expression VisitMod (ModExpression expr) {
			VisitAny (expr);
			expr.Dividend.Accept (this);
			expr.Divisor.Accept (this);
			return expr;
		}

		public override Expression VisitLog (LogExpression expr) {
			VisitAny (expr);
			expr.Value.Accept (this);
			expr.Base.Accept (this);
			return expr;
		}

		public override Expression VisitBinary (BinaryExpression expr) {
			VisitAny (expr);
			expr.Left.Accept (this);
			expr.Right.Accept (this);
			return expr;
		}

		public override Expression VisitNot (NotExpression expr) {
			VisitAny (expr);
			expr.Value.Accept (this);
			return expr;
		}

		public override Expression VisitAbs (AbsExpression expr) {
			VisitAny (expr);
			expr.Value.Accept (this);
			return expr;
		}

		public override Expression VisitNorm (NormExpression expr) {
			VisitAny (expr);
			expr.Value.Accept (this);
			return expr;
		}

		public override Expression VisitImaginary (ImaginaryExpression expr) {
			VisitAny (expr);
			return expr;
		}
	}
	
	/// <summary>
	/// Builds a new tree bottom-up: children are transformed first, then a node is rebuilt from
	/// them. Node kinds without an override, such as values and variables, come back as the same
	/// instance.
	/// </summary>
	public class TransformingExpressionVisitor : ExpressionVisitor {
		public override Expression VisitFuncall (FuncallExpression expr) {
			// The callee is transformed before any argument. The LINQ query is lazy, so argument
			// visits happen only when ToList runs, once for each argument and in order. A null
			// argument value stays null.
			var func = expr.Function.Accept (this);
			var args = from x in expr.Arguments
				select new Definition (x.Name, x.Value != null ? x.Value.Accept (this) : null);
			return new FuncallExpression (func, args.ToList ());
		}
		
		public override Expression VisitLambda (LambdaExpression expr) {
			var newValue = expr.Value.Accept (this);
			// The parameter list is shared with the old lambda, and the constructor runs
			// MakeArguments on the new body again.
			return new LambdaExpression (expr.Parameters, newValue);
		}
		
		public override Expression VisitLet (LetExpression expr) {
			return new LetExpression (expr.Name, expr.Value.Accept (this), expr.Body.Accept (this));
		}
		
		public override Expression VisitRange (RangeExpression expr) {
			var f = expr.First.Accept (this);
			var l = expr.Last.Accept (this);
			return new RangeExpression (f, l);
		}

		public override Expression VisitObject (ObjectExpression expr) {
			var d = new Dictionary<string, Expression> ();
			foreach (var kv in expr.Members) {
				// Dictionary.Add throws if a key appears twice.
				d.Add (kv.Key, kv.Value.Accept (this));
			}
			return new ObjectExpression (d);
		}
			
		public override Expression VisitMatrix (MatrixExpression expr) {
			var r = new Expression[expr.Elements.Length];
			for (var i = 0; i < r.Length; i++) {
				r [i] = expr.Elements [i].Accept (this);
			}
			// The new matrix has the same row and column counts, and elements keep their
			// positions.
			return new MatrixExpression (expr.RowCount, expr.ColumnCount, r);
		}

		public override Expression VisitImaginary (ImaginaryExpression expr) {
			return expr;
		}
		
		public override Expression VisitIndex (IndexExpression expr) {
			var value = expr.Value.Accept (this);
			var r = new Expression[expr.Indices.Length];
			for (var i = 0; i < r.Length; i++) {
				r [i] = expr.Indices [i].Accept (this);
			}
			// Calls Index on the transformed value rather than building a new IndexExpression, so
			// the result can be the indexed element itself.
			return value.Index (r);
		}
 
		public override Expression VisitUnitConvert (UnitConvertExpression expr) {
			var value = expr.Value.Accept (this);
			var unit = expr.Units.Accept (this);
			return new UnitConvertExpression (value, unit);
		}
		
		public override Expression VisitIf (IfExpression expr) {
			var c = expr.Condition.Accept (this);
			var t = expr.TrueValue.Accept (this);
			var f = expr.FalseValue.Accept (this);
			return new IfExpression (c, t, f);
		}
		
		public override Expression VisitAssign (AssignExpression expr) {
			var l = expr.Left.Accept (this);
			var r = expr.Right != null ? expr.Right.Accept (this) : null;
			// EqIndex is kept, but the last three constructor arguments are fixed to -1, -1 and
			// false and are not copied from expr.
			return new AssignExpression (l, expr.EqIndex, r, -1, -1, false);
		}
			
		public override Expression VisitAdd (AddExpression expr) {
			var r = new AddExpression ();
			foreach (var v in expr.Terms) {
				// Terms are added one at a time through AddSelf, so combining happens as each term
				// arrives. The result is whatever MinimalExpression gives, which need not be an
				// AddExpression.
				r.AddSelf (v.Accept (this));
			}
			return r.MinimalExpression;
		}

		public override Expression VisitMultiply (MultiplyExpression expr) {
			var r = new MultiplyExpression ();
			foreach (var v in expr.Terms) {
				// Same scheme as VisitAdd, using MultiplySelf and MinimalExpression.
				r.MultiplySelf (v.Accept (this));
			}
			return r.MinimalExpression;
		}

		public override Expression VisitPower (PowerExpression expr) {
			var b = expr.Base.Accept (this);
			var e = expr.Exponent.Accept (this);
			// Power, Mod, Log, Not, Abs and Norm are applied to the transformed operands instead
			// of building a new node, so each of these can return a computed result.
			return b.Power (e);
		}

		public override Expression VisitMod (ModExpression expr) {
			var d = expr.Dividend.Accept (this);
			var d2 = expr.Divisor.Accept (this);
			return d.Mod (d2);
		}

		public override Expression VisitLog (LogExpression expr) {
			// The value is transformed before the base, because the receiver is evaluated before
			// the argument.
			return expr.Value.Accept (this).Log (expr.Base.Accept (this));
		}

		public override Expression VisitBinary (BinaryExpression expr) {
			var l = expr.Left.Accept (this);
			var r = expr.Right.Accept (this);
			// The operator is carried over unchanged.
			return new BinaryExpression (l, expr.Op, r);
		}

		public override Expression VisitNot (NotExpression expr) {
			return expr.Value.Accept (this).Not ();
		}

		public override Expression VisitAbs (AbsExpression expr) {
			return expr.Value.Accept (this).Abs ();
		}


		public override Expression VisitNorm (NormExpression expr) {
			return expr.Value.Accept (this).Norm (expr.P);
		}
	}
	
	/// <summary>
	/// A body together with an ordered list of parameter names.
	/// </summary>
	public class LambdaExpression : Expression {
		public List<string> Parameters { get; private set; }
		public Expression Value { get; private set; }
		
		public LambdaExpression Clone () {
			// Only the parameter list is copied; the body is shared with the original.
			return new LambdaExpression (new List<string>(Parameters), Value);
		}
		
		/// <summary>
		/// One shared list for every parameterless lambda, so changing it would affect all of them.
		/// </summary>
		public static readonly List<string> EmptyParameters = new List<string> ();
				
		public LambdaExpression (List<string> parameters, Expression value) {
			Parameters = parameters;
			// The stored body is the result of MakeArguments on the given value, not the value
			// itself.
			Value = value.MakeArguments (Parameters);
		}
		
		public LambdaExpression (VariableExpression parameter, Expression value) {
			Parameters = new List<string> { parameter.Name };
			Value = value.MakeArguments (Parameters);
		}
		
		/// <summary>
		/// Unlike the other constructors, this one stores the body as given and does not call
		/// MakeArguments.
		/// </summary>
		public LambdaExpression (Expression value) {
			Parameters = EmptyParameters;
			Value = value;
		}

		public override bool Equals (object obj)
		{
			var other = obj as LambdaExpression;
			if (other == null) return false;
			// Parameters are compared by position, so (x, y) and (y, x) are not equal.
			if (other.Parameters.Count != Parameters.Count) return false;
			for (var i = 0; i < Parameters.Count; i++) {
				if (other.Parameters[i] != Parameters[i]) return false;
			}
			return other.Value.Equals (Value);
		}
		
		public override int GetHashCode ()
		{
			// Equal lambdas have the same count and equal bodies, so this hash agrees with Equals.
			return Parameters.Count + Value.GetHashCode ();
		}

		/// <summary>
		/// Only the body is printed; the parameter names do not appear.
		/// </summary>
		public override string ToCode(ExpressionFormat format) {
			return Value.ToCode(format);
		}

		public override Expression Accept (ExpressionVisitor visitor) {
			return visitor.VisitLambda (this);
		}

		public override LambdaExpression ToLambdaWithImplicitParameters (EvalEnvironment env) {
			return this;
		}
	}
}

namespace Calca
{
	public class FuncallExpression : Expression
	{
		public Expression Function { get; private set; }
		public List<Definition> Arguments { get; private set; }
		public int EndLocation { get; private set; }
			
		/// <summary>
		/// Makes a call to a variable with the given name, at location -1, with no arguments.
		/// </summary>
		public FuncallExpression (string name, int endLocation = 0) : this (new VariableExpression (name, -1), new List<Definition> (), endLocation)
		{			
		}

		public FuncallExpression (Expression function, int endLocation = 0) : this (function, new List<Definition> (), endLocation)
		{
		}

		public FuncallExpression (Expression function, List<Definition> arguments, int endLocation = 0) {
			if (function == null) throw new ArgumentNullException ("function");
			if (arguments == null) throw new ArgumentNullException ("arguments");
			Function = function;
			Arguments = arguments;
			EndLocation = endLocation;
		}

		public override bool Equals (object obj)
		{
			var other = obj as FuncallExpression;

			// Arguments are compared pairwise in order, so f(a, b) differs from f(b, a).
			if (other == null || !other.Function.Equals (Function) || other.Arguments.Count != Arguments.Count)
				return false;
			for (int i = 0; i < other.Arguments.Count; i++) {
				if (!other.Arguments[i].Equals (Arguments[i]))
					return false;
			}
			return true;
		}			
		
		public override int GetHashCode ()
		{
			var sum = Function.GetHashCode ();
			foreach (var e in Arguments) {
				sum += e.GetHashCode();
			}
			return sum;
		}

		/// <summary>
		/// True when the callee is a plain variable and every argument is positional with a
		/// non-empty ValueVariableName. A call with no arguments also passes, since the loop never
		/// returns false. A named argument, as in f(x=1), makes it false.
		/// </summary>
		public bool LooksLikeDeclaration {
			get {
				if (!(Function is VariableExpression)) return false;
				foreach (var e in Arguments) {
					if (!string.IsNullOrEmpty (e.Name)) return false;
					if (string.IsNullOrEmpty (e.ValueVariableName)) return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Also true when there are no arguments.
		/// </summary>
		public bool AllArgsAreValues {
			get {
				foreach (var e in Arguments) {
					if (!(e.Value is ValueExpression)) {
						return false;
					}
				}
				return true;
			}
		}

		public override Expression Der (VariableExpression wrt) {
			return base.Der (wrt);
		}

		public override Expression Accept (ExpressionVisitor visitor) {
			return visitor.VisitFuncall (this);
		}
		
		public override string ToCode(ExpressionFormat provider) {
			return PrettyPrint (Function, Arguments, provider);
		}

		/// <summary>
		/// Variables, internals and lambdas whose body is one of these print without parentheses
		/// around the callee; anything else is wrapped.
		/// </summary>
		static bool BindsTighterThanFun (Expression expr) {
			if (expr is VariableExpression || expr is InternalExpression) {
				return true;
			}
			var le = expr as LambdaExpression;
			if (le != null) {
				expr = le.Value;
			}
			return expr is VariableExpression || expr is InternalExpression;
		}

		/// <summary>
		/// Example: callee variable f, a positional argument 2 and a named argument n with value 3
		/// give "f(2, n=3)". A callee such as a sum prints as "(a + b)(x)".
		/// </summary>
		public static string PrettyPrint (Expression func, IEnumerable<Definition> args, ExpressionFormat provider) {
			var builder = new StringBuilder ();
			if (BindsTighterThanFun (func)) {
				builder.Append(func.ToCode(provider));
			} else {
				builder.Append("(");
				builder.Append(func.ToCode(provider));
				builder.Append(")");
			}
			builder.Append("(");
			var first = "";
			foreach (var a in args) {
				builder.Append(first);
				// A positional argument is printed through its Value, so it needs a non-null
				// Value.
				if (string.IsNullOrEmpty(a.Name)) {
					builder.Append(a.Value.ToCode(provider));
				} else {
					builder.Append(a.Name);
					// A named argument without a value prints only its name, with no "=".
					if (a.Value != null) {
						builder.Append("=");
						builder.Append(a.Value.ToCode(provider));
					}
				}
				first = ", ";
			}
			builder.Append(")");
			return builder.ToString ();
		}
	}
}

namespace Calca
{
	public class IfExpression : Expression
	{
		public Expression Condition { get; private set; }
		public Expression TrueValue { get; private set; }
		public Expression FalseValue { get; private set; }

		public IfExpression (Expression condition, Expression trueValue, Expression falseValue)
		{
			Condition = condition;
			TrueValue = trueValue;
			FalseValue = falseValue;
		}

		public override bool Equals (object obj)
		{
			var m = obj as IfExpression;
			return m != null && m.Condition.Equals (Condition) && m.TrueValue.Equals (TrueValue) && m.FalseValue.Equals (FalseValue);
		}
		
		public override int GetHashCode ()
		{
			return Condition.GetHashCode () + TrueValue.GetHashCode () + FalseValue.GetHashCode ();
		}

		public override Expression Accept (ExpressionVisitor visitor) {
			return visitor.VisitIf (this);
		}

		/// <summary>
		/// Only the branches are differentiated; the condition is kept as it is, so the result
		/// still picks between the two derivatives.
		/// </summary>
		public override Expression Der (VariableExpression wrt) {
			return new IfExpression (Condition, TrueValue.Der (wrt), FalseValue.Der (wrt));
		}
		
		/// <summary>
		/// No parentheses are added around the parts.
		/// </summary>
		public override string ToCode(ExpressionFormat provider) {
			return "if " + Condition.ToCode(provider) +
				" then " + TrueValue.ToCode(provider) +
				" else " + FalseValue.ToCode(provider);
		}
	}
}
namespace Calca
{
	/// <summary>
	/// Represents the unit imaginary number.
	/// </summary>
	public class ImaginaryExpression : VariableExpression
	{
		/// <summary>
		/// Built like a variable with location -1, but it is dispatched to VisitImaginary rather
		/// than VisitVariable.
		/// </summary>
		public ImaginaryExpression (String name) : base (name, -1) {
		}

		/// <summary>
		/// Shared instances for the three imaginary units used in Multiply and Power.
		/// </summary>
		public static readonly ImaginaryExpression I = new ImaginaryExpression ("i");
		public static readonly ImaginaryExpression J = new ImaginaryExpression ("j");
		public static readonly ImaginaryExpression K = new ImaginaryExpression ("k");

		public override Expression Accept (ExpressionVisitor visitor)
		{
			return visitor.VisitImaginary (this);
		}

		public override string ToCode(ExpressionFormat provider) {
			return Name;
		}

		public override int GetHashCode ()
		{
			return Name.GetHashCode () + 0x45;
		}

		/// <summary>
		/// Equality is by name only, so a new ImaginaryExpression named "i" equals I.
		/// </summary>
		public override bool Equals (object obj)
		{
			var o = obj as ImaginaryExpression;
			return o != null && o.Name == Name;
		}
		
		/// <summary>
		/// The conjugate of a unit imaginary is its negation.
		/// </summary>
		public override Expression Conj ()
		{
			return Negate ();
		}
		
		/// <summary>
		/// Returns (√2/2)·u + √2/2, whose square is u, so it serves as the square root of the unit
		/// u.
		/// </summary>
		Expression SqrtIm (ImaginaryExpression i) {
			return ValueExpression.Sqrt2Over2 * i + ValueExpression.Sqrt2Over2;
		}
		
		public override Expression Multiply (Expression right)
		{
			var ri = right as ImaginaryExpression;
			if (ri != null) {
				// Squaring any unit gives -1.
				if (ri.Name == Name)
					return ValueExpression.NegativeOne;
				// Maps the first letter to an index: i is 0, j is 1 and k is 2.
				var left = Name[0] - 'i';
				var right2 = ri.Name[0] - 'i';
				var rev = false;
				// The pair is put in ascending order, and rev records whether that swapped the
				// operands.
				if (right2 < left) {
					var temp = left;
					left = right2;
					right2 = temp;
					rev = true;
				}				
				// ij is the index of the product unit. A negative value marks a product that also
				// has to be negated. Example: i·k gives ij = -1, so the result is -J.
				var ij = 0;
				if (left == 0) {
					if (right2 == 1) ij = 2;
					else ij = -1;
				}
				else if (left == 1) {
					if (right2 == 2) ij = 0;
					else ij = -2;
				}
				// Traced results: i·j = k, j·k = i, k·i = j, and each reversed order gives the
				// negation, for example j·i = -k.
				if (ij < 0) {
					ij = -ij;
					rev = !rev;
				}
				Expression r;
				switch (ij) {
					case 0:
						r = I;
						break;
					case 1:
						r = J;
						break;
					default:
						r = K;
						break;
				}
				if (rev) {
					r = r.Negate ();
				}
				return r;
			} else {
				return base.Multiply (right);
			}
		}

		/// <summary>
		/// Handles numeric exponents whose fractional part is 0 or 0.5. Any other exponent goes to
		/// base.Power.
		/// </summary>
		public override Expression Power (Expression exp)
		{
			var num = exp as ValueExpression;
			if (num != null) {
				var e = num.DoubleValue;
				var whole = e < 0 ? (int)Math.Floor(e) : (int)Math.Floor (e);
				// C# % keeps the sign of the dividend, so this ranges over -3 to 3, and the
				// negative cases repeat the cycle i, -1, -i, 1. Example: e = -1 gives floor -1,
				// case -1, and the result is -i.
				var expmod4 = whole % 4;
				
				Expression whole4ePower = null;
				switch (expmod4) {
					case -3: whole4ePower = this; break;
					case -2: whole4ePower = ValueExpression.NegativeOne; break;
					case -1: whole4ePower = Negate (); break;
					case 0: whole4ePower = ValueExpression.One; break;
					case 1: whole4ePower = this; break;
					case 2: whole4ePower = ValueExpression.NegativeOne; break;
					case 3: whole4ePower = Negate (); break;
				}
				
				// The fraction is taken from the floored value, so it lies in [0, 1). Example: e =
				// 2.5 gives whole 2, which maps to -1, and frac 0.5, so the result is -1 times
				// SqrtIm(this).
				var frac = e - whole;
				if (Math.Abs (frac) < 1e-12) {
					return whole4ePower;
				} else if (Math.Abs (frac - 0.5) < 1e-12) {
					return whole4ePower * SqrtIm (this);
				}
			}
			return base.Power (exp);			
		}
	}
}
