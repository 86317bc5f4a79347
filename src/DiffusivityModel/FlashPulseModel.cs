/*
 * Computes a dimensionless rear-face temperature rise for a disc sample as a double series over
 * axial and radial eigenvalues. Callers first describe the sample with one of the ConfigSample
 * methods. SetupModel then finds the eigenvalues and fills the flattened coefficient tables
 * CoeffCombined1 and CoeffCombined2. A pulse shape is chosen with SetPulseModel or
 * SetPulseCorrection, and UpdatePulseParameters fills the pp buffer. RiseDimless(t) then evaluates
 * the chosen series through AdaptiveSumCombined, which reads those tables together with pp.
 */
using System;

namespace DiffusivityModel
{
    // Green's function approach to calculate cross-plane thermal diffusivity
    public class FlashPulseModel
    {
        /// <summary>
        /// Number of eigenvalues kept per direction, so the combined tables hold nt*nt terms. Being
        /// a Byte, it caps the grid at 255 per direction.
        /// </summary>
        protected Byte nt; // size of the grid
        /// <summary>
        /// nt squared, used to size CoeffCombined1 and CoeffCombined2; with the default nt of 10
        /// this is 100.
        /// </summary>
        protected UInt32 ntsq;

        protected double thickness; // thickness in m
        protected double lsq;
        protected double diameter; // diameter in m
        /// <summary>
        /// Sample radius measured in thicknesses, diameter/(2*thickness); SetupModel may rescale it
        /// for anisotropy.
        /// </summary>
        protected double R;
        protected double g0; // inneer radius of the heat source
        protected double gL; // radius of the sample
        protected double H0, HL, HR; // axial and radial heat loss parameters
        protected double pF; // rise time parameter in unit-less time
        protected double diatherm; // diathermancy parameter
        /// <summary>
        /// Loss parameters with the diathermancy parameter added, used for the second set of axial
        /// eigenvalues.
        /// </summary>
        protected double H0T, HLT;

        protected  double gLO, gLI; // inner and outer sample radius in case of in-plane measurements
        


        /// <summary>
        /// Unscaled R kept by Config, so each SetupModel call rescales from it rather than from an
        /// already scaled R.
        /// </summary>
        protected double buf_R;

        protected double maxDimless, maxDimless2, maxDimless3;

        /// <summary>
        /// Set true by both ConfigSampleOffset overloads and false by the constructor.
        /// </summary>
        protected bool Offset;
        protected bool InPlane;

        protected double[] CoeffAxial;
        protected double[] CoeffRadial;
        protected double[] CoeffPenetration;

        protected double[] RAxial; // axial eigen values
        protected double[] RRadial; // radial eigen values
        protected double[] RAxial2; // axial eigen values

        /// <summary>
        /// Radial weighting of each radial eigenvalue, chosen by the ConfigSample method that
        /// succeeded and applied in ConfigModelLosses.
        /// </summary>
        protected WelleTo.Del1 RadialFunc;
        /// <summary>
        /// Current rise function of dimensionless time, swapped by SetPulseModel and
        /// SetPulseCorrection.
        /// </summary>
        public WelleTo.Del1 RiseDimless;

        public bool SampleConfigOK, ModelConfigOK, standard;

        protected double[] CoeffCombined1; // table of G1H1
        protected double[] CoeffCombined2; // table of lambda2
        protected PulseCorrection PC;

        /// <summary>
        /// pp is the buffer read by the rise methods; UpdatePulseParameters always leaves it
        /// pointing at pp1.
        /// </summary>
        protected double[] pp, pp1, pp2;


        /// <summary>
        /// Axial eigen equation, tan(x)(x^2 - H0*HL) - x(H0 + HL); it has poles where tan does, at
        /// odd multiples of pio2.
        /// </summary>
        protected double EigenAxial1(double x)
        {
            return Math.Tan(x) * (x * x - H0 * HL) - x * (H0 + HL);
        }
        protected double DerEigenAxial1(double x)
        {
            return (x * x - H0 * HL) / (Math.Cos(x) * Math.Cos(x)) + 2 * x * Math.Tan(x) - (H0 + HL);
        }

