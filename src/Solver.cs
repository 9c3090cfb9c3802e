/*
 * Solves an equation for one variable. Solve first simplifies the equation with SolverSimplifier.
 * It then walks the result with Inverter, which peels operations off the part that holds the
 * variable and applies their inverses to dumpingGround, a right-hand side that starts at zero.
 * Both passes share one simplifier, which also simplifies each new right-hand side. Success means
 * only the bare variable remains; when a polynomial is solved, its roots come back as a row matrix
 * on the right.
 */
using System;
using System.Collections.Generic;
using Calca.Internals;
using System.Linq;

namespace Calca {
	public class Solver {
		/// <summary>
		/// The expression to solve is never changed, and each Solve call simplifies it afresh.
		/// </summary>
		readonly Expression equation;

		public Solver (Expression equation)
		{
			this.equation = equation;
		}

		/// <summary>
		/// Left is what remains after inversion, and Right is the accumulated other side. Success
		/// is set only by Solve.
		/// </summary>
		public class Solution {
			public bool Success;
			public Expression Left, Right;
            public readonly VariableExpression wrt;

            public Solution(VariableExpression wrt)
			{
				this.wrt = wrt;
			}

            // true if Left = Right can be solved numerically given env
            public bool CanSolveNumerically(EvalEnvironment env)
            {
                if (Left == null || Right == null)
                {
                    return false;
                }
                // Suppose x is undefined. Left "x^5 + x" with Right 3 qualifies; Left "x + y" with
                // y also undefined does not.
                var lundef = Left.GetUndefinedVariables(env);
                var rundef = Right.GetUndefinedVariables(env);
                return lundef.Count == 1 && lundef[0] == wrt.Name
                    && rundef.Count == 0;
            }
		}

		/// <summary>
		/// Walks the variable side top-down. At each node it keeps the operand holding the variable
		/// and replaces dumpingGround with the inverse of that node applied to it. A node that
		/// cannot be inverted is returned as is, which ends the descent.
		/// </summary>
		class Inverter : DepthFirstExpressionVisitor {
			readonly string variable;
			readonly VariableExpression variableExpr;

			/// <summary>
			/// This is the value the subtree being visited must equal, and each replacement is
			/// simplified first.
			/// </summary>
			public Expression dumpingGround;
			readonly SolverSimplifier simp;

            const int MaxPolyPower = 3;

			public Inverter (VariableExpression variableExpr, SolverSimplifier simp)
			{
				this.variableExpr = variableExpr;
				variable = variableExpr.Name;
				dumpingGround = ValueExpression.Zero;
				this.simp = simp;
			}

			/// <summary>
			/// When only the value uses the variable, the same unit conversion is applied to the
			/// right-hand side.
			/// </summary>
			public override Expression VisitUnitConvert (UnitConvertExpression expr)
			{
				var rv = expr.Value.UsesVariable (variable);
				var ru = expr.Units.UsesVariable (variable);
				if (rv && !ru) {
					var ucr = new UnitConvertExpression (dumpingGround, expr.Units);
					dumpingGround = ucr.Accept (simp);
					return expr.Value.Accept (this);
				}
				return expr;
			}

			/// <summary>
			/// If the built-in can invert its first argument, the right-hand side becomes that
			/// inverse. Otherwise the call is applied, and null is returned when it stays a call,
			/// so VisitFuncall keeps the original expression.
			/// </summary>
			Expression InternalFuncall (InternalExpression intern, List<Definition> args)
			{
				if (intern.CanInvertArg (0)) {
					var newrhs = intern.InvertArg (0, dumpingGround, simp);
					dumpingGround = newrhs.Accept (simp);
					return args [0].Value.Accept (this);
				}
				var r = intern.Apply (args, simp);
				if (r is FuncallExpression) {
					return null;
				}
				return r.Accept (this);
			}

			/// <summary>
			/// Calls with no argument that uses the variable are left alone. A user function is
			/// inlined by substituting the argument values into its body, and the body is then
			/// inverted.
			/// </summary>
			public override Expression VisitFuncall (FuncallExpression expr)
			{
				var f = expr.Function.Accept (simp).ToLambdaWithImplicitParameters (simp.Environment);
				var subEnv = simp.EvalFunctionArguments (expr, f);

				if (!subEnv.Definitions.Any (x => x.Value.UsesVariable (variable))) return expr;

				var fi = f as InternalExpression;
				if (fi != null) {
					return InternalFuncall (fi, expr.Arguments) ?? expr;
				}
				else if (f != null) {
					var body = f.Value;
					var s = new Substitutor (subEnv.Definitions.ToDictionary (x => x.Name, x => x.Value));
					var substituted = body.Accept (s);
					return substituted.Accept (this);
				}
				return expr;
			}

