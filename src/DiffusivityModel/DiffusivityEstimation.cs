/*
 * Fits the unknown parameters of a model reached through INLSProcessable to sampled (x, y) data by
 * damped Gauss–Newton iteration, in the Levenberg–Marquardt manner. It then reports parameter
 * values, 99% half-widths, a correlation matrix, the fitted curve and goodness-of-fit figures.
 * Each public estimation method validates the index range and sets the shared sampling fields
 * (startInd, stepInd, NData). It calls Initialize, iterates, and on success passes statistics to
 * the model through TransferStatistics and runs SequentialRun to record a recursive least-squares
 * parameter trace. The class and the model share the array p: candidate values go into its column
 * 0 and the model is reset before every re-evaluation. CleanUpResults nulls the results on
 * rejected input or non-convergence, so callers check EstimationOK before reading them.
 */
using System;
using WelleTo;


namespace DiffusivityModel {

	/// <summary>
	/// One instance carries a single estimation at a time: every public call overwrites the shared
	/// sampling fields, working vectors and result arrays.
	/// </summary>
	public class DiffusivityEstimation {
		/// <summary>
		/// eps1 bounds the relative step size (kriterij1 compares squared norms against eps1² =
		/// 1e-8). eps2 is reset by each call to StdDev/2 for the residual test. eps3 bounds the
		/// gradient norm (squared: 1e-6). eps4 is the smallest gain ratio that still accepts a
		/// step.
		/// </summary>
		private double
			eps1 = 0.0001,
			eps2,
			eps3 = 0.001,
			eps4 = 1.0E-08,
			StdDev;
		/// <summary>
		/// The sampled indices are startInd, startInd + stepInd, startInd + 2·stepInd and so on,
		/// NData of them in all.
		/// </summary>
		private uint
			startInd,
			stepInd;
		/// <summary>
		/// NIteration is reset to zero at the start of every estimation.
		/// </summary>
		public uint
			NData,
			StopIndex = 0,
			NIteration = 0;
		/// <summary>
		/// Set true only at the end of a converged run, after every result array has been filled.
		/// </summary>
		public bool
			EstimationOK = false;
		public double[]
			ItSSE;
		/// <summary>
		/// SeqParam row n holds the time and the parameters after the n-th recursive update.
		/// FittedData holds x and model output for every index from ns to ne, not only the sampled
		/// ones. EstParam holds the value and the 99% half-width of each parameter.
		/// </summary>
		public double[,] 
			ItParam,
			SeqParam,
			FittedData,
			EstParam;
		/// <summary>
		/// Bi is the current parameter vector and BiBU keeps the start values. Bk is the point
		/// SequentialRun linearises about. Xi is one sensitivity row, and Ki, Ai and DBi are the
		/// recursive-update gain, Pi·Xi and step.
		/// </summary>
		private ParamVector 
			Xi,
			Ki,
			Ai,
			DBi,
			Bi,
			Bk,
			BiBU;
		private ParamMatrix
			Pi,
			JTJ;
		/// <summary>
		/// References to the caller's x and y arrays, kept so SequentialRun can read them. CleanUp
		/// drops them.
		/// </summary>
		private float[] 
			Time,
			Temp;
		/// <summary>
		/// Being a byte, nparam limits the model to 255 unknowns. stop is set to 5 when a recursive
		/// update meets a zero denominator.
		/// </summary>
		private byte
			nparam,		                                                             
			stop;
		private INLSProcessable model;
		/// <summary>
		/// Filled by the model with one row per parameter. Column 0 is the current value, and
		/// columns 1 and 2 are exclusive lower and upper bounds checked against every candidate.
		/// </summary>
		private double[,]
			p;
		/// <summary>
		/// Np counts every index from ns to ne inclusive. NData counts only the strided subset.
		/// </summary>
		private uint Np;
		private uint MaxIteration;
		/// <summary>
		/// Correlation matrix of the estimates. CleanUpResults leaves it untouched, so it can hold
		/// values from an earlier run.
		/// </summary>
		public ParamMatrix
			cor;

		public DiffusivityEstimation() {
		}

		/// <summary>
		/// Must run after model, Np, NData and MaxIteration are set, since every array size derives
		/// from them and from the row count of p. Bi and BiBU both start from column 0 of p.
		/// </summary>
		private void Initialize() {
			p = model.GetUnknownParametersArray();
			nparam = (byte)p.GetLength(0);
			Bi = new ParamVector(p, 0);                                         
			BiBU = new ParamVector(p, 0);                                      
			Xi = new ParamVector(nparam);                                                 
			Ki = new ParamVector(nparam);                                                 
			Ai = new ParamVector(nparam);
			DBi = new ParamVector(nparam);
			Bk = new ParamVector(nparam);
			Pi = new ParamMatrix(nparam);
			JTJ = new ParamMatrix(nparam);
			ItSSE = new double[MaxIteration+1];
			ItParam = new double[nparam, MaxIteration+1];
			EstParam = new double[nparam, 2];
			FittedData = new double[Np, 2];
			SeqParam = new double[NData, nparam + 1];
			cor = new ParamMatrix(nparam);
		}

		/// <summary>
		/// Releases working vectors and input references after an estimation. Result arrays, cor
		/// and model stay in place.
		/// </summary>
		private void CleanUp() {
			p = null;
			Bi = null;
			BiBU = null;
			Xi = null;
			Ki = null;
			Ai = null;
			DBi = null;
			Bk = null;
			Pi = null;
			JTJ = null;
			Time = null;
			Temp = null;
		}

		/// <summary>
		/// Used when input is rejected or the iteration fails, so no partial results remain
		/// readable and EstimationOK reads false.
		/// </summary>
		private void CleanUpResults() {
			EstimationOK = false;
			ItSSE = null;
			ItParam = null;
			EstParam = null;
			SeqParam = null;
			FittedData = null;
		}

		/// <summary>
		/// Recursive least-squares pass like SequentialRun, but it also accumulates the upper
		/// triangle of JTJ and stores the trace only when saveseq is true. It does not seed Pi, Bk
		/// or Bi and uses whatever they hold.
		/// </summary>
		private void SequentialRunOld(bool saveseq) {
			byte              
				i,
				j;
			uint
				k,
				n;
			float tml;
			double 
				Denominator,
				fi;
			double[] 
				ux = new double[nparam + 1];


			// Zeroing first makes JTJ cover this pass only. Only entries with j ≥ i are filled
			// below, so the lower triangle stays zero.
			JTJ.SetToZero();
			k = startInd;
			n = 0;
			while(n < NData) {
				tml = Time[k];
				model.ProcessData(tml, ux);
				for(i = 0; i < nparam; i++) Xi[i] = ux[i+1];
				for(i = 0; i < nparam; i++) {
					for(j = i; j < nparam; j++) {
						JTJ[i,j]+= Xi[i] * Xi[j];
					}
				}
				fi = ux[0];
				Ai = Pi * Xi;
				Denominator = 1.0 + Xi * Ai;
				// A zero denominator abandons the pass with stop = 5. SeqParam rows not yet
				// written keep their earlier contents.
				if(Denominator == 0) {
					stop = 5;
					return;
				}
				Ki = Ai / Denominator;
				DBi = Ki * (Temp[k] - fi - Xi * (Bi - Bk));
				Bi+= DBi;
				Pi-= Ki % Xi * Pi;
				if(saveseq) {                                                                                                        //Sauvegarde sequentielle
					SeqParam[n,0] = tml;
					for(i = 0; i < nparam; i++) SeqParam[n,i+1] = Bi[i];
				}
				n++;
				k+= stepInd;
			}
		}

