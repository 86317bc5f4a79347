/*
 * Fits FlashPulseProcess to rear-face curves from the Series references and checks the recovered
 * diffusivity and Biot number. Start builds the seven-entry parameter set that every test shares.
 * Fit runs one least-squares fit on a fixed time grid that begins 5 ms before the flash. Other
 * tests compare model outputs directly: an orthotropic disc against an isotropic disc of half the
 * diameter, a ratio change and back, and a pulse-corrected model with the diffusivity free or
 * held. The last test checks MathLib.ComputeTriangle on sampled triangles.
 */
using System;
using System.Linq;
using DiffusivityModel;
using WelleTo;
using Xunit;

namespace DiffusivityTests
{
    public class FlashPulseProcessTests
    {
        /// <summary>
        /// Values are in SI units: a thickness of 1 mm, a diffusivity of 1e-5 m²/s, and one Biot
        /// number for both faces of the reference curve.
        /// </summary>
        const double L = 0.001, D = 1e-5, Biot = 0.05;

        static ParameterInfo[] Start(bool offsetFree = false)
        {
            ParameterInfo[] p = new ParameterInfo[7];
            // The diffusivity starts 30% below D and the Biot number at twice the true 0.05.
            p[0] = new ParameterInfo { Val = 0.7e-5, Min = 1e-7, Max = 1e-3 };
            p[1] = new ParameterInfo { Val = 0.1, Min = 1e-5, Max = 2 };
            p[2] = new ParameterInfo { IsConstant = true };
            // p[3] is the gain. With p[0] and p[1] free it becomes unknown row 2, the maximum that
            // the offset test doubles.
            p[3] = new ParameterInfo { Val = 1, Min = 0.01, Max = 100 };
            p[4] = new ParameterInfo { IsConstant = !offsetFree, Min = -1, Max = 1 };
            p[5] = new ParameterInfo { IsConstant = true };
            // p[6] is the ratio of in-plane to through-thickness diffusivity, held at 1 unless a
            // test changes it.
            p[6] = new ParameterInfo { IsConstant = true, Val = 1 };
            return p;
        }

        // Fits the curve y(t) on 0..0.15 s with Biot free on both faces and returns the process.
        static FlashPulseProcess Fit(Func<double, double> y, float[] xp = null, float[] yp = null, PulseCorrection pc = PulseCorrection.None, bool offsetFree = false)
        {
            // This grid has 621 samples at 0.25 ms, from -5 ms to 0.15 s. Index 20 is t = 0, where
            // the fit starts, so the 20 samples before the flash are left out.
            float[] t = Enumerable.Range(-20, 621).Select(i => i * 0.00025f).ToArray();
            float[] v = t.Select(x => (float)y(x)).ToArray();
            FlashPulseProcess m = new FlashPulseProcess(10);
            m.ConfigSampleAvg(0.0127, L, 1, 1);
            m.ConfigProcess(HeatLosses.Front | HeatLosses.Back, Start(offsetFree));
            if (xp != null) m.ConfigPulseCorrection(xp, yp, pc);
            DiffusivityEstimation est = new DiffusivityEstimation();
            est.LSEstimation(t, v, 20, (uint)(t.Length - 1), 1, 0.001f, m);
            Assert.True(est.EstimationOK);
            return m;
        }

        [Fact]
        public void FitRecoversTheDiffusivityOfACowanCurve()
        {
            // The free gain absorbs the factor 0.8, so only the shape of the curve sets D and
            // Biot.
            FlashPulseProcess m = Fit(t => 0.8 * Series.Rear(t, D, L, Biot));
            Assert.Equal(D, m.GetDiffusivity[0], D * 0.01);
            Assert.Equal(Biot, m.GetBiot[0], 0.005);
            Assert.True(m.GetDiffusivity[1] > 0);
        }

        [Fact]
        public void BaselineOffsetFittedWithTheCurve()
        {
            // Before t = 0 the data sit at 0.016 = 0.8·0.02, the same offset the scaled curve
            // carries after the flash, so the baseline is continuous.
            FlashPulseProcess m = Fit(t => t < 0 ? 0.016 : 0.8 * (Series.Rear(t, D, L, Biot) + 0.02), offsetFree: true);
            Assert.Equal(D, m.GetDiffusivity[0], D * 0.01);
            Assert.Equal(Biot, m.GetBiot[0], 0.005);

            // The output is linear in the maximum (unknown 2), offset included: the derivative is exact.
            double[] d = new double[5];
            m.ProcessData(0.01, d);
            double y = m.ProcessControlOutput(0.01), max = m.GetUnknownParametersArray()[2, 0];
            m.GetUnknownParametersArray()[2, 0] = 2 * max;
            m.ResetModel();
            // Doubling max from M to 2M changes a linear output by M times its derivative.
            // ResetModel is called first so that the second evaluation uses the new value.
            Assert.Equal(m.ProcessControlOutput(0.01) - y, d[3] * max, 1e-9);
        }

