/*
 * Shared numeric routines for signal analysis: Gaussian noise, Bessel J0 and J1, log-gamma,
 * factorials, root finding, uniform-grid integration, and pulse measurements. The pulse methods
 * first locate an inlet (first sample at non-negative time) and an outlet (last positive sample
 * after the signal has reached 80% of its peak), then integrate between them with LIUniSpaced or a
 * trapezoid sum. NLLS runs a damped least-squares fit against an LS_Interface model, reading and
 * writing parameters through the array the model exposes. The FindHalfTimeMaxData variants use a
 * reference pulse to set a start time, then block-average a response curve to find its peak and
 * half-peak time. GetWhiteNoise keeps a cached value in static fields between calls.
 */
using System;
using System.Linq;

namespace WelleTo
{
   public static class MathLib
    {
        /// <summary>
        /// Shared generator plus a one-value cache: randomswitch true means randomval holds the
        /// second Gaussian from the previous call.
        /// </summary>
        private static Random RandomKey = new Random();
        private static bool randomswitch;
        private static double randomval;
        public const double pio2 = System.Math.PI / 2.0;

        static MathLib()
        {
            randomswitch = false;
        }
        /// <summary>
        /// Returns a standard normal sample by the Box–Muller transform; each pair of uniforms
        /// yields two normals, so alternate calls return the cached sine term without drawing.
        /// </summary>
        public static double GetWhiteNoise()
        {

            if (!randomswitch)
            {
                double randomnum1;
                double randomnum2;
                // Zero uniforms are redrawn because Log(0) is infinite; NextDouble is below 1, so
                // Log(randomnum1) is always negative and the square root is real.
                do
                {
                    randomnum1 = RandomKey.NextDouble();
                    randomnum2 = RandomKey.NextDouble();

                } while ((randomnum1 == 0) || (randomnum2 == 0));

                randomswitch = true;
                randomval = (System.Math.Sqrt(-2 * System.Math.Log(randomnum1)) * System.Math.Sin(2 * System.Math.PI
                           * randomnum2));
                return (System.Math.Sqrt(-2 * System.Math.Log(randomnum1)) * System.Math.Cos(2 * System.Math.PI
                              * randomnum2));
            }
            else
            {
                randomswitch = false;
                return randomval;
            }
        }
        /// <summary>
        /// Bessel function of the first kind, order 0, using a rational polynomial for |x| &lt; 8
        /// and an amplitude-and-phase form in 8/|x| beyond; J0 is even, so only |x| enters the
        /// large-argument branch.
        /// </summary>
        public static double BesselJ0(double x)
        {
            if (x == 0)
                return 1;
            double ax = System.Math.Abs(x);
            double z, xx, y, ans, ans1, ans2;

            if (ax < 8.0)
            {
                y = x * x;
                ans1 = +57568490574.0 + y * (-13362590354.0 + y * (651619640.7 + y * (-11214424.18 + y *
                                (77392.33017 + y * (-184.9052456)))));
                ans2 = +57568490411.0 + y * (1029532985.0 + y * (9494680.718 + y * (59272.64853 + y *
                                (267.8532712 + y))));
                ans = ans1 / ans2;
            }
            else
            {
                // For large arguments the result is sqrt(c/|x|) times a cosine and sine of a
                // shifted |x|, each weighted by a polynomial in (8/|x|)^2.
                z = 8.0 / ax;
                y = z * z;
                xx = ax - 0.785398164;
                ans1 = 1.0 + y * (-0.001098628627 + y * (0.2734510407e-4 + y * (-0.2073370639e-5 + y *
                                0.2093887211e-6)));
                ans2 = -0.01562499995 + y * (0.0001430488765 + y * (-0.6911147651e-5 + y * (0.7621095161e-6
                                - y * 0.934935152e-7)));
                ans = System.Math.Sqrt(0.636619772 / ax) * (System.Math.Cos(xx) * ans1 - z * System.Math.Sin(xx) * ans2);
            }
            return ans;
        }
        /// <summary>
        /// Bessel function of order 1 with the same two-range scheme as BesselJ0.
        /// </summary>
        public static double BesselJ1(double x)
        {
            if (x == 0)
                return 0;
            double ax = System.Math.Abs(x);
            double z, xx, y, ans, ans1, ans2;
            if (ax < 8.0)
            {
                y = x * x;
                // The leading factor x keeps the small-argument result odd without an explicit
                // sign step.
                ans1 = x * (72362614232.0 + y * (-7895059235.0 + y * (242396853.1 + y *
                                (-2972611.439 + y * (15704.48260 + y * (-30.16036606))))));
                ans2 = 144725228442.0 + y * (2300535178.0 + y * (18583304.74 + y *
                            (99447.43394 + y * (376.9991397 + y))));
                ans = ans1 / ans2;
            }
            else
            {
                z = 8.0 / ax;
                y = z * z;
                xx = ax - 2.356194491;
                ans1 = 1.0 + y * (0.183105e-2 + y * (-0.3516396496e-4 + y *
                                (0.2457520174e-5 + y * (-0.240337019e-6))));
                ans2 = 0.04687499995 + y * (-0.2002690873e-3 + y * (0.8449199096e-5 +
                                y * (-0.88228987e-6 + y * 0.105787412e-6)));
                ans = System.Math.Sqrt(0.636619772 / ax) * (System.Math.Cos(xx) * ans1 - z * System.Math.Sin(xx) * ans2);
                // The large-argument branch works on |x|, so the odd symmetry J1(-x) = -J1(x) is
                // applied here.
                if (x < 0.0)
                    ans = -ans;
            }
            return ans;
        }

