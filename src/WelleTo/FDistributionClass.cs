/*
 * Computes the F distribution's density, cumulative probability and quantile from the
 * beta-function routines inherited from BetaFunction. It throws ArgumentException when f ≤ 0, when
 * p is outside (0, 1), or when either degree of freedom is not positive.
 */
using System;

namespace WelleTo
{
    public class FDistributionClass : BetaFunction
    {
        public double p(double f, double nu1, double nu2)
        {
            if (f <= 0) throw new System.ArgumentException("bad f in FDistribution");
            if ((nu1 <= 0) || (nu2 <= 0)) throw new System.ArgumentException("bad nu1,nu2 in FDistribution");
            double a;
            // a is the log of the normalising constant, so the density is built in logs and
            // exponentiated once.
            a = 0.5 * (nu1 * Math.Log(nu1) + nu2 * Math.Log(nu2))
                + MathLib.gammln(0.5 * (nu1 + nu2))
                - MathLib.gammln(0.5 * nu1)
                - MathLib.gammln(0.5 * nu2);
            return Math.Exp((0.5 * nu1 - 1.0) * Math.Log(f) - 0.5 * (nu1 + nu2)
                   * Math.Log(nu2 + nu1 * f) + a);
        }

        public double cdf(double f, double nu1, double nu2)
        {
            if (f <= 0) throw new System.ArgumentException("bad f in FDistribution");
            if ((nu1 <= 0) || (nu2 <= 0)) throw new System.ArgumentException("bad nu1,nu2 in FDistribution");
            return betai(0.5 * nu1, 0.5 * nu2, nu1 * f / (nu2 + nu1 * f));
        }

        public double invcdf(double p, double nu1, double nu2)
        {
            if ((p <= 0) || (p >= 1)) throw new System.ArgumentException("bad p in Fdistribution");
            if ((nu1 <= 0) || (nu2 <= 0)) throw new System.ArgumentException("bad nu1,nu2 in FDistribution");
            double y;
            y = invbetai(p, 0.5 * nu1, 0.5 * nu2);
            // Inverts x = nu1·f/(nu2 + nu1·f), the mapping that cdf uses, to turn the beta
            // quantile y back into f.
            return (nu2 * y) / (nu1 * (1.0 - y));
        }

    }  // class FDistributionClass

}