        [Fact]
        public void InPlaneFitOfAnOrthotropicDiscWithTheRatioHeld()
        {
            // Dr = 4·Dz on diameter d is the isotropic disc of diameter d/2 (same thickness and fractions).
            float[] t = Enumerable.Range(-20, 621).Select(i => i * 0.00025f).ToArray();
            FlashPulseProcess iso = new FlashPulseProcess(10);
            // Half the diameter, with everything held: this model only generates the reference
            // curve, which is then scaled to a peak of 1.
            iso.ConfigSampleOffset(0.0127 / 2, L, 0.0992, 0.4724, 0.6299);
            ParameterInfo[] p = Start();
            p[0] = new ParameterInfo { IsConstant = true, Val = D };
            p[1] = new ParameterInfo { IsConstant = true, Val = Biot };
            p[3].IsConstant = true;
            iso.ConfigProcess(HeatLosses.Front | HeatLosses.Back, p);
            iso.ResetModel();
            float[] v = t.Select(x => (float)iso.ProcessControlOutput(x)).ToArray();
            float max = v.Max();
            v = v.Select(x => x / max).ToArray();

            FlashPulseProcess m = new FlashPulseProcess(10);
            m.ConfigSampleOffset(0.0127, L, 0.0992, 0.4724, 0.6299);
            p = Start();
            p[3].Val = 1 / max; // the gain that the normalised data need
            p[6].Val = 4;
            m.ConfigProcess(HeatLosses.Front | HeatLosses.Back, p);
            DiffusivityEstimation est = new DiffusivityEstimation();
            est.LSEstimation(t, v, 20, (uint)(t.Length - 1), 1, 0.001f, m);
            Assert.True(est.EstimationOK);
            Assert.Equal(D, m.GetDiffusivity[0], D * 0.01);
            // The tolerance D·0.04 is 1% of the expected 4D.
            Assert.Equal(4 * D, m.GetDiffusivityIP[0], D * 0.04);

            // A ring of zero area is refused.
            m.ConfigSampleOffset(0.0127, L, 0.0992, 0.4724, 0.4724);
            Assert.False(m.SampleConfigOK);
        }

        [Fact]
        public void OrthotropicRatioWithTheFourArgumentConfigs()
        {
            // Dr = 4·Dz on diameter d gives the curve of the isotropic disc of diameter d/2.
            foreach (Action<FlashPulseProcess, double> config in new Action<FlashPulseProcess, double>[] {
                (m, dia) => m.ConfigSampleAvg(dia, L, 0.25, 0.5), (m, dia) => m.ConfigSampleOffset(dia, L, 0.0992, 0.4724) })
            {
                // m[2] has the ratio 4 free, m[3] the Biot number (a free parameter scales the maximum).
                FlashPulseProcess[] m = new FlashPulseProcess[4];
                for (int k = 0; k < 4; k++)
                {
                    m[k] = new FlashPulseProcess(10);
                    // k = 1 is the isotropic disc of half the diameter. The other three use the
                    // full diameter with ratio 4.
                    config(m[k], k == 1 ? 0.0127 / 2 : 0.0127);
                    ParameterInfo[] p = Start();
                    p[0] = new ParameterInfo { IsConstant = true, Val = D };
                    p[1] = new ParameterInfo { IsConstant = k != 3, Val = Biot, Min = 1e-5, Max = 2 };
                    p[3].IsConstant = true;
                    p[6] = new ParameterInfo { IsConstant = k != 2, Val = k == 1 ? 1 : 4, Min = 0.1, Max = 100 };
                    m[k].ConfigProcess(HeatLosses.Front | HeatLosses.Back, p);
                    m[k].ResetModel();
                }
                foreach (double t in new[] { 0.02, 0.05, 0.1, 0.3 })
                {
                    // At each of the four times, the full-diameter ratio-4 disc must match the
                    // half-diameter isotropic one to 1e-6.
                    Assert.Equal(m[1].ProcessControlOutput(t), m[0].ProcessControlOutput(t), 1e-6);
                    Assert.Equal(m[3].ProcessControlOutput(t), m[2].ProcessControlOutput(t), 1e-6);
                }

                // Back at ratio 1 after another ratio, the curve is the one it was.
                double before = m[1].ProcessControlOutput(0.05);
                m[1].SetupModel(Biot, Biot, 0, 0, 4);
                m[1].SetupModel(Biot, Biot, 0, 0, 1);
                // The match must hold to twelve places, so nothing left from the ratio-4 setup may
                // reach the output.
                Assert.Equal(before, m[1].ProcessControlOutput(0.05), 12);
            }
        }