        private static double Erf(double x)
        {
            // constants
            double a1 = 0.254829592;
            double a2 = -0.284496736;
            double a3 = 1.421413741;
            double a4 = -1.453152027;
            double a5 = 1.061405429;
            double p = 0.3275911;

            // Save the sign of x
            int sign = 1;
            // The approximation only holds for x >= 0, so it runs on |x| and the sign is
            // reapplied, using erf(-x) = -erf(x).
            if (x < 0)
                sign = -1;
            x = System.Math.Abs(x);

            // A&S formula 7.1.26
            double t = 1.0 / (1.0 + p * x);
            double y = 1.0 - (((((a5 * t + a4) * t) + a3) * t + a2) * t + a1) * t * System.Math.Exp(-x * x);

            return sign * y;
        }
        /// <summary>
        /// n! as a double; 0 and 1 both give 1, and from 171 on the product exceeds the double
        /// range.
        /// </summary>
        public static double Factorial(uint n)
        {
            double result = 1;
            if (n > 1)
            {
                for (uint i = 2; i <= n; i++)
                    result *= i;
            }
            return result;
        }

        /// <summary>
        /// Product x·(x-1)···(lowerBound+1); for example (5,2) gives 5·4·3 = 60, and x &lt;=
        /// lowerBound gives 1.
        /// </summary>
        public static long Factorial(uint x, uint lowerBound)
        {
            long val = 1;
            while (x >= 1 && x > lowerBound)
            {
                val *= x;
                x--;
            }

            return val;
        }
        /// <summary>
        /// Finds a root of func in [x1,x2] by bisecting until the bracket is at most 0.2 wide, then
        /// polishing with Newton steps using dfunc until a step is below 1e-5; returns 0 when func
        /// has no sign change between the ends.
        /// </summary>
        public static double FindRoot(Del1 func, Del1 dfunc, double x1, double x2)
        {

            double fb, temp;

            double f = func(x1);
            double fh = func(x2);

            if (f * fh >= 0) return 0;
            // fb is kept at the end where func is negative and temp points toward the positive
            // end, so one rule, move fb when f(mid) <= 0, works for either orientation.
            if (f < 0)
            {
                temp = x2 - x1;
                fb = x1;
            }
            else
            {
                temp = x1 - x2;
                fb = x2;
            }

            do
            {
                // Example x1 = 0, x2 = 1 with f(0) < 0: temp goes 0.5, 0.25, 0.125 and bisection
                // stops after three evaluations, leaving the root within 0.125 of fb.
                temp = temp / 2.0;
                double midx = fb + temp;
                fh = func(midx);
                if (fh <= 0) fb = midx;

            } while ((System.Math.Abs(temp) > 0.2) && (fh != 0));

            if (fh != 0)
            {
                // fb + temp is the positive end of the final bracket; Newton starts there unless
                // the midpoint hit an exact zero.
                fb = fb + temp;
                do
                {
                    temp = func(fb) / dfunc(fb);
                    fb = fb - temp;

                } while (System.Math.Abs(temp) > 0.00001);
            }


            return fb;
        }
        /// <summary>
        /// Integrates te[si..ei] sampled at spacing dt; invalid indexes or dt &lt;= 0 give 0.
        /// </summary>
        public static double LIUniSpaced(double[] te, int si, int ei, double dt, bool smooth = true)
        {

            if ((si < 0) || (ei <= 0) || (ei <= si) || (dt <= 0)) return (0);
            /*calculate raw sum*/
            double sum = 0;
            // Fewer than 3 intervals, or smooth false, uses the trapezoid rule: interior samples
            // at full weight and the two ends at half weight.
            if ((!smooth) || ((ei - si) < 3))
            {
                for (int i = (si + 1); i < ei; i++)
                {
                    sum += te[i];
                }
                sum += (te[si] + te[ei]) / 2;

            }
            else
            {
                int n = (ei - si);
                // m blocks of three intervals take Simpson's 3/8 rule and the k = n mod 3 leftover
                // intervals are closed by a trapezoid (k = 1) or Simpson's 1/3 rule (k = 2); n = 7
                // gives two 3/8 blocks plus one trapezoid.
                int m = System.Math.DivRem(n, 3, out int k);
                int i = si;

                for (int j = 0; j < m; j++)
                {
                    // 3/8 rule h·(f0 + 3f1 + 3f2 + f3)·3/8 with the factor h applied once to the
                    // whole sum at the end.
                    sum = sum + ((3 * te[i] + 9 * te[i + 1] + 9 * te[i + 2] + 3 * te[i + 3]) / 8.0);
                    i = i + 3;
                }
                switch (k)
                {
                    case 0:
                        break;
                    case 1:
                        sum = sum + ((te[i] + te[i + 1]) / 2.0);
                        break;
                    case 2:
                        sum = sum + ((te[i] + 4.0 * te[i + 1] + te[i + 2]) / 3.0);
                        break;
                }
            }
            return (sum *= dt);
        }

