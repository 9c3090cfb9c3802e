namespace Calca
{
    /// <summary>
    /// LU decomposition helpers for dense square matrices.
    /// </summary>
    public class Matrix
    {
        /// <summary>
        /// Factors the n x n matrix a (row after row) in place into L and U, with partial pivoting.
        /// </summary>
        /// <returns><c>true</c> if factored; <c>false</c> if a row is all zeros.</returns>
        /// <param name="a">The matrix.</param>
        /// <param name="n">The dimension of the matrix.</param>
        /// <param name="ipvt">Receives, for each step k, the row swapped with row k.</param>
        /// <param name="scaleFactors">Receives each row's scale, 1 / its largest magnitude.</param>
        public static bool lu_factor (double[] a, int n, int[] ipvt, double[] scaleFactors)
        {
            // First pass only scans, so a false return leaves a untouched. Storage is row-major:
            // element (i, j) is at i * n + j.
            int i = 0;

            for (; i != n; i++) {
                double maxV = 0.0;
                int eX = i * n;

                for (int j = 0; j != n; j++) {
                    double q = a [eX + j];

                    double fV = (q < 0.0 ? -q : q);

                    if (fV > maxV)
                        maxV = fV;
                }

                // An all-zero row makes the matrix singular, so factoring stops there.
                if (maxV == 0.0)
                    return false;

                scaleFactors [i] = 1.0 / maxV;
            }

            int k = 0;

            // Column-by-column elimination. Entries above the diagonal of column k become U, and
            // entries on and below it become candidate pivots.
            for (; k != n; k++) {
                double currV;
                int t1;
                int eX2 = k * n;
                i = 0;

                for (; i != k; i++) {
                    int j2 = i * n;
                    double q1 = a [j2 + k];
                    int j = 0;

                    for (; j != i; j++)
                        q1 -= a [j2 + j] * a [j * n + k];
                    a [j2 + k] = q1;
                }

                currV = 0.0;
                int piV = 0;
                int j3 = eX2;
                int lI = j3 + k;
                i = k;

                // Finds the largest magnitude entry on or below the diagonal. Because the test is
                // >=, a tie selects the lower row.
                for (; i != n; i++) {
                    double q2 = a [lI];
                    t1 = k;
                    int j = 0;

                    for (; j != k; j++) {
                        q2 -= a [j3 + j] * a [t1];
                        t1 += n;
                    }
                    a [lI] = q2;
                    double fV = q2 >= 0.0 ? q2 : -q2;

                    if (fV >= currV) {
                        currV = fV;
                        piV = i;
                    }
                    j3 += n;
                    lI += n;
                }

                // Whole rows are swapped, so earlier L multipliers move together with their row.
                if (k != piV) {
                    int sI = piV * n;
                    int j = 0;

                    for (; j != n; j++) {
                        double q = a [sI + j];
                        a [sI + j] = a [eX2 + j];
                        a [eX2 + j] = q;
                    }
                    scaleFactors [piV] = scaleFactors [k];
                }
                // lu_solve replays these swaps in the same order, step by step.
                ipvt [k] = piV;

                // A zero pivot is replaced by a tiny value so the division below stays finite.
                if (a [eX2 + k] == 0.0)
                    a [eX2 + k] = 1.0E-18;

                // Below-diagonal entries become L multipliers. L has an implicit unit diagonal and
                // shares the array with U.
                if (k != n - 1) {
                    double q = 1.0 / a [eX2 + k];
                    i = k + 1;

                    for (; i != n; i++)
                        a [i * n + k] *= q;
                }
            }

            return true;
        }

        /// <summary>
        /// Solves a x = b, with a and ipvt from lu_factor; b receives x.
        /// </summary>
        /// <param name="a">The matrix.</param>
        /// <param name="n">The dimension of the matrix.</param>
        /// <param name="ipvt">The row swaps.</param>
        /// <param name="b">The input vector.</param>
        public static void lu_solve (double[] a, int n, int[] ipvt, double[] b)
        {
            int ii;
            int ik;

            int k = 0;

            // Applies the swaps until the first nonzero entry. All entries before ii are zero, so
            // the sums below can start at ii.
            for (; k != n; k++) {
                int lm = ipvt [k];
                double t = b [lm];
                b [lm] = b [k];
                b [k] = t;

                if (t != 0.0)
                    break;
            }

            // If b is all zero, ii is n and forward substitution is skipped.
            ii = k++;

            for (; k < n; k++) {
                int lm = ipvt [k];
                double t = b [lm];
                b [lm] = b [k];
                ik = k * n;

                for (int i = ii; i < k; i++)
                    t -= a [ik + i] * b [i];
                b [k] = t;
            }

            // Back substitution with U, dividing by its diagonal.
            k = n - 1;

            for (; k >= 0; k--) {
                double t = b [k];
                ik = k * n;

                for (int i = k + 1; i != n; i++) 
                    t -= a [ik + i] * b [i];

                b [k] = t / a [ik + k];
            }
        }
    }
}
