/*
 * Computes the regularized incomplete beta function and its inverse. betai checks its arguments
 * and returns the endpoints 0 and 1 unchanged. Otherwise it evaluates a continued fraction through
 * betacf or, when both shape parameters exceed SWITCH, hands off to betaiapprox, an 18-point
 * quadrature of the beta density whose abscissas and weights the constructor fills once. invbetai
 * builds a starting guess from closed-form approximations and refines it with Newton-type steps
 * that call betai for the error at each point. All routines take their log-gamma terms from
 * MathLib.gammln.
 */
using System.Linq;

namespace WelleTo
{

   public class BetaFunction
    {


       /// <summary>
       /// Quadrature abscissas in (0,1) used by betaiapprox; gauleg_w holds the matching weights at
       /// the same indexes, and both must keep 18 entries because the loop there is fixed at 18.
       /// </summary>
       double[] gauleg_y;
       double[] gauleg_w;
       /// <summary>
       /// When both a and b exceed this value, betai uses the quadrature in betaiapprox instead of
       /// the continued fraction.
       /// </summary>
       int SWITCH;
       double EPS;
       double FPMIN;

       public BetaFunction()
       {
           gauleg_y = new double[]{    0.0021695375159141994,
                                       0.011413521097787704,0.027972308950302116,0.051727015600492421,
                                       0.082502225484340941, 0.12007019910960293,0.16415283300752470,
                                       0.21442376986779355, 0.27051082840644336, 0.33199876341447887,
                                       0.39843234186401943, 0.46931971407375483, 0.54413605556657973,
                                       0.62232745288031077, 0.70331500465597174, 0.78649910768313447,
                                       0.87126389619061517, 0.95698180152629142};



            gauleg_w = new double[]{    0.0055657196642445571,
                                   0.012915947284065419,0.020181515297735382,0.027298621498568734,
                                   0.034213810770299537,0.040875750923643261,0.047235083490265582,
                                   0.053244713977759692,0.058860144245324798,0.064039797355015485,
                                   0.068745323835736408,0.072941885005653087,0.076598410645870640,
                                   0.079687828912071670,0.082187266704339706,0.084078218979661945,
                                   0.085346685739338721,0.085983275670394821};


           SWITCH = 3000;
           EPS = double.Epsilon;
           FPMIN = double.MinValue / EPS;

       }



        /// <summary>
        /// Returns I_x(a,b) for a, b &gt; 0 and x in [0,1]; out-of-range arguments throw
        /// ArgumentException.
        /// </summary>
        public double betai(double a, double b, double x)
        {
            double bt;

            if (a <= 0 || b <= 0)
            throw new System.ArgumentException("Bad a or b in routine betai");
	        if (x < 0 || x > 1)
                throw new System.ArgumentException("Bad x in routine betai");

	        // I_0 = 0 and I_1 = 1, so x itself is the answer; this also keeps Log(0) out of the
	        // prefactor below.
	        if (x == 0 || x == 1)
                return x;

	        else if (a > SWITCH && b > SWITCH)
                return betaiapprox(a, b, x);
	        else
            {
		        // Prefactor x^a (1-x)^b / B(a,b), formed in log space so large a or b do not
		        // overflow before the exponent is taken.
		        bt = System.Math.Exp(MathLib.gammln(a + b) - MathLib.gammln(a) - MathLib.gammln(b)+ (a)  * System.Math.Log(x) + (b) * System.Math.Log(1 - x));
		        // Below this point the fraction for (a,b,x) converges quickly; above it the
		        // symmetry I_x(a,b) = 1 - I_{1-x}(b,a) is used instead, so betacf always works on
		        // the side where x is small relative to the mean.
		        if (x <  (a + 1) / (a + b + 2))

			        return bt * betacf(a, b, x) / a; //Use continued fraction directly.
		        else
			        return 1.0 - bt * betacf(b, a, 1 - x) / b; //Use continued fraction after making the symmetry transformation.
	        }
        }

