/*
 * Fits a measured pulse as two pieces: a rise-and-decay curve A·(1 − e^(−a·t))·e^(−b·t) up to a
 * join time tdur, and a single exponential decay after it. The model classes implement
 * LS_Interface with value, parameter sensitivities, time derivative and closed-form integral, all
 * read from column 0 of a parameter array that ParameterArray returns without copying. The pulse
 * fitter alternates fits of both pieces with a search for their crossing, then integrates them.
 * LampSwitchOffFinder separately locates a minimum of a polynomial-filtered signal.
 */
using System;
using System.Linq;

namespace WelleTo
{
    /// <summary>
    /// Only column 0 of the 3×3 array enters the formulas: amplitude, rise rate and decay rate.
    /// Time is divided by TS, which both constructors set to 1.
    /// </summary>
    public class DoubleExponential : LS_Interface
    {
        private double[,] A;
        private double TS;
        public DoubleExponential()
        { A = new double[3, 3]; TS = 1.0; }

        public DoubleExponential(double[,] p)
        {
            A = new double[3, 3];
            A[0, 0] = p[0, 0]; A[0, 1] = p[0, 1]; A[0, 2] = p[0, 2];
            A[1, 0] = p[1, 0]; A[1, 1] = p[1, 1]; A[1, 2] = p[1, 2];
            A[2, 0] = p[2, 0]; A[2, 1] = p[2, 1]; A[2, 2] = p[2, 2];
            TS = 1.0;
        }

        public void SetParameters(double[,] p)
        {
            A[0, 0] = p[0, 0]; A[0, 1] = p[0, 1]; A[0, 2] = p[0, 2];
            A[1, 0] = p[1, 0]; A[1, 1] = p[1, 1]; A[1, 2] = p[1, 2];
            A[2, 0] = p[2, 0]; A[2, 1] = p[2, 1]; A[2, 2] = p[2, 2];
        }
        public void Reset() { }
        public void Set_TS(float tsw) { TS = tsw; }
        public double ControlOutput(double x)
        {
            // TS rescales time; both constructors set it to 1.
            return A[0, 0] * (1.0 - Math.Exp(-A[1, 0] * x / TS)) * Math.Exp(-A[2, 0] * x / TS);
        }
        public void Sensitivities(double x, double[] SArray)
        {
            SArray[0] = (1.0 - Math.Exp(-A[1, 0] * x / TS)) * Math.Exp(-A[2, 0] * x / TS);
            SArray[1] = A[0, 0] * Math.Exp(-A[2, 0] * x / TS) * (x / TS) * Math.Exp(-A[1, 0] * x / TS);
            SArray[2] = -A[0, 0] * (1 - Math.Exp(-A[1, 0] * x / TS)) * (x / TS) * Math.Exp(-A[2, 0] * x / TS);
        }
        public double[,] ParameterArray() { return A; }
        public double Derivative(double t)
        {
            return A[0, 0] * Math.Exp(-A[2, 0] * t / TS) / TS * (Math.Exp(-A[1, 0] * t / TS) * (A[2, 0] + A[1, 0]) - A[2, 0]);
        }
        public double Integral(double t1, double t2)
        {
            // integral from t1 to t2
            return -(A[0, 0] * TS / A[2, 0]) * (Math.Exp(-A[2, 0] * t2 / TS) - Math.Exp(-A[2, 0] * t1 / TS)) +
                   (A[0, 0] * TS / (A[1, 0] + A[2, 0])) * (Math.Exp(-(A[1, 0] + A[2, 0]) * t2 / TS) - Math.Exp(-(A[1, 0] + A[2, 0]) * t1 / TS));
        }
    } // DoubleExponential

    /// <summary>
    /// M and TS come only from Set_TS_M; before that call both are 0.
    /// </summary>
    public class ExponentialDecay2 : LS_Interface
    {
        private double[,] A;
        private double M;
        private float TS;
        public ExponentialDecay2() { A = new double[1, 3]; }

        public ExponentialDecay2(double[,] p)
        {
            A = new double[1, 3];
            A[0, 0] = p[0, 0]; A[0, 1] = p[0, 1]; A[0, 2] = p[0, 2];
        }

