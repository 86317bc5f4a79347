/*
 * Declares the baseline-correction modes, a double-to-double delegate, and the interface a fit
 * object exposes: reset, output, sensitivities and parameter table.
 */
using System;

namespace WelleTo
{
    #region BaseLineCorrection
    public enum BLCorrectionType : byte { Horizontal = 0, Linear = 1, Offset = 2 }
    #endregion

    #region Root Finder
    public delegate Double Del1(double x);
    #endregion

    #region NLSInterface
    public interface LS_Interface
    {
        void Reset();
        Double ControlOutput(double a);   
        void Sensitivities(double a, Double[] b);
        Double[,] ParameterArray();
    }
    #endregion
}
