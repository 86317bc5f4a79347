/*
 * Supplies values and parameter derivatives of a flash-pulse model to a fitting routine.
 * ConfigProcess picks which of seven parameters are unknown, packs their start values and bounds,
 * and chains one wrapper per unknown onto a multicast delegate. ResetModel must run before
 * ProcessData. It pushes the current estimates into the base model and into four helper models,
 * each carrying one perturbed parameter. ProcessData fills an array with the model value followed
 * by forward-difference derivatives in the order of the unknowns. ConfigPulseCorrection sets the
 * pulse shape or time shift that every evaluation uses.
 */
using System;
using System.Collections.Generic;
using WelleTo;

namespace DiffusivityModel
{

	public class FlashPulseProcess : FlashPulseModel, INLSProcessable
	{
		private delegate void EstProcessMethod(double t);

		private bool SetupProcessOK;
		private double dB, dpF, BLOffset, dradia, buf, ri, M, buf2, dAlpha, dBufFactor, dRatioOrtho, tShift;
		private byte FL, BL, SL, NUP, NumberP, NMP, NR2;
		/// <summary>
		/// Within one ProcessData call, collects the model value and then one derivative per
		/// unknown, in the order the wrappers were added.
		/// </summary>
		private Queue<double> DataQueue;
		/// <summary>
		/// c2 is perturbed in ModelParam[1], c3 in ModelParam[2], c4 in ModelParam[5] and c5 in
		/// ModelParam[6]. The diffusivity derivative instead uses the main model at a stretched
		/// time.
		/// </summary>
		private FlashPulseModel c2, c3, c4, c5;
		private EstProcessMethod ProcessMethods;
		private ParameterInfo[] ModelParam;
		private double[,] UnknownParameters;
		private byte[] UnknownParametersIndices;
		private double[] PulseParamDimless, StdDev, R2, RSS;
		private double A1, A2, TE, DETE, A3, Energy;
		private double _pulseintegral;


		public FlashPulseProcess( byte n = 10) : base(n)
		{
			// Parameter slots as the getters and ResetModel use them: 0 diffusivity, 1 Biot, 2
			// penetration, 3 M (read as GetTInfinite), 4 baseline offset, 5 radiation, 6 in-plane
			// ratio.
			NumberP = 7;
			DataQueue = new Queue<double>();
			ModelParam = new ParameterInfo[NumberP];
			StdDev = new double[NumberP];
			NR2 = 5;
			R2 = new double[NR2];
			RSS = new double[NR2];
			PulseParamDimless = new double[6];

			BLOffset = 0.0;
			dBufFactor = 0.05;
			c2 = new FlashPulseModel(nt);
			c3 = new FlashPulseModel(nt);
			c4 = new FlashPulseModel(nt);
			c5 = new FlashPulseModel(nt);

			_pulseintegral = 0.0;
			tShift = 0.0;

			NMP = 0;
		}

		public double PulseIntegral
		{
			get { return _pulseintegral; }
		}

		/// <summary>
		/// Each getter returns {value, standard deviation}, or {-10, 0} when setup failed.
		/// </summary>
		public double[] GetDiffusivity
		{
			get
			{
				double[] dif = new double[2];
				if (SetupProcessOK)
				{
					dif[0] = ModelParam[0].Val;
					dif[1] = StdDev[0];
				}
				else
				{
					dif[0] = -10.0;
					dif[1] = 0.0;
				}
				return dif;
			}
		}

		public double[] GetBiot
		{
			get
			{
				double[] dif = new double[2];
				if (SetupProcessOK)
				{
					dif[0] = ModelParam[1].Val;
					dif[1] = StdDev[1];
				}
				else
				{
					dif[0] = -10.0;
					dif[1] = 0.0;
				}
				return dif;
			}
		}

		public double[] GetPenetration
		{
			get
			{
				double[] dif = new double[2];
				if (SetupProcessOK)
				{
					dif[0] = ModelParam[2].Val;
					dif[1] = StdDev[2];
				}
				else
				{
					dif[0] = -10.0;
					dif[1] = 0.0;
				}
				return dif;
			}
		}

