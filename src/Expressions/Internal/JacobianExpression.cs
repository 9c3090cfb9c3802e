/*
 * Builds a Jacobian matrix by differentiating each function with respect to each variable. Apply
 * sorts the arguments into functions and variables. If no variables are given, it takes them from
 * the functions' undefined variables and removes duplicates. CreateMatrix then fills in one
 * derivative for each function-variable pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calca
{
    public class JacobianExpression : InternalExpression
    {
        public JacobianExpression() : base("jacobian")
        {
        }

        public override Expression Apply(List<Definition> args, Simplifier eval)
        {
            var funcs = new List<Expression>();
            var wrts = new List<VariableExpression>();
            foreach (var arg in args)
            {
                var value = arg.Value;
                {
                    MatrixExpression matrix = value as MatrixExpression;
                    if (matrix != null)
                    {
                        funcs.AddRange(matrix.Elements);
                        continue;
                    }
                }
                {
                    var variable = value as VariableExpression;
                    // A variable counts as a differentiation variable only when there are several
                    // arguments, so a lone argument such as jacobian(x) is kept as a function.
                    if (variable != null && args.Count > 1)
                    {
                        wrts.Add(variable);
                        continue;
                    }
                }
                funcs.Add(value);
            }

            if (wrts.Count == 0)
            {
                //If we haven't got wrt parameters, generate them from functions.
                var wrtVars = funcs.SelectMany(f => f.GetUndefinedVariables(eval.Environment), (f, v) => new VariableExpression(v, -1));
                wrts.AddRange(wrtVars);
            }
            // With no functions or no variables there is nothing to differentiate, so the call is
            // left unapplied.
            if (wrts.Count > 0 && funcs.Count > 0)
            {
                // Distinct also drops repeats that arise when several functions share the same
                // undefined variable.
                wrts = wrts.Distinct().ToList();
                return CreateMatrix(funcs, wrts);
            }
            return CantApply(args);
        }

        private Expression CreateMatrix(List<Expression> funcs, List<VariableExpression> wrts)
        {
            int tall = funcs.Count;
            int wide = wrts.Count;

            // For example, two functions and three variables give a 2-row, 3-column matrix of six
            // derivatives, and Offset maps row i, column j to its array slot.
            var elems = new Expression[tall * wide];

            for (int i = 0; i < tall; ++i)
            {
                var func = funcs[i];
                for (int j = 0; j < wide; ++j)
                {
                    var wrt = wrts[j];
                    var res = func.Der(wrt);
                    elems[MatrixExpression.Offset(i, j, tall)] = res;
                }
            }

            return MatrixExpression.FromElements(tall, wide, elems);
        }
    }
}
