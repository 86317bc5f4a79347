/*
 * Models the normalised rear-face temperature response of a disc sample as a double series of
 * axial and radial eigenfunction terms, with heat entering over an annular band between two radii
 * and read at a point or averaged over a central disc. ConfigSample stores the geometry. InitModel
 * turns two diffusivities into one equivalent diffusivity by rescaling lengths, then finds
 * eigenvalues and folds them into decay rates and coefficient products. Eval is a delegate that
 * SetPulseCorrection binds to either the plain series or its convolution with a square pulse; both
 * read the tables InitModel fills, so Eval gives zero until ConfigSample and InitModel have
 * succeeded. AdiabaticEstimation separately samples the lossless curve to find its half-rise
 * point.
 */
using System;
using WelleTo;

namespace DiffusivityModel
{
    public class CircularSlotClass
    {
        // Eigenvalues
        private uint nt;
        /// <summary>
        /// Length of the flattened axial-by-radial tables, nt squared.
        /// </summary>
        private uint ntsq;
        /// <summary>
        /// ComputeEigenvalues first stores raw roots here; InitModel then overwrites each in place
        /// with its decay rate, so the meaning of these arrays depends on how far InitModel has
        /// run.
        /// </summary>
        private double[] RAxial;
        private double[] RRadial;
        private double[] CoeffRad;
        private double[] CoeffAx;
        /// <summary>
        /// Row-major nt by nt tables: entry nt*i + j pairs axial term i with radial term j, holding
        /// the coefficient product here and the summed decay rate in CoeffCombined2.
        /// </summary>
        private double[] CoeffCombined1;
        private double[] CoeffCombined2;

        // Sample geometry parameters
        private double RA;
        /// <summary>
        /// After ConfigSample RA &gt; RB &gt; RC in both flow directions; InitModel rescales these
        /// copies, while the underscore fields below keep the configured values.
        /// </summary>
        private double RB;
        private double RC;
        private double R;
        /// <summary>
        /// Loss numbers from InitModel; InitModel raises any value below float.Epsilon to 1.0E-7.
        /// </summary>
        private double H0;
        private double HL;
        private double HR;
        private double thickness;

        // Diffusivity
        private double diff_Eq;  // Equivalent diffusivity
        private double pulse_duration;  // Duration of the applied pulse

        // Original geometry parameters
        private double RA_;
        /// <summary>
        /// Geometry as configured, before rescaling; CopySampleConfigTo passes these on so each
        /// model's InitModel rescales from the same base.
        /// </summary>
        private double RB_;
        private double RC_;
        private double R_;
        private double H0_;
        private double HL_;
        private double HR_;
        private double thickness_;

        /// <summary>
        /// Radial evaluation point in configured units; the constructor sets it to the centre, and
        /// it is only read when RC is zero.
        /// </summary>
        protected double posR_;
        protected double posX_;  // position of eval on axial (X)
        protected double R_L_;

        // Other computations
        protected double posR;
        protected double posX;  // position of eval on axial (X)
        protected double R_L;  // Ratio R/L

        public bool OKModelStatus;
        public bool SampleConfigOK;
        public bool InwardFlow;  // Is Inwards if true (Hollow, if false)
        /// <summary>
        /// Bound by the constructor and SetPulseCorrection to EvalNone or EvalNumerical; callers
        /// invoke it without knowing which.
        /// </summary>
        public Del1 Eval;

        public double mInf;  // Dimensionless value on asymptotic limit
        /// <summary>
        /// Set only by AdiabaticEstimation, together with mInf.
        /// </summary>
        public double Fourier_Parker;

        // External variables
        protected double diff_Thickness;
        protected double diff_InPlane;
        /// <summary>
        /// When true, InitModel afterwards replaces diff_Thickness with the radial value, which
        /// makes the anisotropy factor in EvalNumerical equal one.
        /// </summary>
        protected bool Isotropic;  // if true diff(axial=radial); if false diff(axial)=diff_Thickness

        #region Initialize the model

