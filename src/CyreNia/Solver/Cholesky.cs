using System;

namespace CyreNia
{
    /// <summary>
    /// Solves symmetric positive definite linear systems.
    /// </summary>
    static class Cholesky
    {
        /// <summary>
        /// Solves A x = b for a symmetric positive definite A, leaving x in b.
        /// Only the lower triangle of a is read, and it is destroyed.
        /// False if a is not positive definite, in which case b is not x.
        /// </summary>
        public static bool Solve(double[,] a, double[] b, int n)
        {
            // On failure b has not been touched, but a may already be partly overwritten.
            if (!Factor(a, n))
            {
                return false;
            }

            SolveFactored(a, b, n);
            return true;
        }

        /// <summary>
        /// Replaces the lower triangle of a with its Cholesky factor, A = L L^T.
        /// False if a is not positive definite.
        /// </summary>
        public static bool Factor(double[,] a, int n)
        {
            for (int j = 0; j < n; ++j)
            {
                double d = a[j, j];
                for (int k = 0; k < j; ++k)
                {
                    d -= a[j, k] * a[j, k];
                }

                // Written this way so that a NaN fails as well, which d <= 0.0 would let through.
                if (!(d > 0.0))
                {
                    return false;
                }

                d = Math.Sqrt(d);
                a[j, j] = d;

                // Uses only columns k < j of L, which are already finished.
                for (int i = j + 1; i < n; ++i)
                {
                    double s = a[i, j];
                    for (int k = 0; k < j; ++k)
                    {
                        s -= a[i, k] * a[j, k];
                    }

                    a[i, j] = s / d;
                }
            }

            return true;
        }

        /// <summary>Solves L L^T x = b, leaving x in b.</summary>
        public static void SolveFactored(double[,] a, double[] b, int n)
        {
            // Forward pass: solves L y = b.
            for (int i = 0; i < n; ++i)
            {
                double s = b[i];
                for (int k = 0; k < i; ++k)
                {
                    s -= a[i, k] * b[k];
                }

                b[i] = s / a[i, i];
            }

            // Back pass: solves L^T x = y, reading L^T as a[k, i], so the upper triangle is never
            // read.
            for (int i = n - 1; i >= 0; --i)
            {
                double s = b[i];
                for (int k = i + 1; k < n; ++k)
                {
                    s -= a[k, i] * b[k];
                }

                b[i] = s / a[i, i];
            }
        }
    }
}