			/// <summary>
			/// For log_b(v) = r: if only the base uses the variable, b = v^(1/r); if only the value
			/// does, v = b^r, so log_2(x) = 3 gives x = 8.
			/// </summary>
			public override Expression VisitLog (LogExpression expr)
			{
				var rv = expr.Value.UsesVariable (variable);
				var rb = expr.Base.UsesVariable (variable);
				if (rb && !rv) {
					var b = expr.Base;
					var newrhs = expr.Value.Power (dumpingGround.Inv ());
					dumpingGround = newrhs.Accept (simp);
					return b.Accept (this);
				}
				if (!rb && rv) {
					var x = expr.Value;
					var newrhs = expr.Base.Power (dumpingGround);
					dumpingGround = newrhs.Accept (simp);
					return x.Accept (this);
				}
				return expr;
			}

			/// <summary>
			/// For b^e = r: x^2 = 9 gives 9^(1/2), which is only the positive root; 2^x = 8 gives
			/// log_2(8) = 3.
			/// </summary>
			public override Expression VisitPower (PowerExpression expr)
			{
				var rb = expr.Base.UsesVariable (variable);
				var re = expr.Exponent.UsesVariable (variable);
				if (rb && !re) {
					var b = expr.Base;
					var newrhs = dumpingGround.Power (expr.Exponent.Reciprocate ());
					dumpingGround = newrhs.Accept (simp);
					return b.Accept (this);
				}
				if (!rb && re) {
					var x = expr.Exponent;
					var newrhs = dumpingGround.Log (expr.Base);
					dumpingGround = newrhs.Accept (simp);
					return x.Accept (this);
				}
				return expr;
			}

			/// <summary>
			/// Strips constant factors from both ends of the product and keeps the span from the
			/// first to the last factor that uses the variable. Left factors go in as inverses on
			/// the left of the right-hand side, and right factors are divided on the right, so the
			/// order of factors is kept. For [2, x, 3] = 12, the right-hand side becomes (1/2)*12/3
			/// = 2 and x is left.
			/// </summary>
			public override Expression VisitMultiply (MultiplyExpression expr)
			{

				Expression rs = ValueExpression.One;
				var rl = dumpingGround;
				var invertedSomething = false;
				var i = 0;
				for (var t = 0 ; t < expr.Terms.Count; t++) {
					var x = expr.Terms [t];
					if (x.UsesVariable (variable)) {
						rs *= x;
						i = t;
						break;
					}
					rl = x.Inv () * rl;
					invertedSomething = true;
				}
				// On reaching the last factor that uses the variable, every factor between the
				// first one and it is added back into rs.
				for (var j = expr.Terms.Count - 1 ; j > i; j--) {
					var x = expr.Terms [j];
					if (x.UsesVariable (variable)) {
						for (var k = i + 1; k <= j; k++) {
							rs *= expr.Terms [k];
						}
						break;
					}
					rl = rl / x;
					invertedSomething = true;
				}

				if (invertedSomething) {
					dumpingGround = rl.Accept (simp);
					return rs.Accept (this);
				}
				return expr;
			}

			/// <summary>
			/// Moves terms without the variable to the right-hand side, so x + 5 = 12 gives x = 7.
			/// If every term uses the variable, the code tries factoring and then a polynomial
			/// solve.
			/// </summary>
			public override Expression VisitAdd (AddExpression expr)
			{
				Expression left, right;
				if (SolveLfode (expr, out left, out right)) {
					dumpingGround = right.Accept (simp);
					return left.Accept (this);
				}

				var invertedSomething = false;
				Expression rs = ValueExpression.Zero;
				Expression rl = dumpingGround;
				foreach (var x in expr.Terms) {
					if (x.UsesVariable (variable)) {
						rs += x;
					}
					else {
						rl -= x;
						invertedSomething = true;
					}
				}
				if (invertedSomething) {
					dumpingGround = rl.Accept (simp);
					return rs.Accept (this);
				}

				// some factoring
				Expression e1;
				Expression e2;
				// check if expression is of the form a(b)+a(c) = a(b+c)
				if (expr.Factor (out e1, out e2)) {
					var e1UsesVariable = e1.UsesVariable (variable);
					var e2UsesVariable = e2.UsesVariable (variable);
					if (e1UsesVariable && e2UsesVariable) return expr; // can't factor any further
					// Only the factor that holds the variable is kept, and the right-hand side is
					// divided by the other factor.
					if (e1UsesVariable && !e2UsesVariable) {
						dumpingGround = (dumpingGround / e2).Accept (simp);
						return e1.Accept (this);
					}
					if (!e1UsesVariable && e2UsesVariable) {
						dumpingGround = (dumpingGround / e1).Accept (simp);
						return e2.Accept (this);
					}
				}

				// The bare variable is returned so Solve reports success, with every root placed
				// on the right.
				var poly = SolvePolynomial (expr);
				if (poly != null) {
					dumpingGround = MatrixExpression.FromElements (1, poly.Count, poly);
					return variableExpr;
				}

				return expr;
			}