		/// <summary>
		/// Replays the sampled points one by one through recursive least squares, starting from the
		/// initial guesses, and stores the estimate after every point in SeqParam. Callers copy the
		/// fitted Bi into p just before calling, and Time and Temp must still be set, so this must
		/// run before CleanUp.
		/// </summary>
		private void SequentialRun() {
			byte i;
			uint k, n;
			float tml;
			double SSE,
				fi;
			double[] ux = new double[nparam + 1];

			Pi.Identity();
			for(i = 0; i < nparam; i++) { // P(0) = 5*10^4 * I
				Pi[i, i] = 5 * 10000;
			}
			Bi.CopyTo(Bk); // Bi into Bk; this will be done only once.
			// Bi restarts from the start values kept in BiBU, so SeqParam traces the estimate
			// moving from the initial guess as data accumulate.
			BiBU.CopyTo(Bi);

			k = startInd;
			n = 0;
			while(n < NData) {
				tml = Time[k];
				model.ProcessData(tml, ux);
				for(i = 0; i < nparam; i++)
					Xi[i] = ux[i + 1];
				
				fi = ux[0];

				Ai = Pi * Xi;
				SSE = 1.0 + Xi * Ai;
				// A zero value abandons the pass with stop = 5. The remaining SeqParam rows keep
				// the zeros from Initialize.
				if(SSE == 0) {
					stop = 5;
					return;
				}
				Ki = Ai / SSE;
				DBi = Ki * (Temp[k] - fi - Xi * (Bi - Bk));
				Bi+= DBi;
				// Pi is reduced before the next point, so each gain Ki uses the covariance updated
				// by all earlier points.
				Pi-= (Ki % Xi) * Pi;

				SeqParam[n,0] = tml;
				for(i = 0; i < nparam; i++) SeqParam[n,i+1] = Bi[i];

				n++;
				k+= stepInd;
			}
		}

