/*
 * Wraps a slot thermal model so a least-squares estimator can fit up to three parameters, which
 * the code treats as diffusivity, loss constant and gain. ConfigProcess decides which parameters
 * are free, builds the bounds table and chains the per-sample steps. ResetModel writes the
 * estimator's current values back into the base model and into two perturbed copies. ProcessData
 * then returns the scaled model output followed by one finite-difference sensitivity per free
 * parameter. ConfigProcess needs the base sample setup done first, and ResetModel must run before
 * ProcessData, because until then the gain M is zero and the copies are uninitialised.
 */
using System;
using System.Collections.Generic;

namespace DiffusivityModel
{
    /// <summary>
    /// ConfigProcess turns each set bit into a 0 or 1 multiplier on the one loss constant, so
    /// Front|Side applies the loss to the front and side faces and zero to the back.
    /// </summary>
    [Flags]
    public enum HeatLosses : byte { Front = 1, Back = 2, Side = 4 };

    public enum PulseCorrection : byte { None = 0, Exponential = 1, Numerical = 2, CGShift = 3, Triangle = 4 };

    #region Heat Model Estimation Infrastructure
    /// <summary>
    /// In both implementations shown, ProcessData writes the model output into slot 0 and the
    /// unknowns' sensitivities into the following slots. Those slots follow the row order of
    /// GetUnknownParametersArray, whose columns are start value, minimum and maximum.
    /// </summary>
    public interface INLSProcessable 
    {
        void ResetModel();
        Double ProcessControlOutput(Double a);
        void ProcessData(Double a, Double[] b);
        Double[,] GetUnknownParametersArray();
        Byte NumberModelParameters { get; }
        void TransferStatistics(Double[] p, Double[] r, Double[] rs);
    }

    /// <summary>
    /// Val is the start value and, after fitting, the result; Min and Max matter only when
    /// IsConstant is false, because only then are they copied into the bounds table.
    /// </summary>
    public struct ParameterInfo
    {
        public bool IsConstant;
        public Double Val;
        public Double Min;
        public Double Max;
    }

    internal delegate Double DelVoidDouble();
    #endregion
 #region LS Process class for slot thermal model
    public class LinearSlotProcess2 : LinearSlotClass2, INLSProcessable
    {
        private bool SetupProcessOK;
        /// <summary>
        /// Face multipliers of 0 or 1, taken from the HeatLosses flags and multiplied into the loss
        /// constant in every InitModel call.
        /// </summary>
        private byte FL;
        private byte BL;
        private byte SL;

        private byte NUP; //number of unknown parameters
        private byte NumberP;
        private byte NR2; //number of statistial indices
        private byte NMP; //number of model parameters

        private Double M; //gain
        /// <summary>
        /// Model output at the current time, computed once per ProcessData and reused by each
        /// difference quotient.
        /// </summary>
        private Double ri;
        /// <summary>
        /// Relative step for the forward differences: 1% of the parameter value.
        /// </summary>
        private Double dfactor;
        private Double ddiff;
        private Double dlossconstant;

        /// <summary>
        /// Collects the values pushed by the delegate chain, in invocation order, so ProcessData
        /// can copy them out in sequence.
        /// </summary>
        private Queue<Double> DataQueue;
        private delegate void EstProcessMethod(Double t);
        private EstProcessMethod ProcessMethods;

        ParameterInfo[] ModelParam; //size NumberP
        double[,] UnknownParameters; //dim NUP x 3
        /// <summary>
        /// Maps each unknown row to its slot in ModelParam.
        /// </summary>
        byte[] UnknownParametersIndices;
        double[] StdDev;

        private double[] R2; //dim NR2
        private double[] RSS;

        LinearSlotClass2 c2; //for heat loss derivative with respect to D
        LinearSlotClass2 c3; //for heat loss derivative with respect to the lossconstant   

        /// <summary>
        /// The same n goes to the base and both copies, so the perturbed models match it in size.
        /// SampleConfigOK starts false, so ConfigProcess does nothing until the base sample setup
        /// sets it.
        /// </summary>
        public LinearSlotProcess2(int n=30) : base(n)
        {
            this.NumberP = 3;
            this.DataQueue = new Queue<Double>();
            this.ModelParam = new ParameterInfo[this.NumberP];
            this.StdDev = new Double[this.NumberP];

            this.NR2 = 5;
            this.R2 = new Double[this.NR2];
            this.RSS = new Double[this.NR2];

            this.SampleConfigOK = false;
            this.SetupProcessOK = false;
            this.NMP = 0;

            this.c2 = new LinearSlotClass2(n); 
            this.c3 = new LinearSlotClass2(n); 
            
            this.dfactor = 0.01; 
        }

