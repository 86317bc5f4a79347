/*
 * Checks the four least-squares entry points of DiffusivityEstimation against a three-parameter
 * saturation curve whose true values are known. A noisy data set with a fixed seed is built once
 * in static fields. Run sends one variant to a new or given estimator, and each test loops over
 * all four variants. The tests cover recovery within the reported half-widths, the row layout of
 * FittedData for a sub-range, an upper bound set below the true rate, and bad calls that must
 * clear an earlier estimate.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DiffusivityModel;
using Xunit;

namespace DiffusivityTests
{
    public class DiffusivityEstimationTests
    {
        /// <summary>f(t) = A(1 - exp(-k t)) + c with analytic sensitivities.</summary>
        class Saturation : INLSProcessable
        {
            /// <summary>
            /// Rows are A, k and c. Column 0 holds the value that ResetModel reads, and column 2
            /// holds the upper bound, which the constructor argument sets for k.
            /// </summary>
            public double[,] P;
            double a, k, c;
            public Saturation(double kMax = 100)
            { P = new double[,] { { 1, 0.01, 100 }, { 0.5, 0.01, kMax }, { 0, -10, 10 } }; }
            public void ResetModel() { a = P[0, 0]; k = P[1, 0]; c = P[2, 0]; }
            public double ProcessControlOutput(double t) { return a * (1 - Math.Exp(-k * t)) + c; }
            /// <summary>
            /// p[0] gets the curve and p[1..3] its partial derivatives by A, k and c, so p needs
            /// NumberModelParameters + 1 entries. ResetModel must run first, because it is what
            /// loads a, k and c.
            /// </summary>
            public void ProcessData(double t, double[] p)
            {
                p[0] = ProcessControlOutput(t);
                p[1] = 1 - Math.Exp(-k * t);
                p[2] = a * t * Math.Exp(-k * t);
                p[3] = 1;
            }
            public double[,] GetUnknownParametersArray() { return P; }
            public byte NumberModelParameters { get { return 3; } }
            public double[] Rss;
            public void TransferStatistics(double[] p, double[] r, double[] rs) { Rss = rs; }
        }

        static readonly double[] Truth = { 2, 1.3, 0.1 };
        static readonly float[] X = Enumerable.Range(0, 211).Select(i => i * 0.05f).ToArray();
        /// <summary>
        /// Static initialisers run in textual order, so Truth and X must stay declared above this
        /// field, which reads them.
        /// </summary>
        static readonly float[] Y = Noisy();
        static readonly float[] W = X.Select(x => 1f).ToArray();

        static float[] Noisy()
        {
            Random r = new Random(7);
            // This is Box-Muller noise with standard deviation 0.02. 1 - NextDouble() lies in (0,
            // 1], so the logarithm never sees zero. Seed 7 gives the same data on every run.
            return X.Select(x => (float)(Truth[0] * (1 - Math.Exp(-Truth[1] * x)) + Truth[2]
                + 0.02 * Math.Sqrt(-2 * Math.Log(1 - r.NextDouble())) * Math.Cos(2 * Math.PI * r.NextDouble()))).ToArray();
        }

        // The four entry points, each run on a fresh estimator.
        static DiffusivityEstimation Run(int variant, Saturation m, uint ns = 0, uint ne = 210, float std = 0.02f, uint mi = 100, DiffusivityEstimation e = null)
        {
                        // Passing e back in reuses an estimator, which lets
                        // BadCallsLeaveNoEstimate see whether a failing call wipes the previous
                        // result.
                        e = e ?? new DiffusivityEstimation();
            switch (variant)
            {
                case 0: e.LSEstimation(X, Y, ns, ne, 1, std, m, mi); break;
                case 1: e.LSEstimationOld(X, Y, W, ns, ne, 1, std, m, mi); break;
                case 2: e.LSEstimation(X, Y, W, ns, ne, 1, std, m, mi); break;
                default: e.LSEstimation3(X, Y, W, ns, ne, 1, std, m, mi); break;
            }
            return e;
        }

        [Fact]
        public void EveryEntryPointRecoversAKnownCurveWithinItsHalfWidths()
        {
            for (int v = 0; v < 4; v++)
            {
                DiffusivityEstimation e = Run(v, new Saturation());
                Assert.True(e.EstimationOK, "variant " + v);
                for (int i = 0; i < 3; i++)
                {
                    Assert.True(e.EstParam[i, 1] > 0, "variant " + v);
                    Assert.InRange(Truth[i], e.EstParam[i, 0] - e.EstParam[i, 1], e.EstParam[i, 0] + e.EstParam[i, 1]);
                }
            }

            // The residual sum of the fitted samples goes to the model with the statistics.
            Saturation s = new Saturation();
            DiffusivityEstimation u = Run(0, s);
            // The sum of squared residuals runs over all 211 samples, because Run fits indices 0
            // to 210 by default.
            double sse = Enumerable.Range(0, 211).Sum(r => Math.Pow(Y[r] - u.FittedData[r, 1], 2));
            Assert.Equal(sse, s.Rss[4], sse * 1e-3);
        }

        [Fact]
        public void FittedDataRowsFollowTheSamplesFromTheStartIndex()
        {
            for (int v = 0; v < 4; v++)
            {
                DiffusivityEstimation e = Run(v, new Saturation(), 10, 200);
                Assert.True(e.EstimationOK, "variant " + v);
                // ns = 10 and ne = 200 are both inclusive, giving 200 - 10 + 1 = 191 rows, with
                // row r holding sample 10 + r.
                Assert.Equal(191, e.FittedData.GetLength(0));
                for (int r = 0; r < 191; r++)
                {
                    Assert.Equal(X[10 + r], e.FittedData[r, 0]);
                    Assert.Equal(Y[10 + r], e.FittedData[r, 1], 0.08);
                }
            }
        }

        [Fact]
        public void EveryEntryPointKeepsAnUpperBoundBelowTheTruth()
        {
            for (int v = 0; v < 4; v++)
            {
                // kMax = 1.0 lies below the true rate 1.3, so the best fit presses against the
                // bound, and the model's own value must end strictly below it.
                Saturation m = new Saturation(1.0);
                DiffusivityEstimation e = Run(v, m);
                Assert.True(m.P[1, 0] < 1.0, "variant " + v + ": " + m.P[1, 0]);
                if (e.EstimationOK) Assert.True(e.EstParam[1, 0] < 1.0, "variant " + v);

                // Started on the bound, with an iteration limit past 255: no trial step stays
                // inside, and the call still ends.
                m = new Saturation(1.0);
                m.P[1, 0] = 1.0;
                // The 30 s wait turns a fit that never ends into a failure instead of a hung test
                // run.
                Assert.True(Task.Run(() => Run(v, m, mi: 300)).Wait(TimeSpan.FromSeconds(30)), "variant " + v);
                Assert.True(m.P[1, 0] <= 1.0, "variant " + v + ": " + m.P[1, 0]);
            }
        }

        [Fact]
        public void BadCallsLeaveNoEstimate()
        {
            // ne past the end, std < 0, fewer than 3 steps, mi = 0: each after a good fit.
            for (int v = 0; v < 4; v++)
                for (int bad = 0; bad < 4; bad++)
                {
                    DiffusivityEstimation e = Run(v, new Saturation());
                    Assert.True(e.EstimationOK);
                    // Traced: bad 0 gives ne = 211, one past the last index 210; bad 1 gives std =
                    // -1; bad 2 gives samples 10 to 12; bad 3 gives mi = 0.
                    Run(v, new Saturation(), bad == 2 ? 10u : 0, bad == 0 ? 211u : bad == 2 ? 12u : 210,
                        bad == 1 ? -1 : 0.02f, bad == 3 ? 0u : 100, e);
                    Assert.False(e.EstimationOK);
                    Assert.Null(e.EstParam);
                }
        }
    }
}
