using System;
using System.Linq;
using DiffusivityModel;
using WelleTo;
using Xunit;

namespace DiffusivityTests
{
    public class SlotProcessTests
    {
        // In-plane diffusivity 5 mm²/s and gain 2; lengths in mm, times in s.
        const double D = 5, G = 2;

        static ParameterInfo[] Start(bool lossFree, double loss = 1)
        {
            return new[] {
                new ParameterInfo { Val = 3.5, Min = 0.01, Max = 100 },
                new ParameterInfo { IsConstant = !lossFree, Val = loss, Min = 1e-6, Max = 1000 },
                new ParameterInfo { Val = 1, Min = 1e-3, Max = 100 } };
        }

        static double Fit(INLSProcessable p, float[] t, Func<double, double> y)
        {
            float[] v = t.Select(x => (float)y(x)).ToArray();
            DiffusivityEstimation e = new DiffusivityEstimation();
            e.LSEstimation(t, v, 0, (uint)(t.Length - 1), 1, 0.001f, p);
            Assert.True(e.EstimationOK);
            return e.EstParam[0, 0];
        }

        // Two line sources at ±x0 in a bar of full width W with insulated ends, seen at d: the
        // image sum written as its Fourier series, damped by exp(-t/tau).
        static double Bar(double t, double W, double x0, double d, double tau)
        {
            double s = 2;
            for (int n = 1; n < 200; n++)
                s += 2 * (Math.Cos(2 * Math.PI * n * (d - x0) / W) + Math.Cos(2 * Math.PI * n * (d + x0) / W)) * Math.Exp(-4 * Math.PI * Math.PI * n * n * D * t / (W * W));
            return G * Math.Sqrt(4 * Math.PI * D) / W * s * Math.Exp(-t / tau);
        }

        [Fact]
        public void LinearSlotFitRecoversTheInPlaneDiffusivity()
        {
            LinearSlotProcess p = new LinearSlotProcess(1);
            p.ConfigSample(10, 1, 1, 2);
            p.ConfigProcess(Start(true, 5));
            float[] t = Enumerable.Range(1, 250).Select(i => i * 0.02f).ToArray();
            Assert.Equal(D, Fit(p, t, x => Bar(x, 10, 2, 1, 8)), D * 0.01);
        }

        [Fact]
        public void LinearSlotDerivativesMatchFiniteDifferencesOfEval()
        {
            double[] q = { 10, 1, 1, 2, 5, 5, 0.05 };
            LinearSlotClass m = new LinearSlotClass(1);
            m.InitModel(q);
            Func<int, double, double> at = (k, h) =>
            {
                double[] r = (double[])q.Clone(); r[k] += h;
                LinearSlotClass c = new LinearSlotClass(1); c.InitModel(r); return c.Eval(5);
            };
            Assert.Equal((at(4, 1e-5) - at(4, -1e-5)) / 2e-5, m.DerDiff(5), 1e-6);
            Assert.Equal((at(6, 1e-7) - at(6, -1e-7)) / 2e-7, m.DerLoss(5), 1e-6 * Math.Abs(m.DerLoss(5)));
        }

        [Fact]
        public void ConfigSampleAndInitModelArrayDescribeTheSameSample()
        {
            LinearSlotClass a = new LinearSlotClass(1), b = new LinearSlotClass(1);
            a.ConfigSample(10, 1, 1, 2);
            a.InitModel(5, 8);
            b.InitModel(new double[] { 10, 1, 1, 2, 5, 5, 8 });
            Assert.Equal(b.Eval(3), a.Eval(3), 12);

            // The second sample thickness replaces the first one, evaluation depth included.
            LinearSlotClass2 c = new LinearSlotClass2(30), e = new LinearSlotClass2(30);
            c.ConfigSample(40, 2, 5, 2, 0);
            c.InitModel(new double[] { 40, 1.5, 5, 5, 0.1, 0.1, 0, 5, 2, 0 });
            e.ConfigSample(40, 1.5, 5, 2, 0);
            e.InitModel(5, 0.1, 0.1, 0);
            Assert.Equal(e.Eval(4), c.Eval(4), 12);
        }

        // Rise at x = 0 of a bar [-Lx, Lx] with insulated ends, after two strips of width w
        // centred at ±xd were heated: images of period 2 Lx, each strip integrated numerically.
        static double Strips(double t, double Lx, double xd, double w)
        {
            double s = 0;
            for (int k = -3; k <= 3; k++)
                foreach (double c in new[] { xd + 2 * k * Lx, -xd + 2 * k * Lx })
                    s += Series.Simpson(x => Math.Exp(-x * x / (4 * D * t)) / Math.Sqrt(4 * Math.PI * D * t), c - w / 2, c + w / 2);
            return s;
        }

