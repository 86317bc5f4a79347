/*
 * Wraps the two-layer model for a nonlinear least-squares fitter. ConfigSampleBasic sets
 * thicknesses and capacities and must come first, otherwise ConfigProcess returns without doing
 * anything. ConfigPulseCorrection gives this model and four helper models the same pulse shape.
 * ConfigProcess selects the unknown parameters and builds a multicast delegate. ResetModel copies
 * values back from the unknowns array and re-initialises each helper with one unknown raised by a
 * small step. ProcessData then fills an array with the model value followed by forward-difference
 * derivatives. TransferStatistics stores the standard deviations and R² values that the getters
 * report.
 */
using System.Collections.Generic;

namespace DiffusivityModel
{
	public class TwoLayerPulseProcess : TwoLayerClassLP, INLSProcessable
	{
		private delegate void EstProcessMethod(double t);

		private bool SetupProcessOK;

		/// <summary>
		/// FL and BL are 0 or 1; they multiply the single heat-loss value into ConfigParam[7] and
		/// ConfigParam[8].
		/// </summary>
		private byte FL;

		private byte BL;

		private byte SL;

		private byte NUP;

		private byte NumberP;

		private byte NCP;

		private byte NMP;

		private byte NR2;

		private Queue<double> DataQueue;

		/// <summary>
		/// c2..c5 are copies of the model whose configuration differs only in the heat-loss value,
		/// ConfigParam[0], the resistance and ConfigParam[4] respectively.
		/// </summary>
		private TwoLayerClassLP c2;

		private TwoLayerClassLP c3;

		private TwoLayerClassLP c4;

		private TwoLayerClassLP c5;

		private EstProcessMethod ProcessMethods;

		/// <summary>
		/// Index layout: [0] heat loss, [1] layer-1 value, [2] resistance, [3] layer-2 value, [4]
		/// amplitude M.
		/// </summary>
		private ParameterInfo[] ModelParam;

		/// <summary>
		/// There is one row per unknown, holding [value, min, max] in ascending ModelParam index
		/// order.
		/// </summary>
		private double[,] UnknownParameters;

		private byte[] UnknownParametersIndices;

		private bool SampleConfigOK;

		/// <summary>
		/// Slots [1], [2], [5] and [6] come from ConfigSampleBasic; [0], [3], [4], [7] and [8] come
		/// from ConfigProcess and ResetModel.
		/// </summary>
		private double[] ConfigParam;

		private double[] CP2;

		private double[] CP3;

		private double[] CP4;

		private double[] CP5;

		private double[] StdDev;

		private double[] StdDevConfig;

		private double[] R2;

		private double[] RSS;

		private double M;

		/// <summary>
		/// The model value at the current t, computed once so that every derivative wrapper can
		/// subtract it.
		/// </summary>
		private double ri;

		private double dH;

		private double dC1;

		private double dC2;

		private double dR;

		private double tShift;

		public double[] GetBiot1
		{
			get
			{
				double[] array = new double[2];
				if (SetupProcessOK)
				{
					// This reverses the ConfigProcess scaling of ModelParam[0] by
					// ConfigParam[0]/L1. The uncertainty is the Biot number times the summed
					// relative deviations, and the heat-loss term is dropped when the heat loss is
					// zero to avoid dividing by zero. For example, 0.5 × (0.02 + 0.03) = 0.025.
					array[0] = ConfigParam[7] * L1 / ConfigParam[0];
					array[1] = ((ConfigParam[7] != 0.0) ? (array[0] * (StdDevConfig[7] / ConfigParam[7] + StdDevConfig[0] / ConfigParam[0])) : (array[0] * (StdDevConfig[0] / ConfigParam[0])));
				}
				else
				{
					// -10 is the sentinel returned before a successful setup.
					array[0] = -10.0;
					array[1] = 0.0;
				}
				return array;
			}
		}

