/*
 * Builds a smoothing cubic spline through (x, y) for the smoothing weight rho, then evaluates it,
 * its slope and its curvature. Initialize checks that x is strictly monotonic, assembles a
 * five-band symmetric system for the second derivatives zm at the nodes, solves it by elimination,
 * and replaces the data values with smoothed node values aa. The three evaluators share FindRange,
 * which reads the abscissa from the field xc and caches the last interval in ilo and ihi. Any
 * failure, or an x outside the data range, returns -100.
 */
using System.Linq;

namespace WelleTo
{
    public class SplineSmooth
    {
        private int dimension, ilo, ihi;
        private double[] zm;
        private double[] aa;
        private float[] xb;     // internal x array
        private bool InitOK;
        private float xc;   // interpolation abscissa
        private float xmin, xmax;  //  save range for x values

        public SplineSmooth()
        { InitOK = false; }

        public void Initialize(float[] x, float[] y, float rho)
        {
            // rho is the smoothness parameter, y is the array of dependent-variable values.
            InitOK = false;
            double   f, tpin, tpix, h1, h2, h3b, d11, d12, d21, d22, r1, r2;
            double[] p, q, r, s, t, u, v, timh1, timh2, timh3, timg1, timg2, bs0, bs1, bs2;
            int i, l = x.Length;

            // Fewer than three points, or fewer y values than x values, leaves InitOK false; extra
            // y values are ignored.
            if (l < 3 || l > y.Length)
                return;
            // check monotonicity of input vector x, must be strictly monotonic
            tpin = x[1] - x[0];
            for (i = 2; i < l; i++)
            {
                tpix = tpin;
                tpin = x[i] - x[i-1];
                // A zero product rejects both a repeated x and a change of direction.
                if (tpix*tpin <= 0.0)
                {
                    return;
                }
            } // for
            // A descending x is taken in ascending order, which FindRange and the range tests assume.
            if (tpin < 0) { x = x.Reverse().ToArray(); y = y.Take(l).Reverse().ToArray(); }
            //       INITIALIZATION  OF  COEFFICIENT  ARRAYS

            dimension = l;
            zm = new double[dimension];
            aa = new double[dimension];

            p = new double[dimension];
            q = new double[dimension];
            r = new double[dimension];
            s = new double[dimension];
            t = new double[dimension];
            u = new double[dimension];
            v = new double[dimension];

            timh1 = new double[dimension + 2];
            timh2 = new double[dimension + 2];
            timh3 = new double[dimension + 2];
            timg1 = new double[dimension + 2];
            timg2 = new double[dimension + 2];
            bs0 = new double[dimension + 2];
            bs1 = new double[dimension + 2];
            bs2 = new double[dimension + 2];
            xb = new float[dimension];
            for (i = 0; i < dimension; i++) xb[i] = x[i];
            xmin = xb.Min();
            xmax = xb.Max();

            // 70  P(1)=1.0
            p[0] = 1.0;
            // 100  P(L)=1.0
            p[l-1] = 1.0;

            // 130  DO  160  I=2,LM1
            for (i = 1; i < (l - 1); i++)
            {
                // In row i, p is the diagonal, q and r are the first and second upper bands
                // mirrored into the lower bands s and t, and u is the second divided difference of
                // y. Rows 0 and l − 1 keep diagonal 1 with zero bands and zero u, which asks for
                // zero second derivative at both ends.
                h1 = x[i] - x[i - 1];
                // 140  H2=X(I+1)-X( I)
                h2 = x[i + 1] - x[i];
                // 150  P(I)=DDF(H1+H2)*0.3333333D 0+rho/(H1*H1)+rho/(H2*H2)+(1.0/H1+1.0/H2)*(1.0/H1+1.0/H2)*rho
                p[i] = (h1 + h2) / 3.0 + rho / (h1 * h1) + rho / (h2 * h2) + (1.0 / h1 + 1.0 / h2) * (1.0 / h1 + 1.0 / h2) * rho;
                u[i] = (y[i + 1] - y[i]) / h2 - (y[i] - y[i-1]) / h1;
                if (i > (l - 3))
                    continue;
                h3b = x[i + 2] - x[i + 1];
                q[i] = h2 / 6.0 - ((1.0 / h1 + 1.0 / h2) * rho + (1.0 / h2 + 1.0 / h3b) * rho) / h2;
                s[i + 1] = q[i];
                if (i > (l - 4))
                    continue;
                r[i] = rho / (h2 * h3b);
                t[i + 2] = r[i];
            }

            // 170  DO  200  I=1,L
            for (i = 0; i < l; i++)
            {
                // 180  V(I)=S(I)+T(I)*H5(I)
                v[i]    = s[i] + t[i] * timh2[i];
                // 190  A2(I)=P(I)+V(I)*H5(I+1)+T(I)*H6(I)
                aa[i]   = p[i] + v[i]   * timh2[i+1] + t[i] * timh3[i];
                // 195  H2(I+2)=(U(I)-V(I)*H2(I+1)-T(I)*H2(I))/A2(I)
                timh1[i+2] = (u[i] - v[i]*timh1[i+1] - t[i]*timh1[i]) / aa[i];
                // 200  H5(I+2)=-(Q(I)+V(I)*H6(I+1))/A2(I)
                timh2[i+2] = - (q[i] + v[i] * timh3[i+1]) / aa[i];
                // 205  H6(I+2)=-R(I)/A2(I)
                timh3[i+2] = - r[i]/aa[i];
            }  // loop 200
            // 210  H3A(2)=1.0
            timg1[1] = 1.0;
            // 215  H4(1)=1.0
            timg2[0] = 1.0;
            // 220  DO  250  I=1,L
            for (i = 0; i < l; i++)
            {
                // 225  H3A(I+2)=-(V(I)*H3A(I+1)+T(I)*H3A(I))/A2(I)
                timg1[i+2] = - ( v[ i] * timg1[ i + 1] + t[ i] * timg1[ i]) / aa[i];
                // 240  H4(I+2)=-(V(I)*H4(I+1)+T(I)*H4(I))/A2(I)
                timg2[i+2] = - (v[ i] * timg2[ i + 1] + t[ i] * timg2[ i]) / aa[i];
            }

            // The forward sweeps above leave in timh1, timh2 and timh3, offset by two, the
            // elimination's right-hand side and band factors, with aa as pivots. timg1 and timg2
            // run the same recurrence seeded by 1 instead of u. The back sweep writes each zm[i]
            // for i < l − 2 as bs0[i] + bs1[i]·zm[l−1] + bs2[i]·zm[l−2].
            bs2[l-2] = 1.0;
            bs1[l-1] = 1.0;
            for (i = l - 3; i > -1; i--)
            {
                bs0[i] = timh2[i+2] * bs0[i+1] + timh3[i+2] * bs0[i+2] + timh1[i+2];
                bs1[i] = timh2[i+2] * bs1[i+1] + timh3[i+2] * bs1[i+2] + timg1[i+2];
                bs2[i] = timh2[i+2] * bs2[i+1] + timh3[i+2] * bs2[i+2] + timg2[i+2];
            }

            // The two remaining rows form a 2×2 system in zm[l−2] and zm[l−1], solved by Cramer's
            // rule.
            d11 = 1.0 - timg2[l] - timh3[l] * bs2[0];
            d12 = - (timg1[l] + timh2[l] + timh3[l] * bs1[0]);
            d21 = - (timh2[l+1] * bs2[0] + timh3[l+1] * bs2[1] + timg2[l+1]);
            d22 = 1.0 - timg1[l+1] - timh2[l+1] * bs1[0] - timh3[l+1] * bs1[1];
            r1 = timh3[l] * bs0[0] + timh1[l];
            r2 = timh2[l+1] * bs0[0] + timh3[l+1] * bs0[1] + timh1[l+1];
            zm[l-2] = (r1 * d22 - r2 * d12) / (d11 * d22 - d12 * d21);
            zm[l-1] = (-r1 * d21 + r2 * d11) / (d11 * d22 - d12 * d21);
            for (i = 0; i < l - 2; i++)
            {
                zm[i] = bs0[i] + bs1[i] * zm[l - 1] + bs2[i] * zm[l - 2];
            }  // for

            // aa, used as pivot storage above, now receives y minus rho times the divided
            // differences of zm. At rho = 0 these equal y, and the spline interpolates the data.
            aa[0] = y[0] - rho * (zm[1] - zm[0]) / (x[1] - x[0]);
            aa[l-1] = y[l-1] + rho * (zm[l-1]-zm[l-2])/(x[l-1] - x[l-2]);
            for (i = 1; i < l - 1; i++)
            {
                f = (zm[i + 1] - zm[i]) / (x[i + 1] - x[i]);
                f = f - (zm[i] - zm[i - 1]) / (x[i] - x[i - 1]);
                aa[i] = y[i] - rho * f;
            }

            ilo = 0; ihi = 1;
            InitOK = true;
        }