        /// <summary>
        /// The same equation as EigenAxial1 divided through by -tan(x), so its poles lie at
        /// multiples of pi instead; FindRootsAxialArray uses it when H0*HL &gt; 1.
        /// </summary>
        protected double EigenAxial2(double x)
        {
            return x * (H0 + HL) / Math.Tan(x) - x * x + H0 * HL;
        }
        protected double DerEigenAxial2(double x)
        {
            return -x * (H0 + HL) / (Math.Sin(x) * Math.Sin(x)) + (H0 + HL) / Math.Tan(x) - 2 * x;
        }

        /// <summary>
        /// Radial eigen equation x*J1(x) - HR*R*J0(x); DerEigenRadial is its derivative, used by
        /// the root finder.
        /// </summary>
        protected double EigenRadial(double x)
        {
            return x * WelleTo.MathLib.BesselJ1(x) - HR * R * WelleTo.MathLib.BesselJ0(x);
        }
        protected double DerEigenRadial(double x)
        {
            return x * WelleTo.MathLib.BesselJ0(x) + HR * R * WelleTo.MathLib.BesselJ1(x);
        }

        /// <summary>
        /// Point value J0(gp*gL) at radius gL; at gL = 0 this is J0(0), returned directly as 1.
        /// </summary>
        protected double RadialOffset(double gp)
        {
            return gL == 0 ? 1 : WelleTo.MathLib.BesselJ0(gp * gL);
        }

        /// <summary>
        /// Average of J0 over a disc of radius gL, 2*J1(gL*gp)/(gL*gp); its limit at gL = 0 is
        /// returned as 1, which avoids 0/0.
        /// </summary>
        protected double RadialAvg(double gp)
        {
            return gL == 0 ? 1 : 2 * WelleTo.MathLib.BesselJ1(gL * gp) / (gL * gp);
        }
        /// <summary>
        /// Average of J0 over the ring between gLI and gLO. The denominator uses the ring area term
        /// gLO^2 - gLI^2.
        /// </summary>
        protected double RadialAvg2(double gp)
        {
            return 2 * (gLO * WelleTo.MathLib.BesselJ1(gLO * gp) - gLI * WelleTo.MathLib.BesselJ1(gLI * gp)) / (gp * (gLO * gLO - gLI * gLI));
            
        }

        /// <summary>
        /// Gives the same per-eigenvalue expression that ComputeCoeffPenetration builds as
        /// buf*buf3, before that method's extra factor 1/(1 - exp(-1/pF)).
        /// </summary>
        protected double Penetration(double b)
        {

            return (Math.Sin(b) * (pF * b * b - H0) * Math.Exp(-1 / pF) - b * (1 + pF * H0) * (Math.Cos(b) * Math.Exp(-1 / pF) - 1)) / (b * (1 + b * b * pF * pF));


        }

        protected void Config(double dia, double ep, double ir, double ra)
        {
            // assumes ra >= 0
            diameter = dia;
            thickness = ep;
            lsq = thickness * thickness;
            // Example: a diameter of 0.0127 and a thickness of 0.002 give R = 3.175.
            R = diameter / (2 * thickness);
            g0 = ir;
            gL = ra;

            // SetupModel rescales R from this copy, so repeated setups with different orthoratio
            // values do not compound.
            buf_R = R;

            InPlane = false;

        }

