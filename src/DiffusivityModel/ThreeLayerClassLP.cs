/*
 * Computes the temperature response of a three-layer slab to a heat pulse, working in the Laplace
 * domain and converting the result back to time. InitModel loads the layer properties, and SetPW
 * or SetPulseExponential choose the pulse shape through the PulseFunc delegate. LaplaceFunc
 * multiplies one 2×2 matrix per layer together with the two contact resistances. Eval scales the
 * base class's Stehfest_InverseTransform of that overridden function. The field pl carries the
 * current Laplace variable from LaplaceFunc to whichever pulse function is selected.
 */
using System;

namespace DiffusivityModel
{
	public class ThreeLayerClassLP : WelleTo.LaplaceBaseClass
	{
		private double a1;

		private double a2;

		private double a3;

		private double b1;

		private double b2;

		private double b3;

		private double c1;

		private double c2;

		private double c3;

		private double d1;

		private double d2;

		private double d3;

		private double buf1;

		private double buf2;

		private double buf3;

		private double pl;

		protected double diff1;

		protected double cond1;

		protected double rc1;

		protected double diff2;

		protected double cond2;

		protected double rc2;

		protected double diff3;

		protected double cond3;

		protected double rc3;

		protected double h0;

		protected double hL;

		protected double R1;

		protected double R2;

		protected double L1;

		protected double L2;

		protected double L3;

		protected double Q;

		public bool OKModelStatus;

		private double A1;

		private double A2;

		private double TE;

		private double DETE;

		private double A3;

		private double Energy;

		private double output;

		private double A;

		private double B;

		private double C;

		private double D;

		private double AA;

		private double BB;

		private double CC;

		private double DD;

		private DelVoidDouble PulseFunc;

		public ThreeLayerClassLP(uint n = 15u)
			: base(n)
		{
			SetPW(0.0);
			OKModelStatus = false;
		}

		public void InitModel(double[] p)
		{
			// p needs at least 13 entries. Conductivities, capacities and thicknesses must be
			// positive, while R1, R2, h0 and hL may be zero. On rejection the old field values
			// stay in place, but the status flag makes Eval return 0.
			if (p[0] <= 0.0 || p[1] <= 0.0 || p[2] <= 0.0 || p[3] < 0.0 || p[4] <= 0.0 || p[5] <= 0.0 || p[6] <= 0.0 || p[7] < 0.0 || p[8] <= 0.0 || p[9] <= 0.0 || p[10] <= 0.0 || p[11] < 0.0 || p[12] < 0.0)
			{
				OKModelStatus = false;
				return;
			}
			cond1 = p[0];
			rc1 = p[1];
			diff1 = cond1 / rc1;
			L1 = p[2];
			R1 = p[3];
			cond2 = p[4];
			rc2 = p[5];
			diff2 = cond2 / rc2;
			L2 = p[6];
			R2 = p[7];
			cond3 = p[8];
			rc3 = p[9];
			diff3 = cond3 / rc3;
			L3 = p[10];
			h0 = p[11];
			hL = p[12];
			// Q is the total heat capacity per unit area, the sum of rc·L over the three layers;
			// Eval multiplies by Q/Energy.
			Q = rc1 * L1 + rc2 * L2 + rc3 * L3;
			OKModelStatus = true;
		}

		public void SetPW(double val)
		{
			// A non-positive width means an instantaneous pulse: PulseNone returns 1 and Energy 1
			// leaves Eval's scaling unchanged.
			TE = ((val <= 0.0) ? 0.0 : val);
			if (TE == 0.0)
			{
				Energy = 1.0;
				PulseFunc = PulseNone;
			}
			else
			{
				Energy = TE;
				PulseFunc = PulseNumerical;
			}
		}

		public void SetPulseExponential(double[] p)
		{
			A1 = p[0];
			A2 = p[1];
			TE = p[2];
			DETE = p[3];
			A3 = p[4];
			Energy = p[5];
			PulseFunc = PulseExponential;
		}

		private double PulseNone()
		{
			return 1.0;
		}

		private double PulseNumerical()
		{
			// This is the Laplace transform of a unit-height rectangular pulse of width TE,
			// (1−e^(−TE·p))/p. Dividing by Energy = TE in Eval normalises it to unit total energy.
			return (1.0 - Math.Exp((0.0 - TE) * pl)) / pl;
		}

		private double PulseExponential()
		{
			return (1.0 - Math.Exp((0.0 - TE) * (A2 + pl))) / (A2 + pl) - (1.0 - Math.Exp((0.0 - TE) * (A1 + A2 + pl))) / (A1 + A2 + pl) + DETE * Math.Exp((0.0 - TE) * pl) / (A3 + pl);
		}

		protected override double LaplaceFunc(double p)
		{
			// pl must be stored before PulseFunc runs on the last line, because every pulse
			// function reads it.
			pl = p;
			// For each layer, β = sqrt(p/α) gives the matrix [cosh βL, sinh βL/(kβ); kβ·sinh βL,
			// cosh βL], so the d entry equals the a entry.
			buf1 = Math.Sqrt(p / diff1);
			a1 = Math.Cosh(L1 * buf1);
			b1 = Math.Sinh(L1 * buf1) / (cond1 * buf1);
			c1 = cond1 * buf1 * Math.Sinh(L1 * buf1);
			d1 = a1;
			buf2 = Math.Sqrt(p / diff2);
			a2 = Math.Cosh(L2 * buf2);
			b2 = Math.Sinh(L2 * buf2) / (cond2 * buf2);
			c2 = cond2 * buf2 * Math.Sinh(L2 * buf2);
			d2 = a2;
			buf3 = Math.Sqrt(p / diff3);
			a3 = Math.Cosh(L3 * buf3);
			b3 = Math.Sinh(L3 * buf3) / (cond3 * buf3);
			c3 = cond3 * buf3 * Math.Sinh(L3 * buf3);
			d3 = a3;
			// A..D hold layer 1 × contact R1 × layer 2; AA..DD extend that product by contact R2
			// and layer 3.
			A = a1 * a2 + c2 * (a1 * R1 + b1);
			B = a1 * b2 + d2 * (a1 * R1 + b1);
			C = a2 * c1 + c2 * (c1 * R1 + d1);
			D = b2 * c1 + d2 * (c1 * R1 + d1);
			AA = A * a3 + c3 * (A * R2 + B);
			BB = A * b3 + d3 * (A * R2 + B);
			CC = a3 * C + c3 * (C * R2 + D);
			DD = b3 * C + d3 * (C * R2 + D);
			// The denominator folds in both exchange coefficients. With h0 = hL = 0 it reduces to
			// CC alone.
			return PulseFunc() / (CC + DD * hL + AA * h0 + BB * h0 * hL);
		}

		public double Eval(double t)
		{
			// Writing !(t > 0) also rejects NaN times, not only non-positive ones.
			if (!OKModelStatus || !(t > 0.0))
			{
				return 0.0;
			}
			output = Q / Energy * Stehfest_InverseTransform(t);
			// Negative values from the numerical inversion are clamped to zero.
			if (output > 0.0)
			{
				return output;
			}
			return 0.0;
		}
	}
}
