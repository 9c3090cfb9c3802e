/*
 * Loads rewrite rules from math text and matches expressions against them structurally, binding
 * pattern variables to subexpressions. FindRule tries the rules in order on a shared MatchInfo,
 * resetting it before each attempt and keeping the first matching rule's right side as the
 * template. MatchInfo then rebuilds that template with the captured subexpressions substituted for
 * variables.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace Calca
{
	public class Rules
	{
		public class MatchInfo : TransformingExpressionVisitor
		{
			public bool Success;
			public readonly Dictionary<string, Expression> Captures = new Dictionary<string, Expression>();
			public Expression Template;

			public void Reset()
			{
				Success = false;
				Captures.Clear();
				Template = null;
			}

			/// <summary>
			/// Returns null when no rule matched; variables with no capture are kept unchanged.
			/// </summary>
			public Expression Apply()
			{
				if (Template == null) {
					return null;
				} else {
					return Template.Accept(this);
				}
			}

			public override Expression VisitVariable(VariableExpression expr)
			{
				Expression capture;
				if (Captures.TryGetValue(expr.Name, out capture)) {
					return capture;
				} else {
					return expr;
				}
			}
		}

		readonly BinaryExpression[] rules;

		public Rules(TextReader reader)
		{
			// Only the first parsed expression of each nonempty block counts; its binary Left
			// supplies the pattern (left side) and template (right side), and rules with equal
			// sides are dropped because they would rewrite an expression to itself.
			var es = MathText.ReadMathBlocks (reader)
				.Where (l => !String.IsNullOrEmpty(l.Text))
				.Select (l => new { l, es = l.Parse () })
				.Where (a => a.es != null && a.es.Count > 0)
				.Select (a => new { a, e = a.es[0].Left as BinaryExpression })
				.Where (a => a.e != null && !a.e.Left.Equals(a.e.Right))
				.Select (a => a.e);
			rules = es.ToArray ();
		}

		/// <summary>
		/// Text order sets priority. If nothing matches, the last Reset leaves Template null.
		/// </summary>
		public void FindRule (Expression expr, MatchInfo info)
		{
			foreach (var r in rules) {
				// Clears bindings from a failed attempt so they don't constrain the next rule.
				info.Reset();
				Match (r.Left, expr, info);
				if (info.Success) {
					info.Template = r.Right;
					break;
				}
			}
		}

		/// <summary>
		/// Results go through info.Success; mismatched node kinds leave it false. Captures persist
		/// across both sides, so pattern x + x matches q + q but not q + r.
		/// </summary>
		static void Match (Expression pattern, Expression expr, MatchInfo info)
		{
			if (pattern is BinaryExpression && expr is BinaryExpression) {
				var pbop = (BinaryExpression)pattern;
				var ebop = (BinaryExpression)expr;

				if (pbop.Op != ebop.Op) {
					return;
				}

				Match (pbop.Left, ebop.Left, info);

				if (!info.Success) {
					return;
				}

				// A right side matching no case would otherwise leave the left side's true in
				// place.
				info.Success = false;
				Match (pbop.Right, ebop.Right, info);
			} else if (pattern is ValueExpression && expr is ValueExpression) {
				var pval = (ValueExpression)pattern;
				var eval = (ValueExpression)expr;
				info.Success = pval.Value.Equals (eval.Value);
			} else if (pattern is VariableExpression) {
				var pname = ((VariableExpression)pattern).Name;
				Expression capture = null;
				if (info.Captures.TryGetValue (pname, out capture)) {
					info.Success = capture.Equals (expr);
				} else {
					//	Match numbers if they're grounded
					if(pname[0] <= 'p') {
						if(expr is ValueExpression) {
							info.Captures[pname] = expr;
							info.Success = true;
						}
					} else {
						info.Captures[pname] = expr;
						info.Success = true;
					}
				}
			} else if (pattern is NotExpression) {
				var pn = (NotExpression)pattern;
				if (expr is NotExpression) {
					var en = (NotExpression)expr;
					Match (pn.Value, en.Value, info);
				}
			}
		}

		static bool AllDistinct (IEnumerable<VariableExpression> toks)
		{
			if (toks.Any (x => IsValue(x))) return false;

			var n1 = toks.Count();
			var n2 = toks.Select(x => x.Name).Distinct().Count();
			return n1 == n2;
		}

		static bool BinopReduces(VariableExpression rleft, Binop op, VariableExpression rright)
		{
			if (IsValue (rleft) && IsValue (rright))  return true;
			if (rleft.Name == rright.Name) return true;
			if (!IsValue (rleft) && IsValue (rright)) return true;
			return false;
		}

		static string[] ValueNames = new [] { "a", "b", "c", "d"};
		static string[] AnyNames = new [] { "x", "y", "z", "w" };

		public static bool IsValue(VariableExpression expr)
		{
			return expr.Name[0] <= 'p';
		}

		/// <summary>
		/// Yields value-like variables, then the others, then the first unused name from each list;
		/// First throws if all four are taken.
		/// </summary>
		static IEnumerable<VariableExpression> Tokens (IEnumerable<VariableExpression> existingThings)
		{
			var existing = existingThings.ToArray();
			
			foreach (var a in existing.Where(IsValue)) yield return a;
			foreach (var a in existing.Where(x => !IsValue(x))) yield return a;

			yield return new VariableExpression(NextValueName(existing), -1);
			yield return new VariableExpression(NextAnyName(existing), -1);
		}

		static string NextValueName(IEnumerable<VariableExpression> existing)
		{
			return ValueNames.First(x => existing.FirstOrDefault(y => y.Name == x) == null);
		}

		static string NextAnyName(IEnumerable<VariableExpression> existing)
		{
			return AnyNames.First(x => existing.FirstOrDefault(y => y.Name == x) == null);
		}
	}
}