			// A field of 4 elements, one for each power of the variable
			List<Expression> SolvePolynomial (AddExpression poly)
			{
				// powers[w] is the coefficient of variable^w. Slot 0 starts with the negated
				// right-hand side, so the sum equals zero; x^2 + x = 6 gives [-6, 1, 1, null].
				var powers = new Expression [MaxPolyPower + 1];
				powers [0] = dumpingGround.Negate ();

				foreach (var x in poly.Terms) {
					int w;
					Expression e;
					// A term may carry a coefficient without the variable, but any power outside 0
					// to 3 rejects the whole sum.
					if (GetPolyTerm (x, out w, out e)) {
						if (e.UsesVariable (variable)) return null;
						if (w < 0 || w > MaxPolyPower) return null;
					}
					else {
						if (x.UsesVariable (variable)) return null;
						e = x;
					}
					if (powers [w] == null) {
						powers [w] = e;
					}
					else {
						powers [w] += e;
					}
				}

				// The highest power present chooses the solver.
				if (powers [MaxPolyPower] != null) {
					return SolveCubic (powers [3], powers [2] ?? ValueExpression.Zero,
						powers [1] ?? ValueExpression.Zero, powers [0] ?? ValueExpression.Zero);
				}
				if (powers [2] != null) {
					return SolveQuadratic (powers [2], powers [1] ?? ValueExpression.Zero,
						powers [0] ?? ValueExpression.Zero);
				}
				if (powers [1] != null) {
					return SolveLinear (powers [1], powers [0] ?? ValueExpression.Zero);
				}
				return null;
			}

			static List<Expression> SolveCubic (Expression a, Expression b, Expression c, Expression d)
			{
				return null;
			}

			/// <summary>
			/// Uses the quadratic formula. For a = 1, b = 1, c = -6, det = sqrt(25) = 5, so the
			/// roots are (-1-5)/2 = -3 and (-1+5)/2 = 2.
			/// </summary>
			static List<Expression> SolveQuadratic (Expression a, Expression b, Expression c)
			{
				var det = (b.Square () - ValueExpression.Four * a * c).Sqrt ();
				var frac2a = ValueExpression.Two * a;
				return new List<Expression> () {
					(b.Negate () - det) / frac2a,
					(b.Negate () + det) / frac2a,
				};
			}

			/// <summary>
			/// Solves ax + b = 0, so a = 2, b = -6 gives 3.
			/// </summary>
			static List<Expression> SolveLinear (Expression a, Expression b)
			{
				return new List<Expression> () { b.Negate () / a };
			}

			/// <summary>
			/// Recognises the bare variable, which has power 1, or the variable raised to an
			/// integer literal.
			/// </summary>
			bool GetPolyVariable (Expression term, out int power)
			{
				var vExpr = term as VariableExpression;
				if (vExpr != null && vExpr.Name == variable) {
					power = 1;
					return true;
				}
				var pExpr = term as PowerExpression;
				if (pExpr != null && pExpr.Base is VariableExpression 
					&& ((VariableExpression)pExpr.Base).Name == variable
					&& pExpr.Exponent is ValueExpression
					&& ((ValueExpression)pExpr.Exponent).IsInt) {
					power = ((ValueExpression)pExpr.Exponent).IntValue;
					return true;
				}

				power = 0;
				return false;
			}

			/// <summary>
			/// Accepts a lone variable power or a product holding one, and multiplies the other
			/// factors into rest. A product with no variable power returns false.
			/// </summary>
			bool GetPolyTerm (Expression term, out int power, out Expression rest)
			{
				if (GetPolyVariable (term, out power)) {
					rest = ValueExpression.One;
					return true;
				}

				var mExpr = term as MultiplyExpression;
				if (mExpr != null) {
					rest = ValueExpression.One;
					var foundPower = false;
					foreach (var x in mExpr.Terms) {
						int p;
						if (GetPolyVariable (x, out p)) {
							foundPower = true;
							power = p;
						}
						else {
							rest = rest * x;
						}
					}
					return foundPower;
				}

				rest = null;
				return false;
			}

