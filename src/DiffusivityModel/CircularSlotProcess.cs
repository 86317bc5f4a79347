/*
 * Adapts the circular-slot model for a least-squares fitter through the interface it implements,
 * using three model parameters: diffusivity, loss constant and gain. ConfigProcess, run after
 * ConfigSample, picks the free parameters and packs their values and bounds into
 * UnknownParameters. ResetModel reads that array back and reinitialises this model plus two
 * copies, one with the diffusivity raised and one with the loss raised. ProcessData then returns
 * the model value followed by forward-difference derivatives for each free parameter, which a
 * multicast delegate writes into a queue. TransferStatistics stores the fitter's deviations and
 * fit statistics for the getters.
 */
using System.Collections.Generic;
using WelleTo;

namespace DiffusivityModel
{
    public class CircularSlotProcess : CircularSlotClass, INLSProcessable
    {
        /// <summary>
        /// Gates ProcessData and the getters; ResetModel clears it when parameters fall out of
        /// range.
        /// </summary>
        private bool SetupProcessOK;
        /// <summary>
        /// Each is 0 or 1 and switches the shared loss constant onto the front, back or side.
        /// </summary>
        private byte FL, BL, SL;  // Heat losses

        // Model Parameters
        // 0 diffusivity
        // 1 axial losses
        // 2 gain
        private byte NUP, NumberP = 3;

        // Data queue
        private Queue<double> DataQueue;
        private delegate void EstProcessMethod(double t);
        /// <summary>
        /// Multicast chain; handlers run in the order they were added, so queued values follow
        /// parameter index order, as UnknownParameters does.
        /// </summary>
        private EstProcessMethod ProcessMethods;

        // Model Parameters
        private ParameterInfo[] ModelParam;
        /// <summary>
        /// One row per free parameter: column 0 holds the current value, 1 the lower bound, 2 the
        /// upper bound.
        /// </summary>
        private double[,] UnknownParameters;
        /// <summary>
        /// Maps each row of UnknownParameters back to its index in ModelParam.
        /// </summary>
        private byte[] UnknownParametersIndices;
        private double[] StdDev;
        /// <summary>
        /// Number of fit statistics; the R2 getters read index 0 for duration, 1 to 3 for the
        /// partial ranges and 4 for the whole.
        /// </summary>
        private byte NR2 = 5;
        private double[] R2;
        private double[] RSS;
        private byte NMP;

        // Parameters
        double M, ri;

        // Secondary models
        CircularSlotClass c2, c3;
        /// <summary>
        /// Relative step for forward differences, 1% of the parameter value.
        /// </summary>
        double dfactor;        // Adimensional parameter for derivatives calculations
        double ddiff, dlossconstant; // for derivatives calculations

        // External variables
        private double DiffAx;

        // Methods ------------------------------------------

        public CircularSlotProcess(uint n = 30) : base(n)
        {
            DataQueue = new Queue<double>();

            ModelParam = new ParameterInfo[NumberP];

            StdDev = new double[NumberP];

            R2 = new double[NR2];
            RSS = new double[NR2];

            SampleConfigOK = false;
            SetupProcessOK = false;

            NMP = 0;
            // The secondary models use the same term count, so their series match the main one.
            c2 = new CircularSlotClass(n);
            c3 = new CircularSlotClass(n);

            dfactor = 0.01;
        }