		public double[] GetBiot2
		{
			get
			{
				double[] array = new double[2];
				if (SetupProcessOK)
				{
					array[0] = ConfigParam[8] * L2 / ConfigParam[4];
					array[1] = ((ConfigParam[8] != 0.0) ? (array[0] * (StdDevConfig[8] / ConfigParam[8] + StdDevConfig[4] / ConfigParam[4])) : (array[0] * (StdDevConfig[4] / ConfigParam[4])));
				}
				else
				{
					array[0] = -10.0;
					array[1] = 0.0;
				}
				return array;
			}
		}

		public double[] GetDiffusivityLayer1
		{
			get
			{
				// The quotient is computed before the setup check and replaced by -10 when setup
				// has not completed.
				double[] obj = new double[2]
				{
					ConfigParam[0] / ConfigParam[1],
					0.0
				};
				if (SetupProcessOK)
				{
					obj[1] = obj[0] * (StdDevConfig[0] / ConfigParam[0] + StdDevConfig[1] / ConfigParam[1]);
				}
				else
				{
					obj[0] = -10.0;
					obj[1] = 0.0;
				}
				return obj;
			}
		}

		public double[] GetDiffusivityLayer2
		{
			get
			{
				double[] obj = new double[2]
				{
					ConfigParam[4] / ConfigParam[5],
					0.0
				};
				if (SetupProcessOK)
				{
					obj[1] = obj[0] * (StdDevConfig[4] / ConfigParam[4] + StdDevConfig[5] / ConfigParam[5]);
				}
				else
				{
					obj[0] = -10.0;
					obj[1] = 0.0;
				}
				return obj;
			}
		}

		public double[] GetInterfaceResistance
		{
			get
			{
				double[] num = new double[2];
				if (SetupProcessOK)
				{
					num[0] = ConfigParam[3];
					num[1] = StdDevConfig[3];
				}
				else
				{
					num[0] = -10.0;
					num[1] = 0.0;
				}
				return num;
			}
		}

		public double[] GetHeatCapacityLayer1
		{
			get
			{
				double[] num = new double[2];
				if (SetupProcessOK)
				{
					num[0] = ConfigParam[1];
					num[1] = StdDevConfig[1];
				}
				else
				{
					num[0] = -10.0;
					num[1] = 0.0;
				}
				return num;
			}
		}

		public double[] GetHeatCapacityLayer2
		{
			get
			{
				double[] num = new double[2];
				if (SetupProcessOK)
				{
					num[0] = ConfigParam[5];
					num[1] = StdDevConfig[5];
				}
				else
				{
					num[0] = -10.0;
					num[1] = 0.0;
				}
				return num;
			}
		}

		public double[] GetTInfinite
		{
			get
			{
				double[] num = new double[2];
				if (SetupProcessOK)
				{
					num[0] = M;
					num[1] = StdDev[4];
				}
				else
				{
					num[0] = -10.0;
					num[1] = 0.0;
				}
				return num;
			}
		}

		public double GetR2 => R2[4];

		public double GetR2_0_33 => R2[1];

		public double GetR2_33_66 => R2[2];

		public double GetR2_66_100 => R2[3];

		public double GetR2_Duration => R2[0];

		public TwoLayerPulseProcess(uint n = 15u)
			: base(n)
		{
			NumberP = 5;
			DataQueue = new Queue<double>();
			ModelParam = new ParameterInfo[NumberP];
			StdDev = new double[NumberP];
			NR2 = 5;
			R2 = new double[NR2];
			RSS = new double[NR2];
			NCP = 9;
			ConfigParam = new double[NCP];
			StdDevConfig = new double[NCP];
			CP2 = new double[NCP];
			CP3 = new double[NCP];
			CP4 = new double[NCP];
			CP5 = new double[NCP];
			c2 = new TwoLayerClassLP(n);
			c3 = new TwoLayerClassLP(n);
			c4 = new TwoLayerClassLP(n);
			c5 = new TwoLayerClassLP(n);
			SampleConfigOK = false;
			SetupProcessOK = false;
			tShift = 0.0;
			NMP = 0;
		}