        /// <summary>
        /// Shifts every dti by the time centroid of the pulse ps(pti) between inlet and outlet; a
        /// pulse symmetric about t = 2 moves dti down by 2. ds only supplies the length of the
        /// loop.
        /// </summary>
        public static void PulseCorrection(double[] pti, double[] ps, double[] dti, double[] ds)
        {

            if ((pti.Length != ps.Length) || (dti.Length != ds.Length)) return;

            int i = 0;
            int l = pti.Length;
            while ((i < l) && (pti[i] < 0)) i++;
            if (i == l) return;

            // Inlet is the first sample at non-negative time; dt is taken from the spacing there,
            // so the grid must be uniform and the inlet must not be the last sample.
            int inlet = i;
            double dt = pti[i + 1] - pti[i];
            double maxpulse = ps.Max();

            while ((i < l) && (ps[i] < 0.8 * maxpulse)) ++i;
            // The outlet is searched only after the pulse reaches 80% of its peak, so a dip to
            // zero on the rising edge does not end it early.
            if (i == l) return;
            while ((i < l) && (ps[i] > 0)) ++i;
            // Outlet is the last positive sample; a pulse that never returns to zero ends at the
            // final sample.
            int outlet = i - 1;
            int n = outlet - inlet + 1;
            double[] mxt = new double[n];
            i = 0;
            // t·p(t) over the pulse, indexed from 0, so its integral runs 0..n-1 while ps is
            // integrated over inlet..outlet.
            while (i < n) { mxt[i] = pti[i + inlet] * ps[i + inlet]; i++; }

            double sp = LIUniSpaced(ps, inlet, outlet, dt);
            double smp = LIUniSpaced(mxt, 0, n - 1, dt);
            // First moment over area gives the mean arrival time of the pulse.
            double deltaT = smp / sp;

            i = 0;
            while (i < ds.Length) { dti[i] -= deltaT; i++; }

        }
        /// <summary>
        /// Returns the time centroid of the pulse with the same inlet and outlet search as
        /// PulseCorrection, without changing any input; mismatched lengths or a pulse never found
        /// give 0.
        /// </summary>
        public static double ComputeTG(float[] pti, float[] ps, bool smooth = true)
        {
            if (pti.Length != ps.Length) return 0;

            int i = 0;
            int l = pti.Length;
            while ((i < l) && (pti[i] < 0)) i++;
            if (i == l) return 0;

            int inlet = i;
            double dt = pti[i + 1] - pti[i];
            double maxpulse = ps.Max();

            while ((i < l) && (ps[i] < 0.8 * maxpulse)) ++i;
            if (i == l) return 0;
            while ((i < l) && (ps[i] > 0)) ++i;
            int outlet = i - 1;
            int n = outlet - inlet + 1;
            double[] mxt = new double[n];
            // LIUniSpaced takes a double array, so the float samples are widened into p.
            double[] p = new double[ps.Length];
            for (i = 0; i < ps.Length; i++) p[i] = ps[i];
            for (i = 0; i < n; i++) mxt[i] = pti[i + inlet] * ps[i + inlet];


            double sp = LIUniSpaced(p, inlet, outlet, dt, smooth);
            double smp = LIUniSpaced(mxt, 0, n - 1, dt, smooth);
            double tg = smp / sp;

            return (tg);

        }