        /// <summary>
        /// p must hold at least three entries, ordered diffusivity, loss, gain; diffax &gt; 0 fixes
        /// a separate axial diffusivity and makes the fit anisotropic.
        /// </summary>
        public void ConfigProcess(HeatLosses hl, ParameterInfo[] p, double diffax = 0.0) // No need for problem definition
        {
            if (SampleConfigOK)  // Must be configured first
            {
                // Reset before validation, so any early return leaves processing disabled until a
                // later call succeeds.
                SetupProcessOK = false;

                UnknownParameters = null;
                ProcessMethods = null;

                FL = (hl.HasFlag(HeatLosses.Front) ? (byte)1 : (byte)0);
                BL = (hl.HasFlag(HeatLosses.Back) ? (byte)1 : (byte)0);
                SL = (hl.HasFlag(HeatLosses.Side) ? (byte)1 : (byte)0);

                if (diffax > 0.0)   // Axial diffusivity Values>0 IS MANDATORY
                {
                    Isotropic = false;
                    DiffAx = diffax;
                }
                else Isotropic = true;

                // Parameters--------------------
                byte j;
                NUP = 0;

                // Initial values and fit boundaries
                for (byte i = 0; i < NumberP; ++i)
                {
                    ModelParam[i] = p[i];
                    if (!ModelParam[i].IsConstant) ++NUP;
                }

                // Test heat losses
                if ((FL == 0) && (BL == 0) && (SL == 0))
                {
                    if (!ModelParam[1].IsConstant) --NUP;
                    ModelParam[1].IsConstant = true;
                    ModelParam[1].Val = 0.0;
                }

                // Test if parameters are reasonable
                if ((ModelParam[0].Val <= 0) || (ModelParam[1].Val < 0) || (ModelParam[2].Val < 0))
                    return;

                // Test if at least a parameter is NOT constant
                if (NUP == 0)
                {
                    SetupProcessOK = false;
                    return;
                }
                NMP = NUP;
                UnknownParameters = new double[NUP, 3];
                UnknownParametersIndices = new byte[NUP];

                // Setup the initial values and fit boundaries
                j = 0;
                // Scans ModelParam in index order, so row i is the i-th free parameter; with
                // diffusivity and gain free, rows 0 and 1 map to indices 0 and 2.
                for (byte i = 0; i < NUP; ++i)
                {
                    bool finding = false;
                    while (!finding && (j < NumberP))
                    {
                        if (!ModelParam[j].IsConstant)
                        {
                            UnknownParameters[i, 0] = ModelParam[j].Val;
                            UnknownParameters[i, 1] = ModelParam[j].Min;
                            UnknownParameters[i, 2] = ModelParam[j].Max;

                            UnknownParametersIndices[i] = j;

                            ++j;
                            finding = true;
                        }
                        else ++j;
                    }
                }

                // Copied after Isotropic is set above, so the secondary models inherit the same
                // isotropy.
                CopySampleConfigTo(c2);
                CopySampleConfigTo(c3);

                // Model fit function for any configuration
                ProcessMethods = RiseDelWrapper;
                if (!ModelParam[0].IsConstant) ProcessMethods += DerDiffDelWrapper;
                if (!ModelParam[1].IsConstant) ProcessMethods += DerLossDelWrapper;
                if (!ModelParam[2].IsConstant) ProcessMethods += DerMaxDelWrapper;

                SetupProcessOK = true;
            }
        }

        /// <summary>
        /// All three models get the same correction, so the finite differences compare like with
        /// like.
        /// </summary>
        public void ConfigPulseCorrection(float[] xp, float[] yp, PulseCorrection pulsecorr)
        {
            switch (pulsecorr)
            {
                case PulseCorrection.None:
                    SetPulseCorrection(PulseCorrection.None, 0.0);
                    c2.SetPulseCorrection(PulseCorrection.None, 0.0);
                    c3.SetPulseCorrection(PulseCorrection.None, 0.0);
                    break;

                case PulseCorrection.Numerical:
                    double tg = MathLib.ComputeTG(xp, yp, false);            // Gauge excitation duration in ms
                    // ComputeTG returns the centroid in milliseconds, half the length of a square
                    // pulse; the models take the length in seconds.
                    SetPulseCorrection(PulseCorrection.Numerical, 2.0 * (tg / 1000.0));
                    c2.SetPulseCorrection(PulseCorrection.Numerical, 2.0 * (tg / 1000.0));
                    c3.SetPulseCorrection(PulseCorrection.Numerical, 2.0 * (tg / 1000.0));
                    break;

                default:
                    goto case PulseCorrection.Numerical;
            }

        }

        /// <summary>
        /// Meant to run after the fitter writes new values into column 0 of the array from
        /// GetUnknownParametersArray, which is this same array object.
        /// </summary>
        public void ResetModel()
        {
            // Update -model- parameters with -unknown- parameters
            for (byte i = 0; i < NUP; ++i) ModelParam[UnknownParametersIndices[i]].Val = UnknownParameters[i, 0];

            // Test if parameters are reasonable
            if ((ModelParam[0].Val <= 0) || (ModelParam[1].Val < 0) || (ModelParam[2].Val <= 0))
            {
                SetupProcessOK = false;
                return;
            }

            double Diff = ModelParam[0].Val;
            double Loss = ModelParam[1].Val;
            M = ModelParam[2].Val;

            if (Isotropic)
            {
                // Side loss is scaled by the radius-to-thickness ratio: with R = 5 and thickness
                // 2, R_L_ = 2.5, so Loss = 0.1 puts 0.25 on the side.
                InitModel(Diff, Diff, FL * Loss, BL * Loss, SL * Loss * R_L_);

                if (!ModelParam[0].IsConstant)
                {
                    // Example: Diff = 2.0E-5 gives ddiff = 2.0E-7, and c2 is built with 2.02E-5.
                    ddiff = dfactor * Diff;
                    c2.InitModel(Diff + ddiff, Diff + ddiff, FL * Loss, BL * Loss, SL * Loss * R_L_);
                }

                if (!ModelParam[1].IsConstant)
                {
                    // At zero loss the step is an absolute dfactor, so DerLossDelWrapper never
                    // divides by zero.
                    dlossconstant = (Loss == 0) ? dfactor : dfactor * Loss;
                    c3.InitModel(Diff, Diff, FL * (Loss + dlossconstant), BL * (Loss + dlossconstant), SL * (Loss + dlossconstant) * R_L_);
                }
            }
            else
            {
                // Anisotropic case: the fitted value is the in-plane diffusivity and DiffAx stays
                // fixed, so c2 perturbs only the radial argument.
                InitModel(DiffAx, Diff, FL * Loss, BL * Loss, SL * Loss * R_L_);

                if (!ModelParam[0].IsConstant)
                {
                    ddiff = dfactor * Diff;
                    c2.InitModel(DiffAx, Diff + ddiff, FL * Loss, BL * Loss, SL * Loss * R_L_);
                }

                if (!ModelParam[1].IsConstant)
                {
                    dlossconstant = (Loss == 0) ? dfactor : dfactor * Loss;
                    c3.InitModel(DiffAx, Diff, FL * (Loss + dlossconstant), BL * (Loss + dlossconstant), SL * (Loss + dlossconstant) * R_L_);
                }
            }

            SetupProcessOK = true;
            return;
        }

