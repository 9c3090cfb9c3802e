/*
 * Defines the "input" built-in, which evaluates its arguments first and returns the first one's
 * value. With no arguments it defers to CantApply.
 */
using System;
using System.Numerics;
using System.Collections.Generic;
using Praeclarum.Text;
using Calca.Internals;

namespace Calca
{
	public class InputFunction : InternalExpression
	{
		public InputFunction ()
			: base ("input")
		{
		}
		public override bool ShouldEvalArgs {
			get {
				return true;
			}
		}
		public override Expression Apply (List<Definition> args, Simplifier eval)
		{
			if (args.Count < 1) {
				return CantApply (args);
			}

			return args[0].Value;
		}
	}
}