        protected void Config(double dia, double ep, double ir, double ra1, double ra2)
        {
            // assumes ra >= 0
            diameter = dia;
            thickness = ep;
            lsq = thickness * thickness;
            R = diameter / (2 * thickness);
            g0 = ir;
            gLI = ra1;
            gLO = ra2;

            buf_R = R;

            InPlane = true;

        }
        /// <summary>
        /// Copies geometry, pF and the radial mode, but not the losses, eigenvalues, tables or
        /// pulse settings, so the target still needs SetupModel. The copied RadialFunc delegate is
        /// bound to this instance, so calling it on c reads this object's gL, gLI and gLO.
        /// </summary>
        protected void CopySampleConfigTo(FlashPulseModel c)
        {
            c.diameter = diameter;
            c.thickness = thickness;
            c.lsq = lsq;
            c.R = R;
            c.g0 = g0;
            c.gL = gL;

            c.gLO = gLO;
            c.gLI = gLI;

            c.buf_R = buf_R;

            c.pF = pF;

            c.RadialFunc = RadialFunc;
            c.SampleConfigOK = SampleConfigOK;

            c.InPlane = InPlane;
            c.standard = standard;

        }
        /// <summary>
        /// Term of the double series; i is the flattened index nt*row + column, row being the axial
        /// eigenvalue and column the radial one.
        /// </summary>
        private delegate double EvalFunc(UInt32 i, double t, double ta);

        /// <summary>
        /// Sums F over a square corner of the nt-by-nt table that grows one shell at a time: first
        /// the 2x2 corner, then for each size n the new column n-1 and the new row n-1. Example, n
        /// = 3: it adds (0,2), (1,2), (2,0), (2,1) and (2,2). It stops once a whole shell adds less
        /// than 1e-10 in magnitude, or once n passes nt. nt must be at least 2.
        /// </summary>
        double AdaptiveSumCombined(EvalFunc F, double t, double ta)
        {
            UInt32 i, j, n;
            double S, add;

            S = 0;

            n = 2;

            for (i = 0; i < n; i++) // top left corner
                for (j = 0; j < n; j++)
                    S += F(nt * i + j, t, ta);

            n++;

            for (; n <= nt; n++)
            {
                add = 0;
            

                for (i = 0; i < n - 1; i++) // left column
                    add += F(nt * i + (n - 1), t, ta);

                // i is left at n-1 by the column loop, so this is the new bottom row; the corner
                // (n-1,n-1) is counted here only once.
                for (j = 0; j < n; j++) // bottom row
                    add += F(nt * i + j, t, ta);

                S += add;
                if (Math.Abs(add) < 1e-10)
                   break;
            }

            return S;
        }

        /// <summary>
        /// Integral of exp(-lambda*s) for s from t - pp[2] to t, so each term is averaged over a
        /// rectangular pulse of length pp[2] once divided by pp[5].
        /// </summary>
        double FuncNum1(UInt32 i, double t, double ta)
        {
            double buf = CoeffCombined2[i];
            return CoeffCombined1[i] * (Math.Exp(-buf * (t - pp[2])) - Math.Exp(-buf * t)) / buf;
        }

        /// <summary>
        /// Used while the pulse is still on (t &lt; pp[2]), integrating from 0 to t.
        /// </summary>
        double FuncNum2(UInt32 i, double t, double ta)
        {
            double buf = CoeffCombined2[i];
            return CoeffCombined1[i] * (1 - Math.Exp(-buf * t)) / buf;
        }
        /// <summary>
        /// Square-pulse response. SetPulseModel sets pp[2] and pp[5] both to the duration, so the
        /// sum is divided by the pulse length. Example: a duration of 0.02 makes pp[2] = pp[5] =
        /// 0.02.
        /// </summary>
        public double RisePulseNumerical(double t)
        {
            double S;

            if (t <= 0)
                return 0;

            S = 0;

            if (t >= pp[2])
            {
                S = AdaptiveSumCombined(FuncNum1, t, 0);
                
            }
            else
            {
                S = AdaptiveSumCombined(FuncNum2, t, 0);
            }

            // Truncated series can dip below zero at early times, so the result is clamped to 0.
            if (S < 0) S = 0;
            
            S = S / pp[5];

            return 4 * S;

        }