        public void SetParameters(double[,] p)
        {
            A[0, 0] = p[0, 0]; A[0, 1] = p[0, 1]; A[0, 2] = p[0, 2];
        }
        public void Set_TS_M(float tsw, double p) { TS = tsw; M = p; }
        public void Reset() { }
        public double ControlOutput(double x)
        {
            return M * Math.Exp(-A[0, 0] * (x - TS));
        }
        public void Sensitivities(double x, double[] SArray)
        {
            SArray[0] = -M * (x - TS) * Math.Exp(-A[0, 0] * (x - TS));
        }
        public double[,] ParameterArray() { return A; }
        public double Derivative(double t)
        {
            return -M * A[0, 0] * Math.Exp(-A[0, 0] * (t - TS));
        }
        public double Integral(double t1, double t2)
        {
            // integral from t1 to t2
            return -(M / A[0, 0]) * (Math.Exp(-A[0, 0] * (t2 - TS)) - Math.Exp(-A[0, 0] * (t1 - TS)));
        }
    } // ExponentialDecay2

    /// <summary>
    /// The value is A[0,0]·e^(−A[1,0]·x), so at x = 0 it equals the amplitude A[0,0]. The pulse
    /// fitter compares that amplitude with the first piece at the join.
    /// </summary>
    class ExponentialDecay : LS_Interface
    {
        private double[,] A;
        public ExponentialDecay() { A = new double[2, 3]; }

        public ExponentialDecay(double[,] p)
        {
            A = new double[2, 3];
            A[0, 0] = p[0, 0]; A[0, 1] = p[0, 1]; A[0, 2] = p[0, 2];
            A[1, 0] = p[1, 0]; A[1, 1] = p[1, 1]; A[1, 2] = p[1, 2];
        }

        public void SetParameters(double[,] p)
        {
            A[0, 0] = p[0, 0]; A[0, 1] = p[0, 1]; A[0, 2] = p[0, 2];
            A[1, 0] = p[1, 0]; A[1, 1] = p[1, 1]; A[1, 2] = p[1, 2];
        }
        public void Reset() { }
        public double ControlOutput(double x)
        {
            return A[0, 0] * Math.Exp(-A[1, 0] * x);
        }
        public void Sensitivities(double x, double[] SArray)
        {
            SArray[0] = Math.Exp(-A[1, 0] * x);
            SArray[1] = -A[0, 0] * x * Math.Exp(-A[1, 0] * x);
        }
        public double[,] ParameterArray() { return A; }
        public double Derivative(double t)
        {
            return -A[0, 0] * A[1, 0] * Math.Exp(-A[1, 0] * t);
        }
        public double Integral(double t1, double t2)
        {
            // integral from t1 to t2
            return -(A[0, 0] / A[1, 0]) * (Math.Exp(-A[1, 0] * t2) - Math.Exp(-A[1, 0] * t1));
        }
    } // ExponentialDecay

    public class LampSwitchOffFinder
    {
        public double[] filtered;
        private int rad;
        private int deg;
        private int der;
        public LampSwitchOffFinder()
        { }

        /// <summary>
        /// Xi holds k^j for k = −rd..rd and j = 0..dg. Row d of 2·(XᵀX)⁻¹Xᵀ maps 2·rd + 1 samples
        /// to twice the least-squares coefficient of k^d at the window centre, which for d = 2 is
        /// the local second derivative per sample squared. The byte casts keep rd ≤ 127.
        /// </summary>
        private double[] DesignKernel(byte rd, byte dg, byte d)
        {
            ParamMatrix Xi = new ParamMatrix((byte)(2 * rd + 1), (byte)(dg + 1));
            for (int k = -rd; k <= rd; k++)
                for (byte j = 0; j <= dg; j++)
                    Xi[(byte)(rd + k), j] = Math.Pow(k, j);
            ParamMatrix Xit;
            Xit = Xi.Transpose();
            ParamMatrix Xitx;
            Xitx = Xit * Xi;
            ParamMatrix kf;
            kf = 2 * Xitx.Inverse() * Xit;
            return kf.GetRow(d);
        }