        public double ProcessControlOutput(double t)
        {
            return M * Eval(t);
        }

        public void ProcessData(double t, double[] p)
        {
            // Does nothing when setup is invalid or p is too short for the value plus NUP
            // derivatives.
            if (SetupProcessOK && (p.Length >= (NUP + 1)))
            {
                // Cleared so each call dequeues only what this call enqueued.
                DataQueue.Clear();

                // Computed before the chain runs, because the derivative wrappers subtract it.
                ri = ProcessControlOutput(t);

                ProcessMethods(t); // Calls the specific -wrapper- function

                // Dequeue order equals enqueue order: p[0] is the value, followed by derivatives
                // in parameter index order.
                for (byte i = 0; i < (NUP + 1); ++i) p[i] = DataQueue.Dequeue();
            }
        }

        public byte NumberModelParameters { get { return NMP; } }

        // Get Unknow Parameters
        public double[,] GetUnknownParametersArray()
        {
            // Returns the live array rather than a copy; edits made through it are what ResetModel
            // reads.
            return SetupProcessOK ? UnknownParameters : null;
        }

        public void TransferStatistics(double[] p, double[] r, double[] rs)
        {
            byte i = 0;

            // Deviations are stored at the model-parameter index; constant parameters keep their
            // previous entries, which start at zero.
            for (; i < NUP; ++i) StdDev[UnknownParametersIndices[i]] = p[i];
            // r and rs must each hold at least NR2 values.
            for (i = 0; i < NR2; ++i)
            {
                R2[i] = r[i];
                RSS[i] = rs[i];
            }
        }

        // For Data Queue Methods
        private void RiseDelWrapper(double t)
        {
            DataQueue.Enqueue(ri);
        }

        private void DerDiffDelWrapper(double t)
        {
            // Forward difference against the perturbed copy c2, divided by the same step c2 was
            // built with.
            DataQueue.Enqueue((M * c2.Eval(t) - ri) / ddiff);
        }

        private void DerLossDelWrapper(double t)
        {
            // Forward difference against c3, whose losses were raised by dlossconstant.
            DataQueue.Enqueue((M * c3.Eval(t) - ri) / dlossconstant);
        }

        private void DerMaxDelWrapper(double t)
        {
            // The derivative of M times Eval with respect to M is Eval itself.
            DataQueue.Enqueue(Eval(t));
        }

        // Get Parameters
        public double[] GetDiffusivity_InPlane
        {
            get
            {
                double[] diff = new double[2];
                if (SetupProcessOK)
                {
                    diff[0] = ModelParam[0].Val;
                    diff[1] = StdDev[0];
                }
                else
                {
                    // When setup is invalid, -10 with zero deviation is returned instead.
                    diff[0] = -10.0;
                    diff[1] = 0.0;
                }
                return diff;
            }
        }

        public double[] GetLossConstant
        {
            get
            {
                double[] loss = new double[2];
                if (SetupProcessOK)
                {
                    loss[0] = ModelParam[1].Val;
                    loss[1] = StdDev[1];
                }
                else
                {
                    loss[0] = -10.0;
                    loss[1] = 0.0;
                }
                return loss;
            }
        }

        public double[] GetGain
        {
            get
            {
                double[] gain = new double[2];
                if (SetupProcessOK)
                {
                    gain[0] = ModelParam[2].Val;
                    gain[1] = StdDev[2];
                }
                else
                {
                    gain[0] = -10.0;
                    gain[1] = 0.0;
                }
                return gain;
            }
        }

        public double GetR2
        {
            get { return R2[4]; }
        }

        public double GetR2_0_33
        {
            get { return R2[1]; }
        }

        public double GetR2_33_66
        {
            get { return R2[2]; }
        }

        public double GetR2_66_100
        {
            get { return R2[3]; }
        }

        public double GetR2_Duration
        {
            get { return R2[0]; }
        }
    }
}
