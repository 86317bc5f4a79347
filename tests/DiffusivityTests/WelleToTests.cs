/*
 * Checks the numerical library against fixed reference values: special functions, root finders,
 * beta and F distributions, pivoting matrix algebra, the smoothing spline, Stehfest Laplace
 * inversion, bounded nonlinear least squares, baseline correction with half time, and integration.
 * Each test builds its own input inline, calls the routine and compares within a stated precision,
 * given as decimal places or as an absolute range. Two nested classes adapt a test function to the
 * library's Laplace base class and to its fitting interface. No state is shared between tests.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WelleTo;
using Xunit;

namespace DiffusivityTests
{
    // Reference values computed once with scipy (special, stats, optimize) unless said otherwise.
    public class WelleToTests
    {
        [Fact]
        public void SpecialFunctions()
        {
            // BesselJ0 has its first zero near 2.405, so the value just past it is small and
            // negative.
            Assert.Equal(-0.04838377646819804, MathLib.BesselJ0(2.5), 7);
            Assert.Equal(0.11079795030758527, MathLib.BesselJ0(12.3), 7);
            Assert.Equal(0.04347274616886141, MathLib.BesselJ1(10), 7);
            Assert.Equal(0.3289957415400589, MathLib.BesselJ1(0.7), 7);
            // Gamma(0.5) is sqrt(pi), so its log is exactly half of ln(pi); Gamma has a pole at 0,
            // which the last line expects to be refused.
            Assert.Equal(0.5 * Math.Log(Math.PI), MathLib.gammln(0.5), 12);
            Assert.Equal(7.147892523022249, MathLib.gammln(7.3), 12);
            Assert.Throws<ArgumentException>(() => MathLib.gammln(0));
        }

        [Fact]
        public void RootsAndEigenvalues()
        {
            // The fixed point of cos x = x, solved with its derivative inside [0, 1]; the function
            // is +1 at 0 and about -0.46 at 1, so the bracket holds a sign change.
            Assert.Equal(0.7390851332151559, MathLib.FindRoot(x => Math.Cos(x) - x, x => -Math.Sin(x) - 1, 0, 1), 5);

            EigenvaluesClass e = new EigenvaluesClass();
            double[] r = new double[4];
            e.FindRootsX33(r, 0.3, 0.7);
            double[] expected = { 0.94497033751368, 3.430139786926751, 6.438052649898777, 9.529572381055909 };
            for (int i = 0; i < 4; i++) Assert.Equal(expected[i], r[i], 5);
            // With both parameters zero the roots are exactly k·pi for k = 1..4, a check
            // independent of the reference values.
            e.FindRootsX33(r, 0, 0);
            for (int i = 0; i < 4; i++) Assert.Equal((i + 1) * Math.PI, r[i], 12);
            // Near-adiabatic faces: the first root is about sqrt(H0 + HL).
            e.FindRootsX33(r, 1e-7, 1e-7);
            Assert.Equal(Math.Sqrt(2e-7), r[0], 7);
            Assert.Equal(Math.PI, r[1], 5);

            double[] q = new double[3];
            e.FindRootsR03(q, 0.5);
            expected = new[] { 0.9407705639497373, 3.959371185012574, 7.08638084796173 };
            for (int i = 0; i < 3; i++) Assert.Equal(expected[i], q[i], 5);
        }

        [Fact]
        public void BetaAndFDistribution()
        {
            BetaFunction b = new BetaFunction();
            // The closed form gives this exactly: I_0.4(2,3) = 6·0.16·0.36 + 4·0.064·0.6 + 0.0256
            // = 0.3456 + 0.1536 + 0.0256 = 0.5248.
            Assert.Equal(0.5248, b.betai(2, 3, 0.4), 10);
            Assert.Equal(0.832149343942925, b.betai(0.5, 4.5, 0.2), 8);
            // The probability comes first here, whereas betai takes x last.
            Assert.Equal(0.5084047548725844, b.invbetai(0.7, 2, 3), 8);

            FDistributionClass f = new FDistributionClass();
            // The 95th percentile of F(3, 7), about 4.35 in printed tables.
            Assert.Equal(4.346831399907813, f.invcdf(0.95, 3, 7), 6);
            Assert.Equal(0.7973063575133491, f.cdf(2.0, 3, 7), 8);
            Assert.Equal(0.23397612413061722, f.p(1.5, 3, 7), 8);
            // A negative argument and zero degrees of freedom are both expected to throw.
            Assert.Throws<ArgumentException>(() => f.cdf(-1, 3, 7));
            Assert.Throws<ArgumentException>(() => f.invcdf(0.5, 0, 7));
        }

        [Fact]
        public void LinearAlgebraWithPivoting()
        {
            // A zero on the first pivot; det = 3, and x = (1, 2, 3) gives b = (7, 6, 4) (by hand).
            ParamMatrix m = new ParamMatrix(new double[,] { { 0, 2, 1 }, { 1, 1, 1 }, { 2, 1, 0 } });
            // Cofactors along the first row: 0·(0−1) − 2·(0−2) + 1·(1−2) = 4 − 1 = 3.
            Assert.Equal(3, m.Determinant(), 12);
            double[] x = m.SystemSolve(new double[] { 7, 6, 4 });
            for (byte i = 0; i < 3; i++) Assert.Equal(i + 1, x[i], 12);
            // The product with the inverse must match the identity to 12 places in every entry.
            ParamMatrix id = m * m.Inverse();
            for (byte i = 0; i < 3; i++)
                for (byte j = 0; j < 3; j++) Assert.Equal(i == j ? 1 : 0, id[i, j], 12);

            ParamVector v = new ParamVector(new double[] { 1, 2, 3 });
            ParamVector mv = m * v;
            Assert.Equal(new double[] { 7, 6, 4 }, new[] { mv[0], mv[1], mv[2] });
            // v * v is the dot product 1 + 4 + 9 = 14; v % v is the outer product, so entry [1, 2]
            // is 2·3 = 6.
            Assert.Equal(14, v * v);
            Assert.Equal(6, (v % v)[1, 2]);
        }

        [Fact]
        public void SmoothingSplineInterpolatesWithRhoZero()
        {
            // 21 samples from 0 to 2 in steps of 0.1.
            float[] x = Enumerable.Range(0, 21).Select(i => i * 0.1f).ToArray();
            float[] y = x.Select(v => (float)Math.Sin(v)).ToArray();
            SplineSmooth s = new SplineSmooth();
            s.Initialize(x, y, 0);
            for (int i = 0; i < 21; i++) Assert.Equal(y[i], s.SplineFit(x[i]), 5);
            Assert.Equal(Math.Sin(1.05), s.SplineFit(1.05f), 4);
            // Between knots the spline follows sin, so its slope must follow cos.
            Assert.Equal(Math.Cos(1.05), s.FirstDerivative(1.05f), 3);
            // 2.5 lies beyond the last knot at 2, and the fit is expected to return exactly -100
            // there.
            Assert.Equal(-100f, s.SplineFit(2.5f));

            // The same points in descending order give the same spline.
            SplineSmooth d = new SplineSmooth();
            d.Initialize(x.Reverse().ToArray(), y.Reverse().ToArray(), 0);
            Assert.Equal(s.SplineFit(1.05f), d.SplineFit(1.05f), 5);
            Assert.Equal(s.FirstDerivative(1.05f), d.FirstDerivative(1.05f), 4);
        }

        class ExpTransform : LaplaceBaseClass
        {
            public ExpTransform() : base(14) { }
            /// <summary>
            /// 1/(p + 2) is the Laplace transform of exp(−2t), which At is compared against.
            /// </summary>
            protected override double LaplaceFunc(double p) { return 1 / (p + 2); }
            public double At(double t) { return Stehfest_InverseTransform(t); }
        }

        [Fact]
        public void StehfestInvertsAKnownTransform()
        {
            ExpTransform f = new ExpTransform();
            foreach (double t in new[] { 0.1, 0.5, 1.0 })
                Assert.Equal(Math.Exp(-2 * t), f.At(t), 3);
        }

        /// <summary>y = A exp(-k x) + c.</summary>
        class Decay : LS_Interface
        {
            /// <summary>
            /// One row per parameter (A, k, c); column 0 holds the start value, and the later tests
            /// treat columns 1 and 2 as lower and upper bounds.
            /// </summary>
            public double[,] P = { { 1, 0, 10 }, { 1, 0, 10 }, { 0, -1, 1 } };
            public void Reset() { }
            public double ControlOutput(double x) { return P[0, 0] * Math.Exp(-P[1, 0] * x) + P[2, 0]; }
            public void Sensitivities(double x, double[] s)
            {
                // Partial derivatives of A·exp(−kx) + c with respect to A, k and c, in the row
                // order of P.
                s[0] = Math.Exp(-P[1, 0] * x);
                s[1] = -P[0, 0] * x * Math.Exp(-P[1, 0] * x);
                s[2] = 1;
            }
            public double[,] ParameterArray() { return P; }
        }

        [Fact]
        public void NllsRecoversKnownParameters()
        {
            // 100 noise-free samples on 0..4.95 from A = 3, k = 1.7, c = 0.2, all inside the
            // bounds.
            float[] x = Enumerable.Range(0, 100).Select(i => i * 0.05f).ToArray();
            float[] y = x.Select(v => (float)(3 * Math.Exp(-1.7 * v) + 0.2)).ToArray();
            Decay d = new Decay();
            Assert.True(MathLib.NLLS(x, y, 0, 99, 0, d));
            Assert.Equal(3, d.P[0, 0], 3);
            Assert.Equal(1.7, d.P[1, 0], 3);
            Assert.Equal(0.2, d.P[2, 0], 3);

            // The offset starts on its upper bound and the data pull it past: every step is refused.
            d = new Decay();
            d.P[2, 0] = 1;
            y = x.Select(v => (float)(3 * Math.Exp(-1.7 * v) + 2)).ToArray();
            // Run on a task with a 30 s wait, so a fit that never ends fails the test instead of
            // hanging it; the fit must report failure.
            Task<bool> fit = Task.Run(() => MathLib.NLLS(x, y, 0, 99, 0, d));
            Assert.True(fit.Wait(TimeSpan.FromSeconds(30)));
            Assert.False(fit.Result);
        }

        [Fact]
        public void BaselineAndHalfTime()
        {
            // Parker curve of a 1 mm slab with D = 1e-5 m²/s on a sloped baseline; t in s.
            float[] x = Enumerable.Range(-50, 1000).Select(i => i * 0.0002f).ToArray();
            // x runs from −0.01 s to about 0.2 s; the baseline 0.1 + 2t is added before
            // correction.
            float[] y = x.Select(t => (float)(Series.Rear(t, 1e-5, 0.001, 0) + 0.1 + 2 * t)).ToArray();
            new BaseLineCorrection().CorrectBaseLine(x, y, BLCorrectionType.Linear);
            // Sample 10 is at t = −0.008 s, before the rise, so it must be flat at zero; the last
            // sample must reach 1.
            Assert.Equal(0, y[10], 5);
            Assert.Equal(1, y[999], 3);

            float[] xp = Enumerable.Range(-20, 100).Select(i => i * 0.01f).ToArray();
            // The time axis here is in ms; this pulse lasts 0.3 ms.
            float[] yp = xp.Select(t => t >= 0 && t <= 0.3 ? 1f : 0f).ToArray();
            float[] h = MathLib.FindHalfTimeMaxData2(xp, yp, x, y, 1000, 100);
            // Parker half time 0.1388·L²/D = 0.1388·1e-6/1e-5 = 0.01388 s, to within 1 %.
            Assert.Equal(0.1388 * 1e-6 / 1e-5, h[0], 0.01 * 0.01388);

            // A pulse ending at 12.5 ms: the half-rise crossing lies between the first two bins.
            xp = Enumerable.Range(-20, 1400).Select(i => i * 0.01f).ToArray();
            yp = xp.Select(t => t >= 0 && t <= 12.5 ? 1f : 0f).ToArray();
            h = MathLib.FindHalfTimeMaxData2(xp, yp, x, y, 1000, 100);
            // The long pulse gets a looser bound of 5 %.
            Assert.Equal(0.1388 * 1e-6 / 1e-5, h[0], 0.05 * 0.01388);
        }

        [Fact]
        public void IntegrationAndPulseCentroid()
        {
            // x² on [0, 3] in 30 steps: 9 (Simpson 3/8 is exact for it).
            double[] sq = Enumerable.Range(0, 31).Select(i => Math.Pow(i * 0.1, 2)).ToArray();
            Assert.Equal(9, MathLib.LIUniSpaced(sq, 0, 30, 0.1), 10);

            // Triangle pulse rising to 1 at 1 ms and falling to 0 at 3 ms: area 1.5, centroid 4/3 ms,
            // less the last 0.1 ms, since the integrals end at the last positive sample.
            float[] xp = Enumerable.Range(-10, 60).Select(i => i * 0.1f).ToArray();
            // The clamp keeps samples after 3 ms at zero, so the last positive sample is at 2.9
            // ms; area = 0.5·1·1 + 0.5·2·1 = 1.5.
            float[] yp = xp.Select(t => t < 0 ? 0f : t <= 1 ? t : Math.Max(0f, (3 - t) / 2)).ToArray();
            Assert.Equal(4.0 / 3, MathLib.ComputeTG(xp, yp), 0.005);
            Assert.Equal(1.5, MathLib.ComputeNumIntegral(xp, yp), 0.005);
        }
    }
}