        public void ConfigProcess(HeatLosses hl, ParameterInfo[] p)
        {
            if (this.SampleConfigOK)
            {
                this.SetupProcessOK = false;
                this.UnknownParameters = null;
                this.ProcessMethods = null;

                // Each face flag becomes a 0 or 1 multiplier.
                this.FL = hl.HasFlag(HeatLosses.Front) ? (byte)1 : (byte)0;
                this.BL = hl.HasFlag(HeatLosses.Back) ? (byte)1 : (byte)0;
                this.SL = hl.HasFlag(HeatLosses.Side) ? (byte)1 : (byte)0;

                this.NUP = 0;
                for (byte i = 0; i < this.NumberP; i++)
                {
                    this.ModelParam[i] = p[i];
                    if (!this.ModelParam[i].IsConstant) this.NUP++;
        
                }
                // With no loss face enabled, the loss constant cannot affect the model. It is
                // pinned to constant zero and dropped from the unknown count.
                if (this.FL == 0 && this.BL == 0 && this.SL == 0)
                {
                    if (!this.ModelParam[1].IsConstant) this.NUP--;
                    this.ModelParam[1].IsConstant = true;
                    this.ModelParam[1].Val = 0;
                }

                // An early return here leaves SetupProcessOK false and the bounds table null. A
                // zero gain passes this check, but ResetModel later rejects it.
                if (this.ModelParam[0].Val <= 0 || this.ModelParam[1].Val < 0 || this.ModelParam[2].Val < 0) return;

                if (this.NUP == 0) { this.SetupProcessOK = false; }
                else
                {
                    this.NMP = NUP;
                    this.UnknownParameters = new Double[this.NUP, 3];
                    this.UnknownParametersIndices = new byte[this.NUP];

                    // k walks ModelParam and i walks the unknown rows. With only parameter 1
                    // constant, row 0 takes index 0 and row 1 takes index 2.
                    byte k = 0;
                    for (byte i = 0; i < this.NUP; i++)
                    {
                        bool flag = false;
                        while (!flag && k < this.NumberP)
                            if (!this.ModelParam[k].IsConstant)
                            {
                                this.UnknownParameters[i, 0] = this.ModelParam[k].Val;
                                this.UnknownParameters[i, 1] = this.ModelParam[k].Min;
                                this.UnknownParameters[i, 2] = this.ModelParam[k].Max;
                                this.UnknownParametersIndices[i] = k;
                                k++;
                                flag = true;
                            }
                            else k++;
                    }

                    // The copies get the same sample configuration, so the only difference from
                    // the base is the perturbed parameter.
                    this.CopySampleConfigTo(c2);
                    this.CopySampleConfigTo(c3);

                    // The delegate order fixes the queue order: model output first, then
                    // derivatives in parameter order, which matches the unknown rows.
                    this.ProcessMethods = new EstProcessMethod(this.RiseDelWrapper);
                    if (!this.ModelParam[0].IsConstant) this.ProcessMethods += new EstProcessMethod(this.DerDiffDelWrapper);
                    if (!this.ModelParam[1].IsConstant) this.ProcessMethods += new EstProcessMethod(this.DerLossDelWrapper);
                    if (!this.ModelParam[2].IsConstant) this.ProcessMethods += new EstProcessMethod(this.DerMaxDelWrapper);

                    this.SetupProcessOK = true;
                }
            }
        }

        public void ResetModel()
        {
            Double diffusivity, lossconstant;
            // Copies the estimator's current values into their ModelParam slots before validating.
            for (byte j = 0; j < this.NUP; j++)
                this.ModelParam[this.UnknownParametersIndices[j]].Val = this.UnknownParameters[j, 0];
            if (this.ModelParam[0].Val <= 0 || this.ModelParam[1].Val < 0 || this.ModelParam[2].Val <= 0)
                this.SetupProcessOK = false;
            else
            {
                diffusivity = this.ModelParam[0].Val;
                lossconstant = this.ModelParam[1].Val;
                this.M = this.ModelParam[2].Val;

                // The loss constant is scaled by each face multiplier, so disabled faces get zero
                // loss.
                this.InitModel(diffusivity, this.FL * lossconstant, this.BL * lossconstant, this.SL * lossconstant);
               
                if (!this.ModelParam[0].IsConstant)
                {
                    // For example, diffusivity 2 gives ddiff 0.02, and c2 is built with 2.02.
                    this.ddiff = this.dfactor * diffusivity;
                    this.c2.InitModel(diffusivity + ddiff, this.FL * lossconstant, this.BL * lossconstant, this.SL * lossconstant);
                }

                if (!this.ModelParam[1].IsConstant)
                {
                    // A zero loss would make the relative step zero and the quotient divide by
                    // zero, so an absolute step of 0.01 is used instead.
                    this.dlossconstant = (lossconstant == 0) ? this.dfactor : this.dfactor * lossconstant;
                    this.c3.InitModel(diffusivity, this.FL * (lossconstant + dlossconstant), this.BL * (lossconstant + dlossconstant), this.SL * (lossconstant + dlossconstant));
                }
                this.SetupProcessOK = true;
            }
        }