        /// <summary>
        /// Terms for a triangular pulse that rises until pp[0] and ends at pp[1]. Tri1 covers the
        /// rising ramp up to t; Tri2New covers the whole ramp; Tri3New and Tri4New cover the
        /// falling side, partly or wholly.
        /// </summary>
        double FuncTri1(UInt32 i, double t, double ta)
        {
            double buf = CoeffCombined2[i];

            return CoeffCombined1[i] * (buf * t + Math.Exp(-buf * t) - 1) / (buf * buf * pp[0]);
        }
        double FuncTri2New(UInt32 i, double t, double ta)
        {
            double buf = CoeffCombined2[i];

            return CoeffCombined1[i] * (buf * pp[0] + Math.Exp(-buf * t) - Math.Exp(-buf * (t - pp[0]))) / (buf * buf * pp[0]);
        }
        double FuncTri3New(UInt32 i, double t, double ta)
        {
            double buf = CoeffCombined2[i];

            return CoeffCombined1[i] * (buf * (t - pp[0]) + Math.Exp(-buf * (t - pp[0])) - 1) / (buf * buf * (pp[0] - pp[1]));
        }

        double FuncTri4New(UInt32 i, double t, double ta)
        {
            double buf = CoeffCombined2[i];

            return CoeffCombined1[i] * (buf * (pp[1] - pp[0]) + Math.Exp(-buf * (t - pp[0])) - Math.Exp(-buf * (t - pp[1]))) / (buf * buf * (pp[0] - pp[1]));
        }


        /// <summary>
        /// Chooses the branch from where t lies against the peak time pp[0] and the end time pp[1],
        /// then normalises by pp[5]. The triangle values come only from UpdatePulseParameters while
        /// PC is Triangle.
        /// </summary>
        public double RisePulseTriangle(double t)
        {
            if (t <= 0)
                return 0;

            double S;
            S = 0;

            if (t <= pp[0])
                S = AdaptiveSumCombined(FuncTri1, t, 0);
            else
            {
                S = AdaptiveSumCombined(FuncTri2New, t, 0);
                if (t < pp[1])
                    S += AdaptiveSumCombined(FuncTri3New, t, 0);
                else
                    S += AdaptiveSumCombined(FuncTri4New, t, 0);
            }
            if (S < 0) S = 0;

            S = S / pp[5];

            return 4 * S;
        }

        /// <summary>
        /// Closed form used by the exponential pulse terms; for ta from 0 up to t it combines the
        /// decay rate A with the eigenvalue decay bm. It divides by A - bm.
        /// </summary>
        double Helper(double bm, double A, double t, double ta)
        {
            return 1 / A * (1 - Math.Exp(-A * ta)) + 1 / (A - bm)
                * (Math.Exp(-bm * t + ta * (bm - A))
                - Math.Exp(-bm * t));
        }

        /// <summary>
        /// Weights Helper at rates pp[1] and pp[0] + pp[1], giving the term for the leading part of
        /// the exponential pulse up to time ta.
        /// </summary>
        double FuncExp1(UInt32 i, double t, double ta
             )
        {

            double buf = CoeffCombined2[i];

            return CoeffCombined1[i] / buf * (-pp[1] * Helper(buf, pp[1], t, ta)
                + (pp[0] + pp[1]) * Helper(buf, pp[0] + pp[1], t, ta));

        }
        double FirstRiseExponential(double t, double ta)
        {
            return AdaptiveSumCombined(FuncExp1, t, ta);
           
        }

        /// <summary>
        /// Term for the tail after pp[2], with decay rate pp[4]; e is the pulse decay measured from
        /// pp[2]. It divides by pp[4] - buf.
        /// </summary>
        double FuncExp2(UInt32 i, double t, double ta)
        {
            double buf = CoeffCombined2[i];
            double e;
            e = Math.Exp(-pp[4] * (t - pp[2]));
            return CoeffCombined1[i] / buf * (e - 1 - pp[4] / (pp[4] - buf) * (e - Math.Exp(-buf * (t - pp[2]))));
        }

        double SecondRiseExponential(double t)
        {
            return AdaptiveSumCombined(FuncExp2, t, 0);
           
        }

