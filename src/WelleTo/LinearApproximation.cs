/*
 * Fits a least-squares line y = a·x + b to the first n points and keeps the slope, the intercept,
 * the plain mean of y and the residual standard deviation. Whenever OK_Flag is false (before any
 * Initialize, or after one that rejects its input), Eval, Avg and Std return 0.
 */
using System;

namespace WelleTo
{
    public class LinearApproximation
    {
        private double a, b, _avg, _std;
        private bool OK_Flag;
        public LinearApproximation() { a = 0.0; b = 0.0; _avg = 0.0; _std = 0.0; OK_Flag = false; }
        public void Initialize(float[] x, float[] y) { Initialize(x, y, x.Length); }
        public void Initialize(float[] x, float[] y, int n)
        {
            double sx = 0, sy = 0, sxx = 0, sxy = 0;
            if ((x.Length >= n) && (y.Length >= n) && (n > 0))
            {
                double y2, avgy;
                float xx, yy, yd;
                for (int i = 0; i < n; i++)
                {
                    xx = x[i];
                    yy = y[i];
                    sx += xx; sy += yy; sxx += xx * xx; sxy += xx * yy;
                }
                a = (n * sxy - sx * sy) / (n * sxx - sx * sx);
                b = (sy - a * sx) / (double)n;
                // Set before the residual loop because Eval returns 0 while OK_Flag is false.
                OK_Flag = true;
                y2 = 0.0; avgy = 0.0;
                for (int i = 0; i < n; i++)
                {
                    yd = y[i] - Eval(x[i]);
                    avgy += yd * yd;
                    y2 += y[i];
                }
                _avg = y2 / (double)n;
                // Divides by n − 2, the degrees of freedom left after two fitted parameters, so n
                // = 2 divides by zero. All-equal x values make the slope's denominator zero.
                _std = Math.Sqrt(avgy / (double)(n - 2));
            }
            else OK_Flag = false;
        }
        public void Initialize(float f1, float f2)
        { a = f1; b = f2; _avg = 0.0; _std = 0.0; OK_Flag = true; }
        public float Eval(float x)
        {
            if (OK_Flag) return (float)(a * x + b); else return 0.0f;
        }
        public float Avg { get { return OK_Flag ? (float)_avg : 0.0f; } }
        public float Std { get { return OK_Flag ? (float)_std : 0.0f; } }
    }  // LInearApproximation
}
