/*
 * Replaces argument references in an expression tree with values from a name-keyed map; the solver
 * uses it to inline function bodies.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Calca.Internals;

namespace Calca
{
	public class Substitutor : TransformingExpressionVisitor
    {
        readonly Dictionary<string, Expression> vs;
		
		public Substitutor (IDictionary<string, Expression> vs)
		{
            // The map is copied, so later changes to the caller's dictionary have no effect.
            this.vs = new Dictionary<string, Expression>(vs);
		}

		public override Expression VisitArgument(ArgumentExpression expr)
		{
			Expression value;
			if (vs.TryGetValue(expr.Name, out value))
			{
				return value;
			}
			// Names not in the map stay unchanged.
			return expr;
		}	
	}
}