        /// <summary>
        /// Builds a triangle approximating the pulse: the rise time is the time of the first peak
        /// sample divided by 1000. Slopes are +/- max/rise time, and the area is rise time *
        /// max / 2.
        /// </summary>
        public static float[] ComputeTriangle(float[] pti, float[] ps)
        {

            // Layout: [0] rising slope, [1] falling slope, [2] rise time, [3] area; null comes
            // back when the array lengths differ.
            float[] result = new float[4];
            if (pti.Length != ps.Length) return null;
            int i = 0;
            int l = pti.Length;
            float maxpulse = ps.Max();
            while ((i < l) && (ps[i] < maxpulse)) i++;
            // ps.Max() is itself an element, so the scan always stops at the first peak sample of
            // a non-empty array.
            if (i == l) return null;

            result[2] = pti[i] / 1000;
            result[0] = maxpulse / result[2];
            result[1] = -result[0];
            result[3] = result[2] * maxpulse / 2;

            return result;

        }

        /// <summary>
        /// Trapezoid area of the pulse between the same inlet and outlet as PulseCorrection, summed
        /// in double but with the end-sample average and dt in float.
        /// </summary>
        public static double ComputeNumIntegral(float[] pti, float[] ps)
        {
            if (pti.Length != ps.Length) return 0;

            int i = 0;
            int l = pti.Length;
            while ((i < l) && (pti[i] < 0)) i++;
            if (i == l) return 0;

            int inlet = i;
            float dt = pti[i + 1] - pti[i];
            float maxpulse = ps.Max();

            while ((i < l) && (ps[i] < 0.8 * maxpulse)) ++i;
            if (i == l) return 0;
            while ((i < l) && (ps[i] > 0)) ++i;
            int outlet = i - 1;

            double sp = 0;

            for (i = inlet + 1; i < outlet; i++)
            {
                sp += ps[i];
            }

            sp += ((ps[inlet] + ps[outlet]) / 2);
            sp *= dt;

            return (sp);

        }