        /// <summary>
        /// Before pp[2] only the leading part applies, integrated up to t. After it, the leading
        /// part is capped at pp[2] and the tail is added with weight pp[3]. All six pp entries come
        /// from the array given to SetPulseModel(double[]).
        /// </summary>
        public double RisePulseExponential(double t)
        {

            if (t <= 0)
                return 0;

            double S;
         
            if (t >= pp[2])
                S = FirstRiseExponential(t, pp[2]) + pp[3] * SecondRiseExponential(t);
            else
                S = FirstRiseExponential(t, t);
            
            if (S < 0) S = 0;

            S = S / pp[5];

            return 4 * S;

        }

        /// <summary>
        /// Instantaneous-pulse term C1*exp(-lambda*t), with no time integration.
        /// </summary>
        double FuncNone(UInt32 i, double t, double ta)
        {
            return CoeffCombined1[i] * Math.Exp(-CoeffCombined2[i] * t);
        }
        /// <summary>
        /// Unlike the other rise methods this one does not divide by pp[5], which is zero in the
        /// None setup.
        /// </summary>
        protected double RisePulseNone(double t)
        {
            double S = 0;

            if (t <= 0)
                return 0;

            S = AdaptiveSumCombined(FuncNone, t, 0);

            if (S < 0)
                S = 0;

            return 4 * S;
        }
        /// <summary>
        /// Point detection at radius ra. On bad input both flags are cleared and the earlier
        /// geometry is left unchanged. ra = 0 is allowed and makes RadialOffset return 1.
        /// </summary>
        public void ConfigSampleOffset(double dia, double ep, double ir, double ra)
        {
            if ((dia <= 0) || (ep <= 0) || (ir <= 0) || (ra < 0))
            {
                SampleConfigOK = false;
                ModelConfigOK = false;
            }
            else
            {
                RadialFunc = RadialOffset;
        
                Config(dia, ep, ir, ra);
                SampleConfigOK = true;
                Offset = true;
            }
        }

        public void ConfigSampleOffset(double dia, double ep, double ir, double ra1, double ra2)
        {
            // Radii must be ordered as ir <= ra1 < ra2. Otherwise the ring average divides by a
            // non-positive area.
            if ((dia <= 0) || (ep <= 0) || (ir <= 0) || (ra1 < ir) || (ra2 <= ra1))
            {
                SampleConfigOK = false;
                ModelConfigOK = false;
            }
            else
            {
                RadialFunc = RadialAvg2;
                Config(dia, ep, ir, ra1, ra2);
                SampleConfigOK = true;
                Offset = true;
            }
        }

        /// <summary>
        /// Disc-average detection. Here ir and ra are further restricted to at most 1, and unlike
        /// the offset overloads the Offset flag is not changed.
        /// </summary>
        public void ConfigSampleAvg(double dia, double ep, double ir, double ra)
        {
            if ((dia <= 0) || (ep <= 0) || (ir <= 0) || (ir > 1) || (ra < 0) || (ra > 1))
            {
                SampleConfigOK = false;
                ModelConfigOK = false;
            }
            else
            {
                RadialFunc = RadialAvg;
                Config(dia, ep, ir, ra);
                SampleConfigOK = true;
            }
        }

        /// <summary>
        /// Fills ar with nt ascending roots of the axial equation, each bracketed within one period
        /// and shrunk by eps so the root finder never touches a pole.
        /// </summary>
        private void FindRootsAxialArray(double[] ar)
        {
            Byte i;
            double x1, x2, buf;
            double eps = WelleTo.MathLib.pio2 / 100000;


            i = 0;
            WelleTo.Del1 Equation, Equation2;

            // For H0*HL > 1 the cot form is searched on (k*pi, (k+1)*pi). The loop continues while
            // each root lies more than 0.6 from the left end of its interval, then switches to the
            // tan form for the rest.
            if (H0 * HL > 1)
            {
                Equation = EigenAxial2;
                Equation2 = DerEigenAxial2;
                x2 = 0;
                do
                {
                    x1 = x2;
                    x2 += Math.PI;
                    buf = WelleTo.MathLib.FindRoot(Equation, Equation2, x1 + eps, x2 - eps);
                    ar[i] = buf;

                    i++;
                } while ((i < nt) && (Math.Abs(buf - (i - 1) * Math.PI) > 0.6));
            }

            if (i < nt)
            {

               
                Equation = EigenAxial1;
                Equation2 = DerEigenAxial1;
                // With i = 0 and H0*HL >= 0, x2 starts at minus pio2, so the first interval is
                // clamped to start at 0. Otherwise intervals run between odd multiples of pio2,
                // continuing from where the cot search stopped.
                if ((H0 * HL >= 0) && (i == 0))
                    x2 = -WelleTo.MathLib.pio2;
                else
                            if (i == 0)
                    x2 = WelleTo.MathLib.pio2;
                else
                    x2 = (2 * i - 1) * Math.PI / 2;

                while (i < nt)
                {
                    x1 = (x2 < 0 ? 0 : x2);
                    x2 += Math.PI;
                    buf = WelleTo.MathLib.FindRoot(Equation, Equation2, x1 + eps, x2 - eps);
                    // A zero result is not stored; i stays put while x2 has already advanced, so
                    // the next interval is tried.
                    if (buf == 0)
                        continue;
                    ar[i] = buf;

                    i++;
                }
            }
        }

