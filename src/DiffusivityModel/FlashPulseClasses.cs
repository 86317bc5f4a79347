/*
 * Computes a temperature response for a one-layer or a two-layer model. Each class builds its
 * response in the Laplace domain in LaplaceFunc and turns it into a time value with
 * Stehfest_InverseTransform from the base class. InitModel must succeed before Eval returns
 * anything but zero. The pulse shape is a delegate picked by SetPW or SetPulseExponential. It
 * reads the Laplace variable from a field that LaplaceFunc sets just before calling it. Eval
 * scales the inverted value by Q over the pulse energy and clamps it at zero.
 */
using System;
using WelleTo;

namespace DiffusivityModel
{

	public class OneLayerClassLP : LaplaceBaseClass
	{
		protected double a, b, c, buf;
		private double diff, cond, rc, h0, hL, L, Q;
		public bool OKModelStatus;

		// Added for pulse correction
		private double pl, A1, A2, TE, DETE, A3, Energy, output;
		private DelVoidDouble PulseFunc;

		public OneLayerClassLP(byte n = 15) : base(n)
		{
			SetPW(0.0);
			OKModelStatus = false;
		}

		/// <summary>
		/// Needs five values: cond, rc and L must be positive, and h0 and hL may be zero. If any
		/// value is out of range, OKModelStatus becomes false, the earlier fields stay as they
		/// were, and Eval returns 0.
		/// </summary>
		public void InitModel(double[] p)
		{
			if (p[0] <= 0.0 ||
				p[1] <= 0.0 ||
				p[2] <= 0.0 ||
				p[3] < 0.0 ||
				p[4] < 0.0)
				OKModelStatus = false;
			else
			{
				cond = p[0];
				rc = p[1];
				diff = cond / rc;
				L = p[2];
				h0 = p[3];
				hL = p[4];
				Q = rc * L;
				OKModelStatus = true;
			}
		}

		/// <summary>
		/// A width of zero or less selects the ideal pulse with Energy 1. A positive width selects
		/// the rectangular transform and sets Energy to the width, so Eval divides out the pulse
		/// integral. Example: SetPW(0.002) gives TE = Energy = 0.002.
		/// </summary>
		public void SetPW(double val)
		{
			// val is in seconds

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
			// No pulse correction
			return 1.0;
		}

		/// <summary>
		/// (1 - e^(-TE p)) / p is the Laplace transform of a unit-height pulse lasting TE, and its
		/// integral TE matches Energy.
		/// </summary>
		private double PulseNumerical()
		{
			// Numerical rise
			return ((1.0 - Math.Exp(-TE * pl)) / pl);
		}

		private double PulseExponential()
		{
			return ((1.0 - Math.Exp(-TE * (A2 + pl))) / (A2 + pl) -
					 (1.0 - Math.Exp(-TE * (A1 + A2 + pl))) / (A1 + A2 + pl) +
					 DETE * Math.Exp(-TE * pl) / (A3 + pl));
		}

		protected override double LaplaceFunc(double p)
		{
			// PulseFunc takes no argument, so p must be stored in pl before PulseFunc runs.
			pl = p;
			buf = Math.Sqrt(p / diff);
			a = Math.Cosh(L * buf);
			b = Math.Sinh(L * buf) / (cond * buf);
			c = cond * buf * Math.Sinh(L * buf);
			// Here a plays both diagonal roles of the layer matrix, which is why it multiplies
			// both h0 and hL.
			return PulseFunc() / (a * (h0 + hL) +
			b * h0 * hL + c);
		}

		public double Eval(double t)
		{
			if (!OKModelStatus || t <= 0.0)
				return 0.0;
			else
			{
				output = (Q / Energy) * Stehfest_InverseTransform(t);
				if (output > 0.0)
					return output;
				else
					return 0.0;
			}
		}

	}

	public class TwoLayerClassLP : LaplaceBaseClass
	{
		private double a1, a2, b1, b2, c1, c2, d1, d2, buf1, buf2, pl;
		private double A, B, C, D;

		protected double diff1, cond1, rc1;
		protected double diff2, cond2, rc2;
		protected double h0, hL, R;
		protected double L1, L2, Q;
		protected double ADT;
		public bool OKModelStatus;

		// Added for pulse correction
		private double A1, A2, TE, DETE, A3, Energy, output;
		private DelVoidDouble PulseFunc;

		public TwoLayerClassLP(uint n = 15) : base(n)
		{
			SetPW(0.0);
			OKModelStatus = false;
		}

		/// <summary>
		/// Needs nine values in this order: cond1, rc1, L1, R, cond2, rc2, L2, h0, hL. R, h0 and hL
		/// may be zero; the others must be positive. Q sums rc*L over both layers.
		/// </summary>
		public void InitModel(double[] p)
		{
			double ll1, ll2;

			if (p[0] <= 0.0 ||
				p[1] <= 0.0 ||
				p[2] <= 0.0 ||
				p[3] < 0.0 ||
				p[4] <= 0.0 ||
				p[5] <= 0.0 ||
				p[6] <= 0.0 ||
				p[7] < 0.0 ||
				p[8] < 0.0)
				OKModelStatus = false;
			else
			{
				cond1 = p[0];
				rc1 = p[1];
				diff1 = cond1 / rc1;
				L1 = p[2];
				R = p[3];
				cond2 = p[4];
				rc2 = p[5];
				diff2 = cond2 / rc2;
				L2 = p[6];
				h0 = p[7];
				hL = p[8];
				Q = rc1 * L1 + rc2 * L2;
				ll1 = L1 * L1 / diff1;
				ll2 = L2 * L2 / diff2;
				// Weights each layer's L*L/diff by the rc*L products and adds a term in R. The
				// result is read only through GetADT.
				ADT = (ll1 * (rc1 * L1 + 3.0 * rc2 * L2) + ll2 * (3.0 * rc1 * L1 + rc2 * L2)) / (6.0 * (rc1 * L1 + rc2 * L2)) + R * rc1 * L1 * rc2 * L2 / (rc1 * L1 + rc2 * L2);
				OKModelStatus = true;
			}
		}

		public double GetADT
		{
			get { return ADT; }
		}

		public void SetPW(double val)
		{
			// val is in seconds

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
			// No pulse correction
			return 1.0;
		}

		private double PulseNumerical()
		{
			// Numerical rise
			return ((1.0 - Math.Exp(-TE * pl)) / pl);
		}

		private double PulseExponential()
		{
			return ((1.0 - Math.Exp(-TE * (A2 + pl))) / (A2 + pl) -
					(1.0 - Math.Exp(-TE * (A1 + A2 + pl))) / (A1 + A2 + pl) +
					DETE * Math.Exp(-TE * pl) / (A3 + pl));
		}

		protected override double LaplaceFunc(double p)
		{
			pl = p;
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

			// A, B, C and D are the entries of the product of [a1 b1; c1 d1], [1 R; 0 1] and [a2
			// b2; c2 d2], so R sits between the two layers.
			A = a1 * a2 + c2 * (a1 * R + b1);
			B = a1 * b2 + d2 * (a1 * R + b1);
			C = a2 * c1 + c2 * (c1 * R + d1);
			D = b2 * c1 + d2 * (c1 * R + d1);

			return PulseFunc() / (C + D * hL +
			A * h0 + B * h0 * hL);
		}

		public double Eval(double t)
		{
			if (!OKModelStatus || t <= 0.0)
				return 0.0;
			else
			{
				output = (Q / Energy) * Stehfest_InverseTransform(t);
				if (output > 0.0)
					return output;
				else
					return 0.0;
			}
		}

	}
}
