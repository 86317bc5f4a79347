using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using WelleTo;
using Xunit;

namespace DiffusivityTests
{
    public class SyneRenTests
    {
        // The shipped samples: a 2 mm slab of diffusivity 5 mm²/s, half time 111.2 ms in the header.
        // The files have decimal points; the run takes place where the culture writes a decimal comma.
        [Fact]
        public void MainWritesTheSamplesDiffusivityHalfTimeAndResponseFitInMs()
        {
            string pulse = Path.Combine(AppContext.BaseDirectory, "samples", "PulseData.csv");
            string detector = Path.Combine(AppContext.BaseDirectory, "samples", "DetectorData.csv");
            string result = Path.Combine(Path.GetTempPath(), "SyneRenTests_" + Guid.NewGuid() + ".csv");
            CultureInfo before = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assembly.Load("SyneRen").EntryPoint.Invoke(null,
                    new object[] { new[] { "0", "0", "1", "1", pulse, detector, result } });
            }
            finally { CultureInfo.CurrentCulture = before; }
            string[] lines = File.ReadAllLines(result);
            File.Delete(result);

            Assert.Equal("#HalfTime/ms,111.2", lines[Array.IndexOf(lines, "##Results") + 1]);
            double d = double.Parse(lines[Array.IndexOf(lines, "##Results") + 3].Split(',')[2], CultureInfo.InvariantCulture);
            Assert.InRange(d, 4.95, 5.05);

            // Response-fit rows pair with the detector rows: same time in ms, and the model within
            // the noise (0.003 V) of the baseline-corrected signal.
            string[] det = File.ReadAllLines(detector);
            int first = Array.FindIndex(det, l => l.StartsWith("##Detector_data")) + 2;
            float[] t = det.Skip(first).Take(det.Length - first - 1).Select(l => float.Parse(l.Split(',')[0], CultureInfo.InvariantCulture) / 1000).ToArray();
            float[] y = det.Skip(first).Take(det.Length - first - 1).Select(l => float.Parse(l.Split(',')[1], CultureInfo.InvariantCulture)).ToArray();
            new BaseLineCorrection().CorrectBaseLine(t, y, BLCorrectionType.Linear, 0);
            string[] fit = lines.Skip(Array.IndexOf(lines, "##Response_fit") + 2).ToArray();
            Assert.Equal(t.Length, fit.Length);
            double ss = 0;
            for (int i = 0; i < fit.Length; i++)
            {
                string[] row = fit[i].Split(',');
                Assert.Equal(t[i] * 1000, double.Parse(row[0], CultureInfo.InvariantCulture), 3);
                if (t[i] > 0) ss += Math.Pow(double.Parse(row[1], CultureInfo.InvariantCulture) - y[i], 2);
            }
            Assert.True(Math.Sqrt(ss / t.Count(x => x > 0)) < 0.0035);
        }
    }
}