        /// <summary>
        /// Finds axial and radial eigenvalues and the per-direction coefficients. R and RadialFunc
        /// must already be set, since EigenRadial and the radial weights read them.
        /// </summary>
        protected void ConfigModelLosses(double b0, double bL, double bR, double dt = 0)
        {
            H0 = b0;
            HL = bL;
            HR = bR;
            diatherm = dt;
            H0T = H0 + diatherm;
            HLT = HL + diatherm;
            
            FindRootsAxialArray(RAxial);

            

            // With diathermancy, a second root set uses the losses raised by dt. H0 and HL are
            // restored afterwards, because the radial coefficients and later
            // ComputeCoeffPenetration read the plain values.
            if (diatherm > 0)
            {
                H0 = H0T;
                HL = HLT;
                FindRootsAxialArray(RAxial2);
                H0 = b0;
                HL = bL;
            }


            double x1, x2;
            // With HR = 0, EigenRadial(0) is 0, so the scan starts at 0.1 to step past that
            // trivial root.
            double HRcfix = (HR == 0 ? 0.1 : 0);
            double buf, buf2;

            WelleTo.Del1 Equation = EigenRadial;
            WelleTo.Del1 Equation2 = DerEigenRadial;

            Byte i = 0;

            // Steps of 0.5 look for a sign change to bracket each radial root. HRcfix carries
            // over, so each search starts where the previous bracket ended and the roots come out
            // ascending.
            for (; i < nt; i++)
            {
                do
                {
                    x1 = HRcfix;
                    HRcfix += 0.5;
                }
                while (EigenRadial(x1) * EigenRadial(HRcfix) > 0);


                RRadial[i] = WelleTo.MathLib.FindRoot(Equation, Equation2, x1, HRcfix);
            }

            i = 0;

            for (; i < nt; i++)
            {
                double x_H0, x_HL;
                if (diatherm == 0)
                {

                    buf = RAxial[i];
                    x_H0 = H0;
                    x_HL = HL;

                }
                else
                {
                    // With diathermancy, even indices keep the plain-loss root and odd indices
                    // take the RAxial2 root. This overwrites RAxial, so later readers see the
                    // mixed set.
                    if (i % 2 == 0)
                    {
                        x_H0 = H0;
                        x_HL = HL;

                    }
                    else
                    {
                        RAxial[i] = RAxial2[i];
                        x_H0 = H0T;
                        x_HL = HLT;
                     
                    }
                    
           
                    
                    buf = RAxial[i];

                }
                
                buf = RAxial[i];
                CoeffAxial[i] = buf * (buf * Math.Cos(buf) + x_H0 * Math.Sin(buf)) / ((buf * buf + x_H0 * x_H0) * (1 + x_HL / (buf * buf + x_HL * x_HL)) + x_H0);

                buf = RRadial[i];
                buf2 = RadialFunc(buf);
                // standard uses the square root of g0 as the source factor in the J1 term;
                // otherwise g0 itself is used.
                if (standard)
                    CoeffRadial[i] = buf / ((WelleTo.MathLib.BesselJ0(buf) * WelleTo.MathLib.BesselJ0(buf) * (HR * HR * R * R + buf * buf))) * Math.Pow(g0, 0.5) * WelleTo.MathLib.BesselJ1(Math.Pow(g0, 0.5) * buf) * buf2; //radial coeff
                else
                    CoeffRadial[i] = buf / ((WelleTo.MathLib.BesselJ0(buf) * WelleTo.MathLib.BesselJ0(buf) * (HR * HR * R * R + buf * buf))) * g0 * WelleTo.MathLib.BesselJ1(g0 * buf) * buf2; //radial coeff

            }
        }