        /// <summary>
        /// Only window centres rad..nt − 2 − rad are filtered, so of the nt − 2·r1 slots the last
        /// one stays 0. y needs at least 2·r1 samples.
        /// </summary>
        public void Filter(float[] y, uint r1, uint deg1, uint der1)
        {
            rad = (int)r1; deg = (int)deg1; der = (int)der1;

            double[] Kf = DesignKernel((byte)rad, (byte)deg, (byte)der);
            int i, k;
            int kl, nt;
            double snh;

            kl = Kf.Length;
            nt = y.Length;

            filtered = new double[nt - 2 * r1];

            double[] na = new double[kl];

            for (i = rad; i < nt - 1 - rad; i++)
            {
                for (k = -rad; k <= rad; k++) na[k + rad] = y[i + k];
                snh = 0.0;
                for (k = 0; k < kl; k++) snh += Kf[k] * na[k];
                filtered[i - rad] = snh;
            }
        }

        /// <summary>
        /// Min also sees that zero last slot, which the scan skips. The last index at or below the
        /// minimum wins, and rad maps it back into y, so if nothing matches the result is rad.
        /// </summary>
        public uint FindSwitchIndex(float[] y, uint r1, uint deg1, uint der1)
        {
            Filter(y, r1, deg1, der1);
            double fi = filtered.Min();
            int ti = 0;
            for (int k = 0; k < (filtered.Length - 1); k++)
                if (filtered[k] <= fi) ti = k;
            ti += rad;
            return (uint)ti;
        }
    } // LampSwitchOffFinder

    public class WellanorPatentedPulse
    {
        private DoubleExponential C1;
        private ExponentialDecay C2;
        private float tdur;
        private double energy;
        private bool _fitok;
        private int maxit;

        public WellanorPatentedPulse()
        {
            C1 = new DoubleExponential(); C2 = new ExponentialDecay();
            _fitok = false; energy = 0.0;
            maxit = 100;
        }

        public bool FitOK { get { return _fitok; } }

        private double func(double t)
        {
            return C1.ControlOutput(t) - C2.ControlOutput(t - tdur);
        }
        private double dfunc(double t)
        {
            return C1.Derivative(t) - C2.Derivative(t - tdur);
        }
        public double CalcFitValue(double t)
        {
            if (t < 0) return 0;
            else
                if ((t >= 0) && (t <= tdur)) return (float)C1.ControlOutput(t);
            else return (float)C2.ControlOutput(t - tdur);
        }


