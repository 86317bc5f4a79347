/*
 * Wraps the slot model for a nonlinear least-squares fit of three parameters: in-plane diffusivity
 * (index 0), loss constant (1) and gain M (2). ConfigProcess needs a valid sample configuration
 * first. It records which parameters are free and chains one delegate per free parameter after the
 * one that emits the model output. ResetModel then loads the current values into this model and
 * into two copies, one with the diffusivity raised by 1% and one with the loss constant raised by
 * 1%. ProcessData runs the delegate chain, which fills a queue that is then drained into the
 * caller's array as the output followed by finite-difference derivatives.
 */
using System.Collections.Generic;

namespace DiffusivityModel
{
    public class LinearSlotProcess: LinearSlotClass, INLSProcessable
    {
        private delegate void EstProcessMethod(double t);
        private bool SetupProcessOK;
        /// <summary>
        /// NUP counts the free parameters and NumberP is fixed at 3. NR2 is the number of R2 and
        /// RSS entries, and NMP is the value NumberModelParameters reports.
        /// </summary>
        private byte NUP, NumberP, NR2, NMP;
        /// <summary>
        /// ri holds M*Eval(t) for the current ProcessData call, so every derivative delegate can
        /// reuse it. ddiff and dlossconstant are the finite-difference steps set in ResetModel.
        /// </summary>
        private double M,ri,dfactor,ddiff,dlossconstant;
        private Queue<double> DataQueue;
        private EstProcessMethod ProcessMethods;
        private ParameterInfo[] ModelParam;
        private double[,] UnknownParameters;
        private byte[] UnknownParametersIndices;
        private double[] StdDev, R2, RSS;
        /// <summary>
        /// c2 and c3 are perturbed copies used only for the diffusivity and loss-constant
        /// derivatives.
        /// </summary>
        private LinearSlotClass c2, c3;
        public LinearSlotProcess(float pos=0)
            :base(pos)
        {
            NumberP = 3;
            DataQueue = new Queue<double>();
            ModelParam = new ParameterInfo[NumberP];
            StdDev = new double[NumberP];
            NR2 = 5;        // number of Coefficient of Determinations
            R2 = new double[NR2];
            RSS = new double[NR2];
            SampleConfigOK = false;
            SetupProcessOK = false;
            NMP = 0;
            c2 = new LinearSlotClass(pos);
            c3 = new LinearSlotClass(pos);
            // Relative step of 1%, which ResetModel uses for both finite-difference derivatives.
            dfactor = 0.01;
        }
        
