/*
 * Reads a laser-pulse file and a detector file and fits the pulse with a two-stage exponential
 * shape. It then fits an eigenmode-series conduction model with a loss term to the
 * baseline-corrected detector signal, and writes the diffusivity and fitted curve to a CSV file.
 * clsReadFile parses header fields and two-column data. ExpPulseFitClass produces the pulse-shape
 * parameters that configure CowanClassExp, whose mode sums give a normalised response.
 * CowanClassExpProcess adds the gain, time scaling by thickness squared and finite-difference
 * sensitivities for the estimator. Main must read and fit the pulse first, because its switch-off
 * time and shape feed the detector model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelleTo;
using DiffusivityModel;

namespace SyneRen
{
    /// <summary>
    /// The public fields are filled by the two Read methods. They keep their earlier values when a
    /// file lacks the data header.
    /// </summary>
    class clsReadFile
    {
        public float[] t_Pulse;
        public float[] y_Pulse;
        public float[] t_Detector;
        public float[] y_Detector;

        public float spDiam;
        public float spThick;
        public float spHt;
        public float spTemp;
        /// <summary>
        /// Lines before the data header are split on comma or semicolon into key and value.
        /// Recognised keys are parsed with the invariant culture, and other lines are ignored.
        /// Detector times are shifted by the delay and divided by 1000.
        /// </summary>
        public void ReadDetector(string filename)
        {
            BaseLineCorrection corr = new BaseLineCorrection();
            List<string> lines_All = new List<string>();
            System.IO.StreamReader sr;
            string sLine = "";

            sr = new System.IO.StreamReader(filename);
            string det_header = "##Detector_data";
            int det_data_begin_id;
            char[] ch = new char[] { ',', ';' };
            string[] sstr;
            float delay = 0f;

            // The whole file is held in memory so the header search and the data parse can index
            // lines directly.
            while ((sLine = sr.ReadLine()) != null)
                lines_All.Add(sLine);
            sr.Close();

            det_data_begin_id = FindBeginDataIdx(lines_All, det_header);

            // Without the header, the method returns and the detector arrays and fields keep their
            // earlier values.
            if (det_data_begin_id < 0) return;

            for (int i = 0; i < det_data_begin_id; i++)
            {
                sstr = lines_All[i].Split(ch);

                switch(sstr[0])
                {
                    case "#Diameter/mm":
                        this.spDiam = float.Parse(sstr[1], System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "#Thickness_T/mm":
                        this.spThick = float.Parse(sstr[1], System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "#Half_time/ms":
                        this.spHt = float.Parse(sstr[1], System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "#Sample_temperature/\uFFFDC":
                        this.spTemp = float.Parse(sstr[1], System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "#Delay":
                        delay = float.Parse(sstr[1], System.Globalization.CultureInfo.InvariantCulture);
                        break;
                }
            }
            // Data starts two lines after the header, skipping the header itself and the line that
            // follows it.
            ReadData(lines_All, 1000, det_data_begin_id + 2, delay, out this.t_Detector, out this.y_Detector );
        }

        public void ReadPulse(string filename)
        {
            BaseLineCorrection corr = new BaseLineCorrection();
            List<string> lines_All = new List<string>();
            System.IO.StreamReader sr;

            string sLine = "";

            sr = new System.IO.StreamReader(filename);
            string pulse_header = "##Laser_pulse_data";
            int pulse_data_begin_id;
            char[] ch = new char[] { ',', ';' };
            string[] sstr;
            float delay = 0f; 

            while ((sLine = sr.ReadLine()) != null)
                lines_All.Add(sLine);
            sr.Close();

            pulse_data_begin_id = FindBeginDataIdx(lines_All, pulse_header);

            if (pulse_data_begin_id < 0) return;

            for (int i = 0; i < pulse_data_begin_id; i++)
            {
               
                sstr = lines_All[i].Split(ch);

                switch (sstr[0])
                {
                    case "#Delay":
                        delay = float.Parse(sstr[1], System.Globalization.CultureInfo.InvariantCulture);
                        break;
                }
            }
            // A factor of 1 keeps pulse times in file units, unlike the detector's division by
            // 1000. Main divides the switch-off time by 1000 to bring it onto the detector scale.
            ReadData(lines_All, 1, pulse_data_begin_id + 2, delay, out this.t_Pulse, out this.y_Pulse);
        }
        private void ReadData(List<string> lines, float fac, int shift, float delay, out float[] x, out float[] y)
        {
            int nL = lines.Count - shift - 1;
            x = new float[nL];
            y = new float[nL];
            string[] sstr;
            char[] ch = new char[] { ' ', ',', ';', '\t' };

            for (int i = 0; i < nL; i++)
            {
                sstr = lines[i + shift].Split(ch, System.StringSplitOptions.RemoveEmptyEntries);
                x[i] = (float.Parse(sstr[0], System.Globalization.CultureInfo.InvariantCulture) - delay) / fac;
                y[i] = float.Parse(sstr[1], System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns the index of the first line starting with the pattern, or -1 if none does.
        /// </summary>
        private int FindBeginDataIdx(List<string> lines, string pattern)
        {
            int idx = -1;
            for (int i = 0; i < lines.Count; i++ )
            {
                if (lines[i].StartsWith(pattern))
                {
                    idx = i;
                    break;
                }
            }
            return idx;
        }
    }

    /// <summary>
    /// Models the response as a sum over nt eigenmodes. Each mode has a weight and a decay rate
    /// taken from roots that depend on two loss values.
    /// </summary>
    class CowanClassExp
    {
        /// <summary>
        /// After InitModel, bet holds the squared roots and xi the mode weights. The _adia arrays
        /// hold the same for near-zero losses. p1 and p2 point to whichever weight and rate arrays
        /// Eval and EvalDirac should use.
        /// </summary>
        private double[] bet;
        private double[] bet_adia;
        private double[] xi_adia;
        private double[] xi;
        private double[] p1;
        private double[] p2;
        private ushort nt;
        public CowanClassExp(ushort n)
        {
            nt = n;
            bet = new double[nt];
            xi = new double[nt];

            bet_adia = new double[nt];
            xi_adia = new double[nt];
        }

        private double A;
        private double B;
        private double TS;
        private double C;
        private double M1;
        private double M2;
        private double TS_DL;

        private double expA;
        private double expB;

        /// <summary>
        /// p needs five entries: amplitude, A, B, switch-off time and decay constant C. The
        /// exponentials are cached for Eval.
        /// </summary>
        public void InitModel_Pulse(double[] p)
        {
            M1 = p[0];
            A = p[1];
            B = p[2];
            TS = p[3];
            C = p[4];
            // M2 equals M1·(1 − e^(−Aτ))·e^(−Bτ) at τ = 1 and scales the after-switch-off terms in
            // Eval.
            M2 = M1 * (1 - Math.Exp(-A)) * Math.Exp(-B);
            expA = Math.Exp(-A);
            expB = Math.Exp(-B);
        }

        /// <summary>
        /// Each root b is replaced by b² and gets its weight from the formula below. The arrays are
        /// rewritten in place and p1 and p2 are pointed at them.
        /// </summary>
        public void InitModel(double b0, double bL)
        {
            EigenvaluesClass metho = new EigenvaluesClass();
            metho.FindRootsX33(bet, b0, bL); //already calculate #N of eigenvalue

            double b;
            for (int i = 0; i < nt; i++)
            {
                b = bet[i];
                xi[i] = b * (b * Math.Cos(b) + b0 * Math.Sin(b)) / ((b * b + b0 * b0) * (1 + bL / (b * b + bL * bL)) + b0);
                bet[i] = b * b;
            }
            p1 = xi;
            p2 = bet;
        }

        private double gain;

        /// <summary>
        /// fac converts the switch-off time into model time. The method then sets gain so that the
        /// response with near-zero losses equals 1 at model time 2.0. For example, a raw value of
        /// 0.8 there gives a gain of 1.25. It needs InitModel_Pulse first for TS, and InitModel
        /// before it, because p1 and p2 are restored to xi and bet at the end.
        /// </summary>
        public void UpdatePulseParameters(double fac)
        {
            EigenvaluesClass metho = new EigenvaluesClass();
            TS_DL = TS * fac;

            double b;
            //adiabatic boundary
            double b0 = 0.0001;
            double bL = 0.0001;
            metho.FindRootsX33(bet_adia, b0, bL); 
            for (int i = 0; i < nt; i++)
            {
                b = bet_adia[i];
                xi_adia[i] = b * (b * Math.Cos(b) + b0 * Math.Sin(b)) / ((b * b + b0 * b0) * (1 + bL / (b * b + bL * bL)) + b0);
                bet_adia[i] = b * b;
            }

            //backup
            gain = 1;
            p1 = xi_adia;
            p2 = bet_adia;

            // gain is set to 1 first so Eval returns the unscaled value, and TS_DL must already be
            // set above.
            gain = 1 / Eval(2.0);

            p1 = xi;
            p2 = bet;
        }

        /// <summary>
        /// Response to an instantaneous pulse: twice the sum of weight times e^(−rate·t), with no
        /// pulse shape or gain applied.
        /// </summary>
        public double EvalDirac(double t)
        {
            double val = 0;
            for (byte i = 0; i < nt; i++)
                val = val + p1[i] * Math.Exp(-p2[i] * t);
            return 2 * val;
        }

        //use this for pulse shape correction
        public double Eval(double t)
        {
            // t is in model time. Up to TS_DL each mode adds a term in M1. Afterwards each mode
            // adds closed-form M1 and M2 terms, using the cached exponentials and the decay factor
            // c3. The total is doubled and multiplied by gain.
            double valEvalOut = 0;
            double valEvalIn = 0;
            double c1, c2, c3, d, e, f, g, h;

            if (t <= TS_DL) //during pulse period
            {
                c1 = Math.Exp(-(A + B) * t / TS_DL);
                c2 = Math.Exp(A * t / TS_DL);
                for (int i = 0; i < nt; i++)
                {
                    h = p2[i];
                    g = B - h * TS_DL;
                    f = g + A;
                    valEvalOut = valEvalOut + M1 * p1[i] * TS_DL * (A * Math.Exp(-h * t) + c1 * (g - c2 * f)) / (g * f);
                }
            }
            else //after lamp switch off
            {
                // c3 is 1 at t = TS_DL and falls with rate C per switch-off time.
                c3 = Math.Exp(-C * (t / TS_DL - 1));
                for (int i = 0; i < nt; i++)
                {
                    h = p2[i];
                    
                    g = B - h * TS_DL;
                    f = g + A;
                    c2 = Math.Exp(-h * (t - TS_DL));
                    double firstC = expB * (1 - expA - c2 * (B / g - expA * (A + B) / f)) + A * h * TS_DL * Math.Exp(-h * t) / (g * f);
                    firstC /= h;
                    valEvalOut += M1 * p1[i] * firstC;
                    valEvalIn = valEvalIn + M2 * p1[i] * ((C * (c2 - 1) - h * TS_DL * (c3 - 1)) / (h * (C - h * TS_DL)));
                }
            }
            return gain * 2 * (valEvalOut + valEvalIn);
        }
    }

    /// <summary>
    /// Turns CowanClassExp into an estimator target with three unknowns: gain, diffusivity and a
    /// loss value used on both faces. Sensitivities come from two perturbed copies.
    /// </summary>
    class CowanClassExpProcess : CowanClassExp, INLSProcessable {
        /// <summary>
        /// Rows are gain, diffusivity and loss; columns are current value, minimum and maximum. The
        /// array is handed out by reference, so any writes to column 0 are what ResetModel reads.
        /// </summary>
        private double[,] unknownParameters;
        private double L;
        private double dlsq, dlsq2;
        private double m_inf;
        private double diff;
        private double biot;
        private double d_diff;
        private double d_biot;
        private CowanClassExp C_diff;
        private CowanClassExp C_biot;
       
        public CowanClassExpProcess(ushort n = 10) : base(n) {
            C_diff = new CowanClassExp(n);
            C_biot = new CowanClassExp(n);
            unknownParameters = new double[3, 3];
        }

        public float GetMInf { get { return (float) this.m_inf; } }
        public float GetDiff { get { return (float) this.diff; } }  
        public float GetBiot { get { return (float) this.biot; } }  

        /// <summary>
        /// The base model and both copies get the same pulse shape. p_pulse needs five entries and
        /// p_guess three, and the bounds are fixed here.
        /// </summary>
        public void ConfigProcess(double thick, double[] p_pulse, double[] p_guess) {
            L = thick;
            InitModel_Pulse(p_pulse);

            C_diff.InitModel_Pulse( p_pulse );
            C_biot.InitModel_Pulse( p_pulse );


            unknownParameters[0, 0] = p_guess[0]; // gain
            unknownParameters[0, 1] = 0.00001;
            unknownParameters[0, 2] = 10000;

            unknownParameters[1, 0] = p_guess[1]; // diffusivity
            unknownParameters[1, 1] = 0.000001;
            unknownParameters[1, 2] = 10000;

            unknownParameters[2, 0] = p_guess[2]; // lossconstant
            unknownParameters[2, 1] = 0.0000001;
            unknownParameters[2, 2] = 10000;
        }

        /// <summary>
        /// Time is scaled by diff/L². For example, L = 2 and diff = 0.5 give dlsq 0.125, d_diff
        /// 0.025 and dlsq2 0.13125. Each model is normalised through UpdatePulseParameters with its
        /// own time factor. C_biot shares the base factor, while C_diff uses the perturbed one.
        /// </summary>
        public void ResetModel()
        {
            m_inf = unknownParameters[0, 0];
            diff = unknownParameters[1, 0];
            biot = unknownParameters[2, 0];

            dlsq = diff / (L * L);
            InitModel(biot, biot);
            UpdatePulseParameters(dlsq);
            d_biot = 0.05 * biot;
            C_biot.InitModel(biot + d_biot, biot + d_biot);
            C_biot.UpdatePulseParameters(dlsq);
            
            d_diff = 0.05 * diff;
            dlsq2 = (diff + d_diff) / (L * L);
            C_diff.InitModel(biot, biot);
            C_diff.UpdatePulseParameters(dlsq2);
        }

        /// <summary>
        /// Returns zero for non-positive times and clamps negative model values to zero.
        /// </summary>
        public double ProcessControlOutput(double t)
        {
            double rt;
            if (t <= 0) rt = 0;
            else
            {
                rt = m_inf * Eval(dlsq * t);
                if (rt < 0) rt = 0;
            }
            return rt;
        }

        /// <summary>
        /// p needs four slots: output, then sensitivities to gain, diffusivity and loss, in the
        /// order of the unknown rows. Unlike ProcessControlOutput, this does not clamp t ≤ 0 or
        /// negative values.
        /// </summary>
        public void ProcessData(double t, double[] p)
        {

            double val = Eval(dlsq * t);
            p[0] = m_inf * val;
            p[1] = val;
            // The diffusivity copy is evaluated at its own scaled time, because a change in
            // diffusivity also rescales time.
            p[2] = m_inf * (C_diff.Eval(dlsq2 * t) - val) / this.d_diff;
            p[3] = m_inf * (C_biot.Eval(dlsq * t) - val) / this.d_biot;
           
        }

        public double[,] GetUnknownParametersArray() { return this.unknownParameters; }

        public void TransferStatistics(double[] p, double[] r, double[] rs)
        {
            
        }

        /// <summary>
        /// The count is fixed at three whatever the configuration.
        /// </summary>
        public byte NumberModelParameters {get {return 3;}}

          
        
    }

    class ExpPulseFitClass
    {
        private double[,] p1; //for DoubleExponential
        private double[,] p2; //for ExponentialDecay2
        
        private WelleTo.DoubleExponential C1;
        private WelleTo.ExponentialDecay2 C2;
        private bool _fitOk;

        private float TS;
        public ExpPulseFitClass() {
            C1 = new DoubleExponential();
            C2 = new ExponentialDecay2();
        }

        private double M, A, B, C;


        /// <summary>
        /// p[0] to p[2] seed the rising stage, p[3] seeds the decay stage and p[4] is the
        /// switch-off time. All bounds are ±1,000,000.
        /// </summary>
        public void FitPulse(float[] xdata, float[] ydata, int t0i, int tsi, float[] p)
        {
            p1 = new double[3, 3];
            p2 = new double[1, 3];

            //assign algorithm parameters
            p1[0, 0] = p[0];
            p1[0, 1] = -1000000;
            p1[0, 2] = 1000000;

            p1[1, 0] = p[1];
            p1[1, 1] = -1000000;
            p1[1, 2] = 1000000;

            p1[2, 0] = p[2];
            p1[2, 1] = -1000000;
            p1[2, 2] = 1000000;

            TS = p[4];

            C1.SetParameters(p1);
            C1.Set_TS(TS);

            // The rising stage is fitted only on samples t0i to tsi.
            _fitOk = MathLib.NLLS(xdata, ydata, t0i, tsi, (float)0, C1);

            // The decay stage is anchored at the rising fit's value at TS so the two pieces meet
            // there.
            C2.Set_TS_M(TS, C1.ControlOutput(TS));

            p2[0, 0] = p[3];
            p2[0, 1] = -1000000;
            p2[0, 2] = 1000000;

            C2.SetParameters(p2);

            // The decay stage is fitted from tsi to the last sample.
            _fitOk = MathLib.NLLS(xdata, ydata, tsi, xdata.Length - 1, (float)0, C2);

            //here we have the fit parameters, assign them to the global variables
            M = C1.ParameterArray()[0, 0];
            A = C1.ParameterArray()[1, 0];
            B = C1.ParameterArray()[2, 0];
            C = C2.ParameterArray()[0, 0];
        }

        /// <summary>
        /// Piecewise pulse: zero before 0, the rising fit up to TS, then the decay fit.
        /// </summary>
        public double CurveFit(float t)
        {
            if (t < 0)
                return 0;
            else if (t < TS)
                return C1.ControlOutput(t);
            else
                return C2.ControlOutput(t);
        }

        public double GetM { get { return this.M; } }
        public double GetA { get { return this.A; } }
        public double GetB { get { return this.B; } }
        public double GetC { get { return this.C; } }
    }

    class Program
    {
        static void Main(string[] args)
        {
            clsReadFile reader = new clsReadFile();

            // Check if all arguments exist
            if (!(args.Length == 7))
            {
                // Only exactly seven arguments let the run proceed, and only args[4] to args[6]
                // are read below.
                Console.WriteLine("Manual:");
                Console.WriteLine("7 arguments needed. All are fake, except 5,6 and 7. Rest only exist to work with existing framework.");
                Console.WriteLine("Argument 1: (0 for Kim, 1 for Lee.) It's always Kim!");
                Console.WriteLine("Argument 2: model. It's always Cowan!");
                Console.WriteLine("Argument 3: Pulse correction. It's always Exponential Fit!");
                Console.WriteLine("Argument 4: Baseline correction. It's always linear");
                Console.WriteLine("Argument 5: Directory of pulse csv. Relative");
                Console.WriteLine("Argument 6: Directory of detector csv. Relative");
                Console.WriteLine("Argument 7: Output file. Relative");
                Console.WriteLine("example: SyneRen.exe 0 0 1 1 \"input\\PulseData.csv\" \"input\\DetectorData.csv\" output\\file.csv");
                Console.ReadKey();
                return;
            }
            
            // Read input files
            reader.ReadPulse(args[4]);

            // FIRST SHARP/LARGE INPUT PULSE
            // find the first time the pulse is larger than 0, saved in "zero_In" (index number)
            int zero_in = 0;
            // Horizontal baseline correction comes first so the pulse samples are levelled before
            // fitting.
            BaseLineCorrection m = new BaseLineCorrection();
            m.CorrectBaseLine(reader.t_Pulse, reader.y_Pulse, BLCorrectionType.Horizontal, 0);
            // Finds the first index with a positive time, or the last index if there is none.
            for (int i = 0; i < reader.t_Pulse.Length; i++)
            {
                zero_in = i;
                if (reader.t_Pulse[i] > 0) {
                    break;
                }
            }

            // fit pulse
            // the switch off value and the switch off time
            ExpPulseFitClass fitPulse = new ExpPulseFitClass();
            LampSwitchOffFinder finder = new LampSwitchOffFinder();
            float[] initialValues = new float[5];

            // MaxBeginPosDelta (k)        the DeltaPercentageThreshold of the first point (data is sampled from back to front)
            // SwitchOffSlopeDetection (l) the DeltaPercentageThreshold of all other point (data is sampled from back to front)
            // StartIndexShift (m)         how many points are ignored when the first point is used for comparison
            uint k = 8, l = 3, m1 = 2;

            // initial values of the pulse (m)       
            // (for immusted and melted samples no data on the left plateu, so they are not highly important)
            float fit_pulse_m1 = 100, fit_pulse_ai = 10, fit_pulse_bi = 10, fit_pulse_ci = 50;

            // get the switch off value and the switch off time
            var tsIndex = finder.FindSwitchIndex(reader.y_Pulse, k, l, m1);
            // This is the switch-off time in pulse-file units, not divided by 1000.
            double rDelay = reader.t_Pulse[(int)tsIndex]; // e.g. 28  [ms]

            // set initial values
            initialValues[0] = (float)fit_pulse_m1;
            initialValues[1] = (float)fit_pulse_ai;
            initialValues[2] = (float)fit_pulse_bi;
            initialValues[3] = (float)fit_pulse_ci;
            initialValues[4] = (float)rDelay;        // e.g. 28  [ms]

            // fit the pulse
            fitPulse.FitPulse(reader.t_Pulse, reader.y_Pulse, zero_in, (int)tsIndex, initialValues);


            // INPUT DETECOTOR
            reader.ReadDetector(args[5]);
            float[] HalfTimeI = new float[5];

            int indexID = 0;
            float sp_thick = reader.spThick;

            m = new BaseLineCorrection();

            m.CorrectBaseLine(reader.t_Detector, reader.y_Detector, WelleTo.BLCorrectionType.Linear, 0);
            
            // Slot 0 is used as the half time and slot 1 as the rise that seeds the gain.
            HalfTimeI = WelleTo.MathLib.FindHalfTimeMaxData2(reader.t_Pulse, reader.y_Pulse, reader.t_Detector, reader.y_Detector, 1000, 100);
            double iRise = HalfTimeI[1];

            // Uses the classic half-rise estimate 0.1388·L²/t½: L = 2 and t½ = 0.5 give 1.1104.
            double estD = 0.1388 * sp_thick * sp_thick / HalfTimeI[0];

            double estL = 0.1;

            // The noise level taken from the linear baseline correction is passed to the
            // estimator.
            float std = m.Std;            
            
            int data_count = reader.t_Detector.Length;
            
            // The fit window runs from the first detector sample with positive time to the last
            // sample.
            for (int i = 0; i < data_count; i++)
            {
                indexID = i;
                if (reader.t_Detector[i] > 0)
                    break;
            }

            // Each model in the process uses 50 eigenmodes.
            CowanClassExpProcess p = new CowanClassExpProcess(50);
            DiffusivityEstimation estProcess = new DiffusivityEstimation();

            // All samples are weighted equally.
            float[] w = new float[data_count];
            for (int i = 0; i < data_count; i++)
                w[i] = 1;

            double[] p_pulse = new double[5];
            double[] p_guess = new double[3];

            p_pulse[0] = fitPulse.GetM;
            p_pulse[1] = fitPulse.GetA;
            p_pulse[2] = fitPulse.GetB;
            // Divided by 1000 to match detector times, which ReadData already divided by 1000.
            p_pulse[3] = rDelay / 1000;
            // The decay constant is per ms; the model takes it per switch-off time.
            p_pulse[4] = fitPulse.GetC * rDelay;

            p_guess[0] = iRise;
            p_guess[1] = estD;
            p_guess[2] = estL;

            p.ConfigProcess(sp_thick, p_pulse, p_guess);

            // Fits p to detector samples indexID to data_count − 1.
            estProcess.LSEstimation(reader.t_Detector, reader.y_Detector, w, (uint)indexID, (uint)(data_count - 1), 1, std, p, 100);

            // Write results to output file
            
            // MISSING VALUES (with arbitrary values):
            string dbName = "dummy db name"; // from the database, in use for the property of the sample material
            string matName = "dummy material"; // from the database, in use for the property of the sample material
            
            int idx = 0; // can be whatever
            double TS = 0; // temperature, can be whatever
            double sd = 0; // empty, however it's dependent to the data from detector

            // en-US formatting writes a decimal point whatever the machine's culture.
            System.Globalization.CultureInfo cinfo = new System.Globalization.CultureInfo("en-US");
            // Doubled backslashes in the output path are collapsed to single ones.
            System.IO.StreamWriter sw = System.IO.File.CreateText(args[6].Replace("\\\\", "\\"));

            sw.WriteLine("##General_information");
            sw.WriteLine("#Database," + dbName);
            sw.WriteLine("#Material," + matName);

            sw.WriteLine("##Results");
            sw.WriteLine("#HalfTime/ms," + reader.spHt.ToString(cinfo));
            sw.WriteLine("#Shot number,#Temperature/°C,#Diffusivity/(mm^2/s),#Std_Dev/(mm^2/s),#Uncertainty/%");
            // GetDiff reports the diff field, which only ResetModel sets.
            sw.WriteLine(idx + "," + TS.ToString(cinfo) + "," + p.GetDiff.ToString(cinfo) + "," + sd.ToString(cinfo) + "," + 0);

            sw.WriteLine("");
            sw.WriteLine("##Response_fit");
            sw.WriteLine("#Time/ms,#Pulse/V");

            // Times are multiplied by 1000 to match the ms header, and each value comes from the
            // final fitted model.
            for (int i = 0; i < reader.t_Detector.Length; i++)
            {
                 sw.WriteLine((reader.t_Detector[i] * 1000).ToString(cinfo) + "," + p.ProcessControlOutput(reader.t_Detector[i]).ToString(cinfo));
            }

            sw.Close();
        }
    }
}
