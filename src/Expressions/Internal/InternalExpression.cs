/*
 * Keeps a static table of built-in functions keyed by name, filled once by the static constructor,
 * and hands it out through Lookup and as a fresh environment from CreateEnvironment. Each built-in
 * is identified only by its Name: equality, hashing and printed code all use it. Evaluation calls
 * Apply with the argument definitions. The RegOp1 and RegOp2 helpers wrap plain delegates so that
 * a call with the wrong argument count, or with non-numeric operands for the double versions,
 * yields null. Some instances are also kept in public static fields so other code can build calls
 * to them directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calca
{
    public abstract class InternalExpression : LambdaExpression
    {
        /// <summary>
        /// Maps each name to its instance; registering the same name again replaces the earlier
        /// entry, and aliases such as "sum" and "∑" are separate instances.
        /// </summary>
        private static Dictionary<string, InternalExpression> registry;

        public string Name { get; private set; }

        protected InternalExpression(string name) : base(ValueExpression.Zero)
        {
            // A name is required because Equals, GetHashCode and ToCode all depend on it.
            if (name == null)
                throw new ArgumentNullException("name");
            Name = name;
        }
		
		/// <summary>
		/// Two built-ins are equal when their names match, whatever their concrete types, so
		/// aliases like "choose" and "nCr" are never equal to each other.
		/// </summary>
		public override bool Equals(object obj)
		{									 
			var intern = obj as InternalExpression;
			return intern != null && intern.Name == Name;
		}

		public override int GetHashCode()
		{														  
			return Name.GetHashCode();
		}

		public override Expression Accept(ExpressionVisitor visitor)
		{
			return visitor.VisitInternal(this);
		}

        public override string ToCode(ExpressionFormat provider)
        {
            return Name;
        }

        public virtual bool ShouldEvalArgs => true;
        public abstract Expression Apply(List<Definition> args, Simplifier eval);
        /// <summary>
        /// Callers should check CanInvertArg before calling InvertArg, because the default
        /// InvertArg throws.
        /// </summary>
        public virtual bool CanInvertArg(int argIndex)
        {
            return false;
        }
        public virtual Expression InvertArg(int argIndex, Expression value, Simplifier eval)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Returns the call unevaluated, as a funcall of this function with the same arguments.
        /// </summary>
        protected Expression CantApply(List<Definition> args)
        {
            return new FuncallExpression(this, args);
        }

        /// <summary>
        /// Simplifies the first argument into a lambda. The wrts list is both input and output:
        /// when it comes in empty, it is filled with the lambda's parameters, using location -1.
        /// </summary>
        protected static LambdaExpression GetArg0(List<Definition> args, Simplifier eval, List<VariableExpression> wrts)
        {
            if (args.Count < 1)
                throw new ArgumentException("Must be at least one argument", "args");

            Expression arg = args[0].Value;

            LambdaExpression arg0;
            if (wrts.Count > 0)
            {
                var env = eval.Environment.PushFrame();
                foreach (var wrt in wrts)
                    env.AddDefinition(wrt.Name, new ArgumentExpression(wrt.Name, wrt.Location));
                arg = eval.SimplifyInNewEnvironment(arg, env);
            }
            else
            {
                arg = arg.Accept(eval);
            }

            // A result that is already a lambda is used as is, even when wrts were given.
            arg0 = arg as LambdaExpression;
            if (arg0 == null)
                arg0 = (wrts.Count > 0 ? new LambdaExpression(wrts.Select(x => x.Name).ToList(), arg) : arg.ToLambdaWithImplicitParameters(eval.Environment));
            if (wrts.Count == 0)
                wrts.AddRange(arg0.Parameters.Select(x => new VariableExpression(x, -1)));
            return arg0;
        }

        /// <summary>
        /// By default the derivative stays symbolic, as a der call around this call, for subclasses
        /// that have no rule of their own.
        /// </summary>
        public virtual Expression DerWrt(List<Definition> args, VariableExpression wrt)
        {
            return DerInternal.Call(new FuncallExpression(this, args), wrt);
        }

        public virtual Expression IntWrt(List<Definition> args, VariableExpression wrt)
        {
            return IntInternal.Call(new FuncallExpression(this, args), wrt);
        }

        /// <summary>
        /// Returns null for unknown names; a null name throws from the dictionary itself.
        /// </summary>
        public static InternalExpression Lookup(string name)
        {
            InternalExpression intern;
            if (registry.TryGetValue(name, out intern))
                return intern;
            return null;
        }

        /// <summary>
        /// Each call builds a new environment containing every registered built-in under its
        /// registry key.
        /// </summary>
        public static EvalEnvironment CreateEnvironment()
        {
            var env = EvalEnvironment.ForDefinitions(null);
            foreach (var def in registry)
                env.AddDefinition(def.Key, def.Value);
            return env;
        }

        /// <summary>
        /// Running BuildRegistry here fills the table and the public static fields before any
        /// static member is used.
        /// </summary>
        static InternalExpression()
        {
            BuildRegistry();
        }

        private static void BuildRegistry()
        {
            registry = new Dictionary<string, InternalExpression>();
            //TrigonometryExpressions
            CosInternal = RegOp(new Internals.CosFunction());
            SinInternal = RegOp(new Internals.SinFunction());
            RegOp(new Internals.TanFunction());
            RegOp(new Internals.AcosFunction());
            RegOp(new Internals.AsinFunction());
            RegOp(new Internals.AtanFunction());
            // atan2 only evaluates when both operands are numbers, and its double result is
            // multiplied by Rad; for example atan2(1, 1) gives about 0.785 times Rad.
            RegOp2(Math.Atan2, "atan2", x => x * VariableExpression.Rad);
            RegValue1(Math.Cosh, "cosh");
            RegValue1(Math.Sinh, "sinh");
            RegValue1(Math.Tanh, "tanh");

            //Other functions
            RegOp(new PlotFunction());
            RegOp(new InputFunction());
            RegOp(new Internals.MapFunction());
            RegOp(new Internals.ReduceFunction("reduce"));
            RegOp(new Internals.FilterFunction());
            RegOp(new Internals.SumFunction("sum"));
            RegOp(new Internals.SumFunction("∑"));
            RegOp(new Internals.ProdFunction());
            RegOp(new Internals.MinFunction("min"));
            RegOp(new Internals.MaxFunction("max"));
            //Algebra
            RegOp1(x => x.Expand(), "expand");
            DotInternal = RegOp2((a, b) => a.Dot(b), "dot");
            CrossInternal = RegOp2((a, b) => a.Cross(b), "cross");
            ChooseInternal = RegOp2((a, b) => a.Choose(b), "choose");
            // nCr behaves like choose, but ChooseInternal refers only to the "choose" instance.
            RegOp2((a, b) => a.Choose(b), "nCr");
            RegOp1(a => a.Abs(), "abs");
            DerInternal = RegOp(new Internals.DerExpression("der"));
            RegOp(new Internals.DerExpression("∂"));
            IntInternal = RegOp(new Internals.IntExpression("int"));
            RegOp(new Internals.IntExpression("∫"));
            RegOp(new Internals.TaylorExpression());
            RegOp(new JacobianExpression());
            //Exponent
            RegOp1(a => a.Exp(), "exp");
            RegOp2((a, b) => a.Log(b), "log");
            RegOp1(a => a.Ln(), "ln");
            RegOp1(a => a.Log(ValueExpression.Two), "log2");
            RegOp1(a => a.Log(ValueExpression.Ten), "log10");
            // Square root is expressed as a power of one half, so both spellings produce the same
            // symbolic form.
            RegOp1(x => x.Power(ValueExpression.Half), "sqrt");
            RegOp1(x => x.Power(ValueExpression.Half), "√");
            RegOp1(x => x.Inv(), "inv");
            ConjInternal = RegOp1(x => x.Conj(), "conj");
            //Numeric Functions
            SignInternal = RegOp1(a => a.Sign(), "sign");
            FloorInternal = RegOp1(a => a.Floor(), "floor");
            CeilInternal = RegOp1(a => a.Ceil(), "ceil");
            TruncateInternal = RegOp1(a => a.Truncate(), "truncate");
            // Rounding always uses 0 as its argument.
            RoundInternal = RegOp1(a => a.Round(0), "round");
            //Other internal functions
            RegOp(new Internals.TimeOfDayFuncall());
            LenInternal = RegOp1(a => a.Length(), "len");
        }

        public static InternalExpression DotInternal;
        public static InternalExpression CrossInternal;
        public static InternalExpression ChooseInternal;
        public static InternalExpression DerInternal;
        public static InternalExpression IntInternal;
        public static InternalExpression SignInternal;
        public static InternalExpression FloorInternal;
        public static InternalExpression CeilInternal;
        public static InternalExpression TruncateInternal;
        public static InternalExpression RoundInternal;
        public static InternalExpression ConjInternal;
        public static InternalExpression CosInternal;
        public static InternalExpression SinInternal;
        public static InternalExpression LenInternal;

        /// <summary>
        /// Wraps a delegate in a CustomInternalExpression under the given name and registers it.
        /// </summary>
        private static InternalExpression RegOp(CustomInternalExpression.ApplyFunc apply, string name)
        {
            return RegOp(new CustomInternalExpression(name, apply));
        }
        private static InternalExpression RegOp(InternalExpression intern)
        {
            registry[intern.Name] = intern;
            return intern;
        }
        private static InternalExpression RegValue1(Func<double, double> tv, string name)
        {
            return RegOp(new Internals.Value1Function(name, tv));
        }
        /// <summary>
        /// Numeric two-argument form: it computes only when both arguments are ValueExpressions,
        /// passing both operands to the result's constructor, and the optional filter then
        /// post-processes the result. Any other case returns null.
        /// </summary>
        private static InternalExpression RegOp2(Func<double, double, double> tv2, string name, Func<Expression, Expression> filter = null)
        {
            return RegOp(
                (args, eval) =>
                {
                    if (args.Count != 2)
                        return null;
                    Expression arg0 = args[0].Value;
                    Expression arg1 = args[1].Value;

                    var value0 = arg0 as ValueExpression;
                    var value1 = arg1 as ValueExpression;
                    if (value0 != null && value1 != null)
                    {
                        Expression result = new ValueExpression(tv2(value0.DoubleValue, value1.DoubleValue), value0, value1);
                        if (filter != null)
                            result = filter(result);
                        return result;
                    }
                    return null;
                }, name);
        }

        /// <summary>
        /// Symbolic two-argument form: it accepts any expressions and returns whatever the delegate
        /// builds, as long as exactly two arguments are given.
        /// </summary>
        private static InternalExpression RegOp2(Func<Expression, Expression, Expression> te2, string name)
        {
            return RegOp(
                (args, eval) =>
                {
                    if (args.Count != 2)
                        return null;
                    Expression arg0 = args[0].Value;
                    Expression arg1 = args[1].Value;

                    return te2(arg0, arg1);
                }, name);
        }

        /// <summary>
        /// One-argument form: a call with any other number of arguments returns null.
        /// </summary>
        private static InternalExpression RegOp1(Func<Expression, Expression> te, string name)
        {
            return RegOp(
                (args, eval) =>
                {
                    if (args.Count != 1)
                        return null;
                    Expression arg0 = args[0].Value;

                    return te(arg0);
                }, name);
        }
    }
}
