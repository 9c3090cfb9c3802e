/*
 * Extends the simplifier to evaluate fully. A variable is replaced by its definition, which is
 * then evaluated in turn. Function calls run their lambda bodies in the argument scope, and
 * argument references resolve from the nearest call frame. Unknown names come back unchanged
 * unless they are built-in constants.
 */
using System;
using System.Linq;

namespace Calca
{
	public class Evaluator : Simplifier
	{
		public Evaluator (EvalEnvironment env, ExpressionFormat format, MathUIMode uiMode) : base (env, format, uiMode)
		{
		}

		public override Simplifier CreateSimplifier (EvalEnvironment env)
		{
			return new Evaluator (env, Format, UIMode);
		}

		/// <summary>
		/// Internal functions receive the argument definitions directly. For other lambdas, the
		/// body is simplified in the argument scope, and if that changed it, the result is visited
		/// again. If the result is itself a lambda, its body is applied with the same arguments,
		/// repeating until a simplification leaves a body unchanged.
		/// </summary>
		protected override Expression FuncallLambda (FuncallExpression expr, LambdaExpression lambda, EvalEnvironment argsEnv)
		{
			var il = lambda as InternalExpression;
			if (il != null) {
				return il.Apply (argsEnv.Definitions, this);
			}
			
			var f = lambda;
			var last = f.Value;
			while (f != null) {
				last = SimplifyInNewEnvironment (f.Value, argsEnv);
				if (!last.Equals (f.Value)) {
					last = last.Accept (this);
					f = last as LambdaExpression;
				} else {
					f = null;
				}
			}

			return last;
		}

		/// <summary>
		/// Skips non-frame scopes to reach the call's own frame. Outside any call the argument is
		/// left as written, and an argument missing from the frame becomes a plain variable of the
		/// same name.
		/// </summary>
		protected override Expression Argument(ArgumentExpression expr, ExpressionVisitor visitor)
		{
			var e = env;
			while (e != null && !e.IsFrame) {
				e = e.Parent;
			}
			if (e == null) {
				return expr;
			}
			var def = e.LookupArgument(expr.Name);
			if (def != null && def.Value != null) {
				var nv = def.Value as VariableExpression;
				if (nv != null && nv.Name == expr.Name) {
					return nv;
				}
				return def.Value.Accept(visitor);
			}
			return new VariableExpression(expr.Name);
		}

		/// <summary>
		/// Marks the name as in progress, so a definition that refers back to itself throws instead
		/// of recursing without end.
		/// </summary>
		public override Expression VisitVariable(VariableExpression expr)
		{
			Environment.BeginVariableEval(expr);
			var val = EvalVariable(expr);
			Environment.EndVariableEval(expr, val);
			return val;
		}

		Expression EvalVariable (VariableExpression expr)
		{
			var name = expr.Name;
			
			var def = env.Lookup (name);
			if (def != null && def.Value != null) {
				var nv = def.Value as VariableExpression;
				// A definition whose value is the variable itself is returned as is, since
				// evaluating it would only look the same name up again.
				if (nv != null && nv.Name == name) {
					return nv;
				}
				return def.Value.Accept (this);
			}

			// Definitions are checked first, so a user's own e or pi hides the constant. The
			// checks branch on length, so most names need only one comparison.
			if (VariableConstantsEnabled) {
				var k = name.Length;
				if (k == 1) {
					var r = name [0];
					if (r == 'i')
						return ImaginaryExpression.I;
					if (r == 'j')
						return ImaginaryExpression.J;
					if (r == 'k')
						return ImaginaryExpression.K;
					if (r == 'e')
						return VariableExpression.E;
					if (r == '\u03C0')
						return ValueExpression.PI;
					if (r == '\u221E')
						return ValueExpression.PositiveInfinity;
				} else if (k == 2) {
					if (name == "pi")
						return ValueExpression.PI;
				} else if (k == 3) {
					if (name == "NaN")
						return ValueExpression.NaN;
				} else if (k == 8) {
					if (name == "Infinity")
						return ValueExpression.PositiveInfinity;
				}
			}

			return expr;
		}
	}
}