		public double Diff1_ADT(float adt)
		{
			// Solves 6·adt·(n1+n2) = (L1²/α1)(n1+3n2) + (L2²/α2)(3n1+n2) + 6·R·n1·n2 for α1, where
			// n = rc·L. ConfigProcess uses the same relation.
			double num = (((double)adt - R * rc1 * L1 * rc2 * L2 / (rc1 * L1 + rc2 * L2)) * 6.0 * (rc1 * L1 + rc2 * L2) - L2 * L2 / diff2 * (3.0 * rc1 * L1 + rc2 * L2)) / (rc1 * L1 + 3.0 * rc2 * L2);
			return L1 * L1 / num;
		}

		public double Diff2_ADT(float adt)
		{
			double num = (((double)adt - R * rc1 * L1 * rc2 * L2 / (rc1 * L1 + rc2 * L2)) * 6.0 * (rc1 * L1 + rc2 * L2) - L1 * L1 / diff1 * (rc1 * L1 + 3.0 * rc2 * L2)) / (3.0 * rc1 * L1 + rc2 * L2);
			return L2 * L2 / num;
		}

		public void ConfigSampleBasic(double pl1, double prc1, double pl2, double prc2)
		{
			if (pl1 <= 0.0 || pl2 <= 0.0 || prc1 <= 0.0 || prc2 <= 0.0)
			{
				SampleConfigOK = false;
				return;
			}
			ConfigParam[1] = prc1;
			rc1 = prc1;
			ConfigParam[2] = pl1;
			L1 = pl1;
			ConfigParam[5] = prc2;
			rc2 = prc2;
			ConfigParam[6] = pl2;
			L2 = pl2;
			SampleConfigOK = true;
		}

		public void ConfigPulseCorrection(float[] xp, float[] yp, PulseCorrection pulsecorr)
		{
			double val;
			// Every branch applies the same setting to this model and c2–c5, so the finite
			// differences reflect only the perturbed parameter.
			switch (pulsecorr)
			{
			case PulseCorrection.None:
				val = 0.0;
				tShift = 0.0;
				SetPW(val);
				c2.SetPW(val);
				c3.SetPW(val);
				c4.SetPW(val);
				c5.SetPW(val);
				break;
			case PulseCorrection.Numerical:
				val = 2.0 * WelleTo.MathLib.ComputeTG(xp, yp, false) / 1000.0;
				tShift = 0.0;
				SetPW(val);
				c2.SetPW(val);
				c3.SetPW(val);
				c4.SetPW(val);
				c5.SetPW(val);
				break;
			case PulseCorrection.Exponential:
			{
				WelleTo.WellanorPatentedPulse wellanorPatentedPulse = new WelleTo.WellanorPatentedPulse();
				wellanorPatentedPulse.FitPulse(xp, yp);
				if (wellanorPatentedPulse.FitOK)
				{
					tShift = 0.0;
					double[] p = wellanorPatentedPulse.Parameters();
					SetPulseExponential(p);
					c2.SetPulseExponential(p);
					c3.SetPulseExponential(p);
					c4.SetPulseExponential(p);
					c5.SetPulseExponential(p);
					break;
				}
				// If the exponential fit fails, this falls back to the same width as the Numerical
				// case.
				val = 2.0 * WelleTo.MathLib.ComputeTG(xp, yp, false) / 1000.0;
				tShift = 0.0;
				SetPW(val);
				c2.SetPW(val);
				c3.SetPW(val);
				c4.SetPW(val);
				c5.SetPW(val);
				break;
			}
			case PulseCorrection.CGShift:
				val = 0.0;
				// This branch uses no pulse shape and instead shifts every evaluation time by
				// tShift.
				tShift = WelleTo.MathLib.ComputeTG(xp, yp, false) / 1000.0;
				SetPW(val);
				c2.SetPW(val);
				c3.SetPW(val);
				c4.SetPW(val);
				c5.SetPW(val);
				break;
			}
		}