        /// <summary>
        /// Per axial eigenvalue factor for heat penetrating below the surface, with pF as the depth
        /// parameter. pF = 0 gives 1 for every term.
        /// </summary>
        void ComputeCoeffPenetration()
        {

            double x2s, xc, xs, buf, buf2, buf3, a;
            Byte i = 0;

            for (; i < nt; i++)
            if (pF == 0)
                CoeffPenetration[i] = 1;
            else
            {
                buf2 = RAxial[i];

                x2s = buf2 * buf2 * Math.Sin(buf2) - buf2 * H0 * Math.Cos(buf2);
                xc = buf2 * Math.Cos(buf2) + H0 * Math.Sin(buf2);
                // Example: pF = 1 gives a = exp(-1) ≈ 0.368, so xs ≈ 1.582.
                a = Math.Exp(-1 / pF);
                buf = 1 / (buf2 * (buf2 * buf2 * pF * pF + 1));
                buf3 = a * pF * x2s - a * xc + buf2 * H0 * pF + buf2;
                xs = 1 / (1 - a);

                CoeffPenetration[i] = buf * buf3 * xs;
            }
        }

        /// <summary>
        /// Rejects negative parameters or an unconfigured sample and then clears ModelConfigOK.
        /// Zero losses become 1e-6 before the eigenvalues are searched.
        /// </summary>
        public void SetupModel(double b0, double bL, double bR, double pn, double orthoratio, double dt = 0)
        {
            if ((b0 < 0) || (bL < 0) || (bR < 0) || (pn < 0) || (dt < 0) || !SampleConfigOK)
            {
                ModelConfigOK = false;
                return;
            }

            if (b0 == 0)
                b0 = 1e-6;
            if (bL == 0)
                bL = 1e-6;
            if (bR == 0)
                bR = 1e-6;

            Byte i, j;
            double buf1, buf2, buf3;

   
            // The radial aspect ratio is rescaled from the stored buf_R by 1/sqrt(orthoratio),
            // the in-plane to through-thickness diffusivity ratio. Example: orthoratio = 16 gives
            // inv_s = 2, so R becomes buf_R / 4. buf_ values are set by Config.
            if (orthoratio != 1)
            {
              
                double inv_s = Math.Pow(orthoratio, 0.25);
                R = buf_R / inv_s / inv_s;
            }
            else R = buf_R;

            // Must run after R is rescaled, because the radial roots depend on HR*R, and before
            // ComputeCoeffPenetration, which reads RAxial.
            ConfigModelLosses(b0, bL, bR, dt);

            pF = pn;
            // pF is assigned just before, since the penetration factors read it.
            ComputeCoeffPenetration();

            i = 0;
            for (; i < nt; i++)
            {
                buf2 = CoeffAxial[i] * CoeffPenetration[i];
                buf3 = RAxial[i];

                j = 0;
                for (; j < nt; j++)
                {
                    // Row i holds axial eigenvalue i and column j holds radial eigenvalue j. The
                    // weight is the product of the axial, penetration and radial factors. The
                    // decay rate is axial^2 + radial^2/R^2, so a smaller R raises the radial
                    // rates.
                    CoeffCombined1[nt * i + j] = buf2 * CoeffRadial[j];
                    buf1 = RRadial[j];
                    CoeffCombined2[nt * i + j] = buf3 * buf3 + buf1 * buf1 / (R * R);
                }
            }

            ModelConfigOK = true;
        }

