/*
 * Rewrites expression trees by visiting each node's children and combining the simplified parts
 * through the operator methods of the expression types. Let bodies and function lookups are
 * simplified by child simplifiers built by CreateSimplifier on new environments, so subclasses
 * that override it keep their behaviour in nested scopes. In this class, a function call is
 * resolved and its arguments are evaluated, but the body is not entered. FuncallLambda,
 * FuncallDefinition and Argument are virtual hooks that return the call or argument largely
 * unchanged here. A depth check limits how far nested environments may grow past their starting
 * depth.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Calca
{
// ReSharper disable once InconsistentNaming
	public class Simplifier : ExpressionVisitor
	{
		protected readonly EvalEnvironment env;
		/// <summary>
		/// LookupOnly turns off both flags on its temporary simplifier.
		/// </summary>
		protected bool VariableConstantsEnabled = true;
		/// <summary>
		/// When false, VisitIf returns conditionals untouched.
		/// </summary>
		bool IfEnabled = true;
		/// <summary>
		/// Limits how many levels env may sit above its StartingDepth before CheckDepth throws.
		/// </summary>
		const int MaxStack = 300;

		public EvalEnvironment Environment
		{
			get
			{
				return env;
			}
		}

		public ExpressionFormat Format { get; private set; }

		public MathUIMode UIMode { get; private set; }

		/// <summary>
		/// Starts from a fresh environment with no parent, a default format and no UI mode.
		/// </summary>
		public Simplifier()
			:this(EvalEnvironment.ForDefinitions(null), new ExpressionFormat(), MathUIMode.None)
		{
		}


		/// <summary>
		/// The format and UI mode pass unchanged to every child simplifier through
		/// CreateSimplifier.
		/// </summary>
		public Simplifier(EvalEnvironment env, ExpressionFormat format, MathUIMode uiMode)
		{
			if(env == null)
				throw new ArgumentNullException("env");
			this.env = env;
			Format = format;
			UIMode = uiMode;
		}


		// ReSharper disable once UnusedMember.Global
		public Expression SimplifyAtPoint(Expression expr, VariableExpression variable, Expression value)
		{
			// Wraps expr in a call that binds the variable to value, so evaluation at a point goes
			// through VisitFuncall.
			var f = new FuncallExpression(expr,
				new List<Definition> {
					new Definition(variable, value)});
			return f.Accept(this);
		}


		void CheckDepth()
		{
			// For example, a starting depth of 2 allows env.Depth up to 302.
			if(env.Depth - env.StartingDepth > MaxStack)
				throw new Exception("Too many function calls (" + MaxStack + ")");
		}


		public Expression SimplifyInNewEnvironment(Expression expr, EvalEnvironment env)
		{
			// The depth of this simplifier's env is checked before the child simplifier is built.
			CheckDepth();
			var simp = CreateSimplifier(env);
			return expr.Accept(simp);
		}


		public override Expression VisitUnitConvert(UnitConvertExpression expr)
		{
			return expr.Simplify(this);
		}

		public override Expression VisitIf(IfExpression expr)
		{
			if(!IfEnabled)
				return expr;
			// A constant condition picks one branch and simplifies only that branch. Otherwise
			// both branches are simplified and the conditional is rebuilt.
			var cond = expr.Condition.Accept(this);
			var val = cond as ValueExpression;
			if(val != null)
			{
				if(val.IsFalsish)
				{
					return expr.FalseValue.Accept(this);
				}
				return expr.TrueValue.Accept(this);
			}
			var trueValue = expr.TrueValue.Accept(this);
			var falseValue = expr.FalseValue.Accept(this);
			return new IfExpression(cond, trueValue, falseValue);
		}

		public override Expression VisitObject(ObjectExpression expr)
		{
			var d = new Dictionary<string, Expression>();
			foreach (var m in expr.Members)
			{
				d.Add(m.Key, m.Value.Accept(this));
			}
			return new ObjectExpression(d);

		}

		public override Expression VisitLet(LetExpression expr)
		{
			// The value is simplified in the outer environment, so it cannot refer to the name it
			// defines. The body sees that name through the new environment.
			var val = expr.Value.Accept(this);
			EvalEnvironment newEnv = EvalEnvironment.ForDefinitions(env);
			newEnv.AddDefinition(new Definition(expr.Name, val));
			var simp = CreateSimplifier(newEnv);
			return expr.Body.Accept(simp);
		}

		/// <summary>
		/// Subclasses override this so that nested scopes use the same simplifier type.
		/// </summary>
		public virtual Simplifier CreateSimplifier(EvalEnvironment env)
		{
			return new Simplifier(env, Format, UIMode);
		}


		public override Expression VisitInternal(InternalExpression expr)
		{
			return expr;
		}

		public override Expression VisitLambda(LambdaExpression expr)
		{
			// A lambda's body is left as is.
			return expr;
		}
		/// <summary>
		/// Arguments are simplified with this simplifier's environment, so one argument cannot see
		/// another's name. Unnamed arguments take parameter names in order. A named argument that
		/// is not a parameter of a non-internal lambda goes into funcEnv, the outer of the two
		/// frames, and stays off the parameter list. For a lambda(x), f(2, y: 3) puts x=2 in
		/// argsEnv and y=3 in funcEnv.
		/// </summary>
		public EvalEnvironment EvalFunctionArguments(FuncallExpression expr, LambdaExpression lambda)
		{
			//
			// We actually need two environments here since the arguments
			// don't get access to each of the other's names
			//
			EvalEnvironment funcEnv = env.Push();
			EvalEnvironment argsEnv = funcEnv.PushFrame();
			List<string> argsNames = lambda.Parameters;

			//
			// Evaluate the arguments before funcalling
			//
			InternalExpression internalLambda = lambda as InternalExpression;
			int nextUnnamed = 0;
			foreach (var arg in expr.Arguments)
			{
				Expression aexpr = arg.Value;
				if(aexpr != null)
				{
					// An internal lambda with ShouldEvalArgs false receives its argument
					// expressions unsimplified.
					if(internalLambda == null || internalLambda.ShouldEvalArgs)
						aexpr = arg.Value.Accept(this);
				}

				string argName = arg.Name;
				if(string.IsNullOrEmpty(argName))
				{
					if(argsNames != null && nextUnnamed < argsNames.Count)
					{
						argName = argsNames[nextUnnamed];
						nextUnnamed++;
					}
				}
				else if(internalLambda == null && argsNames.IndexOf(argName) < 0)
				{
					funcEnv.AddDefinition(argName, aexpr);
					continue;
				}
				argsEnv.AddDefinition(argName, aexpr);
			}


			return argsEnv;
		}

		private Expression LookupOnly(Expression e, List<string> argNames)
		{
			// Binds each named-argument name to an ArgumentExpression placeholder, so those names
			// are not resolved to outer definitions while the function expression is looked up.
			EvalEnvironment tenv = Environment.Push();
			foreach (var argName in argNames)
			{
				tenv.AddDefinition(argName, new ArgumentExpression(argName, -1));
			}
			Simplifier tsimp = CreateSimplifier(tenv);
			tsimp.IfEnabled = false;
			tsimp.VariableConstantsEnabled = false;
			return e.Accept(tsimp);
		}

		public override Expression VisitFuncall(FuncallExpression expr)
		{
			//
			// Get the named arguments
			//
			var argNames = new List<string>();
			foreach (var arg in expr.Arguments)
			{
				if (arg.HasName)
					argNames.Add(arg.Name);
			}
			// The function expression is resolved with conditionals and variable constants left
			// alone.
			Expression table = LookupOnly(expr.Function, argNames);

			//
			// Is this a variable function?
			//
			if(table is VariableExpression)
			{
				// If the function is still an unresolved variable, the call is made on it with
				// each argument simplified.
				return table.Call(expr.Arguments.Select(x => new Definition(x.Name, x.Value.Accept(this))).ToList());
			}

			var realFunction = table as LambdaExpression;
			// A non-lambda result becomes a lambda over the named-argument names. With no named
			// arguments, it uses the parameters implied in the expression.
			var lambda = realFunction ?? (argNames.Count > 0
				? new LambdaExpression(argNames, table)
				: table.ToLambdaWithImplicitParameters(env));

			var argsEnv = EvalFunctionArguments(expr, lambda);

			return FuncallLambda(expr, lambda, argsEnv);
		}

		protected virtual Expression FuncallLambda(FuncallExpression expr, LambdaExpression lambda, EvalEnvironment argsEnv)
		{
			// Returns the call rebuilt with the evaluated arguments, without simplifying the body.
			return new FuncallExpression(expr.Function, argsEnv.Definitions);
		}

		protected virtual Expression FuncallDefinition(FuncallExpression expr, EvalEnvironment argsEnv, bool goodLookup, Definition varFuncDef)
		{
			return new FuncallExpression(expr.Function, argsEnv.Definitions);
		}

		public override Expression VisitVariable(VariableExpression expr)
		{
			return expr;
		}

		public override Expression VisitArgument(ArgumentExpression expr)
		{
			return Argument(expr, this);
		}

		protected virtual Expression Argument(ArgumentExpression expr, ExpressionVisitor visitor)
		{
			return expr;
		}

		public override Expression VisitNot(NotExpression expr)
		{
			return expr.Value.Accept(this).Not();
		}

		public override Expression VisitAbs(AbsExpression expr)
		{
			return expr.Value.Accept(this).Abs();
		}

		public override Expression VisitNorm(NormExpression expr)
		{
			return expr.Value.Accept(this).Norm(expr.P);
		}


		public override Expression VisitAdd(AddExpression expr)
		{
			// The terms are folded from zero with the + operator, so terms a and b become (0 + a)
			// + b.
			Expression e = ValueExpression.Zero;
			foreach(var term in expr.Terms)
			{
				var t = term.Accept(this);
				// Requires simplification!!
				e = e + t;
			}
			return e;
		}

		public override Expression VisitMultiply(MultiplyExpression expr)
		{
			// The terms are folded from one with the * operator in the same way.
			Expression e = ValueExpression.One;
			foreach (var term in expr.Terms)
			{
				var t = term.Accept(this);
				// Mul requires simplification!!
				e = e*t;
			}
			return e;
		}


		public override Expression VisitMod(ModExpression expr)
		{
			var dividend = expr.Dividend.Accept(this);
			var divisor = expr.Divisor.Accept(this);
			return dividend.Mod(divisor);
		}

		public override Expression VisitPower(PowerExpression expr)
		{
			var pbase = expr.Base.Accept(this);
			var exp = expr.Exponent.Accept(this);
			return pbase.Power(exp);
		}

		public override Expression VisitLog(LogExpression expr)
		{
			var val = expr.Value.Accept(this);
			var b = expr.Base.Accept(this);
			return val.Log(b);
		}

		public override Expression VisitRange(RangeExpression expr)
		{
			var first = expr.First.Accept(this);
			var last = expr.Last.Accept(this);
			return new RangeExpression(first, last);
		}

		public override Expression VisitBinary(BinaryExpression expr)
		{
			var l = expr.Left.Accept(this);
			var r = expr.Right.Accept(this);
			Expression def = null;
			if(expr.Op == Binop.And)
			{
				def = l.And(r);
			}
			else if(expr.Op == Binop.Or)
			{
				def= l.Or(r);
			}
			else if(expr.Op == Binop.BinaryAnd)
			{
				def = l.BinaryAnd(r);
			}
			else if(expr.Op == Binop.BinaryOr)
			{
				def = l.BinaryOr(r);
			}
			else if(expr.Op == Binop.EqualTo)
			{
				def = l.EqualTo(r);
			}
			else if(expr.Op == Binop.NotEqualTo)
			{
				def = l.NotEqualTo(r);
			}
			else if(expr.Op == Binop.LessThan)
			{
				def = l.LessThan(r);
			}
			else if(expr.Op == Binop.LessThanOrEqual)
			{
				def = l.LessThanOrEqual(r);
			}
			else if(expr.Op == Binop.GreaterThan)
			{
				def = l.GreaterThan(r);
			}
			else if(expr.Op == Binop.GreaterThanOrEqual)
			{
				def = l.GreaterThanOrEqual(r);
			}
			// A result that differs from the original expression is simplified again. An equal
			// result returns the original, and an unmatched operator rebuilds the expression from
			// the simplified sides.
			if(def != null)
			{
				if(!def.Equals(expr))
				{
					return def.Accept(this);
				}
				return expr;
			}
			return new BinaryExpression(l, expr.Op, r);
		}

		public override Expression VisitIndex(IndexExpression expr)
		{
			var val = expr.Value.Accept(this);
			int k = expr.Indices.Length;
			var ns = new Expression[k];
			for(int i = 0; i < k; i++)
			{
				ns[i] = expr.Indices[i].Accept(this);
			}
			// Every index is simplified before val.Index is applied.
			return val.Index(ns);
		}

		public override Expression VisitMatrix(MatrixExpression expr)
		{
			int k = expr.Elements.Length;
			var ns = new Expression[k];
			for(int i = 0; i < k; i++)
			{
				ns[i] = expr.Elements[i].Accept(this);
			}
			// The row and column counts are kept, and only the elements are simplified.
			return new MatrixExpression(expr.RowCount, expr.ColumnCount, ns);
		}
	}

	/// <summary>
	/// The parameterless constructor uses None.
	/// </summary>
	public enum MathUIMode
	{
		None,
		Html,
	}
}
