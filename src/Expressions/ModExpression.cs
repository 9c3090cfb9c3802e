using System;

namespace Calca
{
    /// <summary>
    /// A modulo expression.
    /// </summary>
    public class ModExpression : Expression
    {
        /// <summary>
        /// Gets the dividend.
        /// </summary>
        public Expression Dividend { get; private set; }

        /// <summary>
        /// Gets the divisor.
        /// </summary>
        public Expression Divisor { get; private set; }

        public ModExpression (Expression dividend, Expression divisor)
        {
            // Rejecting nulls here lets Equals, GetHashCode and ToCode use both operands without
            // checking.
            if (dividend == null)
                throw new ArgumentNullException ("dividend");
            if (divisor == null)
                throw new ArgumentNullException ("divisor");

            Dividend = dividend;
            Divisor = divisor;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="T:System.Object"/> is equal to the current
        /// <see cref="T:System.Object"/>; otherwise, <c>false</c>.</returns>
        public override bool Equals (object obj)
        {
            var me = obj as ModExpression;
            return me != null && me.Dividend.Equals (Dividend) && me.Divisor.Equals (Divisor);
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="T:System.Object"/> object.
        /// </summary>
        /// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
        public override int GetHashCode ()
        {
            // The sum is symmetric, so a mod b and b mod a hash the same; Equals separates them.
            return Dividend.GetHashCode () + Divisor.GetHashCode ();
        }

        public override Expression Accept (ExpressionVisitor visitor)
        {
            return visitor.VisitMod (this);
        }

        public override Expression Mod (Expression divisor)
        {
            // Applying the same divisor twice gives the same result, since (x mod n) mod n equals
            // x mod n, so this expression is returned unchanged.
            if (divisor.Equals (Divisor)) {
                return this;
            }
            return base.Mod (divisor);
        }

        public override string ToCode (ExpressionFormat provider)
        {
            var d = Dividend.ToCode (provider);
            // A nested mod or let dividend is wrapped, as in "(a mod b) mod c", so it reads as one
            // operand.
            if (Dividend is ModExpression || Dividend is LetExpression)
                d = "(" + d + ")";
            return d + " mod " + Divisor.ToCode ((provider));
        }
    }
}