        /// <summary>
        /// A duration of 0 or less selects the instantaneous pulse with all pp entries zeroed.
        /// Otherwise the square pulse is used, with pp[2] and pp[5] set to the duration. PC is set
        /// before UpdatePulseParameters because that method copies according to PC.
        /// </summary>
        public void SetPulseModel(double tdurdimless)
        {
            double[] zero = new double[6];
            for (int i = 0; i < 6; i++)
                zero[i] = 0;
            if (tdurdimless <= 0)
            {
                PC = PulseCorrection.None;
                UpdatePulseParameters(zero);
                RiseDimless = RisePulseNone;                
            }
            else
            {
                PC = PulseCorrection.Numerical;
                zero[2] = tdurdimless;
                zero[5] = zero[2];
                UpdatePulseParameters(zero);
                RiseDimless = RisePulseNumerical;
            }
        }
        /// <summary>
        /// p must hold at least six entries, since the Exponential case copies the full length of
        /// pp.
        /// </summary>
        public void SetPulseModel(double[] p)
        {
            PC = PulseCorrection.Exponential;
            UpdatePulseParameters(p);
            RiseDimless = RisePulseExponential;
        }
        /// <summary>
        /// Only swaps the rise delegate. pp keeps its old values until UpdatePulseParameters is
        /// called under the new PC.
        /// </summary>
        public void SetPulseCorrection(PulseCorrection x)
        {
            PC = x;
            switch (PC)
            {
                case PulseCorrection.None:
                    RiseDimless = RisePulseNone;
                    break;
                case PulseCorrection.Numerical:
                    RiseDimless = RisePulseNumerical;
                    break;
                case PulseCorrection.Exponential:
                    RiseDimless = RisePulseExponential;
                    break;
                case PulseCorrection.Triangle:
                    RiseDimless = RisePulseTriangle;
                    break;
            }
            
        }
        /// <summary>
        /// Copies only the entries the current PC uses. The rest of the target buffer keeps what it
        /// held. fd selects pp2 as the target.
        /// </summary>
        public void UpdatePulseParameters(double[] p, bool fd = false)
        {
            if (!fd)
                pp = pp1;
            else
                pp = pp2;

            switch (PC)
            {
                case PulseCorrection.None:
                    for (Byte i = 0; i < pp.Length; i++)
                        pp[i] = 0;
                    break;
                case PulseCorrection.Numerical:
                    pp[2] = p[2];
                    pp[5] = p[5];
                    break;
                case PulseCorrection.Exponential:
                    for (Byte i = 0; i < pp.Length; i++)
                        pp[i] = p[i];
                    break;
                case PulseCorrection.Triangle:
                    pp[0] = p[0];
                    pp[1] = p[1];
                    pp[2] = p[2];
                    pp[5] = p[5];
                    break;
            }

            // Resets pp so the rise methods read pp1 whatever fd was.
            pp = pp1;

        }

        /// <summary>
        /// Allocates every table from n; the default n = 10 gives 10 eigenvalues per direction and
        /// 100 combined terms.
        /// </summary>
        public FlashPulseModel(Byte n = 10)
        {
            nt = n;
            ntsq = Convert.ToUInt32(nt) * Convert.ToUInt32(nt);

            RAxial = new double[nt];
            RAxial2 = new double[nt];
            RRadial = new double[nt];

            CoeffAxial = new double[nt];
            CoeffRadial = new double[nt];
            CoeffPenetration = new double[nt];

            SampleConfigOK = false;
            ModelConfigOK = false;

            CoeffCombined1 = new double[ntsq];
            CoeffCombined2 = new double[ntsq];

            pp1 = new double[6];
            pp2 = new double[6];

            // Installs the instantaneous pulse and zeroes pp1. The model is not usable until a
            // ConfigSample method and SetupModel succeed.
            SetPulseModel(0);
            pp = pp1;

            Offset = false;
            InPlane = false;

            standard = true;
        }
    }
}
