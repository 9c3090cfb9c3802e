/*
 * Built-in functions of an expression evaluator: derivative and integral operators, numeric one-
 * and two-argument wrappers, trigonometric functions with radian handling and inverses, collection
 * functions (map, reduce, filter, sum, prod, min, max), a time-of-day formatter and a Taylor
 * expander. Every class derives from InternalExpression and overrides Apply, which receives the
 * call's argument Definitions and a Simplifier; most return CantApply(args) when the inputs do not
 * have a shape they can evaluate. The collection functions build one FuncallExpression per element
 * and evaluate it with Accept(eval). The derivative and integral operators reach the trigonometric
 * classes through their DerWrt and IntWrt overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calca.Internals
{
	/// <summary>
	/// Base for operators that work on an expression with respect to one or more variables; it
	/// reports ShouldEvalArgs as false and resolves the variable argument itself through
	/// EvalVariable.
	/// </summary>
	public abstract class WrtExpression : InternalExpression
	{
		/// <summary>
		/// Process handles an arbitrary expression; ProcessInternal is chosen instead when the
		/// expression is a call to a built-in function, so that function's own DerWrt or IntWrt
		/// rule is used.
		/// </summary>
		protected abstract Expression Process(Expression r, VariableExpression wrt);
		protected abstract Expression ProcessInternal(InternalExpression intern, List<Definition> arguments, VariableExpression wrt);

		protected WrtExpression (string name) : base (name)
		{
		}

		public override bool ShouldEvalArgs => false;

		/// <summary>
		/// Follows definitions whose values are themselves variables: if x is defined as y and y as
		/// t, and t has no variable definition, the result is t. The walk stops when a name is
		/// undefined, its value is not a variable, or a variable is defined as itself.
		/// </summary>
		protected VariableExpression EvalVariable (VariableExpression vexpr, Simplifier s)
		{
			var expr = vexpr;
			var d = s.Environment.Lookup (expr.Name);
			while (d != null) {
				var val = d.Value as VariableExpression;
				if (val == null || val.Name == expr.Name)
					break;
				expr = val;
				d = s.Environment.Lookup (val.Name);
			}
			return expr;
		}

		/// <summary>
		/// Picks the variables to work on, the repeat count and the model expression, then applies
		/// the operation. A variable in args[1] is the only one used; otherwise GetArg0 is handed
		/// the empty list and may fill it. With no variable at all the result is zero, and with
		/// several the result is a one-row matrix holding one result per variable.
		/// </summary>
		public override Expression Apply (List<Definition> args, Simplifier eval)
		{
			var wrts = new List<VariableExpression> ();
			var useFirstArgAsWrt = false;
			
			if (args.Count > 1) {
				var wrt = args[1].Value as VariableExpression;
				if (wrt != null) {
					wrt = EvalVariable (wrt, eval);
					wrts.Clear ();
					wrts.Add (wrt);
					useFirstArgAsWrt = true;
				}
			}
			
			var arg0 = GetArg0 (args, eval, wrts);
			var model = arg0.Value;
			
			if (wrts.Count == 0) {
				return ValueExpression.Zero;
			}
			
			// The repeat count sits just after the variable when one was given, else in args[1];
			// for der(f, x, 2) nnArg is 2 and nn becomes 2, while for der(f, 3) nnArg is 1 and nn
			// is 3.
			var nn = 1;
			var nnArg = useFirstArgAsWrt ? 2 : 1;
			if (args.Count > nnArg && args[nnArg].Value is ValueExpression) {
				// The count is capped at 20; a zero or negative count makes ProcessN run no steps
				// and only simplify the model.
				nn = Math.Min (20, ((ValueExpression)args[nnArg].Value).IntValue);
			}
			
			if (wrts.Count == 1) {
				return ProcessN (model, wrts[0], nn, eval);
			}
			
			var der = wrts.Select (x => ProcessN (model, x, nn, eval)).ToArray ();
			return new MatrixExpression (1, der.Length, der);
		}
		
		/// <summary>
		/// Applies the operation up to n times, feeding each result into the next step, and stops
		/// early once a step returns an expression equal to its input.
		/// </summary>
		Expression ProcessN (Expression f, VariableExpression wrt, int n, ExpressionVisitor s)
		{
			var res = f;
			for (int i = 0; i < n; ++i) {
				Expression nres;
				var fx = res as FuncallExpression;
				if (fx != null && fx.Function is InternalExpression) {
					nres = ProcessInternal ((InternalExpression)fx.Function, fx.Arguments, wrt);
				}
				else {
					nres = Process (res, wrt);
				}
				if (nres.Equals (res))
					break;
				res = nres;
			}
			var call = res as FuncallExpression;
			// A result that is still a call to this same operator is returned without visiting, so
			// an unresolved call is kept as is instead of being simplified again.
			if (call != null  && call.Function == this)
				return res;
			return res.Accept (s);
		}
	}
	
	public class IntExpression : WrtExpression
	{
		public IntExpression (string name) : base (name)
		{
		}

		protected override Expression ProcessInternal (InternalExpression intern, List<Definition> arguments, VariableExpression wrt)
		{
			return intern.IntWrt (arguments, wrt);
		}
		
		protected override Expression Process (Expression r, VariableExpression wrt)
		{
			return r.Int (wrt);
		}
		
		/// <summary>
		/// Adds a variable named C to the expression; the IntWrt rules of the trigonometric
		/// functions below use it for the constant of integration.
		/// </summary>
		public static Expression WithConstant (Expression expression)
		{
			return expression + new VariableExpression ("C", -1);
		}
	}
	
	public class DerExpression : WrtExpression
	{
		public DerExpression (string name) : base (name)
		{
		}

		protected override Expression ProcessInternal (InternalExpression intern, List<Definition> arguments, VariableExpression wrt)
		{
			return intern.DerWrt (arguments, wrt);
		}
		
		protected override Expression Process (Expression r, VariableExpression wrt)
		{
			return r.Der (wrt);
		}
	}
	
	/// <summary>
	/// Base for functions of one number: a ValueExpression argument is evaluated through Eval on
	/// its double and wrapped in a new ValueExpression built from the result and the input, while
	/// anything else goes to NonValueEval, which by default gives up.
	/// </summary>
	public abstract class Value1FunctionBase : InternalExpression
	{
		protected abstract double Eval (double value);

		protected Value1FunctionBase (string name) : base (name)
		{
		}

		public override Expression Apply (List<Definition> args, Simplifier eval)
		{
			if (args.Count < 1)
				return CantApply (args);
			var value = args[0].Value as ValueExpression;
			if (value != null) {
				var r = Eval (value.DoubleValue);
				return PostprocessValueEval (new ValueExpression (r, value));
			}
			else
				return NonValueEval (args, eval);
		}
		
		/// <summary>
		/// Same evaluation for a single bare expression; the trigonometric InvertArg overrides call
		/// this overload.
		/// </summary>
		public Expression Apply (Expression arg, Simplifier eval)
		{
			var value = arg as ValueExpression;
			if (value != null) {
				var r = Eval (value.DoubleValue);
				return PostprocessValueEval (new ValueExpression (r, value));
			}
			else {
				var args = new List<Definition> { new Definition(arg) };
				return NonValueEval (args, eval);
			}
		}

		/// <summary>
		/// Hook for subclasses to reshape a numeric result; the inverse trigonometric functions use
		/// it to attach the radian unit.
		/// </summary>
		protected virtual Expression PostprocessValueEval (ValueExpression v)
		{
			return v;
		}

		protected virtual Expression NonValueEval (List<Definition> args, Simplifier eval)
		{
			return CantApply (args);
		}
	}
	
	/// <summary>
	/// Hands the first argument's expression to the delegate unchanged; extra arguments are
	/// ignored.
	/// </summary>
	public class Expr1Function : InternalExpression
	{
		Func<Expression, Expression> f;

		public Expr1Function (string name, Func<Expression, Expression> f) : base (name)
		{
			this.f = f;
		}

		public override Expression Apply (List<Definition> args, Simplifier eval)
		{
			if (args.Count < 1)
				return CantApply (args);
			var arg = args[0];
			return f (arg.Value);
		}
	}
	
	public class Value1Function : Value1FunctionBase
	{
		Func<double, double> f;
		
		public Value1Function (string name, Func<double, double> f) : base (name)
		{
			this.f = f;
		}
		
		protected override double Eval (double value)
		{
			return f (value);
		}
	}
	
	/// <summary>
	/// Evaluates only when both of the first two arguments are plain values; the result is built
	/// from the delegate's output and both inputs.
	/// </summary>
	public class Func2Function : InternalExpression
	{
		Func<double,double,double> f2;
		
		public Func2Function (string name, Func<double,double,double> f2) : base (name)
		{
			this.f2 = f2;
		}

		public override Expression Apply (List<Definition> args, Simplifier eval)
		{
			if (args.Count < 2)
				return CantApply (args);
			var o1 = args[0].Value;
			var o2 = args[1].Value;
			var v1 = o1 as ValueExpression;
			var v2 = o2 as ValueExpression;
			if (v1 != null && v2 != null) {
				return new ValueExpression (f2 (v1.DoubleValue, v2.DoubleValue), v1, v2);
			}
			else
				return CantApply (args);
		}
	}
	
	/// <summary>
	/// Turns a duration into hours, minutes and whole seconds. The argument is converted to seconds
	/// and must simplify to exactly a number times the seconds unit, otherwise the call is left
	/// unapplied.
	/// </summary>
	class TimeOfDayFuncall : InternalExpression
	{	
		const double SecondsPerDay = 24*60*60;

		public TimeOfDayFuncall () : base ("tod")
		{
		}
		
		public override Expression Apply (List<Definition> args, Simplifier eval)
		{
			if (args.Count < 1)
				return CantApply (args);
			
			var c = new UnitConvertExpression (args[0].Value, VariableExpression.Seconds);
			var s = c.Simplify (eval) as MultiplyExpression;
			if (s == null || s.Terms.Count != 2 || (!(s.Terms[0] is ValueExpression)) || (!VariableExpression.Seconds.Equals (s.Terms[1])))
				return CantApply (args);
			var sseconds = ((ValueExpression)s.Terms[0]).DoubleValue;
			
			// Negative durations are wrapped forward by whole days, so -3600 seconds becomes 82800
			// seconds and yields 23 hours.
			while (sseconds < 0)
				sseconds += SecondsPerDay;
			
			var tod = TimeSpan.FromSeconds (sseconds);
			
			Expression e = ValueExpression.Zero;
			// Whole days are folded into the hour count, so 90000 seconds gives 25 hours rather
			// than 1 hour. Fractions of a second are dropped, zero parts are omitted, and a zero
			// duration returns zero.
			var hours = tod.Days*24 + tod.Hours;
			if (hours > 0)
				e += new ValueExpression(hours, 10, false, 0) * VariableExpression.Hours;
			if (tod.Minutes > 0)
				e += new ValueExpression(tod.Minutes, 10, false, 0) * VariableExpression.Minutes;
			if (tod.Seconds > 0)
				e += new ValueExpression(tod.Seconds, 10, false, 0) * VariableExpression.Seconds;
			
			return e;
		}
	}

	/// <summary>
	/// Applies a function elementwise over one or more collections given after it, passing the i-th
	/// element of each collection as that collection's argument.
	/// </summary>
	class MapFunction : InternalExpression
	{
		public MapFunction () : base ("map")
		{
		}
		
		public override Expression Apply (List<Definition> args, Simplifier eval)
		{
			if (args.Count < 2)
				return CantApply (args);
			
			var fun = args[0].Value.ToLambdaWithImplicitParameters (eval.Environment);
			
			var parms = fun.Parameters;
			
			// Both arrays are sized to args.Count and slot 0 stays unused, so index i always
			// matches args[i].
			var argNames = new string[args.Count];
			var ms = new MatrixExpression[args.Count];
			
			for (var i = 1; i < args.Count; i++) {
				var v = args[i].Value;
				var m = v as MatrixExpression;
				
				//
				// Convert a range to a matrix
				//
				if (m == null) {
					var r = v as RangeExpression;
					if (r != null) {
						// Ranges are turned into matrices; an empty range gives a 0×0 matrix and a
						// range that cannot be looped leaves m null, which rejects the call.
						if (r.IsEmpty) {
							m = new MatrixExpression (0, 0);
						} else if (r.CanLoop) {
							m = MatrixExpression.FromColumns (r.Loop.Cast<Expression> ());
						}
					}
				}
				if (m == null)
					return CantApply(args);
				ms[i] = m;
				argNames[i] = args[i].Name;
				// An argument without its own name takes the lambda parameter at the same
				// position, so the first collection binds to the first parameter.
				if (string.IsNullOrEmpty (argNames[i]) && parms != null && (i - 1) < parms.Count)
					argNames[i] = parms[i-1];
			}
			
			// The output has the shape of the first collection; a shorter later collection is
			// padded with zero, so mapping over [1 2 3] and [10 20] calls f with (1,10), (2,20)
			// and (3,0).
			var n = ms[1];
			var elems = new Expression[n.Elements.Length];
			for (var i = 0; i < elems.Length; i++) {
				var ps = new List<Definition> ();
				for (var j = 1; j < args.Count; j++) {
					var mm = ms[j];
					var val = i < mm.Elements.Length ? mm.Elements[i] : ValueExpression.Zero;
					ps.Add (new Definition(argNames[j], val));
				}
				var fcall = new FuncallExpression (fun, ps, 0);
				
				elems[i] = fcall.Accept (eval);
			}
			return new MatrixExpression (n.RowCount, n.ColumnCount, elems);
		}
	}

	/// <summary>
	/// Folds a two-parameter function over a matrix or range, binding the accumulator to the first
	/// lambda parameter and the element to the second. With fewer than two arguments the function
	/// itself is returned.
	/// </summary>
	public class ReduceFunction : InternalExpression
	{
		public ReduceFunction (string name) : base (name)
		{
		}
		
		public override Expression Apply (List<Definition> args, Simplifier eval)
		{
			if (args.Count < 2)
				return this;
			var fun = args[0].Value;
			var parms = fun.ToLambdaWithImplicitParameters(eval.Environment).Parameters;
			var accName = "";
			var xName = "";
			if (parms.Count >= 2) {
				accName = parms[0];
				xName = parms[1];
			}
			// An optional third argument seeds the accumulator; without it the first element does,
			// so folding addition over [1 2 3] goes 1, 3, 6, and with a seed of 10 it ends at 16.
			Expression acc = null;
			if (args.Count > 2)
				acc = args[2].Value;
			var m = args[1].Value;
			var mm = m as MatrixExpression;
			if (mm != null) {
				// An empty collection returns the seed, or zero when there is none.
				if (mm.Elements.Length == 0) {
					if (acc == null)
						acc = ValueExpression.Zero;
					return acc;
				}
				
				var iStart = 0;
				if (acc == null) {
					acc = mm.Elements[0];
					iStart = 1;
				}
				
				for (var i = iStart; i < mm.Elements.Length; i++) {
					var ps = new List<Definition> {
						new Definition (accName, acc),
						new Definition (xName, mm.Elements[i])
					};
					var fcall = new FuncallExpression (fun, ps, 0);
					
					acc = fcall.Accept (eval);
				}
				return acc;
			}
			
			var range = m as RangeExpression;
			if (range != null) {
				if (range.IsEmpty) {
					if (acc == null)
						acc = ValueExpression.Zero;
					return acc;
				}
				if (range.CanLoop) {
					// Each looped range element is cast to ValueExpression; a range that cannot be
					// looped falls through to CantApply.
					foreach (ValueExpression x in range.Loop) {
						if (acc == null) {
							acc = x;
						}
						else {
							var ps = new List<Definition> {
								new Definition (accName, acc),
								new Definition (xName, x)
							};
							var fcall = new FuncallExpression (fun, ps, 0);
							
							acc = fcall.Accept (eval);
						}
					}
					return acc;
				}
			}
			
			return CantApply(args);
		}
	}
	
	/// <summary>
	/// Keeps the elements of a matrix or range for which the predicate evaluates to a true
	/// ValueExpression; any other result drops the element.
	/// </summary>
	class FilterFunction : InternalExpression
	{
		public FilterFunction() : base("filter") {
		}
		public override Expression Apply(List<Definition> args, Simplifier eval)
		{
			if (args.Count < 2)
				return CantApply(args);
			
			var fun = args[0].Value;
			var parms = fun.ToLambdaWithImplicitParameters(eval.Environment).Parameters;
			var argName = "";
			
			MatrixExpression m = null;
			var arg1I = 1;
			var arg1 = args[arg1I].Value;
			var m1 = arg1 as MatrixExpression;
			
			//
			// Convert a range to a matrix
			//
			if (m1 == null) {
				var r = arg1 as RangeExpression;
				if (r != null) {
					if (r.IsEmpty) {
						m1 = new MatrixExpression (0, 0);
					} else if (r.CanLoop) {
						m1 = MatrixExpression.FromColumns (r.Loop.Cast<Expression> ());
					}
				}
			}
			if (m1 == null)
				return CantApply (args);
			
			m = m1;
			// The element is bound under the argument's own name when given, else under the
			// lambda's first parameter.
			argName = args[arg1I].Name;
			if (string.IsNullOrEmpty (argName) && parms != null && (arg1I-1) < parms.Count)
				argName = parms[arg1I - 1];
				
			var n = m.Elements.Length;
			var elems = new List<Expression>();
			for (var k = 0; k < n; k++) {
				var ps = new List<Definition> ();
				var val = k < m.Elements.Length ? m.Elements[k] : ValueExpression.Zero;
				ps.Add(new Definition(argName, val));
				var fcall = new FuncallExpression(fun, ps, 0);
				
				var result = fcall.Accept(eval);
				if (result is ValueExpression && ((ValueExpression)result).IsTrue) {
					elems.Add(m.Elements[k]);
				}
			}
			// The result is always a single row, whatever the input's shape, and is 1×0 when
			// nothing passes.
			return new MatrixExpression(1,elems.Count,elems.ToArray());
		}
	}

	/// <summary>
	/// Sum is a ranged fold starting from zero and adding each term.
	/// </summary>
	class SumFunction : RangedReduceFunction
	{
		public SumFunction (string name) : base (name)
		{
		}

		public override Expression InitialValue => ValueExpression.Zero;

		public override Expression ReduceOne (Expression acc, Expression x)
		{
			return acc + x;
		}
	}

	/// <summary>
	/// Product is a ranged fold starting from one and multiplying each term.
	/// </summary>
	public class ProdFunction : RangedReduceFunction
	{
		public ProdFunction () : base ("prod")
		{
		}

		public override Expression InitialValue => ValueExpression.One;

		public override Expression ReduceOne (Expression acc, Expression x)
		{
			return acc * x;
		}
	}

	/// <summary>
	/// Returns the smallest of a matrix's elements or of a list of arguments, evaluating each
	/// argument first. It throws when called with no arguments and gives up when any candidate is
	/// not a plain value.
	/// </summary>
	public class MinFunction : InternalExpression
	{
		public MinFunction (string name) : base (name)
		{
		}

		public override Expression Apply (List<Definition> args, Simplifier eval)
		{
			if (args.Count < 1)
				throw new Exception ("At least 1 argument required");

			// When the first argument evaluates to a matrix, only its elements are compared and
			// any further arguments are ignored.
			var acc = args[0].Value.Accept (eval);
			var mm = acc as MatrixExpression;
			if (mm != null) {
				if (mm.Elements.Length == 0)
					return CantApply (args);
				acc = mm.Elements[0];
				if (!(acc is ValueExpression))
					return CantApply (args);
				for (var i = 1; i < mm.Elements.Length; ++i) {
					var x = mm.Elements[i];
					if (!(x is ValueExpression))
						return CantApply (args);
					// The accumulator is replaced only when the comparison evaluates to true, so
					// ties keep the earlier element; for min(3, 1, 2) the accumulator goes 3, 1,
					// 1.
					var test = CreateComparison (acc, x).Accept (eval);
					if (test is ValueExpression && ((ValueExpression)test).IsTrue)
						acc = x;
				}
				return acc;
			}
			
			if (!(acc is ValueExpression))
				return CantApply (args);

			foreach (var d in args.Skip (1)) {
				var x = d.Value.Accept (eval);
				if (!(x is ValueExpression))
					return CantApply (args);
				var test = CreateComparison (acc, x).Accept (eval);
				if (test is ValueExpression && ((ValueExpression)test).IsTrue)
					acc = x;
			}
			return acc;
		}

		/// <summary>
		/// Subclasses change the ordering by overriding this test; MaxFunction swaps it for
		/// greater-than.
		/// </summary>
		protected virtual Expression CreateComparison (Expression acc, Expression newValue) =>
		   newValue.LessThan (acc);
	}

	public class MaxFunction : MinFunction
	{
		public MaxFunction (string name) : base (name)
		{
		}

		protected override Expression CreateComparison (Expression acc, Expression newValue) =>
		   newValue.GreaterThan (acc);
	}

	/// <summary>
	/// Fold that starts from InitialValue and combines terms with ReduceOne. A single matrix
	/// argument folds its elements directly; otherwise the first argument is a term applied to each
	/// element of a matrix or each step of a numeric range.
	/// </summary>
	public abstract class RangedReduceFunction : ReduceFunction
	{
		protected RangedReduceFunction (string name) : base (name)
		{
		}

		public override Expression Apply (List<Definition> args, Simplifier eval)
		{
			if (args.Count == 1) {
				var mat = args[0].Value as MatrixExpression;
				if (mat != null) {
					return EvalMatrix (mat, eval);
				}
				return CantApply (args);
			}
			if (args.Count < 2)
				return CantApply (args);
			var fun = args[0].Value;
			var parms = fun.ToLambdaWithImplicitParameters(eval.Environment).Parameters;
			// The bound variable is the lambda's first parameter, overridden by the name given on
			// the collection argument.
			var xName = "";
			if (parms.Count > 0) {
				xName = parms[0];
			}
			if (!string.IsNullOrEmpty (args[1].Name))
				xName = args[1].Name;

			var m = args[1].Value;
			var mm = m as MatrixExpression;
			if (mm != null) {
				// An empty matrix is returned as is, not InitialValue.
				if (mm.Elements.Length == 0)
					return mm;

				var acc = InitialValue;

				for (var i = 0; i < mm.Elements.Length; i++) {
					var funcall = Funcall (fun, xName, mm.Elements[i]).Accept (eval);
					acc = ReduceOne (acc, funcall);
				}
				return acc;
			}
			
			// Only a range whose first and last ends are both doubles is looped; any other value
			// leaves maxRange null or non-numeric and ends in CantApply.
			m = args[1].Value;
			var range = m as RangeExpression;
			Expression minRange = m;
			if (range != null)
				minRange = range.First;
			Expression maxRange = null;
			if (range != null)
				maxRange = range.Last;
			var minValue = minRange as ValueExpression;
			var maxValue = maxRange as ValueExpression;
			if (minValue != null && minValue.IsDouble && maxValue != null && maxValue.IsDouble) {
				var max = (double)maxValue.Value;
				//
				// Prevent this evaluation if the range is too big.
				//
				if (max - minValue.DoubleValue < RangeExpression.MaxLoopCount) {
					var acc = InitialValue;
					// Steps by one from the first end, including the last end when it is reached:
					// 1 to 3 visits 1, 2, 3, while 0.5 to 2 visits 0.5 and 1.5.
					for (var x = minValue.DoubleValue; x <= max; x++) {
						var funcall = Funcall (fun, xName, new ValueExpression(x, minValue)).Accept (eval);
						acc = ReduceOne (acc, funcall);
					}
					return acc;
				}
			}
			
			return CantApply(args);
		}

		Expression EvalMatrix (MatrixExpression mat, Simplifier s)
		{
			var acc = InitialValue;
			var il = mat.Elements.Length;
			for (var i = 0; i < il; i++) {
				acc = ReduceOne (acc, mat.Elements[i]);
			}
			return acc;
		}

		/// <summary>
		/// When the term is the bound variable itself, the element is used directly instead of
		/// building a call, so summing the variable over 1 to 5 gives 15.
		/// </summary>
		static Expression Funcall (Expression fun, string name, Expression value)
		{
			var vfun = fun as VariableExpression;
			if (vfun != null && vfun.Name == name)
				return value;
			var ps = new List<Definition> {
				new Definition (name, value)
			};
			return new FuncallExpression (fun, ps, 0);
		}
		
		public abstract Expression ReduceOne (Expression acc, Expression x);
		public abstract Expression InitialValue { get; }
	}

	/// <summary>
	/// Lets trigonometric functions take angles with units: a non-numeric argument is converted to
	/// radians, and a result of bare rad evaluates at 1 while a result of c times rad evaluates at
	/// c. Anything else falls back to the base behaviour.
	/// </summary>
	public abstract class RadianFunctionBase : Value1FunctionBase
	{
		protected RadianFunctionBase (string name) : base (name)
		{
		}

		protected override Expression NonValueEval (List<Definition> args, Simplifier eval)
		{
			var a0 = UnitConvertExpression.Convert (args [0].Value, VariableExpression.Rad, eval.Format, eval.UIMode);
			var a0v = a0 as VariableExpression;
			if (a0v != null  && a0v.Name == VariableExpression.Rad.Name) {
				var me = Eval(1.0);
				return new ValueExpression (me, ValueExpression.One);
			}
			var a0m = a0 as MultiplyExpression;
			if (a0m != null && a0m.HasConstant && a0m.Terms.Count == 2 && a0m.Terms[1] is VariableExpression) {
				a0v = a0m.Terms[1] as VariableExpression;
				if (a0v.Name == VariableExpression.Rad.Name) {
					var me = Eval(a0m.Constant.DoubleValue);
					return new ValueExpression (me, a0m.Constant);
				}
			}
			
			return base.NonValueEval (args, eval);
		}
	}

	public class CosFunction : RadianFunctionBase
	{
		public CosFunction () : base ("cos")
		{
		}

		/// <summary>
		/// Chain rule: the derivative of cos(u) is -sin(u) times u'.
		/// </summary>
		public override Expression DerWrt (List<Definition> args, VariableExpression wrt)
		{
			var inner = args[0].Value;
			var dinner = inner.Der (wrt);
			return (SinInternal.Call (inner) * dinner).Negate ();
		}

		/// <summary>
		/// Integrates cos(x) to sin(x) + C and cos(k·x) to (1/k)·sin(k·x) + C when the argument is
		/// a constant times the variable; other arguments use the base rule.
		/// </summary>
		public override Expression IntWrt (List<Definition> args, VariableExpression wrt)
		{
			var a = args.FirstOrDefault ();
			var innerExpr = a != null ? a.Value : null;
			var vix = innerExpr as VariableExpression;
			if (vix != null && vix.Name == wrt.Name) {
				return IntExpression.WithConstant (SinInternal.Call (vix));
			}
			var m = innerExpr as MultiplyExpression;
			if (m != null && m.Terms.Count == 2 && m.HasConstant && m.Terms[1] is VariableExpression && ((VariableExpression)m.Terms[1]).Name == wrt.Name) {
				var coefficient = m.Terms[0];
				return IntExpression.WithConstant ((ValueExpression.One / coefficient) * SinInternal.Call (innerExpr));
			}
			return base.IntWrt (args, wrt);
		}

		protected override double Eval (double value)
		{
			return Math.Cos (value);
		}

		public override bool CanInvertArg (int argIndex)
		{
			return argIndex == 0;
		}

		/// <summary>
		/// The inverse of argument 0 is acos of the value.
		/// </summary>
		public override Expression InvertArg (int argIndex, Expression value, Simplifier eval)
		{
			if (argIndex == 0)
				return new AcosFunction ().Apply (value, eval);
			return base.InvertArg (argIndex, value, eval);
		}
	}
	
	public class AcosFunction : Value1FunctionBase
	{
		public AcosFunction () : base ("acos")
		{
		}

		protected override double Eval (double value)
		{
			return Math.Acos (value);
		}
		
		/// <summary>
		/// Numeric results are returned as a number of radians.
		/// </summary>
		protected override Expression PostprocessValueEval (ValueExpression v)
		{
			return v * VariableExpression.Rad;
		}

		public override bool CanInvertArg (int argIndex)
		{
			return argIndex == 0;
		}

		public override Expression InvertArg (int argIndex, Expression value, Simplifier eval)
		{
			if (argIndex == 0)
				return new CosFunction ().Apply (value, eval);
			return base.InvertArg (argIndex, value, eval);
		}
	}
	
	public class SinFunction : RadianFunctionBase
	{
		public SinFunction () : base ("sin")
		{
		}

		/// <summary>
		/// Chain rule: the derivative of sin(u) is cos(u) times u'.
		/// </summary>
		public override Expression DerWrt (List<Definition> args, VariableExpression wrt)
		{
			var inner = args[0].Value;
			return (CosInternal.Call (inner) * inner.Der (wrt));
		}

		/// <summary>
		/// Integrates sin(x) to -cos(x) + C and sin(k·x) to (-1/k)·cos(k·x) + C for a constant
		/// times the variable; other arguments use the base rule.
		/// </summary>
		public override Expression IntWrt (List<Definition> args, VariableExpression wrt)
		{
			var a = args.FirstOrDefault ();
			var innerExpr = a != null ? a.Value : null;
			var vix = innerExpr as VariableExpression;
			if (vix != null && vix.Name == wrt.Name) {
				return IntExpression.WithConstant (CosInternal.Call (vix).Negate ());
			}
			var m = innerExpr as MultiplyExpression;
			if (m != null && m.Terms.Count == 2 && m.HasConstant && m.Terms[1] is VariableExpression && ((VariableExpression)m.Terms[1]).Name == wrt.Name) {
				var coefficient = m.Terms[0];
				return IntExpression.WithConstant ((ValueExpression.NegativeOne / coefficient) * CosInternal.Call (innerExpr));
			}
			return base.IntWrt (args, wrt);
		}

		protected override double Eval (double value)
		{
			return Math.Sin (value);
		}
		
		public override bool CanInvertArg (int argIndex)
		{
			return argIndex == 0;
		}
		
		public override Expression InvertArg (int argIndex, Expression value, Simplifier eval)
		{
			if (argIndex == 0)
				return new AsinFunction ().Apply (value, eval);
			return base.InvertArg (argIndex, value, eval);
		}
	}

	public class AsinFunction : Value1FunctionBase
	{
		public AsinFunction () : base ("asin")
		{
		}

		/// <summary>
		/// Numeric results are returned as a number of radians.
		/// </summary>
		protected override Expression PostprocessValueEval (ValueExpression v)
		{
			return v * VariableExpression.Rad;
		}

		protected override double Eval (double value)
		{
			return Math.Asin (value);
		}

		public override bool CanInvertArg (int argIndex)
		{
			return argIndex == 0;
		}

		public override Expression InvertArg (int argIndex, Expression value, Simplifier eval)
		{
			if (argIndex == 0)
				return new SinFunction ().Apply (value, eval);
			return base.InvertArg (argIndex, value, eval);
		}
	}
	
	public class TanFunction : RadianFunctionBase
	{
		public TanFunction () : base ("tan")
		{
		}

		/// <summary>
		/// The derivative of tan(u) is u' divided by cos(u) twice; with no argument the base rule
		/// is used.
		/// </summary>
		public override Expression DerWrt (List<Definition> args, VariableExpression wrt)
		{
			if (args.Count < 1)
				return base.DerWrt (args, wrt);

			var inner = args[0].Value;
			var cos = CosInternal.Call (inner);
			return ((ValueExpression.One / cos) / cos) * inner.Der (wrt);
		}

		protected override double Eval (double value)
		{
			return Math.Tan (value);
		}

		public override bool CanInvertArg (int argIndex)
		{
			return argIndex == 0;
		}

		public override Expression InvertArg (int argIndex, Expression value, Simplifier eval)
		{
			if (argIndex == 0)
				return new AtanFunction ().Apply (value, eval);
			return base.InvertArg (argIndex, value, eval);
		}
	}

	public class AtanFunction : Value1FunctionBase
	{
		public AtanFunction () : base ("atan")
		{
		}

		/// <summary>
		/// Numeric results are returned as a number of radians.
		/// </summary>
		protected override Expression PostprocessValueEval (ValueExpression v)
		{
			return v * VariableExpression.Rad;
		}
		
		protected override double Eval (double value)
		{
			return Math.Atan (value);
		}

		public override bool CanInvertArg (int argIndex)
		{
			return argIndex == 0;
		}

		public override Expression InvertArg (int argIndex, Expression value, Simplifier eval)
		{
			if (argIndex == 0)
				return new TanFunction ().Apply (value, eval);
			return base.InvertArg (argIndex, value, eval);
		}
	}
	
	/// <summary>
	/// Expands a function around a point: it needs exactly three arguments, with the variable taken
	/// from the second argument's name, the point from its value and the term count from the third.
	/// </summary>
	public class TaylorExpression : InternalExpression
	{
		private const int MaxExpansions = 32;
		
		public TaylorExpression () : base ("taylor")
		{
		}
		
		public override bool ShouldEvalArgs => false;
		public override Expression Apply (List<Definition> args, Simplifier eval)
		{
			if (args.Count != 3)
				return CantApply (args);
			
			var point = args[1].Value;
			var numTermsVal = args[2].Value as ValueExpression;
			
			// A term count that is not a plain value becomes -1, which, like a count above
			// MaxExpansions, rejects the call.
			var numTerms = numTermsVal?.IntValue ?? -1;

			var wrts = new List<VariableExpression> ();
			if (args[1].HasName) {
				wrts.Add (new VariableExpression(args[1].Name, -1));
			}
			
			var func = InternalExpression.GetArg0 (args, eval, wrts);
			
			var wrt = wrts.FirstOrDefault ();
			
			if (wrt != null && (0 <= numTerms && numTerms <= MaxExpansions)) {
				return ExpandTaylor (func, wrt, point, numTermsVal, eval);
			}
			
			return CantApply (args);
		}
		
		/// <summary>
		/// Builds f(a) plus f⁽ⁿ⁾(a)/n!·(x−a)ⁿ for n from 1 to numTerms and returns it as a lambda
		/// of the variable; for two terms this is f(a) + f'(a)(x−a) + f''(a)/2·(x−a)².
		/// </summary>
		static Expression ExpandTaylor (LambdaExpression func, VariableExpression wrt, Expression point, ValueExpression numTermsVal, Simplifier eval) 
		{
			var numTerms = numTermsVal.IntValue;
			
			var f = func.Value;
			var taylor = eval.SimplifyAtPoint (f, wrt, point);
			var factorial = 1.0;
			
			for (var n = 1; n <= numTerms; n++) {
				factorial *= n;
				var der = f.Der (wrt).Accept (eval);
				var term = eval.SimplifyAtPoint (der, wrt, point);
				
				var numTermsN = new ValueExpression (n, numTermsVal);
				var factorialN = new ValueExpression (factorial, numTermsVal);
				
				taylor += (term / factorialN) * ((wrt - point).Power (numTermsN));
	
				// Each pass differentiates the previous derivative, so the n-th derivative is
				// built up step by step while the factorial grows alongside it.
				f = der;
			}
			
			return new LambdaExpression (wrt, taylor.Accept (eval));
		}
		
	}
}
