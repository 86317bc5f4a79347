/*
 * Checks pulse-shape fitting, switch-off detection, and the closed-form derivatives and integrals
 * of the pulse models. The references are a known pulse, finite differences and Simpson
 * integration from Series.
 */
using System;
using System.Linq;
using WelleTo;
using Xunit;

namespace DiffusivityTests
{
    public class PulseModelTests
    {
        // Rise (1 - e^(-a t)) e^(-b t) up to T, then the tail e^(-c (t - T)); t in ms.
        const double a = 3, b = 0.4, T = 1.5, c = 1 / 0.3;
        static double Pulse(double t)
        {
            return t < 0 ? 0 : t <= T ? (1 - Math.Exp(-a * t)) * Math.Exp(-b * t) : (1 - Math.Exp(-a * T)) * Math.Exp(-b * T) * Math.Exp(-c * (t - T));
        }

        [Fact]
        public void FitPulseRecoversRatesDurationAndEnergy()
        {
            Random r = new Random(3);
            float[] x = Enumerable.Range(-100, 600).Select(i => i * 0.01f).ToArray();
            // The noise is uniform within ±0.00025, from a fixed seed.
            float[] y = x.Select(t => (float)(Pulse(t) + 0.0005 * (r.NextDouble() - 0.5))).ToArray();
            WellanorPatentedPulse p = new WellanorPatentedPulse();
            p.FitPulse(x, y);
            Assert.True(p.FitOK);
            double[] q = p.Parameters();
            double energy = Series.Simpson(Pulse, 0, T) + Series.Simpson(Pulse, T, 4.99);
            // The parameters come back in seconds: rates multiplied by 1000, and duration and
            // energy divided by 1000, each checked to 1%.
            Assert.Equal(a * 1000, q[0], a * 10);
            Assert.Equal(b * 1000, q[1], b * 10);
            Assert.Equal(T / 1000, q[2], T / 100000);
            Assert.Equal(c * 1000, q[4], c * 10);
            Assert.Equal(energy / 1000, q[5], energy / 100000);
        }

        [Fact]
        public void FindSwitchIndexFindsTheSwitchOffSample()
        {
            // Linear rise from sample 40 to the switch-off at sample 200, then a steep linear fall.
            float[] y = Enumerable.Range(0, 400).Select(i => i < 40 ? 0f : i <= 200 ? (i - 40) / 160f : Math.Max(0f, 1 - (i - 200) / 30f)).ToArray();
            Assert.Equal(200u, new LampSwitchOffFinder().FindSwitchIndex(y, 8, 3, 2));
        }

        [Fact]
        public void DerivativesAndIntegralsMatchTheCurves()
        {
            double[,] p = { { 2, 0, 10 }, { 3, 0, 10 }, { 0.5, 0, 10 } };
            DoubleExponential d = new DoubleExponential(p);
            DoubleExponential e = new DoubleExponential();
            e.SetParameters(p);
            Assert.Equal(e.ControlOutput(0.4), d.ControlOutput(0.4), 12);
            d.Set_TS(8);
            foreach (double t in new[] { 0.05, 2, 7 })
                Assert.Equal((d.ControlOutput(t + 1e-6) - d.ControlOutput(t - 1e-6)) / 2e-6, d.Derivative(t), 5);
            Assert.Equal(Series.Simpson(d.ControlOutput, 1, 8), d.Integral(1, 8), 6);

            ExponentialDecay2 f = new ExponentialDecay2(new double[,] { { 1.25, 0, 10 } });
            f.Set_TS_M(8, 0.6);
            Assert.Equal(Series.Simpson(f.ControlOutput, 8, 10), f.Integral(8, 10), 6);
        }
    }
}