      /// <summary>
      /// Evaluates the continued fraction for the incomplete beta function by the modified Lentz
      /// method: c and d are updated each half-step and h accumulates their products, so no large
      /// numerators or denominators are ever built.
      /// </summary>
      private double betacf(double a, double b, double x)
        {

          
	        int m, m2;
	        double aa, c, d, del, h, qab, qam, qap;

	        qab = a + b; //These q’s will be used in factors that occur
	        qap = a + 1.0; //in the coefficients (6.4.6).
	        qam = a - 1.0;
	        c = 1.0; //First step of Lentz’s method.
	        d = 1.0 - qab * x / qap;

            if (System.Math.Abs(d) < FPMIN) d = FPMIN;

	        d = 1.0 / d;
	        h = d;

            // Each pass applies one even and one odd coefficient; the loop ends when a full step
            // changes h by no more than EPS, or after 9999 passes, and h is returned either way.
            for (m = 1; m < 10000; m++)
            {
                m2 = 2 * m;
                aa = m * (b - m) * x / ((qam + m2) * (a + m2));
                d = 1.0 + aa * d; //One step (the even one) of the recurrence.


                if (System.Math.Abs(d) < FPMIN) d = FPMIN;

                c = 1.0 + aa / c;

                if (System.Math.Abs(c) < FPMIN) c = FPMIN;

                d = 1.0 / d;

                h *= (d * c);

                aa = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));

                d = 1.0 + aa * d;
                if (System.Math.Abs(d) < FPMIN) d = FPMIN;

                c = 1.0 + aa / c;
                if (System.Math.Abs(c) < FPMIN) c = FPMIN;
                d = 1.0 / d;
                del = d * c;
                h *= (del);  //Next step of the recurrence (the odd one).

