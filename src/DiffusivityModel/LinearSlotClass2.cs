/*
 * Computes a far-face response for a slab heated through a front slot and read at a point or over
 * a rear strip, as the product of an axial series across thickness Lz and a longitudinal series
 * along half-length Lx. ConfigSample, or the array form of InitModel, sets the geometry. InitModel
 * finds eigenvalues and coefficients once, and Eval converts roots to rates and sums both series
 * at each call. Eval returns zero until an InitModel call has succeeded.
 */
using System;
using WelleTo;

namespace DiffusivityModel
{
    public class LinearSlotClass2
    {
        // Eigenvalues
        private int nt;
        private double[] RAxial;
        private double[] RLongitudinal;
        private double[] CoeffLongi;
        private double[] CoeffAx;
        
        // Sample geometry parameters
        private double Xd;
        /// <summary>
        /// Half the configured length; the sample is treated as symmetric about x = 0.
        /// </summary>
        private double Lx;
        private double Lz;
        private double Xw;
        /// <summary>
        /// Detector width; zero means a point at posX.
        /// </summary>
        private double Xt;
        private double H0;
        private double HLx;
        private double HLz;

        // Diffusivity
        private double diff_Thickness;
        private double diff_InPlane;
        
        // Series sum term
        private double AxialTerm;
        private double LongitudinalTerm;

        // Other computations
        protected double posX;  // position of eval on axial (X)
        /// <summary>
        /// Evaluation depth, set to Lz so that the far face is read.
        /// </summary>
        protected double posZ;  // position of eval on axial (Z)

        public bool OKModelStatus;
        public bool SampleConfigOK;
        public bool Isotropic;  // if true diff(axial=longitudinal); if false diff(axial)=diff_Thickness
        public bool InwardFlow;

        public LinearSlotClass2(int n = 20)
        {
            nt = n;
            RAxial = new double[nt];
            RLongitudinal = new double[nt];
            CoeffLongi = new double[nt];
            CoeffAx = new double[nt];

            // The point detector defaults to x = 0, the centre.
            posX = 0.0;

            OKModelStatus = false;
            SampleConfigOK = false;
            Isotropic = true;
            InwardFlow = true;
        }

        // Configure sample parameters
        public void ConfigSample(double len, double thick, double frontslotpos, double frontslotwidth, double backslotwidth, double AxialDiff = 0.0)
        {
            SampleConfigOK = false;

            // backslotwidth and AxialDiff may be zero; every other input must be positive.
            if ((len <= 0) || (thick <= 0) || (frontslotpos <= 0) || (frontslotwidth <= 0) || (backslotwidth < 0) || (AxialDiff < 0))
                return;
                        
           Lx = len / 2.0;   // We assume sample dimentions are symmetrically oriented respect (0,0) 
           Lz = thick;
           Xd = frontslotpos;
           Xw = frontslotwidth;
           Xt = backslotwidth;

           Isotropic = true;
           // A positive AxialDiff fixes diff_Thickness now, and InitModel then sets only the
           // in-plane value.
           if (AxialDiff > 0.0)
           {
               diff_Thickness = AxialDiff;
               Isotropic = false;
           }

            posZ = Lz;

            SampleConfigOK = true;
        }

        protected void CopySampleConfigTo(LinearSlotClass2 c)
        {
            c.Lx = Lx;
            c.Lz = Lz;
            c.Xd = Xd;
            c.Xw = Xw;
            c.Xt = Xt;
            c.posX = posX;
            c.posZ = posZ;
            c.Isotropic = Isotropic;
            // The axial diffusivity is copied only when it is fixed separately; for isotropic
            // targets InitModel sets it.
            if (!c.Isotropic) c.diff_Thickness = diff_Thickness;

            c.SampleConfigOK = SampleConfigOK;
        }

        // Initialize the diffusivity model
        public void InitModel(double difflongi, double b0, double bLz, double bLx )
        {
            if (SampleConfigOK)  // Only if adequately configured
            {
                if ((difflongi <= 0) || (b0 < 0) || (bLz < 0) || (bLx < 0))
                {
                    OKModelStatus = false;
                    return;
                }

                diff_InPlane = difflongi;
                if (Isotropic) diff_Thickness = difflongi;

                H0 = b0;
                HLz = bLz;
                HLx = bLx;

                OKModelStatus = true;

                ComputeEigenvalues();
            }
        }