			/// <summary>
			/// True only for a derivative whose value is the bare variable.
			/// </summary>
			bool IsFirstOrderDer (Expression expr)
			{
				var dexpr = expr as DerExpression;
				if (dexpr == null) return false;
				var vExpr = dexpr.Value as VariableExpression;
				return vExpr != null && vExpr.Name == variable;
			}

			bool SolveLfode(AddExpression poly, out Expression left, out Expression right)
			{
				left = ValueExpression.Zero;
				right = ValueExpression.Zero;
				return false;
			}

			/// <summary>
			/// not(v) = r becomes v = not(r).
			/// </summary>
			public override Expression VisitNot (NotExpression expr)
			{
				if (expr.Value.UsesVariable (variable)) {
					var nr = dumpingGround.Not ();
					dumpingGround = nr.Accept (simp);
					return expr.Value.Accept (this);
				}
				return expr;
			}

			/// <summary>
			/// Combines the right-hand side with expr through op, then simplifies the result.
			/// </summary>
			void InvertRhs (Binop op, Expression expr)
			{
				var be = new BinaryExpression (dumpingGround, op, expr);
				dumpingGround = be.Accept (simp);
			}

			/// <summary>
			/// If neither side uses the variable, the whole node is subtracted into the right-hand
			/// side and zero is returned. If both sides do, the code recurses only when
			/// simplification changed the node, which prevents endless recursion.
			/// </summary>
			public override Expression VisitBinary (BinaryExpression expr)
			{
				var rl = expr.Left.UsesVariable (variable);
				var rr = expr.Right.UsesVariable (variable);
				if (!rl && !rr) {
					var sub = dumpingGround.Subtract (expr);
					dumpingGround = sub.Accept (simp);
					return ValueExpression.Zero;
				}
				if (!rl && rr) {
					return expr;
				}
				if (rl && !rr) {
					return expr;
				}

				var simplified = expr.Accept (simp);
				if (!simplified.Equals (expr)) {
					return simplified.Accept (this);
				}
				return expr;
			}
		}

		class SolverSimplifier : Simplifier {
			string variable;

			public SolverSimplifier (string variable, EvalEnvironment env, ExpressionFormat format, MathUIMode uiMode)
				: base (env, format, uiMode)
			{
				this.variable = variable;
			}

			/// <summary>
			/// The variable is passed on, so simplifiers for nested environments behave the same
			/// way.
			/// </summary>
			public override Simplifier CreateSimplifier (EvalEnvironment env)
			{
				return new SolverSimplifier (variable, env, Format, UIMode);
			}

			/// <summary>
			/// A defined name is replaced by its stored value, and an undefined one, such as an
			/// undefined solve variable, is kept.
			/// </summary>
			public override Expression VisitVariable (VariableExpression expr)
			{
				var def = env.Lookup (expr.Name);
				if (def != null) {
					return def.Value;
				}
				return expr;
			}

			/// <summary>
			/// When the lookup failed and the result is still a call whose arguments use the
			/// variable, the simplified function expression is returned instead.
			/// </summary>
			protected override Expression FuncallDefinition (FuncallExpression expr, EvalEnvironment argsEnv, bool goodLookup, Definition varFuncDef)
			{
				var r = base.FuncallDefinition (expr, argsEnv, goodLookup, varFuncDef);
				if (goodLookup) return r;
				var rf = r as FuncallExpression;
				if (rf != null && rf.Arguments.Any (a => a.Value.UsesVariable (variable))) {
					return expr.Function.Accept (this);
				}
				return r;
			}
		}

		/// <summary>
		/// Simplify, invert, then read dumpingGround, in that order. For 2*x + 4, VisitAdd gives -4
		/// = 2*x, then VisitMultiply gives x = -2, a success.
		/// </summary>
		public Solution Solve (VariableExpression wrt, EvalEnvironment env, ExpressionFormat format, MathUIMode uiMode)
		{
			var s = new SolverSimplifier (wrt.Name, env, format, uiMode);
			var left = equation.Accept (s);
			var inv = new Inverter (wrt, s);
			var simplified = left.Accept (inv);
			var right = inv.dumpingGround;
			var solution = new Solution (wrt) {
				Left = simplified,
				Right = right,
			};
			if (simplified is VariableExpression && ((VariableExpression)simplified).Name == wrt.Name) {
				solution.Success = true;
			}
			else {
				solution.Success = false;
			}
			return solution;
		}
	}
}