		public void ConfigProcess(HeatLosses hl, ParameterInfo[] p, float a2 = 0f)
		{
			if (!SampleConfigOK)
			{
				return;
			}
			SetupProcessOK = false;
			UnknownParameters = null;
			ProcessMethods = null;
			FL = (byte)(hl.HasFlag(HeatLosses.Front) ? 1 : 0);
			BL = (byte)(hl.HasFlag(HeatLosses.Back) ? 1 : 0);
			SL = 0;
			// With no losses, the heat loss is fixed at 0. M is also fixed.
			if (FL == 0 && BL == 0 && SL == 0)
			{
				p[0].IsConstant = true;
				p[0].Val = 0.0;
				p[4].IsConstant = true;
			}
			// Solves the relation used in Diff1_ADT for the resistance. With rc1 = rc2 = L1 = L2 =
			// 1, p[1] = p[3] = 1 and a2 = 1, this gives (12 − 4 − 4)/6 ≈ 0.667.
			if (!p[2].IsConstant && p[1].IsConstant && p[3].IsConstant && a2 > 0f)
			{
				double num = rc1 * L1;
				double num2 = rc2 * L2;
				double num3 = L1 * L1 / p[1].Val;
				double num4 = L2 * L2 / p[3].Val;
				p[2].Val = ((a2 * 6f * (num + num2)) - (num3 * (num + 3.0 * num2)) - num4 * (3.0 * num + num2)) / (6.0 * num * num2);
				if (p[2].Val <= 0.0)
				{
					// A non-positive result is replaced by 1.0.
					p[2].Val = 1.0;
				}
			}
			if (!p[1].IsConstant && p[2].IsConstant && p[3].IsConstant && a2 > 0f)
			{
				double num5 = rc1 * L1;
				double num6 = rc2 * L2;
				double num7 = L2 * L2 / p[3].Val;
				double num8 = ((a2 * 6f * (num5 + num6)) - num7 * (3.0 * num5 + num6) - 6.0 * p[2].Val * num5 * num6) / (num5 + 3.0 * num6);
				p[1].Val = L1 * L1 / num8;
			}
			if (!p[3].IsConstant && p[1].IsConstant && p[2].IsConstant && a2 > 0f)
			{
				double num9 = rc1 * L1;
				double num10 = rc2 * L2;
				double num11 = L1 * L1 / p[1].Val;
				double num12 = ((a2 * 6f * (num9 + num10)) - num11 * (num9 + 3.0 * num10) - 6.0 * p[2].Val * num9 * num10) / (3.0 * num9 + num10);
				p[3].Val = L2 * L2 / num12;
			}
			NUP = 0;
			for (byte b = 0; b < NumberP; b = (byte)(b + 1))
			{
				ModelParam[b] = p[b];
				if (!ModelParam[b].IsConstant)
				{
					NUP++;
				}
			}
			// An invalid value returns early with SetupProcessOK still false.
			if (ModelParam[0].Val < 0.0 || ModelParam[1].Val <= 0.0 || ModelParam[2].Val < 0.0 || ModelParam[3].Val <= 0.0 || ModelParam[4].Val <= 0.0)
			{
				return;
			}
			NMP = NUP;
			if (!ModelParam[0].IsConstant)
			{
				// With losses on both faces the count rises by one, and with a single face it is
				// unchanged. For example, NUP = 3 with FL = BL = 1 gives NMP = 4.
				NMP = (byte)(NMP + (FL + BL - 1));
			}
			// Min and Max are scaled along with Val so the bounds stay in the same units.
			ModelParam[1].Val *= rc1;
			ModelParam[1].Min *= rc1;
			ModelParam[1].Max *= rc1;
			ConfigParam[0] = ModelParam[1].Val;
			ConfigParam[3] = ModelParam[2].Val;
			ModelParam[3].Val *= rc2;
			ModelParam[3].Min *= rc2;
			ModelParam[3].Max *= rc2;
			ConfigParam[4] = ModelParam[3].Val;
			ModelParam[0].Val *= ConfigParam[0] / L1;
			ModelParam[0].Min *= ConfigParam[0] / L1;
			ModelParam[0].Max *= ConfigParam[0] / L1;
			ConfigParam[7] = FL * ModelParam[0].Val;
			ConfigParam[8] = BL * ModelParam[0].Val;
			// All five models start from the identical configuration; ResetModel later perturbs
			// the helpers.
			InitModel(ConfigParam);
			c2.InitModel(ConfigParam);
			c3.InitModel(ConfigParam);
			c4.InitModel(ConfigParam);
			c5.InitModel(ConfigParam);
			UnknownParameters = new double[NUP, 3];
			UnknownParametersIndices = new byte[NUP];
			byte b2 = 0;
			for (byte b3 = 0; b3 < NUP; b3 = (byte)(b3 + 1))
			{
				bool flag = false;
				// b2 keeps its position across rows, so unknowns are taken in ascending ModelParam
				// order.
				while (!flag && b2 < NumberP)
				{
					if (!ModelParam[b2].IsConstant)
					{
						UnknownParameters[b3, 0] = ModelParam[b2].Val;
						UnknownParameters[b3, 1] = ModelParam[b2].Min;
						UnknownParameters[b3, 2] = ModelParam[b2].Max;
						UnknownParametersIndices[b3] = b2;
						b2++;
						flag = true;
					}
					else
					{
						b2++;
					}
				}
			}
			// The rise value is queued first, then the derivatives in index order 0..4, matching
			// UnknownParametersIndices. ProcessData therefore returns the model value followed by
			// one derivative per UnknownParameters row.
			ProcessMethods = RiseDelWrapper;
			if (!ModelParam[0].IsConstant)
			{
				ProcessMethods += DerConvecDelWrapper;
			}
			if (!ModelParam[1].IsConstant)
			{
				ProcessMethods += DerC1DelWrapper;
			}
			if (!ModelParam[2].IsConstant)
			{
				ProcessMethods += DerRDelWrapper;
			}
			if (!ModelParam[3].IsConstant)
			{
				ProcessMethods += DerC2DelWrapper;
			}
			if (!ModelParam[4].IsConstant)
			{
				ProcessMethods += DerMaxDelWrapper;
			}
			SetupProcessOK = true;
		}