        /// <summary>
        /// Damped Gauss–Newton (Levenberg–Marquardt) fit of model to y over samples ns..ne; returns
        /// true when a convergence test is met within 100 iterations and 201 rejected steps. pa
        /// rows hold value, lower bound and upper bound per parameter, and on return column 0 holds
        /// the last accepted values.
        /// </summary>
        public static bool NLLS(float[] x, float[] y, int ns, int ne, float std, LS_Interface model)
        {

            double[,] ab;
            double[] bk;
            double[,] dv;
            int n = ne - ns + 1;
            double[,] pa = model.ParameterArray();
            byte nPar = (byte)pa.GetLength(0);
            byte k;
            double[] npa = new double[nPar];
            double[] apv = new double[nPar];
            ab = new double[nPar, nPar];
            ParamMatrix acb = new ParamMatrix(nPar);
            dv = new double[nPar, n];
            double[] f = new double[n];
            bk = new double[nPar];
            double[] dvk = new double[nPar];
            double eta = 1e-4;
            bool cond1 = false;
            bool cond2 = false;
            bool cond3 = false;
            bool cond4 = false;
            double lambda = 1e-3; 
            // Residual target: half the given noise level, or 5e-7 when std is 0; cond2 compares
            // the residual sum against it scaled by the degrees of freedom.
            double tol1 = (std == 0) ? (5e-7) : std / 2;
            double tol2 = 1e-3;
            double tol3 = 1e-8;

            double ini;
            byte iter = 0;
            byte err = 0;
            // Damping grows by td after a rejected step and shrinks by wr after an accepted one,
            // bounded to [1e-7, 1e7].
            double td = 11;
            double wr = 9;
            
            for (k = 0; k < nPar; k++) npa[k] = pa[k, 0];
            model.Reset();
            double error = 0;
            int m;
            double d;
            for (m = 0; m < n; m++)
            {
                // Reset is called before each pass over the samples, so ControlOutput can depend
                // on state carried from sample to sample.
                d = y[m + ns] - model.ControlOutput(x[m + ns]);
                f[m] = d;
                error += d * d;
            }
            bool jupdate = true;
            do
            {
                iter++;

                // The Jacobian and gradient are rebuilt only after an accepted step; after a
                // rejection the same system is solved again with a larger lambda.
                if (jupdate)
                {
                    for (m = 0; m < n; m++)
                    {
                        model.Sensitivities(x[m + ns], dvk);
                        for (k = 0; k < nPar; k++)
                        {
                            dv[k, m] = dvk[k];
                        }
                    }

                    // ab = JᵀJ, filled on the upper triangle and mirrored.
                    for (k = 0; k < nPar; k++)
                    for (byte l = k; l < nPar; l++)
                    {
                        d = 0;
                        for (m = 0; m < n; m++) d += dv[k, m] * dv[l, m];
                        ab[k, l] = d;
                        if (k != l) ab[l, k] = d;
                    }

                    // bk = Jᵀ·residual; ini is its squared norm, and a gradient below tol2 sets
                    // cond3, whose continue goes straight to the loop test and ends the fit.
                    ini = 0;
                    for (k = 0; k < nPar; k++)
                    {
                        d = 0;
                        for (m = 0; m < n; m++) d += dv[k, m] * f[m];
                        bk[k] = d;
                        ini += d * d;
                    }

                    if (ini < tol2 * tol2)
                    {
                        cond3 = true;
                        continue;
                    }
                }

                for (k = 0; k < nPar; k++)
                    for (byte l = 0; l < nPar; l++)  acb[k, l] = ab[k, l];
                // Marquardt scaling: the diagonal is inflated by lambda times itself, so a large
                // lambda shrinks the step toward scaled gradient descent.
                for (k = 0; k < nPar; k++) acb[k, k] += lambda * ab[k, k];

                // The step comes back in dvk, which therefore holds a step from here on, not
                // sensitivities.
                acb.SystemSolve(bk, dvk);
                for (k = 0; k < nPar; k++) apv[k] = npa[k] + dvk[k];
                bool cond5 = false;
                // A trial on or beyond either bound is rejected without evaluating the model.
                for (k = 0; k < nPar; k++)
                    if ((apv[k] <= pa[k, 1]) || (apv[k] >= pa[k, 2])) cond5 = true;

                if (cond5)
                {
                    lambda = System.Math.Min(lambda * td, 1e7);
                    jupdate = false;
                    err++;
                    continue;
                }

                // The trial parameters go into pa before evaluation because the model reads them
                // from there; a rejected trial leaves them in pa until the loop ends.
                for (k = 0; k < nPar; k++) pa[k, 0] = apv[k];
                model.Reset();
                double parErr = 0;
                for (m = 0; m < n; m++)
                {
                    d = y[m + ns] - model.ControlOutput(x[m + ns]);
                    f[m] = d;
                    parErr += d * d;
                }

                double dgf = 0;
                // Predicted decrease of the squared error for the step; dgf becomes actual over
                // predicted, and only a positive ratio above tol3 accepts the step.
                for (k = 0; k < nPar; k++) dgf += 2 * dvk[k] * (lambda * dvk[k] + bk[k]);
                dgf = (error - parErr) / dgf;

                if (dgf > tol3)
                {
                    lambda = System.Math.Max(lambda / wr, 1e-7);
                    jupdate = true;
                    // npa keeps the last accepted parameters; error is updated to parErr only on
                    // this path.
                    System.Array.Copy(apv, npa, nPar);

                }
                else
                {
                    lambda = System.Math.Min(lambda * td, 1e7);
                    jupdate = false;
                    err++;
                    continue;
                }

                error = parErr;


                d = 0;
                ini = 0;
                for (k = 0; k < nPar; k++)
                {
                    d += dvk[k] * dvk[k];
                    ini += npa[k] * npa[k];
                }

                // cond1: the squared step is below eta² of the squared parameter norm, i.e.
                // relative step under 1e-4.
                cond1 = ((d / ini) < eta * eta);

                cond2 = parErr <= (n - nPar + 1) * tol1 * tol1;
                cond4 = iter > 100;

            } while (!(cond1 | cond2 | cond3 | cond4) && (err <= 200));
            // pa may still hold a rejected trial, so the accepted values are restored before
            // returning.
            for (k = 0; k < nPar; k++) pa[k, 0] = npa[k];

            if ((cond1 | cond2 | cond3) && (!cond4) && (err <= 200)) return (true);
            return (false);
        }

