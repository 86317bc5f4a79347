/*
 * Fits a three-layer pulse model with five parameters: a heat-loss coefficient (index 0), three
 * layer diffusivities (1 to 3) and a gain M (4). ConfigSampleBasic stores the thicknesses, heat
 * capacities and interface resistances. ConfigPulseCorrection applies the same pulse handling to
 * this model and its four copies. ConfigProcess turns the diffusivities into conductivities, fills
 * the 13-entry ConfigParam array and chains one delegate per free parameter. ResetModel reloads
 * the current values and gives each copy c2 to c5 one parameter raised by 1%, so ProcessData can
 * return the output followed by finite-difference derivatives.
 */
using System.Collections.Generic;
using System.Linq;

namespace DiffusivityModel
{
    public class ThreeLayerPulseProcess: ThreeLayerClassLP, INLSProcessable
    {
        private bool SetupProcessOK;
        /// <summary>
        /// FL and BL are 0 or 1, from the front and back heat-loss flags. SL is always 0 here. NCP
        /// is the ConfigParam length, 13.
        /// </summary>
        private byte FL, BL, SL, NUP, NumberP, NCP,NMP, NR2;
        private Queue<double> DataQueue;
        private ThreeLayerClassLP c2, c3, c4, c5;
        private EstProcessMethod ProcessMethods;
        private ParameterInfo[] ModelParam;
        private double[,] UnknownParameters;
        private byte[] UnknownParametersIndices;
        private bool SampleConfigOK;
        /// <summary>
        /// ConfigParam layout: 0, 4 and 8 hold the layer conductivities; 1, 5 and 9 the heat
        /// capacities; 2, 6 and 10 the thicknesses; 3 and 7 the interface resistances; 11 and 12
        /// the front and back loss coefficients. CP2 to CP5 are perturbed copies for c2 to c5, and
        /// StdDevConfig uses the same indexing.
        /// </summary>
        private double[] ConfigParam, CP2, CP3, CP4, CP5, StdDev, StdDevConfig, R22, RSS;
        /// <summary>
        /// tShift is subtracted from t in every model evaluation. dH and dC1 to dC3 are the
        /// finite-difference steps set in ResetModel.
        /// </summary>
        private double M, ri, dH, dC1, dC2, dC3, tShift;
        public ThreeLayerPulseProcess(uint n = 15)
            : base(n)
        {
            NumberP = 5;
            DataQueue = new Queue<double>();
            ModelParam = new ParameterInfo[NumberP];
            StdDev = new double[NumberP];
            NCP = 13;        // number of configuration parameters for Thre Layer Flash
            ConfigParam = new double[NCP];
            StdDevConfig = new double[NCP];
            NR2 = 5;        // number of Coefficient of Determinations
            R22 = new double[NR2];
            RSS = new double[NR2];
            CP2 = new double[NCP];
            CP3 = new double[NCP];
            CP4 = new double[NCP];
            CP5 = new double[NCP];
            c2 = new ThreeLayerClassLP(n);
            c3 = new ThreeLayerClassLP(n);
            c4 = new ThreeLayerClassLP(n);
            c5 = new ThreeLayerClassLP(n);
            SampleConfigOK = false;
            SetupProcessOK = false;
            tShift = 0;
            NMP = 0;
        }
        public double[] GetBiot1
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    // Biot number h*L1/k1, computed from the front loss coefficient. Its relative
                    // error is the sum of the two relative errors. The loss term is dropped when
                    // the coefficient is zero, since dividing by it is impossible.
                    v[0] = ConfigParam[11]*L1/ConfigParam[0];
                        if (ConfigParam[11] != 0 )
                            v[1] = v[0] * (StdDevConfig[11] / ConfigParam[11] + StdDevConfig[0] / ConfigParam[0]);
                        else
                            v[1] = v[0] * (StdDevConfig[0] / ConfigParam[0]);
                }
                else
                {
                    v[0] = -10;
                    v[1] = 0;
                }
                return v;
            }
        }
        public double[] GetBiot2
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    // Same as GetBiot1, but for the back coefficient with layer 3's thickness and
                    // conductivity.
                    v[0] = ConfigParam[12] * L3/ ConfigParam[8];
                    if (ConfigParam[12] != 0)
                        v[1] = v[0] * (StdDevConfig[12] / ConfigParam[12] + StdDevConfig[8] / ConfigParam[8]);
                    else
                        v[1] = v[0] * (StdDevConfig[8] / ConfigParam[8]);
                }
                else
                {
                    v[0] = -10;
                    v[1] = 0;
                }
                return v;
            }
        }
        public double[] GetDiffusivityLayer1
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    // Diffusivity is conductivity divided by heat capacity, with the relative
                    // errors added. For example, k = 2 and rc = 4 give 0.5.
                    v[0] = ConfigParam[0] / ConfigParam[1];
                    v[1] = v[0] * (StdDevConfig[0] / ConfigParam[0] + StdDevConfig[1] / ConfigParam[1]);
                }
                else
                {
                    v[0] = -10;
                    v[1] = 0;
                }
                return v;
            }
        }
        public double[] GetDiffusivityLayer2
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    v[0] = ConfigParam[4] / ConfigParam[5];
                    v[1] = v[0] * (StdDevConfig[4] / ConfigParam[4] + StdDevConfig[5] / ConfigParam[5]);
                }
                else
                {
                    v[0] = -10;
                    v[1] = 0;
                }
                return v;
            }
        }
        public double[] GetDiffusivityLayer3
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    v[0] = ConfigParam[8] / ConfigParam[9];
                    v[1] = v[0] * (StdDevConfig[8] / ConfigParam[8] + StdDevConfig[9] / ConfigParam[9]);
                }
                else
                {
                    v[0] = -10;
                    v[1] = 0;
                }
                return v;
            }
        }
        public double[] GetHeatCapacityLayer1
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    v[0] = ConfigParam[1];
                    v[1] = StdDevConfig[1];
                }
                else
                {
                    v[0] = -10;
                    v[1] = 0;
                }
                return v;
            }
        }
        public double[] GetHeatCapacityLayer2
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    v[0] = ConfigParam[5];
                    v[1] = StdDevConfig[5];
                }
                else
                {
                    v[0] = -10;
                    v[1] = 0;
                }
                return v;
            }
        }
        public double[] GetHeatCapacityLayer3{
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    v[0] = ConfigParam[9];
                    v[1] = StdDevConfig[9];
                }
                else
                {
                    v[0] = -10;
                    v[1] = 0;
                }
                return v;
            }
        }
        public double[] GetInterfaceResistance1
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    v[0] = ConfigParam[3];
                    v[1] = StdDevConfig[3];
                }
                else
                {
                    v[0] = -10;
                    v[1] = 0;
                }
                return v;
            }
        }
        public double[] GetInterfaceResistance2
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    v[0] = ConfigParam[7];
                    v[1] = StdDevConfig[7];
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
        /// Reports M, which ResetModel copies from ModelParam[4], together with the gain's standard
        /// deviation.
        /// </summary>
        public double[] GetTInfinite
        {
            get
            {
                double[] v = new double[2];
                if (SetupProcessOK)
                {
                    v[0] = M;
                    v[1] = StdDev[4];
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
            get { return R22[4]; }
        }
        public double GetR2_0_33
        {
            get { return R22[1]; }
        }
        public double GetR2_33_66
        {
            get { return R22[2]; }
        }
        public double GetR2_66_100
        {
            get { return R22[3]; }
        }
        public double GetR2_Duration
        {
            get { return R22[0]; }
        }
        public void ConfigSampleBasic(double pl1, double prc1, double pr1, double pl2, double prc2, double pr2, double pl3, double prc3)
        {
            // Resistances may be zero; every thickness and heat capacity must be positive.
            if ((pl1 <= 0) || (pl2 <= 0) || (pl3 <= 0) || (prc1 <= 0) || (prc2 <= 0) || (prc3 <= 0) || (prc3 <= 0) || (pr1 < 0) || (pr2 < 0))
            {
                SampleConfigOK = false;
            }
            else
            {
                // Each value goes both into ConfigParam and into the matching inherited field. The
                // conductivities (0, 4, 8) and loss coefficients (11, 12) are filled later by
                // ConfigProcess and ResetModel.
                ConfigParam[1] = prc1;
                rc1 = prc1;
                ConfigParam[2] = pl1;
                L1 = pl1;
                ConfigParam[3] = pr1;
                R1 = pr1;
                ConfigParam[5] = prc2;
                rc2 = prc2;
                ConfigParam[6] = pl2;
                L2 = pl2;
                ConfigParam[7] = pr2;
                R2 = pr2;
                ConfigParam[9] = prc3;
                rc3 = prc3;
                ConfigParam[10] = pl3;
                L3 = pl3;
                SampleConfigOK = true;
            }
        }
        public void ConfigPulseCorrection(float[] xp, float[] yp, PulseCorrection pulsecorr)
        {
            WelleTo.WellanorPatentedPulse np;
            double[] p;
            double pw;
            // Every branch updates this model and c2 to c5 alike. The finite differences then
            // compare models that differ only in the perturbed parameter.
            switch (pulsecorr)
            {
                case PulseCorrection.None:
                    tShift = 0;
                    pw = 0;
                    SetPW(pw);
                    c2.SetPW(pw);
                    c3.SetPW(pw);
                    c4.SetPW(pw);
                    c5.SetPW(pw);
                    break;
                case PulseCorrection.Numerical:
                    tShift = 0;
                    pw = 2 * WelleTo.MathLib.ComputeTG(xp, yp) / 1000;
                    SetPW(pw);
                    c2.SetPW(pw);
                    c3.SetPW(pw);
                    c4.SetPW(pw);
                    c5.SetPW(pw);
                    break;
                case PulseCorrection.Exponential:
                    tShift = 0;
                    np = new WelleTo.WellanorPatentedPulse();
                    np.FitPulse(xp, yp);
                    // If the exponential pulse fit fails, control jumps to the Numerical case and
                    // uses the pulse-width correction instead.
                    if (!np.FitOK)
                        goto case PulseCorrection.Numerical;
                    p = np.Parameters();
                    SetPulseExponential(p);
                    c2.SetPulseExponential(p);
                    c3.SetPulseExponential(p);
                    c4.SetPulseExponential(p);
                    c5.SetPulseExponential(p);
                    break;
                case PulseCorrection.CGShift:
                    // Here the pulse width stays 0 and the model time axis is shifted by this
                    // amount through tShift instead.
                    tShift = WelleTo.MathLib.ComputeTG(xp, yp) / 1000;
                    pw = 0;
                    SetPW(pw);
                    c2.SetPW(pw);
                    c3.SetPW(pw);
                    c4.SetPW(pw);
                    c5.SetPW(pw);
                    break;
                default:
                    break;
            }
        }
        public void ConfigProcess(HeatLosses hl, ParameterInfo[] p, float h = 0)
        {
            // p needs five entries: index 0 is the loss coefficient, 1 to 3 the layer
            // diffusivities, and 4 the gain. Some of its entries are written to here, not only
            // read.
            if(SampleConfigOK )
            {
                SetupProcessOK = false;
                UnknownParameters = null;
                ProcessMethods = null;
                FL = hl.HasFlag(HeatLosses.Front) ? (byte)1 : (byte)0;
                BL = hl.HasFlag(HeatLosses.Back) ? (byte)1 : (byte)0;
                SL = 0;
                // With no heat loss selected, the loss coefficient is pinned to 0 and the gain is
                // also forced constant. Both changes are written into the caller's array.
                if (FL == 0 && BL == 0 && SL == 0)
                {
                    p[0].IsConstant = true;
                    p[0].Val = 0;
                    p[4].IsConstant = true;
                }
                // when only one of the three layer parameters is unknown and h > 0, its start value is derived from h
                byte k,k_aux;
                bool b;
                double S, S1, S2, S3, w1, w2, w3;
                // The start value inverts the mean-time relation built from the layer heat
                // capacities S = rc*L and w = L^2/alpha: 6*h*(S1+S2+S3) = w1*(S1+3*S2+3*S3)
                // + w2*(3*S1+S2+3*S3+6*S1*S3/S2) + w3*(3*S1+3*S2+S3) + 6*(R1*S1*(S2+S3)+R2*S3*(S1+S2)).
                if (!p[1].IsConstant && p[2].IsConstant && p[3].IsConstant && h > 0)
                {
                    // Solves the mean-time relation for w1 and stores alpha1 = L1^2 / w1, narrowed
                    // to float.
                    S1 = rc1 * L1;S2 = rc2 * L2;S3 = rc3 * L3;
                    w2 = L2 * L2 / p[2].Val;w3 = L3 * L3 / p[3].Val;
                    S = (6f * h * (S1 + S2 + S3) - w2 * (3 * S1 + S2 + 3 * S3 + 6 * S1 * S3 / S2) - w3 * (3 * S1 + 3 * S2 + S3) - 6 * (R1 * S1 * (S2 + S3) + R2 * S3 * (S1 + S2))) / (S1 + 3 * S2 + 3 * S3);
                    p[1].Val = (float)(L1 * L1 / S);
                }
                if (p[1].IsConstant && !p[2].IsConstant && p[3].IsConstant && h > 0)
                {
                    S1 = rc1 * L1;S2 = rc2 * L2;S3 = rc3 * L3;
                    w1 = L1 * L1 / p[1].Val;w3 = L3 * L3 / p[3].Val;
                    // Same inversion for layer 2. The remainder is divided by that layer's
                    // coefficient, 3*S1 + S2 + 3*S3 + 6*S1*S3/S2.
                    S = (6f * h * (S1 + S2 + S3) - w1 * (S1 + 3 * S2 + 3 * S3) - w3 * (3 * S1 + 3 * S2 + S3) - 6 * (R1 * S1 * (S2 + S3) + R2 * S3 * (S1 + S2))) / (3 * S1 + S2 + 3 * S3 + 6 * S1 * S3 / S2);
                    p[2].Val = (float)(L2 * L2 / S);
                }
                if (p[1].IsConstant && p[2].IsConstant && !p[3].IsConstant && h > 0)
                {
                    S1 = rc1 * L1;S2 = rc2 * L2;S3 = rc3 * L3;
                    w1 = L1 * L1 / p[1].Val;w2 = L2 * L2 / p[2].Val;
                    // Same inversion for layer 3, whose coefficient is 3*S1 + 3*S2 + S3.
                    S = (6f * h * (S1 + S2 + S3) - w1 * (S1 + 3 * S2 + 3 * S3) - w2 * (3 * S1 + S2 + 3 * S3 + 6 * S1 * S3 / S2) - 6 * (R1 * S1 * (S2 + S3) + R2 * S3 * (S1 + S2))) / (3 * S1 + 3 * S2 + S3);
                    p[3].Val = (float)(L3 * L3 / S);
                }
                
                // count the "not constant" parameters
                NUP = 0;
                for (byte j = 0; j < NumberP; j++)
                {
                    ModelParam[j] = p[j];
                    if (!ModelParam[j].IsConstant)
                        NUP++;
                }
                // Checked on the unscaled inputs: the loss coefficient may be zero, and every
                // other parameter must be positive. On failure SetupProcessOK stays false.
                if ((ModelParam[0].Val < 0) || (ModelParam[1].Val <= 0) || (ModelParam[2].Val <= 0) || (ModelParam[3].Val <= 0) || (ModelParam[4].Val <= 0)) return;
                // With every parameter constant the setup below still runs, so the model can be
                // evaluated.
                {
                    NMP = NUP;
                    // A free loss coefficient counts once more when both faces lose heat. FL = BL
                    // = 1 with NUP = 3 gives NMP = 4, while a single face leaves NMP = NUP.
                    if (!ModelParam[0].IsConstant)
                        NMP += (byte)(FL + BL - 1);
                    // scale by RC1,RC2,RC3 into conductivities; the heat loss parameter is scaled by ConfigParam[0]/L1
                    ModelParam[1].Val *= rc1;
                    ModelParam[1].Min *= rc1;
                    ModelParam[1].Max *= rc1;
                    ConfigParam[0] = ModelParam[1].Val;
                    ModelParam[2].Val *= rc2 ;
                    ModelParam[2].Min *= rc2 ;
                    ModelParam[2].Max *= rc2 ;
                    ConfigParam[4] = ModelParam[2].Val;
                    ModelParam[3].Val *= rc3 ;
                    ModelParam[3].Min *= rc3 ;
                    ModelParam[3].Max *= rc3 ;
                    ConfigParam[8] = ModelParam[3].Val;
                    // Must follow the update of ConfigParam[0], because the loss coefficient is
                    // scaled by the new layer-1 conductivity over L1. For example, k1 = 2 and L1 =
                    // 0.5 multiply it by 4.
                    ModelParam[0].Val *= ConfigParam[0] / L1;
                    ModelParam[0].Min *= ConfigParam[0] / L1;
                    ModelParam[0].Max *= ConfigParam[0] / L1;
                    // A face that is not selected gets a zero coefficient.
                    ConfigParam[11] = FL*ModelParam[0].Val;
                    ConfigParam[12] = BL * ModelParam[0].Val;
                    InitModel(ConfigParam);
                    c2.InitModel(ConfigParam);
                    c3.InitModel(ConfigParam);
                    c4.InitModel(ConfigParam);
                    c5.InitModel(ConfigParam);
                    // Rows store the scaled values, so ResetModel reads them back as
                    // conductivities and as the scaled loss coefficient. The forward scan below
                    // maps row k to ModelParam[UnknownParametersIndices[k]].
                    UnknownParameters = new double[NUP,3];
                    UnknownParametersIndices = new byte[NUP];
                    k_aux = 0;
                    for (k = 0; k < NUP; k++)
                    {
                        b = false;
                        while ((!b) && (k_aux < NumberP))
                            if (ModelParam[k_aux].IsConstant)
                                k_aux++;
                            else
                            {
                                UnknownParameters[k, 0] = ModelParam[k_aux].Val;
                                UnknownParameters[k, 1] = ModelParam[k_aux].Min;
                                UnknownParameters[k, 2] = ModelParam[k_aux].Max;
                                UnknownParametersIndices[k] = k_aux;
                                k_aux++;
                                b = true;
                            }
                    }
                    // assign the function pointers to evaluate each model parameter
                    ProcessMethods = new EstProcessMethod(RiseDelWrapper);
                    if (!ModelParam[0].IsConstant)
                        ProcessMethods += new EstProcessMethod(DerConvecDelWrapper);
                    if (!ModelParam[1].IsConstant)
                        ProcessMethods += new EstProcessMethod(DerC1DelWrapper);
                    if (!ModelParam[2].IsConstant)
                        ProcessMethods += new EstProcessMethod(DerC2DelWrapper);
                    if (!ModelParam[3].IsConstant)
                        ProcessMethods += new EstProcessMethod(DerC3DelWrapper);
                    if (!ModelParam[4].IsConstant)
                        ProcessMethods += new EstProcessMethod(DerMaxDelWrapper);
                    SetupProcessOK = true;
                }
            }
        }
        public void TransferStatistics(double[] p, double[] r, double[] rs)
        {
            byte k = 0;
            // p holds one standard deviation per free parameter, in row order. Parameters held
            // constant keep their earlier StdDev.
            for (; k < NUP; k++) StdDev[UnknownParametersIndices[k]] = p[k];
            k = 0;
            for (; k < NR2; k++)
            {
                R22[k] = r[k];
                RSS[k] = rs[k];
            }
            // Moves the standard deviations into ConfigParam indexing so the Biot and diffusivity
            // getters can propagate them. A face without loss gets 0.
            StdDevConfig[0] = StdDev[1];
            StdDevConfig[4] = StdDev[2];
            StdDevConfig[8] = StdDev[3];
            StdDevConfig[11] = FL * StdDev[0];
            StdDevConfig[12] = BL * StdDev[0];
        }
        public void ResetModel()
        {
            double dconvec;
            byte k;
            // Row values are conductivities and the scaled loss coefficient, as ConfigProcess
            // stored them.
            for (k = 0; k < NUP; k++) ModelParam[UnknownParametersIndices[k]].Val = UnknownParameters[k, 0];
            if ((ModelParam[0].Val < 0) || (ModelParam[1].Val <= 0) || (ModelParam[2].Val <= 0) || (ModelParam[3].Val <= 0) || (ModelParam[4].Val <= 0))
            {
                SetupProcessOK = false;
            }
            else
            {

                ConfigParam[0] = ModelParam[1].Val; ConfigParam[4] = ModelParam[2].Val;
                ConfigParam[8] = ModelParam[3].Val; dconvec = ModelParam[0].Val;
                ConfigParam[11] = FL * dconvec; ConfigParam[12] = BL * dconvec;
                InitModel(ConfigParam);
                M = ModelParam[4].Val;
                if (!ModelParam[0].IsConstant)
                {
                    // Each perturbed copy starts from the full ConfigParam and changes one entry,
                    // so only that parameter differs from the base model.
                    for (k = 0; k < NCP; k++) CP2[k] = ConfigParam[k];
                    // A relative 1% step would be zero for a zero coefficient, so an absolute step
                    // is used then. The float literal makes that step about 0.0099999998 rather
                    // than exactly 0.01.
                    dH = (dconvec == 0) ? (double)0.01f : 0.01f * dconvec;
                    CP2[11] = FL * (dconvec + dH); CP2[12] = BL * (dconvec + dH);
                    c2.InitModel(CP2);
                }
                if (!ModelParam[1].IsConstant)
                {
                    for (k = 0; k < NCP; k++) CP3[k] = ConfigParam[k];
                    // Example: k1 = 2.0 gives dC1 of about 0.02, so c3 runs with k1 of about 2.02.
                    dC1 = CP3[0];
                    dC1 *= 0.01f;
                    CP3[0] += dC1;
                    c3.InitModel(CP3);
                }
                if (!ModelParam[2].IsConstant)
                {
                    for (k = 0; k < NCP; k++) CP4[k] = ConfigParam[k];
                    dC2 = CP4[4];
                    dC2 *= 0.01f;
                    CP4[4] += dC2;
                    c4.InitModel(CP4);
                }
                if (!ModelParam[3].IsConstant)
                {
                    for (k = 0; k < NCP; k++) CP5[k] = ConfigParam[k];
                    dC3 = CP5[8];
                    dC3 *= 0.01f;
                    CP5[8] += dC3;
                    c5.InitModel(CP5);
                }
                SetupProcessOK = true;
            }
        }
        public double ProcessControlOutput(double t)
        {
            // Evaluated at t - tShift, which equals t unless the CGShift correction set a shift.
            return M * Eval(t - tShift);
        }
        public void ProcessData(double t, double[] p)
        {
            // Nothing is written when the setup is invalid or p holds fewer than NUP + 1 entries.
            if (!(!SetupProcessOK || p.Length < (NUP + 1)))
            {
                DataQueue.Clear();
                ri = ProcessControlOutput(t);
                ProcessMethods(t);
                for (int i = 0; i < (NUP + 1); i++) p[i] = DataQueue.Dequeue();
            }
        }
        public byte NumberModelParameters
        {
            get { return NMP; }
        }
        public double[,] GetUnknownParametersArray()
        {
            return SetupProcessOK ? UnknownParameters : null;
        }
        private void RiseDelWrapper(double t)
        {
            // enqueue output
            DataQueue.Enqueue(ri);
        }
        /// <summary>
        /// Forward difference of the gain-scaled output between c2, which has the loss coefficient
        /// raised by dH, and this model.
        /// </summary>
        private void DerConvecDelWrapper(double t)
        {
            // enqueue derivative with respect to the convective heat transfer coefficient
            DataQueue.Enqueue((M * c2.Eval(t - tShift) - ri) / dH);
        }
        private void DerC1DelWrapper(double t)
        {
            // enqueue derivative with respect to the first layer conductivity
            DataQueue.Enqueue((M * c3.Eval(t - tShift) - ri) / dC1);
        }
        private void DerC2DelWrapper(double t)
        {
            // enqueue derivative with respect to the second layer conductivity
            DataQueue.Enqueue((M * c4.Eval(t - tShift) - ri) / dC2);
        }
        private void DerC3DelWrapper(double t)
        {
            // enqueue derivative with respect to the third layer conductivity
            DataQueue.Enqueue((M * c5.Eval(t - tShift) - ri) / dC3);
        }
        /// <summary>
        /// ri / M equals Eval(t - tShift), the derivative of M*Eval with respect to M. ResetModel
        /// only accepts a positive M, so this division is defined.
        /// </summary>
        private void DerMaxDelWrapper(double t)
        {
            // enqueue derivative with respect to the maximum value
            DataQueue.Enqueue(ri / M);
        }
        /// <summary>
        /// Function pointer for the model control output and its derivatives
        /// with respect to the model parameters, to be evaluated at t. 
        /// </summary>
        /// <param name="t">Independent variable.</param>
        private delegate void EstProcessMethod(double t);
    }
}