        /// <summary>
        /// n is the eigenvalue count per direction; the combined tables need n squared entries, so
        /// memory grows quadratically (n = 20 gives 400 entries each).
        /// </summary>
        public CircularSlotClass(uint n = 20)
        {
            this.nt = n;
            ntsq = n * n;
            RAxial = new double[nt];
            RRadial = new double[nt];
            CoeffRad = new double[nt];
            CoeffAx = new double[nt];
            CoeffCombined1 = new double[ntsq];
            CoeffCombined2 = new double[ntsq];

            posR_ = 0.0;

            OKModelStatus = false;
            SampleConfigOK = false;
            Isotropic = true;
            InwardFlow = true;

            // Until SetPulseCorrection is called, the model evaluates without pulse correction.
            Eval = new Del1(EvalNone);
            pulse_duration = 0.0;
        }

        // Configure sample parameters
        public void ConfigSample(double diam, double thick, double d1, double d2, double d3)
        {
            // Cleared first so a rejected call leaves the model marked unconfigured.
            SampleConfigOK = false;

            // d3 may be zero, meaning a point detector; every other length must be positive.
            if ((diam <= 0) || (thick <= 0) || (d1 <= 0.0) || (d2 <= 0.0) || (d3 < 0.0))
                return;

            // Diameters must be strictly monotonic; equal neighbours or a middle value out of
            // order are rejected.
            if (!(((d1 > d2) && (d2 > d3)) || ((d1 < d2) && (d2 < d3))))  // Bump configuration error
            {
                return;
            }

            // Configuration for bump facing degradation "inwards"
            if ((d1 > d2) && (d2 > d3))
            {
                // Example: d1 = 10, d2 = 6, d3 = 2 gives RA = 5, RB = 3, RC = 1.
                InwardFlow = true;
                RA = RA_ = d1 / 2.0;
                RB = RB_ = d2 / 2.0;
                RC = RC_ = d3 / 2.0;
            }

            // Configuration for bump facing degradation "outwards"
            if ((d1 < d2) && (d2 < d3))
            {
                // Reversed input d1 = 2, d2 = 6, d3 = 10 gives the same radii RA = 5, RB = 3, RC =
                // 1, with only InwardFlow differing; only the inward branch can reach RC = 0,
                // since d1 must be positive.
                InwardFlow = false;
                RA = RA_ = d3 / 2.0;
                RB = RB_ = d2 / 2.0;
                RC = RC_ = d1 / 2.0;
            }

            R = R_ = diam / 2.0;
            thickness = thickness_ = thick;
            // The evaluation depth defaults to the far face, at a depth equal to the thickness.
            posX = posX_ = thickness_;
            R_L = R_L_ = R_ / thickness_;

            SampleConfigOK = true;
        }

        /// <summary>
        /// Copies only the configured geometry and flags, not diffusivities or eigen tables, so the
        /// target still needs its own InitModel.
        /// </summary>
        protected void CopySampleConfigTo(CircularSlotClass c)
        {
            c.R_ = R_;
            c.thickness_ = thickness_;
            c.RA_ = RA_;
            c.RB_ = RB_;
            c.RC_ = RC_;
            c.R_L_ = R_L_;
            c.Isotropic = Isotropic;
            c.posX_ = posX_;
            c.posR_ = posR_;
            c.InwardFlow = InwardFlow;

            c.SampleConfigOK = SampleConfigOK;
        }