        private void FindRange()
        { // range between xb[ihi] and xb[ilo] into which x = xc falls (Numerical recipes)
            // The cached interval is reused while xb[ilo] ≤ xc < xb[ihi]. Otherwise, bisection
            // over the ascending xb finds it, ending on the last interval when xc equals xmax.
            if ((xc < xb[ilo]) || (xc >= xb[ihi]))
            {
                ilo = 0; ihi = dimension - 1;
                while (ihi - ilo > 1)
                {
                    int ih = (ihi + ilo) >> 1;
                    if (xb[ih] > xc)
                        ihi = ih;
                    else ilo = ih;
                }
            }
        }

        public float SplineFit(float xx)
        // value of the spline function at xx , returns -100 if something has gone wrong
        {
            if (!InitOK || (xx < xmin) || (xx > xmax))
                 return -100.0f;
            xc = xx;
            double A, h;
            FindRange();

            h = xb[ihi] - xb[ilo];
            if (h == 0.0)
            { ilo = 0; ihi = 1; return -100.0f; }

            // A runs from 0 at xb[ilo] to 1 at xb[ihi]. The cubic passes through aa[ilo] and
            // aa[ihi] with end curvatures zm[ilo] and zm[ihi]. For example, A = 0.5 gives the mean
            // of the two aa values minus h²/16·(zm[ilo] + zm[ihi]).
            A = (xc - xb[ilo]) / h;

            return (float) (aa[ilo] * (1 - A) + aa[ihi] * A - h * h / 6.0 * A * (1 - A)
                            * ((2.0 - A) * zm[ilo] + (1.0 + A) * zm[ihi]));

        }  // splineFit
        public float FirstDerivative(float xx)
        // value of the first derivative of the spline function at xx , returns -100 if something has gone wrong
        {
            if (!InitOK || (xx < xmin) || (xx > xmax))
                return -100.0f;
            xc = xx;
            double A, h;
            FindRange();

            h = xb[ihi] - xb[ilo];
            if (h == 0.0)
            { ilo = 0; ihi = 1; return -100.0f; }

            A = (xc - xb[ilo]) / h;

            // This is the x-derivative of the SplineFit cubic, with the 1/h from dA/dx folded into
            // each term.
            return (float)((aa[ihi] - aa[ilo]) / h - h * ((2.0 - 6.0 * A + 3.0 * A * A) * zm[ilo] + (1.0 - 3.0 * A * A) * zm[ihi]) / 6.0);
            
        }  // first derivative

        public float SecondDerivative(float xx)
        // value of the second spline fit derivative at xx, returns -100 if something has gone wrong
        {
            if (!InitOK || (xx < xmin) || (xx > xmax))
                return -100.0f;
            xc = xx;
            double A, h;
            FindRange();

            h = xb[ihi] - xb[ilo];
            if (h == 0.0)
            { ilo = 0; ihi = 1; return -100.0f; }

            A = (xc - xb[ilo]) / h;

            // The curvature is linear between nodes, interpolating zm.
            return (float)((1 - A) * zm[ilo] + A * zm[ihi]);
            
        }
    }  // class SplineSmooth
}
