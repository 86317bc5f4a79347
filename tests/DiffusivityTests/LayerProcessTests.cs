/*
 * Checks the two- and three-layer models against the Parker curve of a single slab. Identical
 * layers with nothing between them must behave as one slab of the total thickness. Start marks a
 * single parameter free, AssertParker compares a curve at four times, and Fit runs the estimator
 * on the Parker samples. The tests also cover a start value derived from a mean time and the
 * refusal of a zero middle diffusivity.
 */
using System;
using System.Linq;
using DiffusivityModel;
using Xunit;

namespace DiffusivityTests
{
    public class LayerProcessTests
    {
        // Identical layers, no interface resistance, no losses: the slab of the total thickness.
        const double D = 1e-5, L = 0.001, RC = 2e6;
        /// <summary>
        /// These are 201 samples from 0 to 0.1 s. Fit starts at index 1, leaving out t = 0.
        /// </summary>
        static readonly float[] T = Enumerable.Range(0, 201).Select(i => i * 0.0005f).ToArray();
        static readonly float[] Y = T.Select(t => (float)Series.Rear(t, D, L, 0)).ToArray();

        static ParameterInfo[] Start(int free)
        {
            ParameterInfo[] p = new ParameterInfo[5];
            // Every entry starts at D within [1e-7, 1e-3], and only index free is non-constant, so
            // free = -1 holds them all.
            for (int i = 0; i < 5; i++) p[i] = new ParameterInfo { IsConstant = i != free, Val = D, Min = 1e-7, Max = 1e-3 };
            p[4].Val = 1;
            // Entry 0 is zeroed unless it is the free one. Entry 1, when free, starts 30% below D.
            if (free != 0) p[0].Val = 0;
            if (free == 1) p[1].Val = 0.7e-5;
            return p;
        }

        static void AssertParker(Func<double, double> eval)
        {
            foreach (double t in new[] { 0.005, 0.014, 0.03, 0.09 })
                Assert.Equal(Series.Rear(t, D, L, 0), eval(t), 3e-4);
        }

        static void Fit(INLSProcessable p)
        {
            DiffusivityEstimation e = new DiffusivityEstimation();
            e.LSEstimation(T, Y, 1, 200, 1, 0.0005f, p);
            Assert.True(e.EstimationOK);
        }

        [Fact]
        public void TwoLayerModelAndFitMatchTheSlab()
        {
            TwoLayerClassLP m = new TwoLayerClassLP();
            m.InitModel(new[] { D * RC, RC, L / 2, 0, D * RC, RC, L / 2, 0, 0 });
            AssertParker(m.Eval);

            TwoLayerPulseProcess p = new TwoLayerPulseProcess();
            p.ConfigSampleBasic(L / 2, RC, L / 2, RC);
            ParameterInfo[] s = Start(1);
            // The two-layer process accepts s[2] = 0, while the three-layer test below refuses it.
            s[2].Val = 0;
            p.ConfigProcess(0, s);
            Fit(p);
            Assert.Equal(D, p.GetDiffusivityLayer1[0], D * 0.01);

            // The slab's mean time L²/(6D) as a2 gives the start value D, for either layer.
            p.ConfigProcess(0, s, (float)(L * L / (6 * D)));
            Assert.Equal(D, s[1].Val, D * 1e-3);
            s = Start(3);
            s[2].Val = 0;
            p.ConfigProcess(0, s, (float)(L * L / (6 * D)));
            Assert.Equal(D, s[3].Val, D * 1e-3);
        }

        [Fact]
        public void ThreeLayerModelAndFitMatchTheSlab()
        {
            ThreeLayerClassLP m = new ThreeLayerClassLP();
            m.InitModel(new[] { D * RC, RC, L / 3, 0, D * RC, RC, L / 3, 0, D * RC, RC, L / 3, 0, 0 });
            AssertParker(m.Eval);

            ThreeLayerPulseProcess p = new ThreeLayerPulseProcess();
            p.ConfigSampleBasic(L / 3, RC, 0, L / 3, RC, 0, L / 3, RC);
            p.ConfigProcess(0, Start(1));
            Fit(p);
            Assert.Equal(D, p.GetDiffusivityLayer1[0], D * 0.01);

            ParameterInfo[] s = Start(1);
            p.ConfigProcess(0, s, (float)(L * L / (6 * D)));
            Assert.Equal(D, s[1].Val, D * 1e-3);

            // With every parameter constant the process gives the same curve.
            p.ConfigProcess(0, Start(-1));
            p.ResetModel();
            double[] o = new double[1];
            AssertParker(t => { p.ProcessData(t, o); return o[0]; });
        }

        [Fact]
        public void ThreeLayerRejectsAZeroMiddleDiffusivity()
        {
            ThreeLayerPulseProcess p = new ThreeLayerPulseProcess();
            p.ConfigSampleBasic(L / 3, RC, 0, L / 3, RC, 0, L / 3, RC);
            ParameterInfo[] s = Start(1);
            s[2].Val = 0;
            p.ConfigProcess(0, s);
            // The refusal shows as a null unknowns array.
            Assert.Null(p.GetUnknownParametersArray());
        }
    }
}