        // Initialize the diffusivity model
        public void InitModel(double diffax, double diffrad, double b0, double bL, double bR)
        {
            // Without a prior successful ConfigSample the call does nothing and leaves
            // OKModelStatus unchanged.
            if (SampleConfigOK)  // Only if adequately configured
            {
                if ((diffax <= 0) || (diffrad <= 0) || (b0 < 0) || (bL < 0) || (bR < 0))
                {
                    OKModelStatus = false;
                    return;
                }

                diff_Thickness = diffax;
                diff_InPlane = diffrad;
                // Geometric mean that lets an anisotropic body be solved as isotropic: each length
                // is multiplied by sqrt(diff_Eq / its own diffusivity). Example: diffax = 1,
                // diffrad = 8 gives diff_Eq = 4, ADiff = 2 and RDiff about 0.707, so the thickness
                // doubles and all radii shrink. Equal inputs give factors of one.
                diff_Eq = Math.Pow(diff_InPlane * diff_InPlane * diff_Thickness, 1.0 / 3.0);

                double ADiff = Math.Sqrt(diff_Eq / diff_Thickness);
                double RDiff = Math.Sqrt(diff_Eq / diff_InPlane);

                RA = RDiff * RA_;
                RB = RDiff * RB_;
                RC = RDiff * RC_;
                R = RDiff * R_;
                posR = RDiff * posR_;

                thickness = ADiff * thickness_;
                posX = ADiff * posX_;
                // Recomputed from the scaled lengths; the unscaled R_L_ stays available to
                // callers.
                R_L = R / thickness;

                // Done after the scaling, so it affects only the anisotropy factor read by
                // EvalNumerical.
                if (Isotropic) diff_Thickness = diffrad;

                H0 = b0; HL = bL; HR = bR;

                // Keeps every loss number strictly positive, so denominators such as RAx*RAx +
                // H0*H0 and HR*HR + RRad*RRad in ComputeEigenvalues stay nonzero.
                if (H0 < float.Epsilon) H0 = 1.0E-7;
                if (HL < float.Epsilon) HL = 1.0E-7;
                if (HR < float.Epsilon) HR = 1.0E-7;

                OKModelStatus = true;

                // Fills RAxial, RRadial and the raw coefficients; the loops below depend on those
                // raw values.
                ComputeEigenvalues();

                for (uint i = 0; i < nt; ++i)
                {
                    // Turns each root into a decay rate, root squared times diff_Eq over the
                    // squared length, using the scaled thickness and radius.
                    RAxial[i] = RAxial[i] * RAxial[i] * diff_Eq / (thickness * thickness);
                    RRadial[i] = RRadial[i] * RRadial[i] * diff_Eq / (R * R);
                    // Fixed normalisation factors of the two series: 2 for the axial part and 2/R
                    // for the radial part.
                    CoeffAx[i] *= 2.0;  
                    CoeffRad[i] *= 2.0 / R; 
                }

                for (uint i = 0; i < nt; ++i)
                {
                    double c_ax = CoeffAx[i];
                    double r_ax = RAxial[i];

                    for (uint j = 0; j < nt; ++j)
                    {
                        // exp(-a t) times exp(-b t) equals exp(-(a+b) t), so each axial-radial
                        // pair is a coefficient product with a rate sum.
                        CoeffCombined1[nt * i + j] = c_ax * CoeffRad[j];
                        double r_rad = RRadial[j];
                        CoeffCombined2[nt * i + j] = r_ax + r_rad;
                    }
                }
            }
        }

        // Compute the eigenvalues
        private void ComputeEigenvalues()
        {
            // Finding positive real roots
            // { tan(x) := x/H } for the axial eigenvalues
            EigenvaluesClass ec = new EigenvaluesClass();

            // Axial roots use the loss numbers H0 and HL; radial roots use HR.
            ec.FindRootsX33(RAxial, H0, HL);

            // { J1(x) = (HR/x)J0(x) } for the radial eigenvalues
            ec.FindRootsR03(RRadial, HR);

            // Auxiliary variables
            double RAx, RRad, B0Besselx;
            for (int i = 0; i < nt; ++i)
            {
                RAx = RAxial[i];
                RRad = RRadial[i];
                // Squared J0 of the radial root, the radial normalisation denominator.
                B0Besselx = MathLib.BesselJ0(RRad) * MathLib.BesselJ0(RRad);

                // Axial eigenfunction weight at depth posX; posX and thickness are scaled by the
                // same factor, so posX / thickness stays 1 for the default far-face point.
                CoeffAx[i] = RAx * (RAx * Math.Cos(RAx * posX / thickness) + H0 * Math.Sin(RAx * posX / thickness)) / ((RAx * RAx + H0 * H0) * (1.0 + HL / (RAx * RAx + HL * HL)) + H0);
                // The heated band between RB and RA enters as the difference of the r times J1
                // terms at its two edges.
                CoeffRad[i] = RRad * (RA * MathLib.BesselJ1(RRad * RA / R) - RB * MathLib.BesselJ1(RRad * RB / R)) / (B0Besselx * (HR * HR + RRad * RRad));

                // For outward flow the weight is multiplied by RC squared over (RA squared minus
                // RB squared); with RA = 5, RB = 3, RC = 1 that is 1/16.
                if (!InwardFlow) CoeffRad[i] *= RC * RC / (RA * RA - RB * RB);

                // Detector: a point at posR when RC is zero, else the average of J0 over a disc of
                // radius RC, which is 2 J1(x)/x.
                if (RC == 0.0) CoeffRad[i] *= MathLib.BesselJ0(RRad * posR / R);
                else CoeffRad[i] *= 2.0 * MathLib.BesselJ1(RRad * RC / R) / (RRad * RC / R);
            }
        }

