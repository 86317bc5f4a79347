/*
 * Removes a baseline from a sampled signal in place. A straight line is least-squares fitted to
 * the samples that end ten points before the first non-negative x, and either its mean or the line
 * itself is subtracted from every y. Std then reports the fit's residual spread.
 */
namespace WelleTo
{
    public class BaseLineCorrection
    {
        private LinearApproximation BLApprox;

        private float _std;
        private int mnp;
        private bool OK_Flag;

        public BaseLineCorrection()
        { OK_Flag = false; BLApprox = new LinearApproximation(); mnp = 15; }

        public void CorrectBaseLine(float[] x, float[] y, BLCorrectionType blt, float offset = 0.0f)
        {
            OK_Flag = false;
            if ((x.Length == y.Length) && (x.Length > mnp))
            {
                int n = x.Length;
                int i = 0;
                while ((i < n) && (x[i] < 0)) i++;
                // With mnp = 15, i1 lies ten samples before the first x >= 0. If i1 is zero or
                // less, the fit fails, Avg and Eval give 0, and only the offset changes y.
                int i1 = i - (mnp - 5);    // take last part of pre-Xe signal for linear approximation
                BLApprox.Initialize(x, y,i1);
                switch (blt)
                {
                    case BLCorrectionType.Horizontal:
                        for (i = 0; i < n; i++)
                        {
                            y[i] -= BLApprox.Avg;
                            y[i] += offset;
                        }
                        break;
                    case BLCorrectionType.Linear:
                        for (i = 0; i < n; i++)
                        {
                            y[i] -= BLApprox.Eval(x[i]);
                            y[i] += offset;
                        }
                        break;
                    // Here the offset is subtracted, while the other two cases add it.
                    case BLCorrectionType.Offset:
                        for (i = 0; i < n; i++)
                            y[i] -= offset;
                        break;
                }
                _std = BLApprox.Std;
                OK_Flag = true;
            }
        }
           
        public float Std { get { return OK_Flag ? (float)_std : 0.0f; } }
    }  // class BaseLineCorrection
}
