/*
 * Computes a heat-spreading response at one detector position, plus its analytic partial
 * derivatives with respect to the in-plane diffusivity and the loss constant. Parameters arrive in
 * one of two ways. The seven-element InitModel supplies them all at once. Otherwise ConfigSample
 * fixes the geometry first, and InitModel(v1, v2) then supplies the diffusivity and loss constant;
 * it refuses them until the geometry is valid. Eval, DerDiff and DerLoss all return 0 until
 * OKModelStatus is set, and also for non-positive t. All three share the output, s1 and s2 fields
 * as scratch space.
 */
using System;

namespace DiffusivityModel
{
    /// <summary>
    /// Slot heat-spreading model: a Gaussian line-source sum with image sources at multiples of the
    /// half-width, damped by exp(-t/loss)/sqrt(t).
    /// </summary>
    public class LinearSlotClass
    {
        protected double width, depth, thickness, slot_offset, diff_InPlane, diff_Thickness, loss_constant;
        /// <summary>
        /// output, s1 and s2 are scratch values that every Eval, DerDiff and DerLoss call
        /// overwrites. detect_position is fixed by the constructor.
        /// </summary>
        private double detect_position, output, s1, s2;
        public bool OKModelStatus, SampleConfigOK;
        public LinearSlotClass(float p = 0)
        {
            OKModelStatus = false;
            detect_position = p;
        }
        /// <summary>
        /// Copies the geometry and diff_Thickness into c, but not diff_InPlane or loss_constant. c
        /// must receive those through InitModel(v1, v2).
        /// </summary>
        protected void CopySampleConfigTo(LinearSlotClass c)
        {
            c.width = width; c.depth = depth; c.thickness = thickness;
            c.slot_offset = slot_offset; c.diff_Thickness = diff_Thickness;
            c.SampleConfigOK = SampleConfigOK;
        }
        public void ConfigSample(double wid, double deep, double thick, double so)
        {
            if ((wid <= 0) || (deep <= 0) || (thick <= 0) || (so <= 0))
            {
                SampleConfigOK = false;
            }
            else
            {
                // Stored as half of the given width, and Eval multiplies it by 2i. So wid = 10
                // gives width 5 and image shifts from -40 to 50.
                width = wid / 2;
                depth = deep;
                thickness = thick;
                slot_offset = so;
                SampleConfigOK = true;
            }
        }
        public void InitModel(double[] p)
        {
            // Needs at least seven entries. The slot offset p[3] may be zero here, whereas
            // ConfigSample rejects a zero offset.
            if ((p[0] <= 0)||(p[1] <= 0)||(p[2] <= 0)||(p[3] < 0)||(p[4] <= 0)||(p[5] <= 0)||(p[6] <= 0))
            {
                OKModelStatus = false;
            }
            else
            {
                width = p[0] / 2; depth = p[1]; thickness = p[2]; slot_offset = p[3];
                diff_InPlane = p[4]; diff_Thickness = p[5]; loss_constant = p[6];
                OKModelStatus = true;
            }
        }
        public void InitModel(double v1, double v2)
        {
            if ((v1 <= 0) || (v2 <= 0) || !SampleConfigOK)
            {
                OKModelStatus = false;
            }
            else
            {
                diff_InPlane = v1; loss_constant = v2;
                OKModelStatus = true;
            }
        }
        public double Eval(double t)
        {
            if (!OKModelStatus || (t <= 0)) return 0;
            output = 0;
            // Ten image indices, -4 through 5. Each adds one source at position minus offset and
            // one at position plus offset.
            for (int i = -4; (i < 6); i++)
            {
                s1 = (2 * i) * width + detect_position - slot_offset;
                s2 = (2 * i) * width + detect_position + slot_offset;
                output += Math.Exp(-s1 * s1 / (4 * diff_InPlane * t)) + Math.Exp(-s2 * s2 / (4 * diff_InPlane * t));
            }
            return (output * Math.Exp(-t / loss_constant) / Math.Sqrt(t));
        }
        public double DerDiff(double t)
        {
            if (!OKModelStatus || (t <= 0)) return 0;
            output = 0;
            for (int i = -4; (i < 6); i++)
            {
                s1 = (2 * i) * width + detect_position - slot_offset;
                s2 = (2 * i) * width + detect_position + slot_offset;
                output += s1 * s1 * Math.Exp(-s1 * s1 / (4 * diff_InPlane * t)) + s2 * s2 * Math.Exp(-s2 * s2 / (4 * diff_InPlane * t));
            }
            // The derivative of exp(-s^2/(4Dt)) with respect to D is s^2/(4D^2 t) times the same
            // exponential. So the s^2-weighted sum is divided by 4*D^2*t as well as by the sqrt(t)
            // that Eval uses.
            return (output * Math.Exp(-t / loss_constant) / (Math.Sqrt(t) * 4 * diff_InPlane * diff_InPlane * t));
        }
        public double DerLoss(double t)
        {
            if (!OKModelStatus || (t <= 0)) return 0;
            output = 0;
            for (int i = -4; (i < 6); i++)
            {
                s1 = (2 * i) * width + detect_position - slot_offset;
                s2 = (2 * i) * width + detect_position + slot_offset;
                output += Math.Exp(-s1 * s1 / (4 * diff_InPlane * t)) + Math.Exp(-s2 * s2 / (4 * diff_InPlane * t));
            }
            // Differs from Eval only by the factor t/loss^2, which is the derivative of
            // exp(-t/loss) with respect to loss.
            return (output*t*Math.Exp(-t/loss_constant)/ (Math.Sqrt(t)*loss_constant* loss_constant));
        }
    }
}