		public double[] GetRadiation
		{
			get
			{
				double[] dif = new double[2];
				if (SetupProcessOK)
				{
					dif[0] = ModelParam[5].Val;
					dif[1] = StdDev[5];
				}
				else
				{
					dif[0] = -10.0;
					dif[1] = 0.0;
				}
				return dif;
			}
		}

		public double[] GetTInfinite
		{
			get
			{
				double[] dif = new double[2];
				if (SetupProcessOK)
				{
					dif[0] = ModelParam[3].Val;
					dif[1] = StdDev[3];
				}
				else
				{
					dif[0] = -10.0;
					dif[1] = 0.0;
				}
				return dif;
			}
		}

		public double[] GetDiffusivityIP
		{
			get
			{
				double[] dif = new double[2];
				if (SetupProcessOK)
				{
					// In-plane diffusivity is diffusivity times the ratio; relative errors add.
					dif[0] = ModelParam[0].Val * ModelParam[6].Val;
					// Example: 1e-5 ± 1e-7 with a ratio of 2 ± 0.04 gives 2e-5 ± 6e-7.
					dif[1] = dif[0] * (StdDev[0] / ModelParam[0].Val + StdDev[6] / ModelParam[6].Val);
				}
				else
				{
					dif[0] = -10.0;
					dif[1] = 0.0;
				}
				return dif;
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

		/// <summary>
		/// Does nothing unless the sample is configured. The flag, the unknown array and the
		/// delegate are cleared first, so an early return leaves SetupProcessOK false.
		/// </summary>
		public void ConfigProcess(HeatLosses hl, ParameterInfo[] p)
		{
			if (SampleConfigOK)
			{
				byte i;
				bool isBuffer;

				SetupProcessOK = false;
				UnknownParameters = null;
				ProcessMethods = null;

				FL = hl.HasFlag(HeatLosses.Front) ? (byte)1 : (byte)0;
				BL = hl.HasFlag(HeatLosses.Back) ? (byte)1 : (byte)0;
				SL = hl.HasFlag(HeatLosses.Side) ? (byte)1 : (byte)0;
				// With no loss face, ModelParam[1] is forced to a constant 0 and ModelParam[3] is
				// also fixed. This also ensures FL + BL + SL is at least 1 whenever ModelParam[1]
				// is unknown below.
				if (FL == 0 && BL == 0 && SL == 0)
				{
					p[1].IsConstant = true;
					p[1].Val = 0.0;
					p[3].IsConstant = true;
				}

				NUP = 0;
				for (byte j = 0; j < NumberP; j++)
				{
					ModelParam[j] = p[j];
					if (!ModelParam[j].IsConstant)
						NUP++;
				}

				// Check data
				if (ModelParam[0].Val <= 0.0 ||
							ModelParam[1].Val < 0.0 ||
							ModelParam[2].Val < 0.0 ||
							ModelParam[3].Val <= 0.0 ||
							ModelParam[5].Val < 0.0 ||
							ModelParam[6].Val < 0.0)
					return;

				// The value wrapper is always first in the chain, so p[0] in ProcessData is the
				// model output.
				ProcessMethods = RiseDelWrapper;

				if (NUP == 0)
					SetupProcessOK = true;
				else
				{
					NMP = NUP;
					// The loss parameter counts once per active face: with front and back losses,
					// NMP is NUP + 1.
					if (!ModelParam[1].IsConstant)
						NMP = (byte)(NMP + FL + BL + SL - 1);

					if (!(ModelParam[2].IsConstant && ModelParam[2].Val <= Single.Epsilon && ModelParam[5].IsConstant && ModelParam[5].Val <= Single.Epsilon && ModelParam[6].IsConstant && Math.Abs(ModelParam[6].Val - 1.0) <= Single.Epsilon) || InPlane)
						standard = true;

					// Lower bounds
					if (!ModelParam[2].IsConstant && ModelParam[2].Val < 0.1)
						ModelParam[2].Val = 0.1;
					if (!ModelParam[5].IsConstant && ModelParam[5].Val < 0.1)
						ModelParam[5].Val = 0.1;

					// Compute de dimensionless temperature rise for a pulse of unitary energy
					// It is equivalent to compute M for an ideal dirac pulse
					if ((g0 < 1.0 || gL > 0.0) && !InPlane)
					{
						// Builds a model with no losses, zero penetration and radiation, and ratio
						// 1. It steps dimensionless time from 0.2 by 0.01 until the rise stops
						// increasing or 20000 steps pass, and takes the last increasing value as
						// the peak. The start value of M is divided by that peak, so a peak of 0.5
						// doubles it.
						FlashPulseModel pM = new FlashPulseModel(nt);
						CopySampleConfigTo(pM);
						pM.SetupModel(0.0, 0.0, 0.0, 0.0, 1.0, 0.0);

						double maxdim = 0.0, val, bufdim = 0.2;
						uint itM = 0;

						val = pM.RiseDimless(bufdim);
						do
						{
							bufdim = bufdim + 0.01;
							maxdim = val;
							val = pM.RiseDimless(bufdim);
							itM++;
						} while (val > maxdim && itM < 20000);

						ModelParam[3].Val = ModelParam[3].Val / maxdim;
					}

					// Column 0 holds the value, column 1 the minimum and column 2 the maximum.
					// UnknownParametersIndices maps each row back to its ModelParam slot.
					UnknownParameters = new double[NUP, 3];
					UnknownParametersIndices = new byte[NUP];

					i = 0;
					// Rows are filled in ascending slot order, skipping constants. The wrappers
					// below are added in the same order, which keeps each derivative aligned with
					// its row.
					for (byte j = 0; j < NUP; j++)
					{
						isBuffer = false;
						while (!isBuffer && i < NumberP)
							if (!ModelParam[i].IsConstant)
							{
								UnknownParameters[j, 0] = ModelParam[i].Val;
								UnknownParameters[j, 1] = ModelParam[i].Min;
								UnknownParameters[j, 2] = ModelParam[i].Max;
								UnknownParametersIndices[j] = i;
								i++;
								isBuffer = true;
							}
							else
								i++;
					}

					CopySampleConfigTo(c2);
					CopySampleConfigTo(c3);
					CopySampleConfigTo(c4);
					CopySampleConfigTo(c5);

					if (!ModelParam[0].IsConstant)
						ProcessMethods += DerDiffDelWrapper;
					if (!ModelParam[1].IsConstant)
						ProcessMethods += DerBiotDelWrapper;
					if (!ModelParam[2].IsConstant)
						ProcessMethods += DerPenDelWrapper;
					if (!ModelParam[3].IsConstant)
						ProcessMethods += DerMaxDelWrapper;
					if (!ModelParam[4].IsConstant)
						ProcessMethods += OffsetDelWrapper;
					if (!ModelParam[5].IsConstant)
						ProcessMethods += DerRadiaDelWrapper;
					if (!ModelParam[6].IsConstant)
						ProcessMethods += DerOrthoDelWrapper;

					SetupProcessOK = true;

				}

			}
		}

		public void ConfigPulseCorrection(float[] xp, float[] yp, PulseCorrection pulsecorr)
		{
			WellanorPatentedPulse pfit;
			double[] parameters;
			float[] tri = new float[4];
			double tg;


			// The integral is computed for every choice, even when Offset forces no correction.
			_pulseintegral = MathLib.ComputeNumIntegral(xp, yp);

			PulseCorrection pc = pulsecorr;

			if (Offset)   // Force no pulse correction
				pc = PulseCorrection.None;

			switch (pc)
			{
				case PulseCorrection.None:
					A1 = 0.0;
					A2 = 0.0;
					TE = 0.0;
					DETE = 0.0;
					A3 = 0.0;
					Energy = 1.0;
					tShift = 0.0;
					SetPulseCorrection(PulseCorrection.None);
					c2.SetPulseCorrection(PulseCorrection.None);
					c3.SetPulseCorrection(PulseCorrection.None);
					c4.SetPulseCorrection(PulseCorrection.None);
					c5.SetPulseCorrection(PulseCorrection.None);
					break;
				// Example: tri[2] = 2 gives A2 = 3.6 and Energy = 1.8.
				case PulseCorrection.Triangle:
					tri = MathLib.ComputeTriangle(xp, yp);
					A1 = tri[2];
					A2 = A1 + 0.8 * A1;
					TE = tri[2];
					DETE = 0.0;
					A3 = 0.0;
					Energy = A2 / 2.0;
					tShift = 0.0;
					SetPulseCorrection(PulseCorrection.Triangle);
					c2.SetPulseCorrection(PulseCorrection.Triangle);
					c3.SetPulseCorrection(PulseCorrection.Triangle);
					c4.SetPulseCorrection(PulseCorrection.Triangle);
					c5.SetPulseCorrection(PulseCorrection.Triangle);
					break;
				case PulseCorrection.Numerical:
					tg = MathLib.ComputeTG(xp, yp);   // ms
					A1 = 0.0;
					A2 = 0.0;
					// Example: a centroid of 0.5 ms gives TE = 0.001 s.
					TE = 2.0 * tg / 1000.0;       // s, pulse length: twice the centroid of a rectangle
					DETE = 0.0;
					A3 = 0.0;
					Energy = TE;
					tShift = 0.0;
					SetPulseCorrection(PulseCorrection.Numerical);
					c2.SetPulseCorrection(PulseCorrection.Numerical);
					c3.SetPulseCorrection(PulseCorrection.Numerical);
					c4.SetPulseCorrection(PulseCorrection.Numerical);
					c5.SetPulseCorrection(PulseCorrection.Numerical);
					break;
				case PulseCorrection.Exponential:
					pfit = new WellanorPatentedPulse();
					pfit.FitPulse(xp, yp);
					if (!pfit.FitOK)
						goto case PulseCorrection.Triangle;
					parameters = pfit.Parameters();
					A1 = parameters[0];
					A2 = parameters[1];
					TE = parameters[2];
					DETE = parameters[3];
					A3 = parameters[4];
					Energy = parameters[5];
					tShift = 0.0;
					SetPulseCorrection(PulseCorrection.Exponential);
					c2.SetPulseCorrection(PulseCorrection.Exponential);
					c3.SetPulseCorrection(PulseCorrection.Exponential);
					c4.SetPulseCorrection(PulseCorrection.Exponential);
					c5.SetPulseCorrection(PulseCorrection.Exponential);
					break;
				// Keeps the ideal pulse in all models and instead delays every evaluation time by
				// the centroid, converted from ms to s.
				case PulseCorrection.CGShift:
					tg = MathLib.ComputeTG(xp, yp) / 1000.0;   // s   Center of gravity
					A1 = 0.0;
					A2 = 0.0;
					TE = 0.0;
					DETE = 0.0;
					A3 = 0.0;
					Energy = 1.0;
					tShift = tg;
					SetPulseCorrection(PulseCorrection.None);
					c2.SetPulseCorrection(PulseCorrection.None);
					c3.SetPulseCorrection(PulseCorrection.None);
					c4.SetPulseCorrection(PulseCorrection.None);
					c5.SetPulseCorrection(PulseCorrection.None);
					break;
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

		/// <summary>
		/// p holds one standard deviation per unknown row, mapped back through
		/// UnknownParametersIndices. r and rs need at least five entries.
		/// </summary>
		public void TransferStatistics(double[] p, double[] r, double[] rs)
		{
			byte i;
			for (i = 0; i < NUP; i++)
				StdDev[UnknownParametersIndices[i]] = p[i];
			for (i = 0; i < NR2; i++)
			{
				R2[i] = r[i];
				RSS[i] = rs[i];
			}
		}

		/// <summary>
		/// Copies column 0 of the unknowns back into ModelParam, checks the values again and
		/// rebuilds the main and helper models. A rejected set leaves SetupProcessOK false, so
		/// ProcessData then does nothing.
		/// </summary>
		public void ResetModel()
		{
			double bBL, dBuf, dBuf2, dBuf3;

			for (byte j = 0; j < NUP; j++)
				ModelParam[UnknownParametersIndices[j]].Val = UnknownParameters[j, 0];

			// Check data
			if (ModelParam[0].Val <= 0.0 ||
						ModelParam[1].Val < 0.0 ||
						ModelParam[2].Val < 0.0 ||
						ModelParam[3].Val < 0.0 ||
						ModelParam[5].Val < 0.0 ||
						ModelParam[6].Val < 0.0)
			{
				SetupProcessOK = false;
			}
			else
			{
				bBL = ModelParam[1].Val;
				// buf = diffusivity / lsq turns seconds into the time passed to RiseDimless. buf2
				// is 5% larger, so dAlpha is 5% of the diffusivity, for example 5e-7 for 1e-5.
				buf = 1.0 / lsq;
				buf = buf * ModelParam[0].Val;
				buf2 = buf * (1.0 + dBufFactor);
				dAlpha = lsq * (buf2 - buf);
				if (PC != PulseCorrection.None)
				{
					// Pulse times are scaled into dimensionless time at both buf and buf2, and the
					// exponential pulse's rates A1, A2 and A3 (1/s) are divided instead. The
					// second set, passed with true, is stored as the alternate that the
					// diffusivity derivative switches to.
					PulseParamDimless[0] = PC == PulseCorrection.Exponential ? A1 / buf : A1 * buf;
					PulseParamDimless[1] = PC == PulseCorrection.Exponential ? A2 / buf : A2 * buf;
					PulseParamDimless[2] = TE * buf;
					PulseParamDimless[3] = DETE;
					PulseParamDimless[4] = PC == PulseCorrection.Exponential ? A3 / buf : A3 * buf;
					PulseParamDimless[5] = Energy * buf;
					UpdatePulseParameters(PulseParamDimless, false);
					c2.UpdatePulseParameters(PulseParamDimless, false);
					c3.UpdatePulseParameters(PulseParamDimless, false);
					c4.UpdatePulseParameters(PulseParamDimless, false);
					c5.UpdatePulseParameters(PulseParamDimless, false);
					PulseParamDimless[0] = PC == PulseCorrection.Exponential ? A1 / buf2 : A1 * buf2;
					PulseParamDimless[1] = PC == PulseCorrection.Exponential ? A2 / buf2 : A2 * buf2;
					PulseParamDimless[2] = TE * buf2;
					PulseParamDimless[3] = DETE;
					PulseParamDimless[4] = PC == PulseCorrection.Exponential ? A3 / buf2 : A3 * buf2;
					PulseParamDimless[5] = Energy * buf2;
					UpdatePulseParameters(PulseParamDimless, true);
				}

				M = ModelParam[3].Val;
				BLOffset = ModelParam[4].Val;
				// The single loss value is applied only to faces whose flag is 1.
				SetupModel(FL * bBL,
						  BL * bBL,
						  SL * bBL,
						  ModelParam[2].Val,
						  ModelParam[6].Val,
						  ModelParam[5].Val);
				if (!ModelParam[1].IsConstant)
				{
					// Each step is 1% of the current value, or a fixed 0.01 here (0.001 for the
					// others) when the value is zero. The float literals are widened to double, so
					// penetration 0.2 gives dpF of about 0.002 and c3 is built with about 0.202.
					dB = (bBL == 0) ? 0.01f : 0.01f * bBL;
					c2.SetupModel(FL * (bBL + dB),
							   BL * (bBL + dB),
							   SL * (bBL + dB),
							   ModelParam[2].Val,
							   ModelParam[6].Val,
							   ModelParam[5].Val);
				}
				if (!ModelParam[2].IsConstant)
				{
					dBuf = ModelParam[2].Val;
					dpF = (dBuf == 0.0) ? 0.001f : 0.01f * dBuf;
					c3.SetupModel(FL * bBL,
							   BL * bBL,
							   SL * bBL,
							   dBuf + dpF,
							   ModelParam[6].Val,
							   ModelParam[5].Val);
				}
				if (!ModelParam[5].IsConstant)
				{
					dBuf2 = ModelParam[5].Val;
					dradia = (dBuf2 == 0.0) ? 0.001f : 0.01f * dBuf2;
					c4.SetupModel(FL * bBL,
							   BL * bBL,
							   SL * bBL,
							   ModelParam[2].Val,
							   ModelParam[6].Val,
							   dBuf2 + dradia);
				}
				if (!ModelParam[6].IsConstant)
				{
					dBuf3 = ModelParam[6].Val;
					dRatioOrtho = (dBuf3 == 0.0) ? 0.001f : 0.01f * dBuf3;
					c5.SetupModel(FL * bBL,
							   BL * bBL,
							   SL * bBL,
							   ModelParam[2].Val,
							   dBuf3 + dRatioOrtho,
							   ModelParam[5].Val);
				}

				SetupProcessOK = true;
			}
		}

		public double ProcessControlOutput(double t)
		{
			// Example: M = 2, a rise of 0.5 and BLOffset 0.1 give 1.0 + 0.2 = 1.2. The offset is
			// scaled by M, and a negative rise is clamped to 0 first.
			double TT = M * RiseDimless(buf * (t - tShift));
			if (TT < 0.0)
				TT = 0.0;
			return (TT + M * BLOffset);
		}

		public void ProcessData(double t, double[] p)
		{
			// Leaves p unchanged when setup failed or p is shorter than NUP + 1. ri is computed
			// once, before the wrappers run, and all difference quotients share it.
			if (SetupProcessOK)
				if (p.Length >= NUP + 1)
				{
					DataQueue.Clear();
					ri = ProcessControlOutput(t) - M * BLOffset;
					ProcessMethods(t);
					for (byte i = 0; i < NUP + 1; i++)
						p[i] = DataQueue.Dequeue();
				}
		}

		private void RiseDelWrapper(double t)
		{
			DataQueue.Enqueue(ri + M * BLOffset);
		}

		private void DerDiffDelWrapper(double t)
		{
			// pp is switched to pp2 only for this evaluation and set back to pp1 afterwards, so
			// later wrappers see pp1.
			pp = pp2;
			DataQueue.Enqueue((M * RiseDimless(buf2 * (t - tShift)) - ri) / dAlpha);
			pp = pp1;
		}

		private void DerBiotDelWrapper(double t)
		{
			// Forward difference: change in the scaled rise between c2 and the main model, divided
			// by the step c2 was built with.
			DataQueue.Enqueue((M * c2.RiseDimless(buf * (t - tShift)) - ri) / dB);
		}

		private void DerPenDelWrapper(double t)
		{
			DataQueue.Enqueue((M * c3.RiseDimless(buf * (t - tShift)) - ri) / dpF);
		}

		/// <summary>
		/// The output is linear in M, so its derivative is the dimensionless rise plus the offset.
		/// </summary>
		private void DerMaxDelWrapper(double t)
		{
			DataQueue.Enqueue(RiseDimless(buf * (t - tShift)) + BLOffset);
		}

		/// <summary>
		/// The output depends on BLOffset only through M * BLOffset, so the derivative is M.
		/// </summary>
		private void OffsetDelWrapper(double t)
		{
			DataQueue.Enqueue(M);
		}

		private void DerRadiaDelWrapper(double t)
		{
			DataQueue.Enqueue((M * c4.RiseDimless(buf * (t - tShift)) - ri) / dradia);
		}

		private void DerOrthoDelWrapper(double t)
		{
			DataQueue.Enqueue((M * c5.RiseDimless(buf * (t - tShift)) - ri) / dRatioOrtho);
		}


	}
}