        public void ConfigProcess(ParameterInfo[] p)
        {
           // configure process requires that configure sample to have been executed first
            if (SampleConfigOK)
            {
                SetupProcessOK = false;
                UnknownParameters = null;
                ProcessMethods = null;
                NUP = 0;
                for (byte i = 0; i < NumberP; i++)
                {
                    ModelParam[i] = p[i];
                    if (!ModelParam[i].IsConstant)
                        NUP++;
                }
                // The diffusivity must be positive here, while the loss constant and gain may be
                // zero. On failure SetupProcessOK stays false. ResetModel later demands that all
                // three be positive.
                if ((ModelParam[0].Val <= 0) || (ModelParam[1].Val < 0) || (ModelParam[2].Val < 0)) 
                    return;
                if (NUP == 0)                      // no parameters to adjust
                {                                   // the simulation can go
                    ProcessMethods = new EstProcessMethod(RiseDelWrapper);
                    SetupProcessOK = true;
                }
                else            // save the parameters to be adjusted and search
                {               // the parameter values in order to enable the simulation
                    NMP = NUP;
                    UnknownParameters = new double[NUP, 3];
                    UnknownParametersIndices = new byte[NUP];
                    byte j = 0;
                    // j walks forward past constant entries. Row i of UnknownParameters therefore
                    // holds the value, min and max of the i-th free parameter, and
                    // UnknownParametersIndices maps that row back to its parameter. For example,
                    // IsConstant flags {false, true, false} give NUP = 2 and indices {0, 2}.
                    for (byte i = 0; i < NUP; i++)
                    {
                        bool b = false;
                        while ((!b) && (j < NumberP))
                            if (ModelParam[j].IsConstant)
                                j++;
                            else
                            {
                                UnknownParameters[i,0] = ModelParam[j].Val;
                                UnknownParameters[i, 1] = ModelParam[j].Min;
                                UnknownParameters[i, 2] = ModelParam[j].Max;
                                UnknownParametersIndices[i] = j;
                                j++;
                                b = true;
                            }
                    }
                    // The copies need the geometry, otherwise their InitModel(v1, v2) calls in
                    // ResetModel are refused.
                    CopySampleConfigTo(c2);
                    CopySampleConfigTo(c3);
                    // assign the function pointers to evaluate each model parameter
                    ProcessMethods = new EstProcessMethod(RiseDelWrapper);
                    if (!ModelParam[0].IsConstant)
                        ProcessMethods += new EstProcessMethod(DerDiffDelWrapper);
                    if (!ModelParam[1].IsConstant)
                        ProcessMethods += new EstProcessMethod(DerLossDelWrapper);
                    if (!ModelParam[2].IsConstant)
                        ProcessMethods += new EstProcessMethod(DerMaxDelWrapper);
                    SetupProcessOK = true;
                }

            }
            
        }
        public void ResetModel()
        {
            // UnknownParameters is the same array that GetUnknownParametersArray hands out. Values
            // written into its first column therefore reach the model here.
            for (byte k = 0; k < NUP; k++) 
                ModelParam[UnknownParametersIndices[k]].Val = UnknownParameters[k, 0];

                if ((ModelParam[0].Val <= 0) || (ModelParam[1].Val <= 0) || (ModelParam[2].Val <= 0) )
                {
                SetupProcessOK = false;
                }
                else
                {
                M = ModelParam[2].Val;
                InitModel(ModelParam[0].Val,ModelParam[1].Val);
				if (!ModelParam[0].IsConstant)
				{
                    // Example: diffusivity 2.0 gives ddiff 0.02. c2 then runs at 2.02, and
                    // DerDiffDelWrapper divides the change in output by 0.02.
                    ddiff = dfactor * ModelParam[0].Val;
					c2.InitModel(ModelParam[0].Val+ddiff,ModelParam[1].Val);
					
				}
				if (!ModelParam[1].IsConstant)
				{
					dlossconstant = dfactor * ModelParam[1].Val;
                    c3.InitModel(ModelParam[0].Val, ModelParam[1].Val+ dlossconstant);
				}
                SetupProcessOK = true;
                } 
        }
        public double ProcessControlOutput(double t)
        {
            return M * Eval(t);
        }
        public void ProcessData(double t, double[] p)
        {
            // p must hold at least NUP + 1 entries; otherwise it is left untouched.
            if (!SetupProcessOK || p.Length < (NUP + 1)) return;
            DataQueue.Clear();
            ri = ProcessControlOutput(t);
            // Multicast call: each handler enqueues one value, in the order the handlers were
            // chained, with the output first.
            ProcessMethods(t);
            for (int i = 0; i < (NUP + 1); i++) p[i] = DataQueue.Dequeue();
        }
        public byte NumberModelParameters
        {
            get { return NMP; }
        }
        public double[,] GetUnknownParametersArray()
        {
            if (SetupProcessOK)
                return UnknownParameters;
            else
                return null;
        }
        public void TransferStatistics(double[] p, double[]r, double[]rs)
        {
            byte k = 0;
            // p carries one standard deviation per free parameter, in UnknownParameters row order.
            // r and rs need at least NR2 entries.
            for (; k < NUP; k++) StdDev[UnknownParametersIndices[k]] = p[k];
            k = 0;
            for (; k < NR2; k++)
            {
                R2[k] = r[k];
                RSS[k] = rs[k];
            }
        }
        private void RiseDelWrapper(double t)
        {
            // enqueue output
            DataQueue.Enqueue(ri);
        }
        private void DerDiffDelWrapper(double t)
        {
            // enqueue derivative with respect to the in-plane diffusivity
            DataQueue.Enqueue((M * c2.Eval(t) - ri) / ddiff);
        }
        private void DerLossDelWrapper(double t)
        {
            // enqueue derivative with respect to the loss constant
            DataQueue.Enqueue((M * c3.Eval(t) - ri) / dlossconstant);
        }
        /// <summary>
        /// Needs no perturbed copy because the output is linear in M, so Eval(t) is exactly the
        /// derivative with respect to M.
        /// </summary>
        private void DerMaxDelWrapper(double t)
        {
            // enqueue derivative with respect to the maximum value
            DataQueue.Enqueue(Eval(t));
        }
        /// <summary>
        /// Returns {value, standard deviation}, or {-10, 0} while the setup is not valid.
        /// GetLossConstant and GetGain use the same layout.
        /// </summary>
        public double[] GetDiffusivity_InPlane
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    v[0] = ModelParam[0].Val;
                    v[1] = StdDev[0];
                }
                else
                {
                    v[0] = -10;
                    v[1] = 0;
                }
                return v;
            }
        }
        public double[] GetLossConstant
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    v[0] = ModelParam[1].Val;
                    v[1] = StdDev[1];
                }
                else
                {
                    v[0] = -10;
                    v[1] = 0;
                }
                return v;
            }
        }
        public double[] GetGain
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    v[0] = ModelParam[2].Val;
                    v[1] = StdDev[2];
                }
                else
                {
                    v[0] = -10;
                    v[1] = 0;
                }
                return v;
            }
        }
        /// <summary>
        /// Slot 4 holds the overall value, slot 0 the duration value, and slots 1 to 3 the ranges
        /// named by the getters.
        /// </summary>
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