		/// <summary>
		/// Unweighted fit of the model to y over x[ns..ne], taking every step-th point. mi caps the
		/// iteration count. std is the measurement standard deviation: it scales the half-widths
		/// and sets the residual stop test.
		/// </summary>
		public void LSEstimation(float[] x, float[] y, uint ns, uint ne, uint step, float std, INLSProcessable mod, uint mi = 100) {
			// ne < ns is tested before the uint subtraction, so ne − ns cannot wrap. The range
			// must hold at least three whole steps: ns = 0, ne = 8, step = 3 gives 8/3 = 2 and is
			// rejected.
			if (ne > x.Length - 1 ||
			    ne > y.Length - 1 ||
			    std < 0 ||
			    ne < ns ||
			    (ne - ns) / step < 3 ||
			    mi < 1
			) {
				CleanUpResults();
				return;
			}
			Time = x;
			Temp = y;
			model = mod;
			startInd = ns;
			Np = ne - startInd + 1;
			stepInd = step;
			// Example: ns = 10, ne = 29, step = 3 gives Np = 20 and NData = 7, the indices 10, 13,
			// …, 28.
			NData = Np % stepInd == 0 ? Np / stepInd : Np / stepInd + 1; //number of data points to be fitted
			// A zero std becomes 1e-6, so eps2 and the kriterij2 threshold never reach zero.
			StdDev = std == 0 ? 0.000001 : std;
			eps2 = StdDev / 2;
			MaxIteration = mi;
			Initialize();
			NIteration = 0;
			EstimationOK = false;
			double[,] A;
			double[] B;
			double[,] HH;
			double[] Hko;
			double[] Hkoo;
			double[] ux;
			byte i, j;
			uint k, n, kraj;
			double fk, Fk_1, SSE, SSE0, SSEo, vm, s;
			double[] Bit = new double[nparam];
			double[] Bit1 = new double[nparam];
			double[] Bio = new double[nparam];
			A = new double[nparam, nparam];
			ParamMatrix B1 = new ParamMatrix(nparam);
			HH = new double[nparam, NData];
			Hko = new double[NData];
			B = new double[nparam];
			ux = new double[nparam + 1];
			Hkoo = new double[nparam];
			bool pc;
			bool kriterij1 = false;
			bool kriterij2 = false;
			bool kriterij3 = false;
			bool pomocna;
			double viz, vm2;
			uint brojac1 = 0;
			float ponudjeno;

			// Bit holds the last accepted parameter vector throughout the iteration. BiBU keeps
			// the start values for SequentialRun.
			Bi.CopyTo(Bit);
			Bi.CopyTo(BiBU);
			// The model is reset before every full pass of ProcessControlOutput over the data, so
			// each pass starts the model from its initial state.
			model.ResetModel();
			SSE0 = 0;
			SSE = 0;

			// Residuals at the sampled points go into Hko, and their sum of squares SSE0 is the
			// baseline each candidate must beat.
			k = startInd;
			n = 0;
			while(n < NData) {
				Fk_1 = y[k] - model.ProcessControlOutput(x[k]);
				Hko[n] = Fk_1;
				SSE0+= Fk_1 * Fk_1;
				n++;
				k+= stepInd;
			}

			k = startInd;
			n = 0;
			while(n < NData) {
				model.ProcessData(x[k], ux);
				for(i = 0; i < nparam; i++)
					HH[i, n] = ux[i + 1];
				n++;
				k+= stepInd;
			}

			// A = HHᵀ·HH over the sampled points. Only j ≥ i is summed and then mirrored, since
			// the matrix is symmetric.
			i = 0;
			while(i < nparam) {
				j = i;
				while(j < nparam) {
					Fk_1 = 0;
					n = 0;
					while(n < NData) {
						Fk_1+= HH[i, n] * HH[j, n];
						n++;
					}
					A[i, j] = Fk_1;
					if(i != j) A[j, i] = Fk_1;
					j++;
				}
				i++;
			}

			// Hkoo starts as the diagonal of A. It is overwritten with half-widths before
			// TransferStatistics.
			i = 0;
			while(i < nparam) {
				Hkoo[i] = A[i, i];
				i++;
			}
			// Damping starts at 0.001. viz divides it after an accepted step (floor 1e-7) and vm2
			// multiplies it after a rejected one (cap 1e7).
			vm = 0.001;

			// pc true means HH, A and B must be rebuilt at the current Bit. False reuses them
			// after a rejected step, since Bit did not change.
			pc = true;
			viz = 9.0;
			vm2 = 11.0;
			do {
				brojac1++;
				if(pc == true) {
					k = startInd;
					n = 0;
					while(n < NData) {
						model.ProcessData(x[k], ux);
						for(i = 0; i < nparam; i++)
							HH[i, n] = ux[i + 1];
						n++;
						k+= stepInd;
					}

					i = 0;
					while(i < nparam) {
						j = i;
						while(j < nparam) {
							Fk_1 = 0;
							n = 0;
							while(n < NData) {
								Fk_1+= HH[i, n] * HH[j, n];
								n++;
							}
							A[i, j] = Fk_1;
							if(i != j) A[j, i] = Fk_1;
							j++;
						}
						i++;
					}

					// B = HHᵀ·residuals and fk = |B|². When |B| < eps3 = 0.001, kriterij3 holds
					// and break leaves the loop at once with Bit unchanged.
					fk = 0;
					i = 0;
					while(i < nparam) {
						Fk_1 = 0;
						n = 0;
						while(n < NData) {
							Fk_1+= HH[i, n] * Hko[n];
							n++;
						}
						B[i] = Fk_1;
						fk+= Fk_1 * Fk_1;
						i++;
					}
					if(fk < eps3 * eps3) {
						kriterij3 = true;
						break;
					}
				}

				// B1 is A with its diagonal scaled by (1 + vm). For example, A[i,i] = 4 with vm =
				// 0.001 gives 4.004. Larger vm shortens the step and turns it toward B.
				i = 0;
				while(i < nparam) {
					j = 0;
					while(j < nparam) {
						B1[i, j] = A[i, j];
						j++;
					}
					i++;
				}
				i = 0;
				while(i < nparam) {
					B1[i, i]+= vm * A[i, i];
					i++;
				}

				// Solving B1·Bit1 = B gives the step, and the candidate Bio = Bit + Bit1.
				B1.SystemSolve(B, Bit1);
				i = 0;
				while(i < nparam) {
					Bio[i] = Bit[i] + Bit1[i];
					i++;
				}
				Bi.CopyFrom(Bio);

				// A candidate at or beyond any bound is rejected without running the model: vm
				// grows elevenfold and A and B are kept for the retry.
				pomocna = false;
				for(i = 0; i < nparam; i++)
					if(Bi[i] <= p[i, 1] || Bi[i] >= p[i, 2]) pomocna = true;
				if(pomocna == true) {
					vm = Math.Min(vm * vm2, 10000000);
					brojac1++;
					pc = false;
				} else {
					// An in-bounds candidate goes into p and the model is rerun to get its
					// residuals and SSE.
					Bi.CopyTo(p, 0);

					model.ResetModel();

					SSE = 0;
					k = startInd;
					n = 0;
					while(n < NData) {
						Fk_1 = y[k] - model.ProcessControlOutput(x[k]);
						Hko[n] = Fk_1;
						SSE+= Fk_1 * Fk_1;
						n++;
						k+= stepInd;
					}

					// s first becomes the predicted reduction, then the gain ratio of actual to
					// predicted reduction. Example: SSE0 = 10, SSE = 8 and a predicted 4 give s =
					// 0.5, which is accepted.
					s = 0;
					i = 0;
					while(i < nparam) {
						s+= 2 * Bit1[i] * (vm * Bit1[i] + B[i]);
						i++;
					}

					s = (SSE0 - SSE) / s;
					// On acceptance Bit takes the candidate and SSE0 becomes the new baseline.
					// Otherwise Bi and p return to Bit and the model is reset, so the next solve
					// starts from the last accepted point.
					if(s > eps4) {
						vm = Math.Max(vm / viz, 0.0000001);
						pc = true;
						Bio.CopyTo(Bit, 0);
						SSE0 = SSE;
					} else {
						vm = Math.Min(vm * vm2, 10000000);
						pc = false;
						Bi.CopyFrom(Bit);
						Bi.CopyTo(p, 0);
						model.ResetModel();
					}

					// kriterij1 holds when |Bit1|²/|Bit|² < 1e-8, that is, when the last step is
					// under 0.01% of the parameter vector's length.
					Fk_1 = 0;
					fk = 0;
					i = 0;
					while(i < nparam) {
						Fk_1+= Bit1[i] * Bit1[i];
						fk+= Bit[i] * Bit[i];
						i++;
					}
					kriterij1 = Fk_1 / fk < eps1 * eps1;

					// Example: std = 0.1 gives eps2 = 0.05. With NData = 7 and nparam = 2 the
					// threshold is 6 × 0.0025 = 0.015.
					kriterij2 = SSE <= (NData - nparam + 1) * eps2 * eps2;
				}
			}
			while(!(kriterij1 | kriterij2 | kriterij3) && brojac1 <= MaxIteration);
			// Success needs a stop criterion met within the iteration budget. Anything else clears
			// the results.
			if((kriterij1 | kriterij2 | kriterij3) && brojac1 <= MaxIteration) {
				ParamMatrix pmA = new ParamMatrix(A);
				ParamMatrix pmHH = pmA.Inverse();

				i = 0;
				while(i < nparam) {
					j = 0;
					while(j < nparam) {
						// cor[i,j] = cov[i,j]/√(cov[i,i]·cov[j,j]), so the diagonal is 1.
						cor[i, j] = pmHH[i, j] / Math.Sqrt(pmHH[i, i] * pmHH[j, j]);
						j++;
					}
					i++;
				}

				i = 0;
				while(i < nparam) {
					EstParam[i, 0] = Bi[i];
					// 2.576 is the two-sided 99% normal quantile. The caller's std is used here,
					// not the 1e-6 substitute, so std = 0 gives zero half-widths.
					EstParam[i, 1] = 2.576 * Math.Sqrt(pmHH[i, i]) * std;
					i++;
				}

				// The final parameters are written into p and the model runs over every index from
				// ns to ne, unsampled ones included, to fill FittedData.
				Bi.CopyTo(p, 0);
				model.ResetModel();
				k = startInd;
				while(k < startInd + Np) {
					FittedData[k - startInd, 0] = x[k];
					FittedData[k - startInd, 1] = model.ProcessControlOutput(x[k]);
					k++;
				}
    
				// Slots 0–3 cover the whole non-negative range and three segments split at 33% and
				// 66% of the last x. Slot 4 covers the sampled points. RESR holds residual sums
				// and TABR holds fit indices.
				double[] TABR = new double[5];
				double[] RESR = new double[5];

				// n becomes the first index whose x is not negative. All four ranges start there
				// or later.
				k = 0;
				while(x[k] < 0 && k < x.Length) k++;
				n = k;
				kraj = (uint)(x.Length - 1);
				double sr;
				Fk_1 = 0;
				k = n;
				while(k <= kraj) {
					Fk_1+= y[k];
					k++;
				}
				sr = Fk_1 / (kraj - n + 1);
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					Fk_1 = y[k] - sr;
					SSE0+= Fk_1 * Fk_1;
					Fk_1 = y[k] - model.ProcessControlOutput(x[k]);
					SSEo+= Fk_1 * Fk_1;
					k++;
				}
				RESR[0] = SSEo;
				// TABR = 1 − (SSEo/(m − params))/(SST/(m − 1)) with m = kraj − n + 1. Example: m =
				// 11, 2 params, SSEo = 0.9 and SST = 10 give 1 − 0.1/1 = 0.9.
				TABR[0] = 1.0 - SSEo / (kraj - n + 1 - model.NumberModelParameters) / (SSE0 / (kraj - n));

				// The scan stops at the first x above 33% of the last x, and that index is
				// included. With x = 0..10 the boundary is 3.3, so segment 1 spans indices 0–4.
				ponudjeno = x[x.Length - 1];
				k = n;
				while(x[k] <= 0.33 * ponudjeno && k < x.Length) k++;
				kraj = k;
				Fk_1 = 0;
				k = n;
				while(k <= kraj) {
					Fk_1+= y[k];
					k++;
				}
				sr = Fk_1 / (kraj - n + 1);
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					Fk_1 = y[k] - sr;
					SSE0+= Fk_1 * Fk_1;
					Fk_1 = y[k] - model.ProcessControlOutput(x[k]);
					SSEo+= Fk_1 * Fk_1;
					k++;
				}
				RESR[1] = SSEo;
				TABR[1] = 1.0 - SSEo / (kraj - n + 1 - model.NumberModelParameters) / (SSE0 / (kraj - n));
				// Each segment starts at the previous boundary index, so boundary points count in
				// both neighbours. With x = 0..10 the next segment spans 4–7.
				n = kraj;
				k = n;
				while(x[k] <= 0.66 * ponudjeno && k < x.Length) k++;
				kraj = k;
				Fk_1 = 0;
				k = n;
				while(k <= kraj) {
					Fk_1+= y[k];
					k++;
				}
				sr = Fk_1 / (kraj - n + 1);
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					Fk_1 = y[k] - sr;
					SSE0+= Fk_1 * Fk_1;
					Fk_1 = y[k] - model.ProcessControlOutput(x[k]);
					SSEo+= Fk_1 * Fk_1;
					k++;
				}
				RESR[2] = SSEo;
				TABR[2] = 1.0 - SSEo / (kraj - n + 1 - model.NumberModelParameters) / (SSE0 / (kraj - n));
				n = kraj;
				kraj = (uint)(x.Length - 1);
				Fk_1 = 0;
				k = n;
				while(k <= kraj) {
					Fk_1+= y[k];
					k++;
				}
				sr = Fk_1 / (kraj - n + 1);
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					Fk_1 = y[k] - sr;
					SSE0+= Fk_1 * Fk_1;
					Fk_1 = y[k] - model.ProcessControlOutput(x[k]);
					SSEo+= Fk_1 * Fk_1;
					k++;
				}
				RESR[3] = SSEo;
				TABR[3] = 1.0 - SSEo / (kraj - n + 1 - model.NumberModelParameters) / (SSE0 / (kraj - n));

				// Slot 4 uses the mean of the sampled y and the SSE left by the iteration loop,
				// with NData − params and NData − 1 as divisors.
				Fk_1 = 0;
				k = startInd;
				n = 0;
				while(n < NData) {
					Fk_1+= y[k];
					n++;
					k+= stepInd;
				}
				sr = Fk_1 / NData;
				SSE0 = 0;
				k = startInd;
				n = 0;
				while(n < NData) {
					Fk_1 = y[k] - sr;
					SSE0+= Fk_1 * Fk_1;
					n++;
					k+= stepInd;
				}
				RESR[4] = SSE;
				TABR[4] = 1.0 - SSE / (NData - model.NumberModelParameters) / (SSE0 / (NData - 1));

				// Hkoo is reused to hand the half-widths to the model.
				i = 0;
				while(i < nparam) {
					Hkoo[i] = EstParam[i, 1];
					i++;
				}
				
				model.TransferStatistics(Hkoo, TABR, RESR);
				SequentialRun();
				EstimationOK = true;
			} else {
				CleanUpResults();
			}
			CleanUp();
		}
		
		/// <summary>
		/// Weighted fit: each sampled residual is weighted by w[k], so SSE = Σ w·r², A = HHᵀ·W·HH
		/// and B = HHᵀ·W·r. The damping starts at 1e-4, and control follows LSEstimation otherwise.
		/// </summary>
		public void LSEstimationOld(float[] x, float[] y, float[] w, uint ns, uint ne, uint step, float std, INLSProcessable mod, uint mi = 100) {
			if (ne > x.Length - 1 ||
			    ne > y.Length - 1 ||
			    std < 0 ||
			    ne < ns ||
			    (ne - ns) / step < 3 ||
			    mi < 1
			) {
				CleanUpResults();
				return;
			}
			Time = x;
			Temp = y;
			model = mod;
			startInd = ns;
			Np = ne - startInd + 1;
			stepInd = step;
			NData = Np % stepInd == 0 ? Np / stepInd : Np / stepInd + 1; //number of data points to be fitted
			StdDev = std == 0 ? 0.000001 : std;
			eps2 = StdDev / 2;
			MaxIteration = mi;
			Initialize();
			NIteration = 0;
			EstimationOK = false;
			double[,] A;
			double[] B;
			double[,] HH;
			double[] Hko;
			double[] Wko;
			double[] Tko;
			double[] Hkoo;
			double[] ux;
			byte i, j;
			uint k, n, kraj;
			double fk, Fk_1, SSE, SSE0, SSEo, vm, s;
			double[] Bit = new double[nparam];
			double[] Bit1 = new double[nparam];
			double[] Bio = new double[nparam];
			A = new double[nparam, nparam];
			ParamMatrix B1 = new ParamMatrix(nparam);
			HH = new double[nparam, NData];
			Hko = new double[NData];
			Wko = new double[NData];
			B = new double[nparam];
			ux = new double[nparam + 1];
			Hkoo = new double[nparam];
			bool pc;
			bool kriterij1 = false;
			bool kriterij2 = false;
			bool kriterij3 = false;
			bool pomocna;
			double viz, vm2;
			uint brojac1 = 0;
			float ponudjeno;

			Bi.CopyTo(Bit);
			Bi.CopyTo(BiBU);
			model.ResetModel();
			SSE0 = 0;
			SSE = 0;

			k = startInd;
			n = 0;
			while(n < NData) {
				Fk_1 = y[k] - model.ProcessControlOutput(x[k]);
				Hko[n] = Fk_1;
				// Wko keeps the weights of the sampled points, aligned with Hko and the columns of
				// HH.
				Wko[n] = w[k];
				SSE0+= Fk_1 * Wko[n] * Fk_1;
				n++;
				k+= stepInd;
			}

			k = startInd;
			n = 0;
			while(n < NData) {
				model.ProcessData(x[k], ux);
				for(i = 0; i < nparam; i++)
					HH[i, n] = ux[i + 1];
				n++;
				k+= stepInd;
			}

			i = 0;
			while(i < nparam) {
				j = i;
				while(j < nparam) {
					Fk_1 = 0;
					n = 0;
					while(n < NData) {
						Fk_1+= HH[i, n] * Wko[n] * HH[j, n];
						n++;
					}
					A[i, j] = Fk_1;
					if(i != j) A[j, i] = Fk_1;
					j++;
				}
				i++;
			}

			i = 0;
			while(i < nparam) {
				Hkoo[i] = A[i, i];
				i++;
			}
			vm = 0.0001;

			pc = true;
			viz = 9.0;
			vm2 = 11.0;
			do {
				brojac1++;
				if(pc == true) {
					k = startInd;
					n = 0;
					while(n < NData) {
						model.ProcessData(x[k], ux);
						for(i = 0; i < nparam; i++)
							HH[i, n] = ux[i + 1];
						n++;
						k+= stepInd;
					}

					i = 0;
					while(i < nparam) {
						j = i;
						while(j < nparam) {
							Fk_1 = 0;
							n = 0;
							while(n < NData) {
								Fk_1+= HH[i, n] * Wko[n] * HH[j, n];
								n++;
							}
							A[i, j] = Fk_1;
							if(i != j) A[j, i] = Fk_1;
							j++;
						}
						i++;
					}

					fk = 0;
					i = 0;
					while(i < nparam) {
						Fk_1 = 0;
						n = 0;
						while(n < NData) {
							Fk_1+= HH[i, n] * Wko[n] * Hko[n];
							n++;
						}
						B[i] = Fk_1;
						fk+= Fk_1 * Fk_1;
						i++;
					}
					if(fk < eps3 * eps3) {
						kriterij3 = true;
						break;
					}
				}

				i = 0;
				while(i < nparam) {
					j = 0;
					while(j < nparam) {
						B1[i, j] = A[i, j];
						j++;
					}
					i++;
				}
				i = 0;
				while(i < nparam) {
					B1[i, i]+= vm * A[i, i];
					i++;
				}

				B1.SystemSolve(B, Bit1);
				i = 0;
				while(i < nparam) {
					Bio[i] = Bit[i] + Bit1[i];
					i++;
				}
				Bi.CopyFrom(Bio);

				pomocna = false;
				for(i = 0; i < nparam; i++)
					if(Bi[i] <= p[i, 1] || Bi[i] >= p[i, 2]) pomocna = true;
				if(pomocna == true) {
					vm = Math.Min(vm * vm2, 10000000);
					brojac1++;
					pc = false;
				} else {
					Bi.CopyTo(p, 0);

					model.ResetModel();

					SSE = 0;
					k = startInd;
					n = 0;
					while(n < NData) {
						Fk_1 = y[k] - model.ProcessControlOutput(x[k]);
						Hko[n] = Fk_1;
						SSE+= Fk_1 * Wko[n] * Fk_1;
						n++;
						k+= stepInd;
					}

					s = 0;
					i = 0;
					while(i < nparam) {
						s+= 2 * Bit1[i] * (vm * Bit1[i] + B[i]);
						i++;
					}
					s = (SSE0 - SSE) / s;
					if(s > eps4) {
						vm = Math.Max(vm / viz, 0.0000001);
						pc = true;
						Bio.CopyTo(Bit, 0);
						SSE0 = SSE;
					} else {
						vm = Math.Min(vm * vm2, 10000000);
						pc = false;
						Bi.CopyFrom(Bit);
						Bi.CopyTo(p, 0);
						model.ResetModel();
					}

					Fk_1 = 0;
					fk = 0;
					i = 0;
					while(i < nparam) {
						Fk_1+= Bit1[i] * Bit1[i];
						fk+= Bit[i] * Bit[i];
						i++;
					}
					kriterij1 = Fk_1 / fk < eps1 * eps1;

					kriterij2 = SSE <= (NData - nparam + 1) * eps2 * eps2;
				}
			}
			while(!(kriterij1 | kriterij2 | kriterij3) && brojac1 <= MaxIteration);
			if((kriterij1 | kriterij2 | kriterij3) && brojac1 <= MaxIteration) {
				ParamMatrix pmHH = new ParamMatrix(nparam);
				double CDouble = 0;
				// Tko holds y minus model output at every index of x, not only the sampled ones.
				// The fitted curve and all fit indices below read from it.
				Tko = new double[x.Length];

				k = 0;
				while(k < x.Length) {
					Tko[k] = y[k] - model.ProcessControlOutput(x[k]);
					k++;
				}

				Bi.CopyTo(p, 0);
				model.ResetModel();

				SSE = 0;
				k = startInd;
				n = 0;
				while(n < NData) {
					SSE = Tko[k];
					CDouble+= SSE * w[k] * SSE;
					n++;
					k+= stepInd;
				}
				// CDouble is the weighted residual variance. Example: Σ w·r² = 0.6 with NData = 7
				// and 2 model parameters gives 0.6/6 = 0.1.
				CDouble = CDouble / (NData - model.NumberModelParameters + 1);

				k = startInd;
				n = 0;
				while(n < NData) {
					model.ProcessData(x[k], ux);
					for(i = 0; i < nparam; i++) HH[i, n] = ux[i + 1];
					n++;
					k+= stepInd;
				}
				i = 0;
				while(i < nparam) {
					j = i;
					while(j < nparam) {
						SSE = 0;
						n = 0;
						while(n < NData) {
							// pmHH = HHᵀ·W·HH/CDouble, so its inverse Ad is the parameter
							// covariance and no std factor is needed below.
							SSE+= HH[i, n] * Wko[n] * HH[j, n] / CDouble;
							n++;
						}
						pmHH[i, j] = SSE;
						if(i != j) pmHH[j, i] = SSE;
						j++;
					}
					i++;
				}

				ParamMatrix Ad = pmHH.Inverse();

				i = 0;
				while(i < nparam) {
					j = 0;
					while(j < nparam) {
						cor[i, j] = Ad[i, j] / Math.Sqrt(Ad[i, i] * Ad[j, j]);
						j++;
					}
					i++;
				}
				i = 0;
				while(i < nparam) {
					EstParam[i, 0] = Bi[i];
					EstParam[i, 1] = 2.576 * Math.Sqrt(Ad[i, i]);
					i++;
				}

				Bi.CopyTo(p, 0);
				n = startInd;
				while(n < startInd + Np) {
					FittedData[n - startInd, 0] = x[n];
					// y − Tko equals the model output at that index.
					FittedData[n - startInd, 1] = y[n] - Tko[n];
					n++;
				}

				double[] TABR = new double[5];
				double[] RESR = new double[5];

				k = 0;
				while(x[k] < 0 && k < x.Length) k++;
				n = k;
				kraj = (uint)(x.Length - 1);
				SSE = 0;
				double sr;
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					k++;
				}
				RESR[0] = SSEo;
				// Weighted variants use TABR = 1 − √(Σ|r|/Σ|y|). Example: Σ|r| = 1 and Σ|y| = 100
				// give 1 − 0.1 = 0.9.
				TABR[0] = 1.0 - Math.Sqrt(SSEo / SSE0);

				ponudjeno = x[x.Length - 1];
				k = n;
				while(x[k] <= 0.33 * ponudjeno && k < x.Length) k++;
				kraj = k;
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					k++;
				}
				RESR[1] = SSEo;
				TABR[1] = 1.0 - Math.Sqrt(SSEo / SSE0);
				// The scan loop exits with k = kraj + 1, so n = k − 1 starts the segment at the
				// previous boundary.
				n = k - 1;
				k = n;
				while(x[k] <= 0.66 * ponudjeno && k < x.Length) k++;
				kraj = k;
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					k++;
				}
				RESR[2] = SSEo;
				TABR[2] = 1.0 - Math.Sqrt(SSEo / SSE0);
				n = kraj;
				kraj = (uint)x.Length - 1;
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					k++;
				}
				RESR[3] = SSEo;
				TABR[3] = 1.0 - Math.Sqrt(SSEo / SSE0);

				SSE0 = 0;
				SSEo = 0;
				k = startInd;
				n = 0;
				while(n < NData) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					n++;
					k+= stepInd;
				}
				RESR[4] = SSEo;
				TABR[4] = 1.0 - Math.Sqrt(SSEo / SSE0);

				i = 0;
				while(i < nparam) {
					Hkoo[i] = EstParam[i, 1];
					i++;
				}
				model.TransferStatistics(Hkoo, TABR, RESR);
				SequentialRun();
				EstimationOK = true;
			} else {
				CleanUpResults();
			}
			CleanUp();
		}
		
		/// <summary>
		/// Weighted fit that rebuilds HH, A and B on every outer pass. An inner loop retries the
		/// solve with growing damping until a step is accepted or vm reaches 9e6. The predicted
		/// reduction is scaled by the diagonal of A.
		/// </summary>
		public void LSEstimation(float[] x, float[] y, float[] w, uint ns, uint ne, uint step, float std, INLSProcessable mod, uint mi = 100) {
			if (ne > x.Length - 1 ||
			    ne > y.Length - 1 ||
			    std < 0 ||
			    ne < ns ||
			    (ne - ns) / step < 3 ||
			    mi < 1
			) {
				CleanUpResults();
				return;
			}

			Time = x;
			Temp = y;
			model = mod;
			startInd = ns;
			Np = ne - startInd + 1;
			stepInd = step;
			NData = Np % stepInd == 0 ? Np / stepInd : Np / stepInd + 1; //number of data points to be fitted
			// Any std not above float.Epsilon counts as zero and becomes 1e-6.
			StdDev = (std - 0f) <= float.Epsilon ? 0.000001 : std;
			eps2 = StdDev / 2;
			MaxIteration = mi;
			Initialize();
			NIteration = 0;
			EstimationOK = false;
			double[,] A;
			double[] B;
			double[,] HH;
			double[] Hko;
			double[] Wko;
			double[] Tko;
			double[] Hkoo;
			double[] ux;
			byte i, j;
			uint k, n, kraj;
			double fk, Fk_1, SSE, SSE0, SSEo, vm, s;
			double[] Bit = new double[nparam];
			double[] Bit1 = new double[nparam];
			double[] Bio = new double[nparam];
			A = new double[nparam, nparam];
			ParamMatrix B1 = new ParamMatrix(nparam);
			HH = new double[nparam, NData];
			Hko = new double[NData];
			Wko = new double[NData];
			B = new double[nparam];
			ux = new double[nparam + 1];
			Hkoo = new double[nparam];
			bool kriterij1 = false;
			bool kriterij2 = false;
			bool kriterij3 = false;
			bool ovdeNeStoji, prihvaceno;
			double viz, vm2;
			uint brojac1 = 0;
			float ponudjeno;

			Bi.CopyTo(Bit);
			Bi.CopyTo(BiBU);
			model.ResetModel();
			SSE0 = 0;
			SSE = 0;

			k = startInd;
			n = 0;
			while(n < NData) {
				Fk_1 = y[k] - model.ProcessControlOutput(x[k]);
				Hko[n] = Fk_1;
				Wko[n] = w[k];
				SSE0+= Fk_1 * Wko[n] * Fk_1;
				n++;
				k+= stepInd;
			}

			k = startInd;
			n = 0;
			while(n < NData) {
				model.ProcessData(x[k], ux);
				for(i = 0; i < nparam; i++)
					HH[i, n] = ux[i + 1];
				n++;
				k+= stepInd;
			}

			vm = 0.0001;

			viz = 9.0;
			vm2 = 11.0;
			do {
				brojac1++;
				k = startInd;
				n = 0;
				while(n < NData) {
					model.ProcessData(x[k], ux);
					for(i = 0; i < nparam; i++)
						HH[i, n] = ux[i + 1];
					n++;
					k+= stepInd;
				}

				i = 0;
				while(i < nparam) {
					j = i;
					while(j < nparam) {
						Fk_1 = 0;
						n = 0;
						while(n < NData) {
							Fk_1+= HH[i, n] * Wko[n] * HH[j, n];
							n++;
						}
						A[i, j] = Fk_1;
						if(i != j) A[j, i] = Fk_1;
						j++;
					}
					i++;
				}

				fk = 0;
				i = 0;
				while(i < nparam) {
					Fk_1 = 0;
					n = 0;
					while(n < NData) {
						Fk_1+= HH[i, n] * Wko[n] * Hko[n];
						n++;
					}
					B[i] = Fk_1;
					fk+= Fk_1 * Fk_1;
					i++;
				}
				if(fk < eps3 * eps3) {
					kriterij3 = true;
				} else {
					// Each retry solves (A + vm·diag A)·Bit1 = B from the same Bit. ovdeNeStoji
					// stays true only when every candidate component lies strictly inside its
					// bounds.
					do {
						i = 0;
						while(i < nparam) {
							j = 0;
							while(j < nparam) {
								B1[i, j] = A[i, j];
								j++;
							}
							i++;
						}
						i = 0;
						while(i < nparam) {
							B1[i, i]+= vm * A[i, i];
							i++;
						}

						B1.SystemSolve(B, Bit1);
						i = 0;
						while(i < nparam) {
							Bio[i] = Bit[i] + Bit1[i];
							i++;
						}

						ovdeNeStoji = true;
						for(i = 0; i < nparam; i++) {
							if(Bio[i] <= p[i, 1] || Bio[i] >= p[i, 2]) ovdeNeStoji = false;
						}
						prihvaceno = true;
						if(ovdeNeStoji) {
							// The in-bounds candidate goes straight into column 0 of p, and the
							// model is rerun on it.
							for(i = 0; i < nparam; i++) p[i, 0] = Bio[i];

							model.ResetModel();
							SSE = 0;
							k = startInd;
							n = 0;
							while(n < NData) {
								Fk_1 = y[k] - model.ProcessControlOutput(x[k]);
								Hko[n] = Fk_1;
								SSE+= Fk_1 * Wko[n] * Fk_1;
								n++;
								k+= stepInd;
							}

							s = 0;
							i = 0;
							while(i < nparam) {
								// Predicted reduction Σ Bit1ᵢ(vm·Bit1ᵢ·A[i,i] + Bᵢ). Example: Bit1
								// = (0.1), vm = 0.01, A = 4 and B = 2 give 0.1 × 2.004 = 0.2004.
								s+= Bit1[i] * (vm * Bit1[i] * A[i, i] + B[i]);
								i++;
							}
							s = (SSE0 - SSE) / s;
							prihvaceno = s > eps4;
						}
						// Each rejection multiplies vm by 11 (cap 1e7) and adds a count. Only a
						// candidate the model actually ran on has touched p, so only then is p
						// restored to Bit.
						if(!ovdeNeStoji || !prihvaceno) {
							vm = Math.Min(vm * vm2, 10000000);
							brojac1++;
							if(!prihvaceno) {
								for(i = 0; i < nparam; i++) p[i, 0] = Bit[i];
								model.ResetModel();
							}
						}
					} while((!ovdeNeStoji || !prihvaceno) && vm < 9E+06);

					// Division by 9 happens after every inner loop, accepted or not, with a floor
					// of 1e-7.
					vm = Math.Max(vm / viz, 1E-07);
					// Once the damping saturates without an accepted step, Bit stays as it was.
					if(ovdeNeStoji && prihvaceno) {
						Bio.CopyTo(Bit, 0);
						SSE0 = SSE;
					}

					Fk_1 = 0;
					fk = 0;
					i = 0;
					while(i < nparam) {
						Fk_1+= Bit1[i] * Bit1[i];
						fk+= Bit[i] * Bit[i];
						i++;
					}
					kriterij1 = Fk_1 / fk < eps1 * eps1;

					// SSE is that of the last candidate the model evaluated.
					kriterij2 = SSE <= (NData - nparam + 1) * eps2 * eps2;
				}
			} while(!(kriterij1 | kriterij2 | kriterij3) && brojac1 <= MaxIteration);

			// Covariance, half-widths, fitted curve and fit indices follow the same scheme as
			// LSEstimationOld.
			if((kriterij1 | kriterij2 | kriterij3) && brojac1 <= MaxIteration) {
				ParamMatrix pmHH = new ParamMatrix(nparam);
				double CDouble = 0;
				Tko = new double[x.Length];
				// Bi still holds the start values: it takes the last accepted parameters before
				// the final statistics.
				Bi.CopyFrom(Bit);

				k = 0;
				while(k < x.Length) {
					// Tko covers every index of x and feeds CDouble, FittedData and every TABR and
					// RESR slot.
					Tko[k] = y[k] - model.ProcessControlOutput(x[k]);
					k++;
				}

				SSE = 0;
				k = startInd;
				n = 0;
				while(n < NData) {
					SSE = Tko[k];
					CDouble+= SSE * w[k] * SSE;
					n++;
					k+= stepInd;
				}
				// NData − NumberModelParameters + 1 is the divisor of the weighted residual
				// variance.
				CDouble = CDouble / (NData - model.NumberModelParameters + 1);

				k = startInd;
				n = 0;
				while(n < NData) {
					model.ProcessData(x[k], ux);
					for(i = 0; i < nparam; i++) HH[i, n] = ux[i + 1];
					n++;
					k+= stepInd;
				}
				i = 0;
				while(i < nparam) {
					j = i;
					while(j < nparam) {
						SSE = 0;
						n = 0;
						while(n < NData) {
							SSE+= HH[i, n] * Wko[n] * HH[j, n] / CDouble;
							n++;
						}
						pmHH[i, j] = SSE;
						if(i != j) pmHH[j, i] = SSE;
						j++;
					}
					i++;
				}

				ParamMatrix Ad = pmHH.Inverse();

				i = 0;
				while(i < nparam) {
					j = 0;
					while(j < nparam) {
						cor[i, j] = Ad[i, j] / Math.Sqrt(Ad[i, i] * Ad[j, j]);
						j++;
					}
					i++;
				}
				i = 0;
				while(i < nparam) {
					EstParam[i, 0] = Bi[i];
					// No std factor here: CDouble already scales the covariance Ad.
					EstParam[i, 1] = 2.576 * Math.Sqrt(Ad[i, i]);
					i++;
				}

				Bi.CopyTo(p, 0);
				n = startInd;
				while(n < startInd + Np) {
					FittedData[n - startInd, 0] = x[n];
					FittedData[n - startInd, 1] = y[n] - Tko[n];
					n++;
				}

				double[] TABR = new double[5];
				double[] RESR = new double[5];

				k = 0;
				while(x[k] < 0 && k < x.Length) k++;
				n = k;
				kraj = (uint)(x.Length - 1);
				SSE = 0;
				double sr;
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					k++;
				}
				RESR[0] = SSEo;
				// Fit index for the whole non-negative range. Each segment below shares its
				// boundary index with the next.
				TABR[0] = 1.0 - Math.Sqrt(SSEo / SSE0);

				ponudjeno = x[x.Length - 1];
				k = n;
				while(x[k] <= 0.33 * ponudjeno && k < x.Length) k++;
				kraj = k;
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					k++;
				}
				RESR[1] = SSEo;
				TABR[1] = 1.0 - Math.Sqrt(SSEo / SSE0);
				n = kraj;
				k = n;
				while(x[k] <= 0.66 * ponudjeno && k < x.Length) k++;
				kraj = k;
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					k++;
				}
				RESR[2] = SSEo;
				TABR[2] = 1.0 - Math.Sqrt(SSEo / SSE0);
				n = kraj;
				kraj = (uint)x.Length - 1;
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					k++;
				}
				RESR[3] = SSEo;
				TABR[3] = 1.0 - Math.Sqrt(SSEo / SSE0);

				SSE0 = 0;
				SSEo = 0;
				k = startInd;
				n = 0;
				// Slot 4 sums |y| and |r| only at the sampled points.
				while(n < NData) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					n++;
					k+= stepInd;
				}
				RESR[4] = SSEo;
				TABR[4] = 1.0 - Math.Sqrt(SSEo / SSE0);

				i = 0;
				while(i < nparam) {
					Hkoo[i] = EstParam[i, 1];
					i++;
				}
				// TransferStatistics receives the half-widths and both index arrays before
				// SequentialRun overwrites SeqParam.
				model.TransferStatistics(Hkoo, TABR, RESR);
				SequentialRun();
				EstimationOK = true;
			} else {
				CleanUpResults();
			}
			CleanUp();
		}

		/// <summary>
		/// Variant with a ratio-based damping update and an inner retry loop that runs until a step
		/// is accepted or the damping saturates.
		/// </summary>
		public void LSEstimation3(float[] x, float[] y, float[] w, uint ns, uint ne, uint step, float std, INLSProcessable mod, uint mi = 100) {
			if (ne > x.Length - 1 ||
			    ne > y.Length - 1 ||
			    std < 0 ||
			    ne < ns ||
			    (ne - ns) / step < 3 ||
			    mi < 1
			) {
				CleanUpResults();
				return;
			}

			Time = x;
			Temp = y;
			model = mod;
			startInd = ns;
			Np = ne - startInd + 1;
			stepInd = step;
			NData = Np % stepInd == 0 ? Np / stepInd : Np / stepInd + 1; //number of data points to be fitted
			// Here std must be strictly below float.Epsilon to be replaced by 1e-6.
			StdDev = (std - 0f) < float.Epsilon ? 0.000001 : std;
			eps2 = StdDev / 2;
			MaxIteration = mi;
			Initialize();
			NIteration = 0;
			EstimationOK = false;
			double[,] A;
			double[] B;
			double[,] HH;
			double[] Hko;
			double[] Wko;
			double[] Tko;
			double[] Hkoo;
			double[] ux;
			byte i, j;
			uint k, n, kraj;
			double fk, Fk_1, SSE, SSE0, SSEo, vm, s;
			double[] Bit = new double[nparam];
			double[] Bit1 = new double[nparam];
			double[] Bio = new double[nparam];
			A = new double[nparam, nparam];
			ParamMatrix B1 = new ParamMatrix(nparam);
			HH = new double[nparam, NData];
			Hko = new double[NData];
			Wko = new double[NData];
			B = new double[nparam];
			ux = new double[nparam + 1];
			Hkoo = new double[nparam];
			bool kriterij1 = false;
			bool kriterij2 = false;
			bool kriterij3 = false;
			bool pomocna, prihvaceno;
			double vm2;
			uint brojac1 = 0;
			float ponudjeno;

			// vm2 starts at 2 and doubles with each rejection, so successive retries multiply vm
			// by 2, 4, 8, … From 1e-4, nine rejections reach 3.5e9 and end the inner loop; eight
			// reach only 6.9e6.
			vm2 = 2.0;

			Bi.CopyTo(Bit);
			Bi.CopyTo(BiBU);
			model.ResetModel();
			SSE0 = 0;
			SSE = 0;

			k = startInd;
			n = 0;
			while(n < NData) {
				Fk_1 = y[k] - model.ProcessControlOutput(x[k]);
				Hko[n] = Fk_1;
				Wko[n] = w[k];
				SSE0+= Fk_1 * Wko[n] * Fk_1;

				n++;
				k+= stepInd;
			}

			k = startInd;
			n = 0;
			while(n < NData) {
				model.ProcessData(x[k], ux);
				for(i = 0; i < nparam; i++)
					HH[i, n] = ux[i + 1];
				n++;
				k+= stepInd;
			}

			vm = 0.0001;

			do {
				brojac1++;
				k = startInd;
				n = 0;
				while(n < NData) {
					model.ProcessData(x[k], ux);
					for(i = 0; i < nparam; i++) HH[i, n] = ux[i + 1];
					n++;
					k+= stepInd;
				}

				i = 0;
				while(i < nparam) {
					j = i;
					while(j < nparam) {
						Fk_1 = 0;
						n = 0;
						while(n < NData) {
							Fk_1+= HH[i, n] * Wko[n] * HH[j, n];
							n++;
						}
						A[i, j] = Fk_1;
						if(i != j) A[j, i] = Fk_1;
						j++;
					}
					i++;
				}

				fk = 0;
				i = 0;
				while(i < nparam) {
					Fk_1 = 0;
					n = 0;
					while(n < NData) {
						Fk_1+= HH[i, n] * Wko[n] * Hko[n];
						n++;
					}
					B[i] = Fk_1;
					fk+= Fk_1 * Fk_1;
					i++;
				}
				if(fk < eps3 * eps3) {
					kriterij3 = true;
				} else {
					s = 0;
					do {
						i = 0;
						while(i < nparam) {
							j = 0;
							while(j < nparam) {
								B1[i, j] = A[i, j];
								j++;
							}
							i++;
						}
						i = 0;
						while(i < nparam) {
							B1[i, i]+= vm * A[i, i];
							i++;
						}

						B1.SystemSolve(B, Bit1);
						i = 0;
						while(i < nparam) {
							Bio[i] = Bit[i] + Bit1[i];
							i++;
						}

						pomocna = true;
						for(i = 0; i < nparam; i++) {
							if(Bio[i] <= p[i, 1] || Bio[i] >= p[i, 2]) pomocna = false;
						}
						prihvaceno = true;
						if(pomocna) {
							for(i = 0; i < nparam; i++) p[i, 0] = Bio[i];

							model.ResetModel();
							SSE = 0;
							k = startInd;
							n = 0;
							while(n < NData) {
								Fk_1 = y[k] - model.ProcessControlOutput(x[k]);
								Hko[n] = Fk_1;
								SSE+= Fk_1 * Wko[n] * Fk_1;
								n++;
								k+= stepInd;
							}

							s = 0;
							i = 0;
							while(i < nparam) {
								// Predicted reduction in the same diagonal-scaled form as
								// LSEstimation. It divides the actual reduction SSE0 − SSE to give
								// the gain ratio.
								s+= Bit1[i] * (vm * Bit1[i] * A[i, i] + B[i]);
								i++;
							}
							s = (SSE0 - SSE) / s;
							prihvaceno = s > eps4;
						}
						if(!pomocna || !prihvaceno) {
							brojac1++;
							// vm grows by the current vm2, which doubles at once, so each retry
							// damps more sharply than the last.
							vm*= vm2;
							vm2*= 2;
							if(!prihvaceno) {
								for(i = 0; i < nparam; i++) p[i, 0] = Bit[i];
								model.ResetModel();
							}
						}
					} while((!pomocna || !prihvaceno) && vm < 9E+06);

					// Damping update after the inner loop: vm is multiplied by max(1/3, 1 -
					// (2s-1)^3). For a ratio s = 1 the factor is 1/3. For s = 0.5 it is 1, so vm
					// is unchanged. The rejection multiplier vm2 is reset to 2 so the next run of
					// rejections starts with a gentle increase again.
					vm*= Math.Max(0.333, 1.0 - Math.Pow(2 * s - 1, 3));
					vm2 = 2.0;
					if(pomocna && prihvaceno) {
						Bio.CopyTo(Bit, 0);
						SSE0 = SSE;
					}

					Fk_1 = 0.0;
					fk = 0.0;
					for(i = 0; i < nparam; i++) {
						Fk_1+= Bit1[i] * Bit1[i];
						fk+= Bit[i] * Bit[i];
					}
					kriterij1 = Fk_1 / fk < eps1 * eps1;

					kriterij2 = SSE <= (NData - nparam + 1) * eps2 * eps2;
				}
			} while(!(kriterij1 | kriterij2 | kriterij3) && brojac1 <= MaxIteration);

			if((kriterij1 | kriterij2 | kriterij3) && brojac1 <= MaxIteration) {
				ParamMatrix pmHH = new ParamMatrix(nparam);
				double CDouble = 0;
				Tko = new double[x.Length];

				// Bit holds the last accepted parameters, and they become Bi for the final
				// statistics.
				Bi.CopyFrom(Bit);

				k = 0;
				while(k < x.Length) {
					Tko[k] = y[k] - model.ProcessControlOutput(x[k]);
					k++;
				}

				SSE = 0;
				k = startInd;
				n = 0;
				while(n < NData) {
					SSE = Tko[k];
					CDouble+= SSE * w[k] * SSE;
					n++;
					k+= stepInd;
				}
				// Weighted residual variance used to scale HHᵀ·W·HH into the inverse covariance.
				CDouble = CDouble / (NData - model.NumberModelParameters + 1);

				k = startInd;
				n = 0;
				while(n < NData) {
					model.ProcessData(x[k], ux);
					for(i = 0; i < nparam; i++) HH[i, n] = ux[i + 1];
					n++;
					k+= stepInd;
				}
				i = 0;
				while(i < nparam) {
					j = i;
					while(j < nparam) {
						SSE = 0;
						n = 0;
						while(n < NData) {
							SSE+= HH[i, n] * Wko[n] * HH[j, n] / CDouble;
							n++;
						}
						pmHH[i, j] = SSE;
						if(i != j) pmHH[j, i] = SSE;
						j++;
					}
					i++;
				}

				ParamMatrix Ad = pmHH.Inverse();

				i = 0;
				while(i < nparam) {
					j = 0;
					while(j < nparam) {
						cor[i, j] = Ad[i, j] / Math.Sqrt(Ad[i, i] * Ad[j, j]);
						j++;
					}
					i++;
				}
				i = 0;
				while(i < nparam) {
					EstParam[i, 0] = Bi[i];
					// 2.576 gives the 99% two-sided normal half-width.
					EstParam[i, 1] = 2.576 * Math.Sqrt(Ad[i, i]);
					i++;
				}

				Bi.CopyTo(p, 0);
				n = startInd;
				while(n < startInd + Np) {
					FittedData[n - startInd, 0] = x[n];
					// Fitted value at each index from ns to ne, taken as y − Tko.
					FittedData[n - startInd, 1] = y[n] - Tko[n];
					n++;
				}

				double[] TABR = new double[5];
				double[] RESR = new double[5];

				k = 0;
				while(x[k] < 0 && k < x.Length) k++;
				n = k;
				kraj = (uint)(x.Length - 1);
				SSE = 0;
				double sr;
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					k++;
				}
				RESR[0] = SSEo;
				TABR[0] = 1.0 - Math.Sqrt(SSEo / SSE0);

				ponudjeno = x[x.Length - 1];
				k = n;
				while(x[k] <= 0.33 * ponudjeno && k < x.Length) k++;
				kraj = k;
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					k++;
				}
				RESR[1] = SSEo;
				// Segment 1 runs from the first non-negative x through the first index past 33% of
				// the last x.
				TABR[1] = 1.0 - Math.Sqrt(SSEo / SSE0);
				n = kraj;
				k = n;
				while(x[k] <= 0.66 * ponudjeno && k < x.Length) k++;
				kraj = k;
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					k++;
				}
				RESR[2] = SSEo;
				TABR[2] = 1.0 - Math.Sqrt(SSEo / SSE0);
				n = kraj;
				kraj = (uint)x.Length - 1;
				SSE0 = 0;
				SSEo = 0;
				k = n;
				while(k <= kraj) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					k++;
				}
				RESR[3] = SSEo;
				// Segment 3 runs from the 66% boundary index to the end of the data.
				TABR[3] = 1.0 - Math.Sqrt(SSEo / SSE0);

				SSE0 = 0;
				SSEo = 0;
				k = startInd;
				n = 0;
				while(n < NData) {
					sr = y[k];
					SSE0+= Math.Abs(sr);
					sr = Tko[k];
					SSEo+= Math.Abs(sr);
					n++;
					k+= stepInd;
				}
				RESR[4] = SSEo;
				// Slot 4 covers only the strided sample points used in the fit.
				TABR[4] = 1.0 - Math.Sqrt(SSEo / SSE0);

				i = 0;
				while(i < nparam) {
					Hkoo[i] = EstParam[i, 1];
					i++;
				}
				model.TransferStatistics(Hkoo, TABR, RESR);
				// SequentialRun runs with p holding the fitted values, before CleanUp releases
				// Time, Temp and Pi.
				SequentialRun();
				EstimationOK = true;
			} else {
				CleanUpResults();
			}
			CleanUp();
		}


	}											//class DiffusivityEstimation
}