        /// <summary>
        /// Uses the reference pulse (xp, yp) to find its end time, then block-averages the
        /// baseline-corrected response (x, y) to find the time it first rises to half its peak
        /// after that end. Result: [0] half-peak time, [1] smoothed peak, [2] response baseline
        /// Std, [3] raw peak after the pulse end, [4] pulse end time divided by fac.
        /// </summary>
        public static float[] FindHalfTimeMaxData(float[] xp, float[] yp, float[] x, float[] y, uint fac = 1, uint ns = 100)
        {

            float[] result = new float[5];
            uint i, j, l;
            float[] xe, ye;
            float v, w, max, max2;
            uint len, n;
            LinearApproximation la = new LinearApproximation();
            len = (uint)xp.Length;
            for (i = 0; (i < len) && (xp[i] < 0); i++) ;
            // The LinearApproximation is initialized at five samples before the first non-negative
            // time; its Avg is taken as the pulse baseline.
            la.Initialize(xp, yp, (int)(i - 5));
            max = yp.Max();
            max2 = la.Avg;
            // Advance to where yp first exceeds 80% of its height above baseline, then on to the
            // first sample back at or below baseline, or to the last sample.
            for (; (i < len) && (yp[i] - max2 < 0.8 * (max - max2)); i++) ;
            if (i < len)
                for (; ((i < (len - 1)) && ((yp[i] - max2 > 0))); i++) ;
            else i = len - 1;

            w = (xp[i] / fac);
            result[4] = w;

            len = (uint)x.Length;
            for (i = 0; (i < len) && (x[i] < 0); i++) ;
            i = i - 5;
            la.Initialize(x, y, (int)i);
            result[2] = la.Std;

            // First response sample at or after the pulse end; the raw maximum is taken from there
            // to the end.
            for (i = 0; x[i] < w; i++) ;

            v = y[i];
            for (; i < len; i++)
            {
                if (v < y[i])
                {
                    v = y[i];
                }
            }

            result[3] = v;

            uint npts;
            npts = (uint)(len);
            // Block width is about len/ns samples, made odd so a block has a centre sample; len =
            // 1000, ns = 100 gives n = 9 and 111 blocks.
            n = System.Math.Max(npts / ns, 1);
            if (n % 2 == 0) n--;
            ns = npts / n;
            xe = new float[ns];
            ye = new float[ns];
            for (i = 0; i < ns; i++)
            {
                max = 0;
                for (j = 0; j < n; j++)
                    max += (y[i * n + j] - la.Eval(x[i * n + j]));
                xe[i] = x[i * n + ((n - 1) / 2)];
                ye[i] = max / n;
            }

            for (i = 0; xe[i] < w; i++) ;
            l = i;
            v = ye[l];
            for (; i < ns; i++)
            {
                if (v < ye[i])
                {
                    v = ye[i];
                }
            }

            // First block from the pulse end whose average reaches half the peak v; the time is
            // then its own centre, the last block's, or a linear interpolation between the blocks
            // either side of v/2.
            for (i = l; (i < ns) && (ye[i] < v / 2); i++) ;
            if (i == l) w = xe[l];
            else if (i == ns) w = xe[i - 1];
            else if (ye[i] == v / 2) w = xe[i];
            else
            {
                i = i - 1;
                w = ((v / 2 - ye[i]) * (xe[i + 1] - xe[i]) / (ye[i + 1] - ye[i])) + xe[i];

            }

            result[0] = w;
            result[1] = v;

            return result;



        }

