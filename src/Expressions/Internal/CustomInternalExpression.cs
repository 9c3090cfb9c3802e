/*
 * Wraps a delegate as a named internal function: Apply passes the arguments and simplifier to the
 * callback, and a null result is turned into the standard can't-apply result.
 */
using System;
using System.Collections.Generic;

namespace Calca
{
    /// <summary>
    /// An internal function that uses a callback to implement its application.
    /// </summary>
    public class CustomInternalExpression : InternalExpression
    {
        public delegate Expression ApplyFunc(List<Definition> args, Simplifier eval);

        private ApplyFunc apply;

        /// <summary>
        /// The constructor rejects a null callback, so Apply always has one to call.
        /// </summary>
        public CustomInternalExpression(string name, ApplyFunc apply) : base(name)
        {
            if (apply == null)
                throw new ArgumentNullException("apply");
            this.apply = apply;
        }

        public override Expression Apply(List<Definition> args, Simplifier eval)
        {
            Expression value = null;
            if (apply != null)
                value = apply(args, eval);
            if (value == null)
                return CantApply(args);
            return value;
        }
    }
}