        // Compute specific approximations for derived models
        public void AdiabaticEstimation()
        {
            double[] rr, cosn2, CRad, rax2, sum2;
            double mtemp, testsum;

            // Fixed settings: 100 terms per direction, 2000 samples and a dimensionless step c_0 =
            // 0.5, so the curve is sampled at 0.5, 1.0, and so on up to 1000.
            double c_nr = 100.0, c_0 = 0.5, c_n = 2000.0;
            int n, l;
            int N = (int)c_nr;

            double[] array = new double[(int)c_n];

            rr = new double[N];
            cosn2 = new double[N];
            CRad = new double[N];
            rax2 = new double[N];
            sum2 = new double[N];

            EigenvaluesClass ec = new EigenvaluesClass();
            // Radial roots with zero side loss, so the curve describes a lossless sample; RA, RB,
            // RC and R are read as last set by ConfigSample or InitModel.
            ec.FindRootsR03(rr, 0.0);

            for (l = 0; l < N; ++l)
            {
                double rr_l = rr[l];

                // cos((l+1) pi) equals (-1)^(l+1), the alternating sign of the lossless axial
                // series.
                cosn2[l] = Math.Cos((l + 1) * Math.PI);

                // (l+1) squared times pi squared, the lossless axial eigenvalues for unit
                // thickness.
                rax2[l] = (l + 1) * Math.PI * ((l + 1) * Math.PI);

                CRad[l] = (RA * MathLib.BesselJ1(rr_l * RA / R) - RB * MathLib.BesselJ1(rr_l * RB / R)) / (rr_l * MathLib.BesselJ0(rr_l) * MathLib.BesselJ0(rr_l));
                if (RC == 0.0)
                    CRad[l] *= MathLib.BesselJ0(rr_l * posR / R);
                else
                    CRad[l] *= 2.0 * MathLib.BesselJ1(rr_l * RC / R) / (rr_l * RC / R);

                sum2[l] = rr_l * rr_l;  // Eigenvalues calculated for Lx=1;
            }

            mInf = 0.0;
            mtemp = 0.0;

            // Converts the axial Fourier number into the radial one by using thickness squared
            // over R squared as the time scale.
            double LzOnR = thickness * thickness / (R * R);

            for (n = 0; n < c_n; ++n)
            {
                testsum = 0.0;
                double testsum2 = 0.0;

                mtemp += c_0;

                // Axial term
                for (l = 0; l < N; ++l) testsum += (cosn2[l] * Math.Exp(-rax2[l] * mtemp));
                // Axial factor 1 + 2 times the sum of (-1)^n exp(-n^2 pi^2 F), the lossless
                // far-face response.
                testsum *= 2.0;
                testsum++;

                // Radial term
                for (l = 0; l < N; ++l) testsum2 += (CRad[l] * Math.Exp(-sum2[l] * mtemp * LzOnR));
                testsum2 *= 2.0 / R;

                // Adds the zero-eigenvalue radial term that a lossless side keeps; the outward
                // branch applies the same RC squared over (RA squared minus RB squared) weight as
                // ComputeEigenvalues.
                if (InwardFlow) testsum2 += (RA * RA - RB * RB) / (R * R);
                else
                {
                    testsum2 *= (RC * RC) / (RA * RA - RB * RB);
                    testsum2 += RC * RC / (R * R);
                }

                double testsum3 = testsum * testsum2;

                array[n] = testsum3;

                // mInf ends as the largest sampled value, which is taken as the plateau.
                if (testsum3 > mInf) mInf = testsum3;
            }

            l = 0;

            // Index of the first sample that reaches half of mInf.
            while (array[l] < mInf / 2.0)
                ++l;

            // Sample l sits at time c_0 times (l+1), so this is the midpoint between samples l-1
            // and l; l = 3 gives 1.75, between 1.5 and 2.0.
            Fourier_Parker = c_0 * (2.0 * l + 1.0) / 2.0;
        }
        

        #endregion

