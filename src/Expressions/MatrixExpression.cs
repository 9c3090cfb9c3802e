/*
 * Holds a matrix of expressions as a flat array in column-major order, so element (row, col) sits
 * at index row + col * RowCount, and every method reads and writes through that layout. Factory
 * methods build vectors and padded matrices, and the indexer and Index pull out single elements or
 * clamped sub-blocks. Arithmetic, comparison, dot, cross, norm and determinant work element by
 * element or by cofactor expansion, producing new matrices and leaving this one unchanged. Inverse
 * has two paths: all-numeric square matrices are converted to doubles and solved through the LU
 * routines in Matrix, and small symbolic matrices use the adjugate divided by the determinant.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calca
{
    /// <summary>
    /// A matrix expression.
    /// </summary>
    public class MatrixExpression : Expression
    {
        /// <summary>
        /// Gets the row count.
        /// </summary>
        public int RowCount { get; private set; }

        /// <summary>
        /// Gets the column count.
        /// </summary>
        public int ColumnCount { get; private set; }

        /// <summary>
        /// Gets the elements.
        /// </summary>
        public Expression [] Elements { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MatrixExpression"/> class.
        /// </summary>
        /// <param name="rowCount">Row count.</param>
        /// <param name="colCount">Col count.</param>
        /// <param name="elements">Elements.</param>
        public MatrixExpression (int rowCount, int colCount, params Expression[] elements)
        {
            if (rowCount < 0)
                throw new ArgumentException ("Must be >= 0", "rowCount");
            if (colCount < 0)
                throw new ArgumentException ("Must be >= 0", "colCount");
            if (elements == null)
                throw new ArgumentNullException ("elements");
            // The product check allows empty shapes: a 0xN or Nx0 matrix takes a zero-length
            // array, while a 2x3 matrix needs exactly six elements laid out column by column.
            if (rowCount * colCount != elements.Length)
                throw new ArgumentException ("Wrong number of elements", "elements");

            RowCount = rowCount;
            ColumnCount = colCount;
            Elements = elements;
        }


        /// <summary>
        /// Create a 1xN matrix from the specified columns.
        /// </summary>
        /// <param name="cols">Cols.</param>
        public static MatrixExpression FromColumns (IEnumerable<Expression> cols)
        {
            var a = cols.ToArray ();

            var c = a.Length;
            var r = 1;
            // Zero columns gives a 0x0 matrix rather than 1x0, so an empty list has no rows
            // either.
            if (c == 0)
                r = 0;
            
            return new MatrixExpression(r, c, a);
        }

        /// <summary>
        /// Create a Nx1 matrix from the specified rows.
        /// </summary>
        /// <param name="rows">Rows.</param>
        public static MatrixExpression FromRows (IEnumerable<Expression> rows)
        {
            var a = rows.ToArray ();

            var r = a.Length;
            var c = 1;
            // As in FromColumns, an empty list gives 0x0 rather than 0x1.
            if (r == 0)
                c = 0;

            return new MatrixExpression(r, c, a);
        }

        /// <summary>
        /// Create a ND matrix from the specified elements.
        /// </summary>
        /// <param name="rowCount">Row count.</param>
        /// <param name="colCount">Col count.</param>
        /// <param name="elements">Elements.</param>
        public static Expression FromElements (int rowCount, int colCount, IEnumerable<Expression> elements)
        {
            var a = elements.ToArray ();

            // The count is checked here too so the error names the mismatch between the element
            // list and the dimensions; the constructor would reject it anyway with a different
            // message.
            if (a.Length != rowCount * colCount)
                throw new ArgumentException ("Number of matrix elements mismatch with dimensions");

            return new MatrixExpression(rowCount, colCount, a);
        }

        /// <summary>
        /// Create a ND matrix from the specified rows and/or columns.
        /// </summary>
        /// <param name="rows">Rows or lists of columns.</param>
        public static Expression FromRowsAndColumns (List<List<Expression>> rows)
        {
            var r = rows.Count;
            // The width is the longest row; LINQ Max throws InvalidOperationException on an empty
            // list, so at least one row is required.
            var c = rows.Select (x => x.Count).Max ();

            var a = new Expression[r * c];

            for (var i = 0; i < r; i++) {
                var row = rows [i];
                for (var j = 0; j < c; j++) {
                    // Rows arrive in reading order but are stored column-major with stride r; rows
                    // shorter than the longest are padded with zero, so [[1, 2], [3]] becomes a
                    // 2x2 matrix whose element (1, 1) is zero.
                    var j1 = Offset (i, j, r);
                    if (j < row.Count) {
                        a [j1] = row [j];
                    } else {
                        a [j1] = ValueExpression.Zero;
                    }
                }
            }

            return new MatrixExpression (r, c, a);
        }

        /// <summary>
        /// Gets the element with the specified row and col.
        /// </summary>
        /// <param name="row">Row.</param>
        /// <param name="col">Col.</param>
        public Expression this [int row, int col] {
            get {
                var i = Offset (row, col);
                // The bounds test is on the combined flat offset, not on row and col separately;
                // when that offset falls outside the array, the first element is returned instead
                // of throwing.
                if (0 > i || i >= Elements.Length) {
                    return Elements [0];
                }
                return Elements [i];
            }
        }

        /// <summary>
        /// A half-open run of indices along one dimension; the default value has Length 0 and so
        /// counts as invalid, which Index uses to mean the index could not be understood.
        /// </summary>
        struct ValRange
        {
            public int Start, Length;
            public bool Valid { get { return Length > 0; } }
        }

        /// <summary>
        /// A RangeExpression with numeric ends is inclusive: 2..4 gives Start 2, Length 3, and a
        /// reversed range such as 4..2 gives an invalid range. A plain value gives a run of one.
        /// Anything else, including ranges with symbolic ends, gives an invalid range.
        /// </summary>
        private ValRange MakeRange (Expression expr)
        {
            var rangeExpr = expr as RangeExpression;
            if (rangeExpr != null) {
                var start = rangeExpr.First as ValueExpression;
                var end = rangeExpr.Last as ValueExpression;
                if (start != null && end != null) {
                    var s = start.IntValue;
                    var e = end.IntValue;
                    if (e < s)
                        return new ValRange();
                    return new ValRange{ Start = s, Length = e - s + 1 };
                }
            }
            var valExpr = expr as ValueExpression;
            if (valExpr != null) {
                return new ValRange{ Start = valExpr.IntValue, Length = 1 };
            }
            return new ValRange ();
        }

        /// <summary>
        /// Index this expression with the specified indices.
        /// </summary>
        /// <param name="indices">Indices.</param>
        public override Expression Index (params Expression [] indices)
        {
            // Convert indices to ranges;
            var col = default (ValRange);
            var row = default (ValRange);
            if (indices.Length == 1) {
                var r = MakeRange (indices [0]);
                if (r.Valid) {
                    // A single index is a flat column-major position. For a 3x2 matrix, index 4
                    // gives column 4 / 3 = 1 and row 4 - 1 * 3 = 1, which is element (1, 1) at
                    // offset 1 + 1 * 3 = 4. A range keeps its length only along the dimension that
                    // has more than one entry, so on a 1x5 row vector the range 1..3 becomes row
                    // 0, columns 1 to 3.
                    col = new ValRange{ Start = r.Start / RowCount, Length = RowCount == 1 ? r.Length : 1 };
                    row = new ValRange{ Start = r.Start - col.Start * RowCount, Length = ColumnCount == 1 ? r.Length : 1 };
                }
            } else if (indices.Length == 2) {
                // With two indices the first selects rows and the second columns, each as a value
                // or inclusive range.
                row = MakeRange (indices [0]);
                col = MakeRange (indices [1]);
            }
            
            // Other index counts, or indices that are not numeric values or ranges, are handed to
            // the base class.
            if (!row.Valid || !col.Valid) {
                return base.Index (indices);
            }

            // Clamp the rows and columns to the 0 lower bound
            if (row.Start < 0) {
                // A negative start shortens the run by the same amount: start -2 with length 5
                // becomes start 0 with length 3, keeping only the part that lies inside the
                // matrix.
                row.Length += row.Start;
                row.Start = 0;
            } 
            
            if (col.Start < 0) {
                col.Length += col.Start;
                col.Start = 0;
            }
            
            // A run that lay entirely below zero has no length left, and the result is zero rather
            // than an error.
            if (!row.Valid || !col.Valid)
                return ValueExpression.Zero;

            // Clamp the columns
            var rowLen = Math.Min (row.Length, RowCount - row.Start);
            // The end is clamped to the matrix size: on a 3-row matrix, rows starting at 2 with
            // length 4 keep only 3 - 2 = 1 row. A start past the last row or column leaves a
            // length of zero or less, which also gives zero.
            var colLen = Math.Min (col.Length, ColumnCount - col.Start);

            if (rowLen <= 0 || colLen <= 0)
                return ValueExpression.Zero;

            // Index by advancing the elements by row or column
            if (rowLen == 1 && colLen == 1) {
                // A single selected cell is returned as the element itself, not wrapped in a 1x1
                // matrix.
                return this [row.Start, col.Start];
            }

            var elements = new Expression[rowLen * colLen];
            for (var i = 0; i < rowLen; i++) {
                for (var j = 0; j < colLen; j++) {
                    // The sub-block is built with its own row count as stride, so it keeps the
                    // column-major layout of a rowLen x colLen matrix.
                    elements [Offset (i, j, rowLen)] = this [row.Start + i, col.Start + j];
                }
            }
            return new MatrixExpression (rowLen, colLen, elements);
        }

        /// <summary>
        /// Offset the specified row and col.
        /// </summary>
        /// <param name="row">Row.</param>
        /// <param name="col">Col.</param>
        public int Offset (int row, int col)
        {
            // Column-major offset with this matrix's row count as stride; for a 2x3 matrix, (1, 2)
            // maps to 1 + 2 * 2 = 5.
            return row + col * RowCount;
        }

        /// <summary>
        /// Offset the specified row and col and rowCount.
        /// </summary>
        /// <param name="row">Row.</param>
        /// <param name="col">Col.</param>
        /// <param name="rowCount">Row count.</param>
        public static int Offset (int row, int col, int rowCount)
        {
            return row + col * rowCount;
        }

        /// <summary>
        /// Gets a value indicating whether all the elements are simple values.
        /// </summary>
        /// <value><c>true</c> if all values; otherwise, <c>false</c>.</value>
        public bool AllValues {
            get {
                foreach (var e in Elements) {
                    if (!(e is ValueExpression))
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Length this instance.
        /// </summary>
        public override Expression Length ()
        {
            // A matrix with more than one row and more than one column reports its shape as a 1x2
            // matrix [rows, cols]; vectors, 1x1 and empty matrices report their element count
            // instead.
            if (RowCount > 1 && ColumnCount > 1) {
                return new MatrixExpression (1, 2, 
                    ValueExpression.GetInt (RowCount), 
                    ValueExpression.GetInt (ColumnCount));
            }
            return ValueExpression.GetInt (Elements.Length);
        }

        /// <summary>
        /// If this if a vector, returns the magnitude.
        /// If this is a square matrix, returns the determinant
        /// </summary>
        public override Expression Abs ()
        {
            // Vectors, including 1x1 matrices, get their Euclidean length; other square matrices
            // smaller than 16x16 get their determinant, whose cofactor expansion grows factorially
            // with size.
            if (RowCount == 1 || ColumnCount == 1) {
                return Norm (2);
            }
            if (RowCount == ColumnCount && RowCount < 16) {
                return Determinate ();
            }
            return base.Abs ();
        }

        /// <summary>
        /// L1 or L2 norm.
        /// </summary>
        /// <param name="p">The power.</param>
        public override Expression Norm (int p)
        {
            // Only vectors and positive p are handled here: the result is (sum of |x|^p)^(1/p), so
            // p = 2 on [3, 4] gives (9 + 16)^(1/2) = 5 and p = 1 gives 7. Matrices and other p go
            // to the base class.
            if (p > 0 && (RowCount == 1 || ColumnCount == 1)) {
                var pe = ValueExpression.GetInt (p);
                var ipe = new ValueExpression (1.0 / p, 10, false, 0);
                Expression sum = ValueExpression.Zero;
                for (var i = 0; i < Elements.Length; i++) {
                    sum += Elements [i].Abs ().Power (pe);
                }
                return sum.Power (ipe);
            }
            return base.Norm (p);
        }

        /// <summary>
        /// Builds a matrix of the same shape whose element i is tx(i), so callers work with flat
        /// indices that line up between matrices of equal shape.
        /// </summary>
        private Expression TransformElements (Func<int, Expression> tx)
        {
            var r = new Expression[Elements.Length];
            for (var i = 0; i < Elements.Length; i++) {
                r [i] = tx (i);
            }
            return new MatrixExpression (RowCount, ColumnCount, r);
        }


        /// <summary>
        /// Determines whether this instance is less than the specified other.
        /// </summary>
        /// <returns>Returns true if this is less than the other | a[i] &lt; b[i]</returns>
        /// <param name="other">Other.</param>
        public override Expression LessThan (Expression other)
        {
            var rm = other as MatrixExpression;
            // Matrices of identical shape compare element by element into a matrix of per-element
            // results; any other operand falls back to the base comparison. The three methods
            // below follow the same pattern.
            if (DimensionsMatch (rm)) {
                return TransformElements (i => Elements [i].LessThan (rm.Elements [i]));
            }
            return base.LessThan (other);
        }

        /// <summary>
        /// Determines whether this instance is less than or equal the specified other.
        /// </summary>
        /// <returns>Returns true if this is less than or equal to the other | a[i] &lt;= b[i]</returns>
        /// <param name="other">Other.</param>
        public override Expression LessThanOrEqual (Expression other)
        {
            var rm = other as MatrixExpression;
            if (DimensionsMatch (rm)) {
                return TransformElements (i => Elements [i].LessThanOrEqual (rm.Elements [i]));
            }
            return base.LessThanOrEqual (other);
        }

        /// <summary>
        /// Determines whether this instance is greater than the specified other.
        /// </summary>
        /// <returns>Returns true if this is greater than the other | a[i] > b[i]</returns>
        /// <param name="other">Other.</param>
        public override Expression GreaterThan (Expression other)
        {
            var rm = other as MatrixExpression;
            if (DimensionsMatch (rm)) {
                return TransformElements (i => Elements [i].GreaterThan (rm.Elements [i]));
            }
            return base.GreaterThan (other);
        }

        /// <summary>
        /// Determines whether this instance is greater than or equal the specified other.
        /// </summary>
        /// <returns>Returns true if this is greater than or equal to the other | a[i] >= b[i]</returns>
        /// <param name="other">Other.</param>
        public override Expression GreaterThanOrEqual (Expression other)
        {
            var rm = other as MatrixExpression;
            if (DimensionsMatch (rm)) {
                return TransformElements (i => Elements [i].GreaterThanOrEqual (rm.Elements [i]));
            }
            return base.GreaterThanOrEqual (other);
        }
        
        bool DimensionsMatch (MatrixExpression rm)
        {
            // A null operand, which is what a non-matrix operand becomes after the as cast, never
            // matches.
            return rm != null && RowCount == rm.RowCount && ColumnCount == rm.ColumnCount;
        }

        /// <summary>
        /// Only RowCount is read, so the matrix must be square; Abs, Inv and CoFactor check or
        /// ensure that before calling. A 0x0 matrix yields one.
        /// </summary>
        Expression Determinate ()
        {
            var dim = RowCount;
            if (dim < 1)
                return ValueExpression.One;
            if (dim == 1) {
                return Elements [0];
            }
            if (dim == 2) {
                // For a 2x2 matrix, Elements[0] is (0, 0) and Elements[3] is (1, 1) in
                // column-major order, so this is ad - bc.
                return Elements [0] * Elements [3] - this [0, 1] * this [1, 0];
            }
            Expression det = ValueExpression.Zero;
            // Larger matrices expand along column 0: for each row i, the minor drops row i and
            // column 0, and its determinant is computed recursively.
            for (var i = 0; i < dim; i++) {
                var coElements = new Expression[(dim - 1) * (dim - 1)];
                for (var j = 1; j < dim; j++) {
                    int w = 0;
                    for (var k = 0; k < dim; k++) {
                        if (k != i) {
                            // Column j of the original becomes column j - 1 of the minor, and w
                            // packs the surviving rows together so the minor stays contiguous.
                            coElements [Offset (w, j - 1, dim - 1)] = this [k, j];
                            w++;
                        }
                    }
                }
                var coMatrix = new MatrixExpression (dim - 1, dim - 1, coElements);
                var coDeterminate = coMatrix.Determinate ();
                // (-1)^(i + 2) equals (-1)^i, the cofactor sign for position (i, 0): rows 0, 2, 4
                // add and rows 1, 3 subtract.
                var t = new ValueExpression (Math.Pow (-1, 1 + i + 1), 10, false, 0);

                det += t * this [i, 0] * coDeterminate;
            }
            return det;
        }

        public override Expression Inv ()
        {
            var dim = RowCount;
            // Elements are copied in their column-major order, but the LU routines read the array
            // row after row, so m holds the transpose of this matrix. Solving the transpose
            // against unit vector j gives column j of the inverse of the transpose, which is row j
            // of the inverse.
            if (AllValues && RowCount == ColumnCount) {
                var m = new double [dim * dim];
                for (var i = 0; i < m.Length; i++) {
                    m [i] = ((ValueExpression)Elements [i]).DoubleValue;
                }
                var ipvt = new int[dim];
                var scales = new double[dim];
                // Factors m in place; ipvt and scales receive the row swaps and row scales that
                // lu_solve relies on, so this call must come before any solve.
                Matrix.lu_factor (m, dim, ipvt, scales);
                var e = new Expression[m.Length];
                var s = new double[dim];
                for (var j = 0; j < dim; j++) {
                    for (var i = 0; i < dim; i++) {
                        // s is reset to unit vector j before each solve because lu_solve
                        // overwrites it with the solution.
                        s [i] = (j == i) ? 1 : 0;
                    }
                    Matrix.lu_solve (m, dim, ipvt, s);
                    for (var i = 0; i < dim; i++) {
                        // Since s holds row j of the inverse, s[i] is stored at (j, i). Each
                        // result is built with Elements[0] passed alongside the number.
                        e [this.Offset (j, i)] = new ValueExpression (s [i], (ValueExpression)Elements [0]);
                    }
                }
                return new MatrixExpression (dim, dim, e);

            }
            // Symbolic square matrices up to 8x8 are inverted as adjugate over determinant; a
            // determinant that is known to be zero skips to the fallback.
            if (RowCount == ColumnCount && RowCount <= 8) {
                var determinate = Determinate ();
                if (!determinate.IsZero) {
                    if (!(determinate is AddExpression)) {
                        var coFactor = CoFactor ();
                        var e = new Expression[dim * dim];
                        for (var i = 0; i < dim; i++) {
                            for (var j = 0; j < dim; j++) {
                                // coFactor[j, i] stored at (i, j) is the transposed cofactor
                                // matrix, the adjugate, with each entry divided by the
                                // determinant.
                                e [this.Offset (i, j)] = coFactor [j, i] / determinate;
                            }
                        }
                        return new MatrixExpression (dim, dim, e);
                    } else {
                        // When the determinant is a sum, the adjugate is divided as a whole matrix
                        // by it instead of dividing each entry.
                        return Adjoint () / determinate;
                    }
                }
            }
            // base.Power is called rather than Power, because this class's Power sends an exponent
            // of -1 on a square matrix back to Inv and would recurse without end.
            return base.Power (ValueExpression.NegativeOne);
        }

        MatrixExpression Adjoint ()
        {
            // The adjugate is the transpose of the cofactor matrix.
            return CoFactor ().Transpose ();
        }

        MatrixExpression Transpose ()
        {
            var e = new Expression[RowCount * ColumnCount];
            for (var i = 0; i < RowCount; i++) {
                for (var j = 0; j < ColumnCount; j++) {
                    // Element (i, j) moves to (j, i) in a ColumnCount x RowCount result laid out
                    // with ColumnCount as stride; a 2x3 matrix becomes 3x2.
                    e [Offset (j, i, ColumnCount)] = Elements [this.Offset (i, j)];
                }
            }
            return new MatrixExpression (ColumnCount, RowCount, e);
        }

        MatrixExpression CoFactor ()
        {
            var dim = RowCount;
            // One minor buffer is shared by every position; each minor's determinant is computed
            // before the next pass overwrites the buffer, so the temporary matrix must not be kept
            // beyond its iteration.
            var coElements = new Expression[(dim - 1) * (dim - 1)];
            var e = new Expression[dim * dim];
            for (var j = 0; j < dim; j++) {
                for (var i = 0; i < dim; i++) {
                    int k = 0;
                    for (var y = 0; y < dim; y++) {
                        if (y != i) {
                            int l = 0;
                            for (var x = 0; x < dim; x++) {
                                if (x != j) {
                                    // Filling by x and y while skipping row j and column i builds
                                    // the minor of position (j, i), packed by l and k.
                                    coElements [Offset (l, k, dim - 1)] = this [x, y];
                                    l++;
                                }
                            }
                            k++;
                        }
                    }
                    var coMatrix = new MatrixExpression (dim - 1, dim - 1, coElements);
                    var coDeterminate = coMatrix.Determinate ();
                    // (-1)^(i + j + 2) equals (-1)^(i + j), the checkerboard sign, so (0, 0) is
                    // positive and (0, 1) negative.
                    var t = new ValueExpression (Math.Pow (-1, i + j + 2), 10, false, 4);
                    e [this.Offset (j, i)] = t * coDeterminate;
                }
            }
            return new MatrixExpression (dim, dim, e);
        }
            

        public override Expression Dot (Expression other)
        {
            var rm = other as MatrixExpression;
            // Two matrices of the same shape give the sum of products of matching elements; for
            // [1, 2, 3] and [4, 5, 6] that is 4 + 10 + 18 = 32.
            if (rm != null && rm.RowCount == this.RowCount && rm.ColumnCount == this.ColumnCount) {
                Expression r = ValueExpression.Zero;
                for (var i = 0; i < Elements.Length; i++) {
                    r += Elements [i] * rm.Elements [i];
                }
                return r;
            }
            return base.Dot (other);
        }

        public override Expression Cross (Expression other)
        {
            var rm = other as MatrixExpression;
            if (rm != null) {
                var rc = RowCount;
                var cc = ColumnCount;
                // The result is a 3x1 column when this operand has more rows than columns,
                // otherwise a 1x3 row. Any other matrix is accepted as the right operand.
                if (rc > cc) {
                    rc = 3;
                    cc = 1;
                } else {
                    rc = 1;
                    cc = 3;
                }
                var d = ((Elements.Length >= 1) ? Elements [0] : ValueExpression.Zero);
                var e = ((Elements.Length >= 2) ? Elements [1] : ValueExpression.Zero);
                var f = ((Elements.Length >= 3) ? Elements [2] : ValueExpression.Zero);
                var g = ((rm.Elements.Length >= 1) ? rm.Elements [0] : ValueExpression.Zero);
                var h = ((rm.Elements.Length >= 2) ? rm.Elements [1] : ValueExpression.Zero);
                var i = ((rm.Elements.Length >= 3) ? rm.Elements [2] : ValueExpression.Zero);
                // Missing elements count as zero and elements past the third are ignored. With a =
                // (d, e, f) and b = (g, h, i) this is the usual a x b: (1, 0, 0) x (0, 1, 0) gives
                // (0 - 0, 0 - 0, 1 - 0) = (0, 0, 1).
                return new MatrixExpression (rc, cc, e * i - h * f, f * g - i * d, d * h - g * e);
            }
            return base.Cross (other);
        }

        public override Expression Power (Expression exponent)
        {
            // Raising a square matrix to -1 means its inverse.
            if (exponent.Equals (ValueExpression.NegativeOne) && (this.RowCount == this.ColumnCount)) {
                return this.Inv ();
            }
            var ve = exponent as VariableExpression;
            // A variable named T as exponent, as in A^T, means the transpose.
            if (ve != null && ve.Name == "T") {
                return Transpose ();
            }
            return base.Power (exponent);
        }

        public override Expression Negate ()
        {
            var elements = new Expression[Elements.Length];
            for (var i = 0; i < Elements.Length; i++) {
                elements [i] = Elements [i].Negate ();
            }
            return new MatrixExpression (RowCount, ColumnCount, elements);
        }

        public override Expression Add (Expression right)
        {
            var rm = right as MatrixExpression;
            // Matrices of equal shape add element by element; any other matrix goes to the base
            // class.
            if (rm != null && RowCount == rm.RowCount && ColumnCount == rm.ColumnCount) {
                return AddMatrix (rm);
            }
            var rv = right as ValueExpression;
            if (rv != null) {
                // A plain value is added to every element, so [1, 2] + 3 gives [4, 5].
                return AddScalar (rv);
            }
            return base.Add (right);
        }

        Expression AddScalar (ValueExpression v)
        {
            var elements = new Expression[Elements.Length];
            for (var i = 0; i < Elements.Length; i++) {
                elements [i] = Elements [i] + v;
            }
            return new MatrixExpression (RowCount, ColumnCount, elements);
        }

        Expression AddMatrix (MatrixExpression m)
        {
            var elements = new Expression[Elements.Length];
            for (var i = 0; i < Elements.Length; i++) {
                elements [i] = Elements [i] + m.Elements [i];
            }
            return new MatrixExpression (RowCount, ColumnCount, elements);
        }

        public override Expression Multiply (Expression right)
        {
            var rm = right as MatrixExpression;
            if (rm != null) {
                // The matrix product needs this matrix's column count to equal the other's row
                // count; other shapes go to the base class.
                if (ColumnCount != rm.RowCount) {
                    return base.Multiply (right);
                } else {
                    return MultiplyMatrix (rm);
                }
            }
            var rv = right as ValueExpression;
            if (rv != null) {
                // A scalar on the right multiplies each element, keeping this matrix on the left
                // of each product.
                return MultiplyElements (rv, left : true);
            }
            return base.Multiply (right);
        }

        /// <summary>
        /// left chooses operand order in each product, element * v or v * element, which matters
        /// when v or the elements are themselves matrices.
        /// </summary>
        public Expression MultiplyElements (Expression v, bool left = true)
        {
            var elements = new Expression[Elements.Length];
            if (left) {
                for (var i = 0; i < Elements.Length; i++) {
                    elements [i] = Elements [i] * v;
                }
            } else {
                for (var i = 0; i < Elements.Length; i++) {
                    elements [i] = v * Elements [i];
                }
            }
            return new MatrixExpression (RowCount, ColumnCount, elements);
        }

        Expression MultiplyMatrix (MatrixExpression rm)
        {
            var r = RowCount;
            var c = rm.ColumnCount;
            var elements = new Expression[r * c];

            for (var j = 0; j < r; j++) {
                for (var i = 0; i < c; i++) {
                    Expression v = ValueExpression.Zero;
                    for (var k = 0; k < ColumnCount; k++) {
                        var me = this [j, k];
                        var rme = rm [k, i];
                        var mul = me * rme;
                        v += mul;
                    }
                    // Entry (j, i) is the sum over k of this[j, k] * rm[k, i], stored column-major
                    // with the result's row count; a 2x3 times a 3x4 gives a 2x4.
                    elements [j + i * r] = v;
                }
            }

            return new MatrixExpression (r, c, elements);
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="T:System.Object"/> is equal to the current
        /// <see cref="T:System.Object"/>; otherwise, <c>false</c>.</returns>
        public override bool Equals (object obj)
        {
            var other = obj as MatrixExpression;
            // Matrices are equal only with the same shape and equal elements in the same
            // positions; a 2x3 and a 3x2 with identical flat arrays are not equal.
            if (other == null || other.RowCount != this.RowCount || other.ColumnCount != this.ColumnCount)
                return false;
            for (var i = 0; i < other.Elements.Length; i++) {
                if (!other.Elements [i].Equals (Elements [i]))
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
            // The hash is an order-independent sum of the shape and element hashes, so equal
            // matrices always hash alike, while a matrix and its reshapes may collide.
            var h = RowCount.GetHashCode () + ColumnCount.GetHashCode ();
            foreach (var e in Elements) {
                h += e.GetHashCode ();
            }
            return h;
        }

        public override string ToCode (ExpressionFormat provider)
        {
            var b = new System.Text.StringBuilder ();
            b.Append ("[");

            // The indent is deepened while elements are rendered, so nested content lines up, and
            // is restored before returning.
            var indent = provider.Indent;
            provider.Indent = indent + " ";
            for (var j = 0; j < RowCount; j++) {
                for (var i = 0; i < ColumnCount; i++) {
                    // Output goes row by row although storage is column-major: elements stored as
                    // [1, 3, 2, 4] in a 2x2 matrix print as "[1, 2; 3, 4]".
                    var n = this.Offset (j, i);
                    b.Append (Elements [n].ToCode (provider));
                    if (i + 1 < ColumnCount)
                        b.Append (", ");
                }
                if (j + 1 < RowCount)
                    b.Append ("; ");
            }
            provider.Indent = indent;

            b.Append ("]");
            return b.ToString ();
        }

        public override Expression Accept (ExpressionVisitor visitor)
        {
            return visitor.VisitMatrix (this);
        }
    }
}
