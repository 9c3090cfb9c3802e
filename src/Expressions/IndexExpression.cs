using System;

namespace Calca
{
    /// <summary>
    /// An expression that indexes into another.
    /// A[a,b]
    /// </summary>
    public class IndexExpression : Expression
    {
        /// <summary>
        /// Gets the value.
        /// </summary>
        public Expression Value { get; private set; }

        /// <summary>
        /// Gets the indicies.
        /// </summary>
        public Expression [] Indices { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="IndexExpression"/> class.
        /// </summary>
        /// <param name="value">Value.</param>
        /// <param name="indices">Indices.</param>
        public IndexExpression (Expression value, Expression [] indices)
        {
            Value = value;
            Indices = indices;
        }

        /// <summary>
        /// Gets the integer index at the specified dimension, or -1 if it is not an integer value.
        /// </summary>
        /// <param name="dimension">Dimension.</param>
        public int this [int dimension] {
            get {
                // Both an out-of-range dimension and an index that is not an integer constant give
                // -1 instead of throwing.
                if (0 <= dimension && dimension < Indices.Length) {
                    var ve = Indices [dimension] as ValueExpression;
                    if (ve != null && ve.IsInt) {
                        return ve.IntValue;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="T:System.Object"/> is equal to the current
        /// <see cref="T:System.Object"/>; otherwise, <c>false</c>.</returns>
        public override bool Equals (object obj)
        {
            var other = obj as IndexExpression;
            // Lengths are compared first so that the loop below can index both arrays with the
            // same i.
            if (other == null || !other.Value.Equals (Value) || other.Indices.Length != Indices.Length)
                return false;
            for (var i = 0; i < other.Indices.Length; i++) {
                if (!other.Indices [i].Equals (Indices [i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="T:System.Object"/> object.
        /// </summary>
        /// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
        public override int GetHashCode ()
        {
            // Summing makes the hash ignore index order, so A[1,2] and A[2,1] hash alike; Equals
            // still tells them apart by position. Equal expressions still get equal hashes.
            var h = Value.GetHashCode ();
            foreach (var v in Indices) {
                h += v.GetHashCode ();
            }
            return h;
        }

        public override string ToCode (ExpressionFormat provider)
        {
            var b = new System.Text.StringBuilder ();
            b.Append (Value.ToCode(provider));
            b.Append ("[");
            // A separator goes only between indices, so two indices give "A[1, 2]" with no
            // trailing comma.
            for (var i = 0; i < Indices.Length; i++) {
                b.Append (Indices [i].ToCode(provider));
                if (i + 1 < Indices.Length)
                    b.Append (", ");
            }
            b.Append ("]");
            return b.ToString ();
        }

        public override Expression Accept (ExpressionVisitor visitor)
        {
            return visitor.VisitIndex (this);
        }
    }
}
