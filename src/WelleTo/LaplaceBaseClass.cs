/*
 * Inverts a Laplace transform numerically by the Stehfest method. A subclass overrides
 * LaplaceFunc, and Stehfest_InverseTransform samples it at (k + 1)·ln2/t for k = 0..nt − 1,
 * weighting each sample by V[k].
 */
using System;

namespace WelleTo
{
    public class LaplaceBaseClass
    {
        private uint nt;
        private double ln2;        
        private double[] V;

        public LaplaceBaseClass(uint n)
        {
            ln2 = Math.Log(2);
            Initialize(n);
        }  // constructor LaplaceBaseClass


        private void Initialize(uint n)
        {
            // The term count is made even and at least 2: n = 7 gives 6, and n = 1 gives 2. m =
            // nt/2 enters the weights through k^m and (m − k)!.
            if (n< 2)  nt = 2; else nt = 2*(n/2);
            V = new double[nt];

            uint m = nt/2, j;
            uint k1;
            for (uint i = 0; i < nt; i++)
            {
                j = (i + 2) / 2;
                k1 = (i + 1) < m ?  i + 1 : m;
                V[i] = 0.0;

                for (uint k = j; k <= k1; k++)
                    V[i] += Math.Pow(k, m) * MathLib.Factorial(2 * k) /
                            (MathLib.Factorial(m - k)   * MathLib.Factorial(k)
                         *  MathLib.Factorial(k - 1)   * MathLib.Factorial(i + 1 - k)
                         *  MathLib.Factorial(2*k - i - 1));

                // Applies the sign (−1)^(i+1+m), using the 1-based index i + 1 throughout.
                if ((i + 1 + m) % 2 != 0)
                    V[i] = -V[i];
            }

        }  // method Initialize

        protected void InitStehfest(uint n)
        { if (n != nt) Initialize(n); }

        protected double Stehfest_InverseTransform(double t)
        {
            double q = ln2 / t, q1, q2, sum;
            q1 = 0.0; q2 = 0.0;

            for (uint k = 0; k < nt; k++)
            {
                q1 += q;
                q2 += V[k] * LaplaceFunc(q1);
            }
            sum = q * q2;
            return sum;
        }
        protected virtual double LaplaceFunc(double p)
        { return 0.0; }
    } // class LaplaceBaseClass
}