        #region Evaluate the model function

        /// <summary>
        /// One series term, given an index into a coefficient table and the time.
        /// </summary>
        private delegate double EvalFunc(uint i, double t);

        // For axial diffusion
        private double AdaptiveSumCombined(EvalFunc F, double t)
        {
            uint i, j, k;
            double sum = 0.0;
            
            // Grows a k by k block of the flattened table one shell at a time, starting from the 2
            // by 2 corner.
            k = 2;
            for (i = 0; i < k; ++i)
                for (j = 0; j < k; ++j) sum += F(nt * i + j, t);

            ++k;

            for (; k <= nt; ++k)
            {
                double sumk = 0.0;

                // First adds column k-1 for rows 0 to k-2; the loop leaves i at k-1, which the
                // next line relies on to add row k-1 across columns 0 to k-1. For k = 3 the new
                // terms are at nt*0+2, nt*1+2, nt*2+0, nt*2+1 and nt*2+2, five new pairs.
                for (i = 0; i < (k - 1); ++i) sumk += F(nt * i + (k - 1), t);
                for (j = 0; j < k; ++j) sumk += F(nt * i + j, t);

                sum += sumk;

                // Stops when a whole shell is below 1.0E-10 in magnitude, otherwise at k = nt,
                // which covers all nt squared pairs.
                if (Math.Abs(sumk) < 1.0E-10) break;
            }

            return sum;
        }

        // For radial and ax*rad or rad*ax diffusion
        private double AdaptiveSum(EvalFunc F, double t)
        {
            uint i;
            double sum = 0.0, sumk;
            int k;

            k = 2;

            // The first two terms are always included; after that the sum stops at the first
            // single term below 1.0E-10, or after nt terms.
            for (i = 0; i < k; ++i) sum += F(i, t);

            for (i = (uint)k; i < nt; ++i)
            {
                sumk = F(i, t);
                sum += sumk;

                if (Math.Abs(sumk) < 1.0E-10) break;
            }

            return sum;
        }

        // Analytical solution
        private double FuncNoneAx(uint i, double t)
        {
            return CoeffAx[i] * Math.Exp(-RAxial[i] * t);
        }

        private double FuncCombinedNone(uint i, double t)
        {
            return CoeffCombined1[i] * Math.Exp(-CoeffCombined2[i] * t);
        }

        private double FuncNoneRad(uint i, double t)
        {
            return CoeffRad[i] * Math.Exp(-RRadial[i] * t);
        }

        // Numerical solution convolution-integral FuncStep   
        private double FuncCombinedNum_1(uint i, double t)
        {
            double r_ax_rad = CoeffCombined2[i];
            // Closed form of convolving exp(-r t) with a unit square pulse of length
            // pulse_duration once the pulse has ended: the integral of exp(-r s) from t -
            // pulse_duration to t.
            double temp1 = CoeffCombined1[i] * (Math.Exp(-r_ax_rad * (t - pulse_duration)) - Math.Exp(-r_ax_rad * t)) / r_ax_rad;
            return temp1;
        }

        // Numerical solution convolution-integral FuncSquare 
        private double FuncCombinedNum_2(uint i, double t)
        {
            double r_ax_rad = CoeffCombined2[i];
            // The same integral while the pulse is still on, taken from 0 to t.
            double temp1 = CoeffCombined1[i] * (1.0 - Math.Exp(-r_ax_rad * t)) / r_ax_rad;
            return temp1;
        }

        private double FuncNumAx_1(uint i, double t)
        {
            double rAx = RAxial[i];
            double temp1 = CoeffAx[i] * (Math.Exp(-rAx * (t - pulse_duration)) - Math.Exp(-rAx * t)) / rAx;
            return temp1;
        }

        private double FuncNumAx_2(uint i, double t)
        {
            double rAx = RAxial[i];
            double temp1 = CoeffAx[i] * (1.0 - Math.Exp(-rAx * t)) / rAx;
            return temp1;
        }

        private double FuncNumRad_1(uint i, double t)
        {
            double rRad = RRadial[i];
            double temp1 = CoeffRad[i] * (Math.Exp(-rRad * (t - pulse_duration)) - Math.Exp(-rRad * t)) / rRad;
            return temp1;
        }