		public void TransferStatistics(double[] p, double[] r, double[] rs)
		{
			byte b = 0;
			while (b < NUP)
			{
				// p is in unknown-row order; each entry is written back to its ModelParam slot.
				StdDev[UnknownParametersIndices[b]] = p[b];
				b = (byte)(b + 1);
			}
			for (b = 0; b < NR2; b = (byte)(b + 1))
			{
				R2[b] = r[b];
				RSS[b] = rs[b];
			}
			// StdDevConfig mirrors the ConfigParam layout, so the getters can pair values with
			// deviations index for index.
			StdDevConfig[0] = StdDev[1];
			StdDevConfig[3] = StdDev[2];
			StdDevConfig[4] = StdDev[3];
			StdDevConfig[7] = FL * StdDev[0];
			StdDevConfig[8] = BL * StdDev[0];
		}

		public void ResetModel()
		{
			for (byte b = 0; b < NUP; b = (byte)(b + 1))
			{
				// This reads column 0, which the fitter can change through the array returned by
				// GetUnknownParametersArray.
				ModelParam[UnknownParametersIndices[b]].Val = UnknownParameters[b, 0];
			}
			// Invalid values disable ProcessData until a later reset passes this check.
			if (ModelParam[0].Val < 0.0 || ModelParam[1].Val <= 0.0 || ModelParam[2].Val < 0.0 || ModelParam[3].Val <= 0.0 || ModelParam[4].Val <= 0.0)
			{
				SetupProcessOK = false;
				return;
			}
			ConfigParam[0] = ModelParam[1].Val;
			ConfigParam[3] = ModelParam[2].Val;
			ConfigParam[4] = ModelParam[3].Val;
			double num = ModelParam[0].Val;
			ConfigParam[7] = FL * num;
			ConfigParam[8] = BL * num;
			InitModel(ConfigParam);
			M = ModelParam[4].Val;
			if (!ModelParam[0].IsConstant)
			{
				byte b;
				for (b = 0; b < NCP; b = (byte)(b + 1))
				{
					CP2[b] = ConfigParam[b];
				}
				// The step is 1% of h, or an absolute 0.01 when h is zero, which keeps the divisor
				// non-zero. For example, h = 20 gives dH = 0.2.
				dH = ((num == 0.0) ? 0.01f : (0.01f * num));
				CP2[7] = FL * (num + dH);
				CP2[8] = BL * (num + dH);
				c2.InitModel(CP2);
			}
			if (!ModelParam[1].IsConstant)
			{
				byte b;
				for (b = 0; b < NCP; b = (byte)(b + 1))
				{
					CP3[b] = ConfigParam[b];
				}
				double num3 = CP3[0];
				// There is no zero case here because the check above requires this value to be
				// positive.
				dC1 = 0.01f * num3;
				CP3[0] += dC1;
				c3.InitModel(CP3);
			}
			if (!ModelParam[2].IsConstant)
			{
				byte b;
				for (b = 0; b < NCP; b = (byte)(b + 1))
				{
					CP4[b] = ConfigParam[b];
				}
				double num4 = CP4[3];
				dR = ((num4 == 0.0) ? 0.01f : (0.01f * num4));
				CP4[3] += dR;
				c4.InitModel(CP4);
			}
			if (!ModelParam[3].IsConstant)
			{
				byte b;
				for (b = 0; b < NCP; b = (byte)(b + 1))
				{
					CP5[b] = ConfigParam[b];
				}
				double num5 = CP5[4];
				dC2 = 0.01f * num5;
				CP5[4] += dC2;
				c5.InitModel(CP5);
			}
			SetupProcessOK = true;
		}