        // Initialize the diffusivity model
        public void InitModel(double[] p)
        {
            if (SampleConfigOK)  // Only if adequately configured
            {
                // Ten entries in order: length, thickness, axial and in-plane diffusivity, three
                // loss numbers, slot position, slot width and detector width; only the losses and
                // the detector width may be zero.
                if ((p[0] <= 0) || (p[1] <= 0) || (p[2] <= 0) || (p[3] <= 0) || (p[4] < 0) || (p[5] < 0) || (p[6] < 0) || (p[7] <= 0) || (p[8] <= 0) || (p[9] < 0))
                {
                    OKModelStatus = false;
                    return;
                }

                // The array form sets geometry and both diffusivities directly and leaves
                // Isotropic unchanged.
                Lx = p[0] / 2.0;   // We assume sample dimentions are symmetrically oriented respect (0,0) 
                Lz = p[1];
                posZ = Lz;
                diff_Thickness = p[2];
                diff_InPlane = p[3];
                H0 = p[4];
                HLz = p[5];
                HLx = p[6];
                Xd = p[7];
                Xw = p[8];
                Xt = p[9];

                OKModelStatus = true;

                ComputeEigenvalues();
            }
        }

        // Compute the eigenvalues
        private void ComputeEigenvalues()
        {
            // Finding positive real roots
            // { tan(x) := x/H } for the axial eigenvalues
            EigenvaluesClass ec = new EigenvaluesClass();
            
            ec.FindRootsX33(RAxial, H0, HLz);
            // Longitudinal roots use zero loss at x = 0, matching the symmetry about the centre,
            // and HLx at the ends.
            ec.FindRootsX33(RLongitudinal, 0.0, HLx);

            // Auxiliary variables
            double RAx, RLong;
            for (int i = 0; i < nt; ++i)
            {
                RAx = RAxial[i];
                RLong = RLongitudinal[i];

                CoeffAx[i] = RAx * (RAx * Math.Cos(RAx * posZ / Lz) + H0 * Math.Sin(RAx * posZ / Lz)) / ((RAx * RAx + H0 * H0) * (1.0 + HLz / (RAx * RAx + HLz * HLz)) + H0);
                // For a slot of width Xw centred at Xd, cos(k Xd/Lx) sin(k Xw/(2 Lx))/k is
                // proportional to the integral of cos(k x/Lx) over the slot, scaled by a
                // loss-dependent norm.
                CoeffLongi[i] = ((RLong * RLong + HLx * HLx) / (RLong * RLong + HLx * HLx + HLx)) * (Math.Cos(RLong * Xd / Lx) * Math.Sin(RLong * Xw / (2.0 * Lx))) / RLong;
                // Detector: the point value at posX when Xt is zero, else the mean over width Xt,
                // given by sin(y)/y.
                if (Xt == 0.0) CoeffLongi[i] *= Math.Cos(RLong * posX / Lx); 
                else CoeffLongi[i] *= Math.Sin(RLong * Xt / (2.0 * Lx)) / (RLong * Xt / (2.0 * Lx));
            }
        }

        // Evaluate the model function
        public double Eval(double t)
        {
            if (!OKModelStatus || t <= 0) return 0.0;

            AxialTerm = 0.0; LongitudinalTerm = 0.0;
            for (int i = 0; i < nt; ++i)
            {
                // Root squared times diffusivity times t over length squared gives each exponent,
                // computed afresh at every call.
                AxialTerm += CoeffAx[i] * Math.Exp(-RAxial[i] * RAxial[i] * diff_Thickness * t / (Lz * Lz));
                LongitudinalTerm += CoeffLongi[i] * Math.Exp(-RLongitudinal[i] * RLongitudinal[i] * diff_InPlane * t / (Lx * Lx));
            }
            // Lossless cases add the zero-eigenvalue terms: 1 axially, and the slot fraction Xw/Lx
            // longitudinally.
            AxialTerm *= 2.0;   if (H0 < float.Epsilon && HLz < float.Epsilon) AxialTerm++;
            LongitudinalTerm *= 4.0;   if (HLx < float.Epsilon) LongitudinalTerm += Xw / Lx;
                                 
            // The product scales with sqrt(diff_Thickness / diff_InPlane); equal diffusivities
            // give a factor of one.
            AxialTerm *= Math.Sqrt(diff_Thickness);
            LongitudinalTerm /= Math.Sqrt(diff_InPlane);

            return AxialTerm * LongitudinalTerm;
        }
    }
}