        private double FuncNumRad_2(uint i, double t)
        {
            double rRad = RRadial[i];
            double temp1 = CoeffRad[i] * (1.0 - Math.Exp(-rRad * t)) / rRad;
            return temp1;
        }

        // For analytical no convolution
        private double EvalNone(double t)
        {
            // Flags for loss numbers below float.Epsilon, where the series gains zero-eigenvalue
            // terms that the tables do not hold.
            bool noaxiallosses = H0 < float.Epsilon && HL < float.Epsilon;
            bool noradiallosses = HR < float.Epsilon;

            // Returns zero before time zero and while the model is not initialised.
            if (!OKModelStatus || t <= 0.0) return 0.0;
            double sum = AdaptiveSumCombined(FuncCombinedNone, t);

            if (noaxiallosses) sum += AdaptiveSum(FuncNoneRad, t); // Eigenvalue=0 when no axial losses

            if (noradiallosses)  // Eigenvalue=0 when no radial losses
            {
                // The lossless radial mode multiplies the axial series by the heated-area
                // fraction: (RA squared minus RB squared) over R squared for inward flow, RC
                // squared over R squared for outward.
                if (InwardFlow)
                    sum += 2.0 * (RA * RA - RB * RB) * AdaptiveSum(FuncNoneAx, t) / (R * R);
                else
                    sum += 2.0 * (RC * RC) * AdaptiveSum(FuncNoneAx, t) / (R * R);
            }

            if (noaxiallosses && noradiallosses)  // Eigenvalue=0 for radial and axial, total coefficient
            {
                // Constant term when both directions are lossless.
                sum += (RA * RA - RB * RB) / (R * R);
            }

            return sum;
        }

        // Numerical convolution integral 
        private double EvalNumerical(double t)
        {
            bool noaxiallosses = H0 < float.Epsilon && HL < float.Epsilon;
            bool noradiallosses = HR < float.Epsilon;

            if (!OKModelStatus || t <= 0.0) return 0.0;

            double sum;

            // After the pulse, the full window of length pulse_duration is integrated; during it,
            // only the part from 0 to t.
            if (t >= pulse_duration)
            {
                sum = AdaptiveSumCombined(FuncCombinedNum_1, t);
                if (noaxiallosses) sum += AdaptiveSum(FuncNumRad_1, t);
                if (noradiallosses) sum += (RA * RA - RB * RB) * AdaptiveSum(FuncNumAx_1, t) / (R * R);
                // The integral of a constant over the window is the window length: pulse_duration
                // here, and t in the branch below.
                if (noaxiallosses && noradiallosses) sum += pulse_duration * (RA * RA - RB * RB) / (R * R);
                // Both branches divide by the pulse length, giving the response to a pulse of unit
                // energy; the sqrt ratio rescales for anisotropy.
                sum *= Math.Sqrt(diff_Thickness / diff_InPlane) / pulse_duration;
            }
            else
            {
                sum = AdaptiveSumCombined(FuncCombinedNum_2, t);
                if (noaxiallosses) sum += AdaptiveSum(FuncNumRad_2, t);
                if (noradiallosses) sum += (RA * RA - RB * RB) * AdaptiveSum(FuncNumAx_2, t) / (R * R);
                if (noaxiallosses && noradiallosses) sum += t * (RA * RA - RB * RB) / (R * R);
                sum *= Math.Sqrt(diff_Thickness / diff_InPlane) / pulse_duration;
            }

            return sum;
        }

        #endregion

        public void SetPulseCorrection(PulseCorrection PC, double x)
        {
            // pulse_duration is positive whenever EvalNumerical is bound, because a non-positive x
            // falls back to no correction; this keeps the division in EvalNumerical finite.
            switch (PC)
            {
                case PulseCorrection.None:
                    Eval = new Del1(EvalNone);
                    pulse_duration = 0.0;
                    break;

                case PulseCorrection.Numerical:
                    if (x <= 0.0)
                    {
                        pulse_duration = 0.0;
                        // Jumps to the None case, which also rebinds Eval.
                        goto case PulseCorrection.None;
                    }
                    pulse_duration = x;
                    Eval = new Del1(EvalNumerical);
                    break;

                // Any other enum value gets no correction.
                default:
                    Eval = new Del1(EvalNone);
                    pulse_duration = 0.0;
                    break;
            }
        }

    }
}