        [Fact]
        public void LinearSlot2FitRecoversTheInPlaneDiffusivity()
        {
            LinearSlotProcess2 p = new LinearSlotProcess2(30);
            p.ConfigSample(40, 1, 5, 2, 0);
            p.ConfigProcess(HeatLosses.Front | HeatLosses.Back, Start(true, 0.2));
            float[] t = Enumerable.Range(1, 200).Select(i => i * 0.05f).ToArray();
            Assert.Equal(D, Fit(p, t, x => G * Series.Rear(x, D, 1, 0.05) * Strips(x, 20, 5, 2)), D * 0.01);

            // A loss left free from zero has a finite derivative; a loss lowers the rise.
            p.ConfigProcess(HeatLosses.Front | HeatLosses.Back, Start(true, 0));
            p.ResetModel();
            double[] o = new double[4];
            p.ProcessData(5, o);
            Assert.True(o[2] < 0, o[2].ToString());
        }
    
        // Disc of radius R and thickness L with insulated faces (Parker series): the rise averaged
        // over the disc of radius rc after the ring rb..ra was heated, from the Bessel series with
        // the roots of J1.
        static readonly double[] J1Roots = Roots();
        static double[] Roots()
        {
            double[] r = new double[80];
            double x = 0.5;
            for (int m = 0; m < 80; m++, x += 0.5)
            {
                while (MathLib.BesselJ1(x) * MathLib.BesselJ1(x + 0.5) > 0) x += 0.5;
                double a = x, b = x + 0.5;
                for (int i = 0; i < 60; i++) { double c = (a + b) / 2; if (MathLib.BesselJ1(a) * MathLib.BesselJ1(c) <= 0) b = c; else a = c; }
                r[m] = (a + b) / 2;
            }
            return r;
        }

        static double Disc(double t, double R, double L, double ra, double rb, double rc)
        {
            if (t <= 0) return 0;
            double s = (ra * ra - rb * rb) / (R * R);
            foreach (double l in J1Roots)
            {
                double j0 = MathLib.BesselJ0(l);
                s += 2 * (ra * MathLib.BesselJ1(l * ra / R) - rb * MathLib.BesselJ1(l * rb / R)) / (R * l * j0 * j0)
                    * 2 * MathLib.BesselJ1(l * rc / R) / (l * rc / R) * Math.Exp(-l * l * D * t / (R * R));
            }
            return G * Series.Rear(t, D, L, 0) * s;
        }

        static readonly float[] Tc = Enumerable.Range(1, 200).Select(i => i * 0.1f).ToArray();

        static CircularSlotProcess Circular(double d1, double d3, double diffax = 0)
        {
            CircularSlotProcess p = new CircularSlotProcess(30);
            p.ConfigSample(20, 1, d1, 6, d3);
            p.ConfigProcess(0, Start(false), diffax);
            return p;
        }

        [Fact]
        public void CircularSlotFitRecoversTheInPlaneDiffusivity()
        {
            // Inward: ring 6..10 mm heated, disc of 2 mm viewed; outward: the reverse, the same
            // curve by reciprocity, 1/16 of it (the area ratio), which the fitted gain takes.
            Assert.Equal(D, Fit(Circular(10, 2), Tc, x => Disc(x, 10, 1, 5, 3, 1)), D * 0.01);
            Assert.Equal(D, Fit(Circular(2, 10), Tc, x => Disc(x, 10, 1, 5, 3, 1)), D * 0.01);

            // A loss left free from zero has a finite derivative; a loss lowers the rise.
            CircularSlotProcess p = new CircularSlotProcess(30);
            p.ConfigSample(20, 1, 10, 6, 2);
            p.ConfigProcess(HeatLosses.Front | HeatLosses.Back, Start(true, 0));
            p.ResetModel();
            double[] o = new double[4];
            p.ProcessData(10, o);
            Assert.True(o[2] < 0, o[2].ToString());
        }

        [Fact]
        public void CircularSlotFitWithASquarePulseRecoversTheInPlaneDiffusivity()
        {
            // 0.5 s square pulse; the data start at t = 0.
            float[] xp = Enumerable.Range(-20, 120).Select(i => i * 10f).ToArray();
            float[] yp = xp.Select(x => x >= 0 && x <= 500 ? 1f : 0f).ToArray();
            CircularSlotProcess p = Circular(10, 2);
            p.ConfigPulseCorrection(xp, yp, PulseCorrection.Numerical);
            float[] t = new[] { 0f }.Concat(Tc).ToArray();
            Func<double, double> y = x => Enumerable.Range(0, 101).Sum(i => (i == 0 || i == 100 ? 0.5 : 1) * Disc(x - i * 0.005, 10, 1, 5, 3, 1)) / 100;
            Assert.Equal(D, Fit(p, t, y), D * 0.01);

            // Before the model is set up the corrected curve is zero, as the uncorrected one is.
            CircularSlotClass c = new CircularSlotClass(30);
            c.ConfigSample(20, 1, 10, 6, 2);
            c.SetPulseCorrection(PulseCorrection.Numerical, 0.5);
            Assert.Equal(0, c.Eval(1));
        }

        [Fact]
        public void AnisotropicCircularModelGivesTheSameCurveOnEveryReset()
        {
            CircularSlotProcess p = new CircularSlotProcess(30);
            p.ConfigSample(20, 1, 10, 6, 2);
            p.ConfigProcess(HeatLosses.Side, Start(true, 0.1), 2);
            p.ResetModel();
            double first = p.ProcessControlOutput(20);
            p.ResetModel();
            Assert.Equal(first, p.ProcessControlOutput(20), 12);
        }
    }
}