        /// <summary>
        /// Variant of FindHalfTimeMaxData that block-averages raw y starting at the pulse end,
        /// skips peaks in the first sixth of the blocks, and finds the half-peak by walking back
        /// from the peak. It adds [5] time of the peak block and [6] an area-based time estimate
        /// described below.
        /// </summary>
        public static float[] FindHalfTimeMaxData2(float[] xp, float[] yp, float[] x, float[] y, uint fac = 1, uint ns = 100)
        {

            float[] result = new float[7];
            uint i, j, k, l;
            float[] xe, ye;
            float v, w, z, u, max, max2;
            uint len, n;
            uint bf;

            LinearApproximation la = new LinearApproximation();
            len = (uint)xp.Length;
            for (i = 0; (i < len) && (xp[i] < 0); i++) ;
            la.Initialize(xp, yp, (int)(i - 5));
            max = yp.Max();
            max2 = la.Avg;
            for (; (i < len) && (yp[i] - max2 < 0.8 * (max - max2)); i++) ;
            if (i < len)
                for (; ((i < (len - 1)) && ((yp[i] - max2 > 0))); i++) ;
            else i = len - 1;

            w = (xp[i] / fac);
            result[4] = w;

            len = (uint)x.Length;
            for (i = 0; (i < len) && (x[i] < 0); i++) ;
            i = i - 5;
            la.Initialize(x, y, (int)i);
            result[2] = la.Std;

            for (i = 0; x[i] < w; i++) ;

            v = y[i];
            bf = i;
            for (; i < len; i++)
            {
                if (v < y[i])
                {
                    v = y[i];
                }

            }

            result[3] = v;

            uint npts;
            // Blocks start at bf, the first sample at or after the pulse end, so only that part of
            // the curve is divided.
            npts = (uint)(len - bf);
            n = System.Math.Max(npts / ns, 1);
            if (n % 2 == 0) n--;
            ns = npts / n;
            xe = new float[ns];
            ye = new float[ns];
            for (i = 0; i < ns; i++)
            {
                max = 0;
                for (j = 0; j < n; j++)
                    max += y[bf + i * n + j];
                xe[i] = x[bf + i * n + ((n - 1) / 2)];
                // Blocks centred before the pulse end count as zero so they cannot win the peak
                // search.
                ye[i] =  (xe[i] < w) ? 0: (max / n);
            }

            for (i = 0; xe[i] < w; i++) ;
            l = i;
            uint step = 0;
            uint t;
            // Each pass drops one more leading block and finds the maximum of the rest; this
            // repeats while the peak index t is below ns/6.
            do
            {

                step++;
                k = l + step;
                t = k;
                v = ye[k];
                z = xe[k];
                for (; k < ns; k++)
                {
                    if (v < ye[k])
                    {
                        v = ye[k];
                        z = xe[k];
                        t = k;

                    }

                }

            } while (t < ns / 6);
            k = t;
            // Walks back from the peak to the last block at or below half the peak, stopping at l.
            for (; (k > l) && (ye[k] > v / 2); k--) ;



            // If even block l is above half the peak, the half time is set to twice xe[l].
            if ((k == l) && (ye[k] > v / 2)) w = 2 * xe[l];
            else if (ye[k] == v / 2) w = xe[k];
            else
            {

                // Linear interpolation for v/2 between block k (at or below it) and block k+1
                // (above it).
                w = ((v / 2 - ye[k]) * (xe[k + 1] - xe[k]) / (ye[k + 1] - ye[k])) + xe[k];

            }

            result[0] = w;
            result[1] = v;
            result[5] = z;

            k = 0;
            do
            {
                k++;
            } while (x[k] < result[4]);
            // l is the last sample at or before the pulse end time result[4].
            l = x[k] == result[4] ? k : k - 1;
            do
            {
                k += 1;
            } while ((k < y.Length - 1) && (y[k] < result[1]));
            // bf is the first later sample reaching the smoothed peak result[1], or the last
            // sample when none does.
            bf = k;
            // Mean sample spacing between l and bf, used as the trapezoid step.
            w = (x[bf] - x[l]) / (bf - l);
            u = 0;
            for (k = l + 1; k < bf; k++) u = u + y[k];
            u += ((y[l] + y[bf]) / 2);
            // Trapezoid area of y from x[l] to x[bf], divided by the peak v.
            u = u * w / v;
            // Adds the area of a straight rise from zero at time 0 up to y[l] at x[l], also
            // divided by v.
            u = u + y[l] * x[l] / (2 * v);
            // Peak-reaching time minus the normalized area, i.e. x[bf] − area/v.
            u = x[bf] - u;
            result[6] = u;
            return result;

        }