        public void FitPulse(float[] x, float[] y)
        {
            int i, j, nt, ip1, ip2, ip3, il;
            float mx, x1, x2, x3;
            float[] cx;
            bool kflag;
            float yat, xt, slp;
            double fi;
            double[,] ft = new double[3, 3];
            double[,] ft1 = new double[2, 3];

            _fitok = false;
            energy = 0.0;
            j = 0;
            nt = x.Length;
            cx = new float[nt];

            for (i = 0; i < nt; i++) cx[i] = x[i];
            mx = y.Max();

            // il is the first index with x ≥ 0. The mean and sample standard deviation of the
            // samples before it give the noise level std, which needs il ≥ 2.
            i = 0;
            while ((i < nt) && (x[i] < 0.0)) i++;
            il = i;
            float avg, std;
            avg = 0.0f;
            for (i = 0; i < il; i++) avg += y[i];
            avg /= il;
            std = 0.0f;
            for (i = 0; i < il; i++)
            {
                yat = y[i] - avg;
                std += (yat * yat);
            }
            std = (float)Math.Sqrt(std / (il - 1));

            // Starting from il + 3, ip3 advances until no sample between it and the end lies above
            // the chord from (x[ip3], y[ip3]) to (x[nt−1], 2·std).
            ip3 = il + 2;
            do
            {
                kflag = false;
                ip3++; xt = x[ip3]; yat = y[ip3];
                slp = (2 * std - yat) / (x[nt - 1] - xt);
                for (i = ip3 + 1; i < nt - 1; i++)
                    if (y[i] > slp * (x[i] - x[nt - 1]) + 2 * std)
                    { kflag = true; break; }
            } while (kflag == true);

            //    determine endpoints of the first and the second pulse

            ip1 = ip3 + 2; ip3 -= 2;
            // ip1 starts two samples past that point and moves on to the first sample at or below
            // 75% of its starting value, while ip3 steps back two. ip2 then becomes the last
            // sample not below 10·std, never before ip1.
            yat = y[ip1];
            i = ip1;
            while ((i < nt - 1) && (y[i] > 0.75f * yat)) i++;

            ip1 = i;

            i = nt - 1;
            while ((i > ip1) && (y[i] < 10.0f * std)) i--;
            ip2 = i;

            x1 = x[ip3]; x3 = x[ip1];

            // initial guesses

            ft[0, 0] = (double)mx; ft[0, 1] = 0.0; ft[0, 2] = 100000.0;
            ft[1, 0] = 30.0; ft[1, 1] = 0.0; ft[1, 2] = 100000.0;
            ft[2, 0] = 0.5; ft[2, 1] = 0.0; ft[2, 2] = 100000.0;
            // Start values: C1 has amplitude mx with rates 30 and 0.5, and C2 has amplitude mx
            // with rate 20. Columns 1 and 2 of each row get 0 and 100000.
            C1.SetParameters(ft);

            ft1[0, 0] = (double)mx; ft1[0, 1] = 0.0; ft1[0, 2] = 100000.0;
            ft1[1, 0] = 20.0; ft1[1, 1] = 0.0; ft1[1, 2] = 100000.0;
            C2.SetParameters(ft1);

            // Each pass fits C1 on indices il..ip3, then shifts x over ip1..ip2 by tdur into cx
            // and fits C2 there. It then moves tdur to the crossing of the two pieces. A false
            // NLLS result or a root of exactly 0 ends the loop with FitOK false.
            do
            {
                j++;
                tdur = x3;
                _fitok = MathLib.NLLS(x, y, il, ip3, 0.0f, C1);
                if (!FitOK)
                    break;
                for (i = ip1; i <= ip2; i++) cx[i] = x[i] - tdur;
                _fitok = MathLib.NLLS(cx, y, ip1, ip2, 0.0f, C2);
                if (!FitOK)
                    break;
                //    determine the zero of the difference function

                i = ip1;
                // Steps left from ip1 until C1 no longer exceeds the shifted C2, then brackets the
                // crossing ten samples either side, which needs 10 ≤ i and i + 10 < nt.
                do
                { i--; } while (func(x[i]) > 0.0);
                x1 = x[i - 10]; x2 = x[i + 10];
                x3 = (float)MathLib.FindRoot(new Del1(func), new Del1(dfunc), x1, x2);

                if (x3 == 0.0f)
                {
                    _fitok = false;
                    break;
                }

                // sometimes the function is too smooth => adjust the each intervall

                fi = C1.ControlOutput(tdur);
                // C2 at shifted time 0 equals its amplitude, so this tests whether the pieces meet
                // within 5% of C1(tdur). For example, C1(tdur) = 100 against amplitude 96 gives
                // 0.04 and stops the loop.
                kflag = Math.Abs((fi - C2.ParameterArray()[0, 0]) / fi) > 0.05;
                if (kflag == false)
                { break; }
                else
                {
                    // Otherwise the fit ranges are re-centred on the new crossing: C1 ends five
                    // samples before the first x ≥ x3, and C2 starts five samples after it.
                    i = 0; while ((i < nt) && (x[i] < x3)) i++;
                    ip3 = i - 5; ip1 = i + 5;
                }
            } while (!((kflag == false) || (j >= maxit)));

            // Energy is set only on success, as C1 integrated over [0, tdur] plus C2 from the join
            // to x[nt−1].
            if (j >= maxit) _fitok = false;
            if (_fitok == true)
            {
                energy = C1.Integral(0.0, tdur) + C2.Integral(0.0, x[nt - 1] - tdur);
            }
        }
        /// <summary>
        /// Reads the live parameter arrays, so after a failed fit it reports whatever values the
        /// last fit left. t[3] is the join height relative to C1's amplitude, and t[5] is the
        /// energy per amplitude, which is 0 unless the fit succeeded.
        /// </summary>
        public double[] Parameters()
        // ft[0,0]:const*(1-exp(-a*t))*exp(-b*t)
        // ft[1,0]:a
        // ft[2,0]:b
        // tdur  end of first pulse = start of second pulse
        {
            double[] t = new double[6];

            double h0 = C1.ParameterArray()[0, 0];
            double a = C1.ParameterArray()[1, 0];
            double b = C1.ParameterArray()[2, 0];
            double c = C2.ParameterArray()[1, 0];

            t[0] = a * 1000.0; // first alpha
            t[1] = b * 1000.0; // first beta
            t[2] = tdur / 1000.0f; // pulse duration
            t[3] = C1.ControlOutput(tdur) / h0;
            t[4] = c * 1000.0; // second beta
            t[5] = energy / h0 / 1000.0;
            return t;
        }
    }  // Wellanorpulse
}