        public Double ProcessControlOutput(Double t)
        {
            return this.M * this.Eval(t);
        }
                
        public void ProcessData(Double t, Double[] p)
        {
            // p must hold the output plus one slot per unknown. If the setup failed, p is left
            // untouched.
            if (this.SetupProcessOK && p.Length >= this.NUP + 1)
            {
                // Empties any leftovers so the NUP+1 values dequeued below are exactly this
                // call's.
                this.DataQueue.Clear();

                this.ri = this.ProcessControlOutput(t);

                this.ProcessMethods(t);

                for (byte j = 0; j < this.NUP + 1; j++)
                    p[j] = this.DataQueue.Dequeue();
            }
        }

        public Byte NumberModelParameters { get { return this.NMP; } }
        
        public Double[,] GetUnknownParametersArray() { return this.SetupProcessOK ? this.UnknownParameters : null; }

        /// <summary>
        /// p arrives in unknown-row order and is mapped back to parameter slots. Constant
        /// parameters keep their previous StdDev. r and rs need at least five entries.
        /// </summary>
        public void TransferStatistics(Double[] p, Double[] r, Double[] rs)
        {
            byte i;
            for (i = 0; i < this.NUP; i++) this.StdDev[this.UnknownParametersIndices[i]] = p[i];
            for (i = 0; i < this.NR2; i++) { this.R2[i] = r[i]; this.RSS[i] = rs[i]; }
        }

        #region Estimation Process Methods
        private void RiseDelWrapper(Double t)
        {
            this.DataQueue.Enqueue(this.ri);
        }

        private void DerDiffDelWrapper(Double t)
        {
            // This is a forward difference: for example, output 1.00, perturbed output 1.01 and
            // ddiff 0.02 give a sensitivity of 0.5.
            this.DataQueue.Enqueue((this.M * this.c2.Eval(t) - this.ri) / this.ddiff);
        }

        private void DerLossDelWrapper(Double t)
        {
            this.DataQueue.Enqueue((this.M * this.c3.Eval(t) - this.ri) / this.dlossconstant);
        }

        /// <summary>
        /// The output is M times Eval, so its derivative with respect to the gain is Eval itself.
        /// </summary>
        private void DerMaxDelWrapper(Double t)
        {
            this.DataQueue.Enqueue(this.Eval(t));
        }
        #endregion
        #region Fit Process Results
        /// <summary>
        /// Each getter returns the value and its standard deviation, or -10 and 0 when the setup is
        /// not valid.
        /// </summary>
        public Double[] GetDiffusivity_InPlane
        {
            get { Double[] ret = new Double[2];
                if (this.SetupProcessOK) { ret[0] = this.ModelParam[0].Val; ret[1] = this.StdDev[0]; }
                else { ret[0] = -10; ret[1] = 0; }
                return ret; }
        }

        public Double[] GetLossConstant
        {
            get { Double[] ret = new Double[2];
                if (this.SetupProcessOK) { ret[0] = this.ModelParam[1].Val; ret[1] = this.StdDev[1]; }
                else { ret[0] = -10; ret[1] = 0; }
                return ret; }
        }

        public Double[] GetGain
        {
            get { Double[] ret = new Double[2];
                if (this.SetupProcessOK) { ret[0] = this.ModelParam[2].Val; ret[1] = this.StdDev[2]; }
                else { ret[0] = -10; ret[1] = 0; }
                return ret; }
        }

        /// <summary>
        /// R2 slot 4 holds the overall value, slots 1 to 3 the thirds, and slot 0 the duration.
        /// </summary>
        public Double GetR2 { get { return this.R2[4]; } }
        public Double GetR2_0_33 { get { return this.R2[1]; } }
        public Double GetR2_33_66 { get { return this.R2[2]; } }
        public Double GetR2_66_100 { get { return this.R2[3]; } }
        public Double GetR2_Duration { get { return this.R2[0]; } }
        #endregion
    }
    #endregion 
}