        /// <summary>
        /// Same as FindHalfTimeMaxData2 except the peak is the plain maximum over all blocks from
        /// the pulse end and the half-peak time is searched forward as in FindHalfTimeMaxData.
        /// </summary>
        public static float[] Old_FindHalfTimeMaxData2(float[] xp, float[] yp, float[] x, float[] y, uint fac = 1, uint ns = 100)
        {

            float[] result = new float[7];
            uint i, j, k, l;
            float[] xe, ye;
            float v, w, z, u, max, max2;
            uint len, n;


            LinearApproximation la = new LinearApproximation();
            len = (uint)xp.Length;
            for (i = 0; (i < len) && (xp[i] < 0); i++) ;
            la.Initialize(xp, yp, (int)(i - 5));
            max = yp.Max();
            max2 = la.Avg;
            for (; (i < len) && (yp[i] - max2 < 0.8 * (max - max2)); i++) ;
            if (i < len)
                for (; ((i < (len - 1)) && ((yp[i] - max2 > 0))); i++) ;
            else i = len - 1;

            w = (xp[i] / fac);
            result[4] = w;

            len = (uint)x.Length;
            for (i = 0; (i < len) && (x[i] < 0); i++) ;
            i = i - 5;
            la.Initialize(x, y, (int)i);
            result[2] = la.Std;

            for (i = 0; x[i] < w; i++) ;

            v = y[i];
            uint bf = i;
            for (; i < len; i++)
            {
                if (v < y[i])
                {
                    v = y[i];
                }

            }

            result[3] = v;

            uint npts;
            npts = (uint)(len - bf);
            n = System.Math.Max(npts / ns, 1);
            if (n % 2 == 0) n--;
            ns = npts / n;
            xe = new float[ns];
            ye = new float[ns];
            for (i = 0; i < ns; i++)
            {
                max = 0;
                for (j = 0; j < n; j++)
                    max += y[bf + i * n + j];
                xe[i] = x[bf + i * n + ((n - 1) / 2)];
                ye[i] = (xe[i] < w) ? 0 : (max / n);
            }

            for (i = 0; xe[i] < w; i++) ;
            l = i;
            // z records the centre time of the peak block and is returned in result[5].
            v = ye[l];
            z = xe[l];
            for (; i < ns; i++)
            {
                if (v < ye[i])
                {
                    v = ye[i];
                    z = xe[i];
                }
            }

            for (i = l; (i < ns) && (ye[i] < v / 2); i++) ;



            if (i == l) w = xe[l];
            else if (i == ns) w = xe[i - 1];
            else if (ye[i] == v / 2) w = xe[i];
            else
            {
                i = i - 1;
                w = ((v / 2 - ye[i]) * (xe[i + 1] - xe[i]) / (ye[i + 1] - ye[i])) + xe[i];

            }

            result[0] = w;
            result[1] = v;
            result[5] = z;

            k = 0;
            do
            {
                k++;
            } while (x[k] < result[4]);
            l = x[k] == result[4] ? k : k - 1;
            do
            {
                k += 1;
            } while ((k < y.Length - 1) && (y[k] < result[1]));
            bf = k;
            w = (x[bf] - x[l]) / (bf - l);
            u = 0;
            for (k = l + 1; k < bf; k++) u = u + y[k];
            u += ((y[l] + y[bf]) / 2);
            u = u * w / v;
            u = u + y[l] * x[l] / (2 * v);
            u = x[bf] - u;
            result[6] = u;
            return result;

        }
        /// <summary>
        /// Natural log of Γ(xx) for xx &gt; 0 as a series in x+1..x+14 over 14 fixed coefficients,
        /// combined with (x + 0.5)·ln(x + c) − (x + c); betai, betaiapprox and invbetai rely on it.
        /// </summary>
        public static double gammln(double xx)
        {
	

	        int j;
	        double z, x, y, tmp, ser;

	        double[] cof ={ 57.1562356658629235, -59.5979603554754912, 14.1360979747417471, -.491913816097620199,
		        .339946499848118887e-4, .465236289270485756e-4, -.983744753048795646e-4, .158088703224912494e-3,
		        -.210264441724104883e-3, .217439618115212643e-3, -.164318106536763890e-3, .844182239838527433e-4,
		        -.261908384015814087e-4, .368991826595316234e-5};

            if (xx <= 0) throw new System.ArgumentException("bad arg in gammln");

            y = x = (double) xx;
            tmp = x + 5.2421875;
            tmp = (x + 0.5) * System.Math.Log(tmp) - tmp;

            ser = 0.999999999999997092;
            // ++y makes the j-th term cof[j]/(x + j + 1).
            for (j=0; j < 14; j++) ser += cof[j]/(++y);

	        return tmp + System.Math.Log(2.5066282746310005 * ser / x);


	
        }

    }
}