        // Pulse samples in ms with a pre-pulse baseline; f gives the pulse at t ms.
        static void Pulse(Func<double, double> f, out float[] xp, out float[] yp)
        {
            // There are 420 samples at 0.01 ms, from -0.2 ms to 4.19 ms. The 20 samples before 0
            // form the baseline.
            xp = Enumerable.Range(-20, 420).Select(i => i * 0.01f).ToArray();
            yp = xp.Select(x => (float)f(x)).ToArray();
        }

        [Fact]
        public void PulseCorrectedFitsRecoverTheDiffusivity()
        {
            float[] xp, yp;
            // 2 ms rectangle (Numerical correction).
            Pulse(x => x >= 0 && x <= 2 ? 1 : 0, out xp, out yp);
            // Series.Rear takes the pulse in seconds, so the 2 ms rectangle has tp = 0.002 there,
            // while the pulse samples are in ms.
            FlashPulseProcess m = Fit(t => Series.Rear(t, D, L, Biot, s => 1, 0.002), xp, yp, PulseCorrection.Numerical);
            Assert.Equal(D, m.GetDiffusivity[0], D * 0.01);
            // The pulse correction also holds with the diffusivity held.
            FlashPulseProcess[] h = new FlashPulseProcess[2];
            for (int k = 0; k < 2; k++)
            {
                h[k] = new FlashPulseProcess(10);
                h[k].ConfigSampleAvg(0.0127, L, 1, 1);
                ParameterInfo[] p = Start();
                p[0].IsConstant = k == 1;
                h[k].ConfigProcess(HeatLosses.Front | HeatLosses.Back, p);
                h[k].ConfigPulseCorrection(xp, yp, PulseCorrection.Numerical);
                h[k].ResetModel();
            }
            // k = 0 has the diffusivity free and k = 1 holds it at the same start value. Their
            // corrected outputs at 3 ms must agree to twelve places.
            Assert.Equal(h[0].ProcessControlOutput(0.003), h[1].ProcessControlOutput(0.003), 12);

            // Triangle peaking at 0.5 ms and ending at 0.9 ms (1.8 times the rise, as the model takes it).
            Func<double, double> tri = s => s <= 0.5 ? s / 0.5 : Math.Max(0, (0.9 - s) / 0.4);
            Pulse(x => x < 0 ? 0 : tri(x), out xp, out yp);
            // The 0.9 ms end becomes tp = 0.0009 s, and s·1000 converts the reference's seconds
            // into the ms that tri expects.
            m = Fit(t => Series.Rear(t, D, L, Biot, s => tri(s * 1000), 0.0009), xp, yp, PulseCorrection.Triangle);
            Assert.Equal(D, m.GetDiffusivity[0], D * 0.01);

            // Rising double exponential to 1.5 ms, then an exponential tail (Exponential correction).
            Func<double, double> ex = s => s < 0 ? 0 : s <= 1.5 ? (1 - Math.Exp(-3 * s)) * Math.Exp(-0.4 * s)
                : (1 - Math.Exp(-4.5)) * Math.Exp(-0.6) * Math.Exp(-(s - 1.5) / 0.3);
            Pulse(ex, out xp, out yp);
            // The reference stops at 4.2 ms, which is 9 tail time constants (2.7 ms / 0.3 ms)
            // after the peak. By then the tail has fallen to e^-9 of its start.
            m = Fit(t => Series.Rear(t, D, L, Biot, s => ex(s * 1000), 0.0042), xp, yp, PulseCorrection.Exponential);
            Assert.Equal(D, m.GetDiffusivity[0], D * 0.01);
        }

        [Fact]
        public void ComputeTriangleTakesTheRiseTimeOfThePeakSample()
        {
            float[] xp = Enumerable.Range(0, 10).Select(i => i * 0.1f).ToArray();
            float[] yp = xp.Select(x => x <= 0.5f ? x / 0.5f : (0.9f - x) / 0.4f).ToArray();
            float[] tri = MathLib.ComputeTriangle(xp, yp);
            // The peak sample is index 5 at 0.5, with value 1, so the rise is 0.5 and is reported
            // as 0.0005. tri[0] is 1/0.0005 and tri[1] is its negative.
            Assert.Equal(0.0005, tri[2], 6);
            Assert.Equal(2000, tri[0], 0);
            Assert.Equal(-2000, tri[1], 0);
            yp = new float[] { 1, 0.5f, 0.2f };
            // With the largest sample first, the rise time is zero.
            Assert.Equal(0, MathLib.ComputeTriangle(new float[] { 0, 0.1f, 0.2f }, yp)[2]);
        }
    }
}
