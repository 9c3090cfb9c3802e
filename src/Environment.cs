/*
 * Models nested evaluation scopes. Each environment holds its own definitions and equations and
 * points at a parent, and lookups search from the innermost scope outward. Push and ForDefinitions
 * create plain child scopes, while PushFrame marks a scope as a function-argument frame that
 * Evaluator looks for separately. Lookups can optionally strip a magnitude prefix such as k from a
 * name. BeginVariableEval and EndVariableEval bracket each variable evaluation, so a name reached
 * again before its evaluation finishes raises an error.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Calca
{
	public class EvalEnvironment
	{
		public readonly EvalEnvironment Parent;
		public readonly int Depth;
		public int StartingDepth { get; private set; }

		public readonly bool IsFrame;

		/// <summary>
		/// Holds the latest definition for each name in this scope only. Definitions keeps every
		/// definition in insertion order, including unnamed ones and earlier ones with the same
		/// name.
		/// </summary>
		readonly Dictionary<string, Definition> definitionsIndex;

		public readonly List<Definition> Definitions;
		public readonly List<Definition> Equations;

		public static EvalEnvironment ForDefinitions (EvalEnvironment parent)
		{
			return new EvalEnvironment (parent, false);
		}

		public EvalEnvironment PushFrame ()
		{
			return new EvalEnvironment (this, true);
		}

		public EvalEnvironment Push ()
		{
			return new EvalEnvironment (this, false);
		}

		/// <summary>
		/// Names whose evaluation is in progress in this scope; the stored values are not used.
		/// </summary>
		readonly Dictionary<string, Expression> varMem = new Dictionary<string, Expression> ();

		protected EvalEnvironment (EvalEnvironment parent, bool isFrame)
		{
			Parent = parent;
			IsFrame = isFrame;
			// The root has depth 0 and each child one more. StartingDepth and the magnitude
			// setting are copied at creation, so later changes to the parent do not reach existing
			// children.
			Depth = (Parent != null ? Parent.Depth + 1 : 0);
			StartingDepth = (Parent != null ? Parent.StartingDepth : 0);
			Definitions = new List<Definition> ();
			definitionsIndex = new Dictionary<string, Definition> ();
			Equations = new List<Definition> ();
			UseMagnitudesDuringLookup = (Parent != null ? Parent.UseMagnitudesDuringLookup : false);
		}

		public void SetStartingDepthToDepth()
		{
			StartingDepth = Depth;
		}

		/// <summary>
		/// Yields the innermost scope first and, within a scope, the newest equation first. It
		/// returns equations named after the variable whose value is zero, and equations whose
		/// value uses the variable. Because it is lazy, it reflects Equations as they stand when
		/// enumerated.
		/// </summary>
		public IEnumerable<Definition> FindEquationsForVariable (string name)
		{
			var e = this;
			while (e != null) {
				for (var i = e.Equations.Count - 1; i >= 0; i--) {
					var eq = e.Equations [i];
					if (eq.Name == name && eq.Value.IsZero) {
						yield return eq;
					}
					if (eq.Value.UsesVariable(name)) {
						yield return eq;
					}
				}
				e = e.Parent;
			}
		}

		public void AddDefinition (Definition def)
		{
			Definitions.Add (def);
			if (!string.IsNullOrEmpty (def.Name)) {
				definitionsIndex [def.Name] = def;
			}
		}

		public void AddDefinition (string name, Expression value)
		{
			var def = new Definition (name, value);
			AddDefinition (def);
		}

		/// <summary>
		/// Stores null instead of deleting. LiteralLookup then finds the entry here, returns null
		/// and stops, which hides any definition of that name in parent scopes.
		/// </summary>
		public void RemoveDefinition (string name)
		{
			if (!string.IsNullOrEmpty (name)) {
				definitionsIndex [name] = null;
			}
		}

		public void AddEquation (string name, Expression expr)
		{
			Equations.Add (new Definition (name, expr));
		}

		public bool UseMagnitudesDuringLookup { get; set; }

		public bool IsUndefined (string name)
		{
			var l = Lookup (name);
			if (l == null)
				return true;
			var v = l.Value as VariableExpression;
			if (v != null && v.Name == name)
				return true;
			return false;
		}

		public Definition Lookup (string name)
		{
			var d = LiteralLookup (name);
			// Tried only when the literal name is unknown, is longer than one character and starts
			// with a magnitude prefix. Example: km is not defined, k is a prefix and m is found,
			// so the result is m's value times k's magnitude, named m and marked IsScaled.
			if (d == null && UseMagnitudesDuringLookup && name.Length > 1 && name.IndexOfAny (ValueExpression.MagnitudePrefixes) == 0) {
				var plain = name.Substring (1);
				d = LiteralLookup (plain);
				if (d != null) {
					var m = ValueExpression.GetMagnitude (name [0]);
					d = new Definition (plain, m * d.Value) {
						IsScaled = true
					};
				}
			}
			return d;
		}

		protected virtual Definition LiteralLookup (string name)
		{
			for (var e = this; e != null; e = e.Parent) {
				Definition d;
				if (e.definitionsIndex.TryGetValue (name, out d)) {
					return d;
				}
			}
			return null;
		}

		/// <summary>
		/// Searches this scope alone, without parents, because a call's arguments sit in the frame
		/// pushed for that call.
		/// </summary>
		public Definition LookupArgument (string name)
		{
			Definition d;
			if (definitionsIndex.TryGetValue (name, out d)) {
				return d;
			}
			return null;
		}

		public void BeginVariableEval (VariableExpression expr)
		{
			if (varMem.ContainsKey (expr.Name)) {
				throw new Exception ("Recursive use of " + expr.Name);
			}
			varMem.Add (expr.Name, null);
		}

		public void EndVariableEval (VariableExpression expr, Expression value)
		{
			varMem.Remove (expr.Name);
		}
	}
}