		public double ProcessControlOutput(double t)
		{
			return M * Eval(t - tShift);
		}

		public void ProcessData(double t, double[] p)
		{
			// p must hold NUP + 1 entries; otherwise it is left untouched.
			if (SetupProcessOK && p.Length >= NUP + 1)
			{
				DataQueue.Clear();
				// ri must be set before the delegates run, since each derivative subtracts it.
				ri = ProcessControlOutput(t);
				ProcessMethods(t);
				for (byte b = 0; b < NUP + 1; b = (byte)(b + 1))
				{
					p[b] = DataQueue.Dequeue();
				}
			}
		}

		private void RiseDelWrapper(double t)
		{
			DataQueue.Enqueue(ri);
		}

		private void DerConvecDelWrapper(double t)
		{
			// Forward difference: (model with h + dH − model) / dH.
			DataQueue.Enqueue((M * c2.Eval(t - tShift) - ri) / dH);
		}

		private void DerC1DelWrapper(double t)
		{
			DataQueue.Enqueue((M * c3.Eval(t - tShift) - ri) / dC1);
		}

		private void DerRDelWrapper(double t)
		{
			DataQueue.Enqueue((M * c4.Eval(t - tShift) - ri) / dR);
		}

		private void DerC2DelWrapper(double t)
		{
			DataQueue.Enqueue((M * c5.Eval(t - tShift) - ri) / dC2);
		}

		private void DerMaxDelWrapper(double t)
		{
			// The output is linear in M, so its derivative is exactly Eval(t − tShift).
			DataQueue.Enqueue(ri / M);
		}

		public byte NumberModelParameters => NMP;

		public double[,] GetUnknownParametersArray()
		{
			// Returns null until ConfigProcess or ResetModel has succeeded.
			if (SetupProcessOK)
			{
				return UnknownParameters;
			}
			return null;
		}
	}
}
