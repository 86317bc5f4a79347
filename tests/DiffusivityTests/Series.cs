using System;
using System.Collections.Concurrent;

namespace DiffusivityTests
{
    /// <summary>
    /// Independent references for the tests: the classical rear-face series of a slab with the
    /// same Biot number h on both faces (Parker for h = 0), and its convolution with a pulse.
    /// </summary>
    static class Series
    {
        static readonly ConcurrentDictionary<double, double[]> roots = new ConcurrentDictionary<double, double[]>();

        // Roots of (b² - h²) sin b = 2 h b cos b, one in each interval (kπ, (k+1)π).
        public static double[] CowanRoots(double h, int n)
        {
            double[] r = new double[n];
            for (int k = 0; k < n; k++)
            {
                double a = k * Math.PI + 1e-12, b = (k + 1) * Math.PI - 1e-12;
                if (h == 0) { r[k] = (k + 1) * Math.PI; continue; }
                Func<double, double> f = x => (x * x - h * h) * Math.Sin(x) - 2 * h * x * Math.Cos(x);
                for (int i = 0; i < 200; i++)
                {
                    double m = (a + b) / 2;
                    if (f(a) * f(m) <= 0) b = m; else a = m;
                }
                r[k] = (a + b) / 2;
            }
            return r;
        }

        /// <summary>Rear-face rise after a Dirac pulse, 1 in the adiabatic limit; t in s.</summary>
        public static double Rear(double t, double diff, double L, double h)
        {
            if (t <= 0) return 0;
            double s = h == 0 ? 1 : 0;
            foreach (double b in roots.GetOrAdd(h, x => CowanRoots(x, 60)))
            {
                double c = h == 0 ? 2 * Math.Cos(b) : 2 * b * (b * Math.Cos(b) + h * Math.Sin(b)) / ((b * b + h * h) * (1 + h / (b * b + h * h)) + h);
                s += c * Math.Exp(-b * b * diff * t / (L * L));
            }
            return s;
        }

        /// <summary>Simpson's rule with 2000 intervals.</summary>
        public static double Simpson(Func<double, double> f, double t1, double t2)
        {
            int n = 2000;
            double h = (t2 - t1) / n, s = f(t1) + f(t2);
            for (int i = 1; i < n; i++) s += (i % 2 == 1 ? 4 : 2) * f(t1 + i * h);
            return s * h / 3;
        }

        /// <summary>Rear-face rise for the pulse p(τ) (τ in s, zero outside [0, tp]), normalised by its area.</summary>
        public static double Rear(double t, double diff, double L, double h, Func<double, double> p, double tp)
        {
            int n = 400;
            double dt = tp / n, s = 0, a = 0;
            for (int i = 0; i <= n; i++)
            {
                double w = (i == 0 || i == n ? 0.5 : 1) * p(i * dt);
                s += w * Rear(t - i * dt, diff, L, h);
                a += w;
            }
            return s / a;
        }
    }
}