                // del is the factor applied to h on this pass, so del close to 1 means further
                // terms no longer move the result.
                if (System.Math.Abs(del - 1.0) <= EPS)
                {

                    break;
                }

            }
            return h;
                

	
        }

        /// <summary>
        /// Integrates the beta density from x to a limit xu with 18-point quadrature and returns
        /// I_x(a,b); betai uses it only when a and b are both large.
        /// </summary>
        private double betaiapprox(double a, double b, double x)
        {
            int i;
            double t, xu, del, sum, ans, z;
            double a1 = a - 1.0;
            double b1 = b - 1.0;
            double mu = a / (a + b);
            double logmu = System.Math.Log(mu);
            double lognu = System.Math.Log(1 - mu);
            // Standard deviation of the beta distribution with parameters a and b; the integration
            // limit is placed in multiples of it.
            z = System.Math.Sqrt(a * b / ((a + b) * (a + b) * (a + b + 1.0)));

            if (x > a / (a + b))
            {
                if (x >= 1.0) return 1.0;
                // Upper limit at least 10 standard deviations above the mean and 5 above x,
                // clamped to 1, so the tail beyond it is negligible.
                xu = System.Math.Min(1, System.Math.Max(mu + 10 * z, x + 5 * z));

            }
            else
            {
                if (x <= 0) return 0.0;
                xu = System.Math.Max(0, System.Math.Min(mu - 10 * z, x - 5 * z));


            }
            sum = 0;
            for (i = 0; i < 18; i++)
            {
                t = x + (xu - x) * gauleg_y[i];
                // The integrand t^(a-1)(1-t)^(b-1) is divided by mu^(a-1)(1-mu)^(b-1) inside the
                // exponent, keeping each term near 1 instead of underflowing for large a and b;
                // the factor is restored in the next line.
                sum += (gauleg_w[i] * System.Math.Exp(a1 * (System.Math.Log(t) - logmu) + b1 * (System.Math.Log(1 - t) - lognu)));
            }
            ans = sum * (xu - x) * System.Math.Exp(a1 * logmu - MathLib.gammln(a) + b1 * lognu - MathLib.gammln(b) + MathLib.gammln(a + b));
            // For x above the mean xu > x, ans is the upper tail and the result is 1 - ans; below
            // the mean xu < x makes (xu - x) negative, so -ans is the lower tail itself.
            return ans > 0.0 ? 1.0 - ans : -ans;








        }
        /// <summary>
        /// Returns x with betai(a,b,x) = p; p at or below 0 gives 0 and p at or above 1 gives 1.
        /// </summary>
        public double invbetai(double p, double a, double b)
        {


            double a1, b1, t, u, err, x, pp, lna, lnb;
            a1 = a - 1.0; b1 = b - 1.0;
            if (p <= 0)  return 0.0;
            else if (p >= 1) return 1.0;
            else if (a >= 1 && b >= 1)
            {
                pp = (p < 0.5) ? p : 1 - p;
                t = System.Math.Sqrt(-2.0 * System.Math.Log(pp));
                // Rational approximation of a normal quantile from t = sqrt(-2 ln pp), with the
                // sign flipped below p = 0.5; the following lines map it onto the beta scale for
                // a, b >= 1.
                x = (2.30753 + t * 0.27061) / (1 + t * (0.99229 + t * 0.04481)) - t;
                if (p < 0.5) x = -x;
                double al = (x * x - 3.0) / 6.0;
                double h = 2.0 / (1.0 / (2.0 * a - 1.0) + 1.0 / (2.0 * b - 1));
                double w = (x * System.Math.Sqrt(al + h) / h) - (1.0 / (2.0*b - 1.0) - 1.0 / (2.0*a - 1.0))*(al + 5.0/6.0 - 2.0/(3.0*h));
                x = a/(a + b*System.Math.Exp(2.0*w));

            }
            else
            {
                // For a or b below 1 the guess comes from the two power-law tails near 0 and 1; t
                // and u weigh those tails, and p < t/w selects the lower one.
                lna = System.Math.Log(a/(a + b));
                lnb = System.Math.Log(b/(a + b));
                t = System.Math.Exp(a*lna)/a;
                u = System.Math.Exp(b*lnb)/b;
                double w = t + u;
                if (p < t/w) x = System.Math.Pow(a*w*p, 1.0/a);  
                else x = 1.0 - System.Math.Pow(b * w * (1 - p), 1.0 / b);
            }
	// Minus the log of B(a,b), reused in every density evaluation of the refinement loop.
	double afac = -MathLib.gammln(a) - MathLib.gammln(b) + MathLib.gammln(a + b);

            for (int j = 0; j < 10; j++)
            {

                // A guess exactly at 0 or 1 is returned as is, since the density below would need
                // Log(0).
                if (x - 0 ==0 || x ==1)
                return x;
		        err = betai(a,b,x) - p;
		        // Beta density at x, the derivative of betai with respect to x; u = err/t is then
		        // the plain Newton step.
		        t =  System.Math.Exp(a1*System.Math.Log(x) + b1*System.Math.Log(1-x) + afac);
		        u = err/t;
		        // Halley correction: the Newton step is divided by 1 - u·(d ln f/dx)/2, with the
		        // curvature term capped at 1 so the divisor stays at or above 0.5.
		        x -= (t=u/(1-0.5 * System.Math.Min(1, u*(a1/x - b1/(1 - x)) )));
		        // A step that leaves (0,1) is replaced by the midpoint between the old x and the
		        // violated bound, 0 here and 1 on the next line.
		        if (x <= 0) x = 0.5* (x+t);
		        if (x >= 1) x = 0.5 * (x + t + 1);
		        // Stops once the step is below 1e-8 relative to x, but never on the first pass, so
		        // at least two refinements run unless an endpoint is hit.
		        if (System.Math.Abs(t) < 1.0e-8 *  x && j > 0)
		              break;
	            }
	        return x;
            }



    }
}
