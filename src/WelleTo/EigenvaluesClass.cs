/*
 * Finds positive roots of tan(x)(x² − H0·HL) = x(H0 + HL) for two Biot numbers, and of x·J1(x) =
 * HR·J0(x) for one, filling caller-supplied arrays bracket by bracket from small x upward. Each
 * function has a hand-coded derivative, and both go to MathLib.FindRoot as Del1 delegates together
 * with a bracket. The Biot numbers are stored in fields before the search because the delegate
 * targets read them there, so one instance must not run two searches at once.
 */
using System;

namespace WelleTo
{
    public class EigenvaluesClass
    {
        private double H0, HL, HR;
        private uint nt;
        private double EigenAxialX33(double x)
        {
            return Math.Tan(x) * (x * x - H0 * HL) - x * (H0 + HL);
        }  // EigenAxialX33

        private double DerEigenAxialX33(double x)
        {
            return (x * x - H0 * HL) / (Math.Cos(x) * Math.Cos(x)) + 2 * x * Math.Tan(x) - (H0 + HL);
        }   // DerEigenAxialX33

        private double EigenRadialR03(double x)
        {
            return x * MathLib.BesselJ1(x) - HR * MathLib.BesselJ0(x);
        }  // EigenRadialR03

        private double DerEigenRadialR03(double x)
        {
            return x * MathLib.BesselJ0(x) + HR * MathLib.BesselJ1(x);
        }   // DerEigenRadialR03

        /// <summary>
        /// ar.Length sets the root count. When both Biot numbers are below float.Epsilon, the roots
        /// are set to pi, 2·pi, 3·pi, ... without solving.
        /// </summary>
        public void FindRootsX33(double[] ar, double Biot0, double BiotL)
        {
            uint i, j, n, k, it;
            double hm, x1, x2;
            double pipointfive = Math.PI / 2.0;
            double tiny = Math.PI / 1000.0;
            Del1 delegateEigenAxial = new Del1(EigenAxialX33);
            Del1 delegateDerEigenAxial = new Del1(DerEigenAxialX33);

            n = (uint)ar.Length;
            H0 = Biot0; HL = BiotL;
            hm = Math.Sqrt(H0 * HL);
            i = 0;
            it = (uint)Math.Ceiling(hm / pipointfive);
            if (Biot0 < float.Epsilon && BiotL < float.Epsilon)
            {
                for (i = 0; i < n; i++)
                    ar[i] = (i + 1) * Math.PI;
            }
            else if (it <= 1)
            {
                x1 = hm; x2 = pipointfive;
                // Bracket ends next to the tan poles at odd multiples of pi/2 are shrunk by
                // pi/1000. The first bracket's lower end, sqrt(H0*HL), is no pole: it only moves
                // off x = 0, where the function vanishes when one Biot number is zero.
                ar[i] = MathLib.FindRoot(delegateEigenAxial, delegateDerEigenAxial, x1 + float.Epsilon, x2 - tiny);
                i++;
                while (i < n)
                {
                    x1 = x2; x2 += Math.PI;
                    ar[i] = MathLib.FindRoot(delegateEigenAxial, delegateDerEigenAxial, x1 + tiny, x2 - tiny);
                    i++;
                }
            }
            else
            {
                // Trace for hm = 7: it = ceil(7/1.5708) = 5 becomes 3 and j = 5. That gives the
                // brackets (pi/2, pi), then (3pi/2, 2pi) and (2pi, 5pi/2) around hm, then pi-wide
                // steps (5pi/2, 7pi/2) and onward. Below hm, only the half after each pole is
                // searched.
                if (it % 2 == 0)
                    it += 1;
                it -= 2;
                j = it + 2;
                if (it > 1)
                {
                    for (k = 1; k < it; k += 2)
                    {
                        x1 = k * pipointfive; x2 = (k + 1) * pipointfive;
                        ar[i] = MathLib.FindRoot(delegateEigenAxial, delegateDerEigenAxial, x1 + tiny, x2 - tiny);
                        i++;
                        if (i == n)
                            return;
                    }
                }
                for (k = 0; k < 2; k++)
                {
                    x1 = (it + k) * pipointfive; x2 = (it + k + 1) * pipointfive;
                    ar[i] = MathLib.FindRoot(delegateEigenAxial, delegateDerEigenAxial, x1 + tiny, x2 - tiny);
                    i++;
                    if (i == n)
                        return;
                }
                x2 = j * pipointfive;
                while (i < n)
                {
                    x1 = x2; x2 += Math.PI;
                    ar[i] = MathLib.FindRoot(delegateEigenAxial, delegateDerEigenAxial, x1 + tiny, x2 - tiny);
                    i++;
                }
            }
        }  // FindRootsX33

        public void FindRootsR03(double[] ar, double BiotR)
        {
            uint i;
            double p, p1;
            Del1 delegateEigenRadial = new Del1(EigenRadialR03);
            Del1 delegateDerEigenRadial = new Del1(DerEigenRadialR03);
            nt = (uint)ar.Length;
            HR = BiotR;
            // With HR = 0, x·J1(x) vanishes at x = 0, so the scan starts at 0.1 to pass that root.
            p = HR == 0.0 ? 0.1 : 0.0;
            // p carries over between roots, so each search steps on by 0.5 from the end of the
            // last bracket until the function changes sign.
            for (i = 0; i < nt; i++)
            {
                do
                {
                    p1 = p;
                    p = p + 0.5;
                }
                while (EigenRadialR03(p1) * EigenRadialR03(p) > 0.0);
                ar[i] = MathLib.FindRoot(delegateEigenRadial, delegateDerEigenRadial, p1, p);
            }
        }
    }  // class EigenvaluesClass
}
