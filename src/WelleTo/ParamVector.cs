using System;

namespace WelleTo {
    /// <summary>
    /// Fixed-size vector of doubles. The dimension is a byte, so it is set once at construction and
    /// never exceeds 255.
    /// </summary>
    public class ParamVector {
        private byte _dim;
        private double[] c;

        /// <summary>
        /// Read only property of the vector dimension
        /// </summary>
        public byte Dim {
            get { return this._dim; }
        }

        /// <summary>
        /// Constructor of a zero vector of given dimension
        /// </summary>
        /// <param name="n">Dimension</param>
        public ParamVector(byte n) {
            this._dim = n;
            this.c = new double[n];
        }

        /// <summary>
        /// Constructor of a vector with given components
        /// </summary>
        /// <param name="v">array of initial values. Dimension is deduced from it</param>
        public ParamVector(double[] v) {
            // The cast truncates silently: an array of 300 elements gives dimension 44, and only
            // its first 44 values are copied.
            this._dim = (byte)v.Length;
            this.c = new double[this._dim];
            for(byte i=0; i < this._dim; i++)
                this.c[i] = v[i];
        }
        /// <summary>
        /// Constructor of a vector with given components
        /// </summary>
        /// <param name="v">array of initial values. Dimension is deduced from it</param>
        public ParamVector(float[] v) {
            // Same truncation as the double[] constructor; each float widens to double when
            // copied.
            this._dim = (byte)v.Length;
            this.c = new double[this._dim];
            for(byte i=0; i < this._dim; i++)
                this.c[i] = v[i];
        }
        /// <summary>
        /// Constructor of a vector with component values from 2D array at given index
        /// </summary>
        /// <param name="v">2D Array of real numbers</param>
        /// <param name="ind">Index specifying which column is taken</param>
        public ParamVector(double[,] v, byte ind) {
            // Only the column index is checked. The rows of v are all read, and the row count is
            // cast to byte just like an array length.
            if(ind > v.GetLength(1) - 1)
                throw new ArgumentException("Constructor [,]: Vector dimensions don't match");

            // The dimension is the number of rows of v, so the column taken has one component per
            // row.
            this._dim = (byte)v.GetLength(0);
            this.c = new double[this._dim];
            for(byte i = 0; i < this._dim; i++)
                this.c[i] = v[i, ind];
        }

        /// <summary>
        /// Default indexer for individual values
        /// </summary>
        public double this[byte i] {
            get {
                // A byte index is never negative, so a single upper-bound test covers the whole
                // range.
                if(i < this._dim) return this.c[i];
                else throw new IndexOutOfRangeException();
            }
            set {
                if(i < this._dim) this.c[i] = value;
                else throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// Sum of the square of all terms
        /// </summary>
        public double SSq {
            get {
                // Squared Euclidean norm with no square root; an empty vector gives 0.0.
                double sq = 0.0;
                for(byte i = 0; i < this._dim; i++)
                    sq += (this.c[i] * this.c[i]);
                return sq;
            }
        }

        #region operatorOverloads
        /// <summary>
        /// Operator addition to add two vectors
        /// </summary>
        public static ParamVector operator +(ParamVector v1, ParamVector v2) {
            if(v1._dim != v2._dim)
                throw new ArgumentException("Vector dimensions don't match");
            byte rows = v1._dim;
            ParamVector p = new ParamVector(rows);
            for(byte i = 0; i < rows; i++)
                p.c[i] = v1.c[i] + v2.c[i];

            return p;
        }
        /// <summary>
        /// Operator substrction to substract two vectors
        /// </summary>
        public static ParamVector operator -(ParamVector v1, ParamVector v2) {
            if(v1._dim != v2._dim)
                throw new ArgumentException("Vector dimensions don't match");
            byte rows = v1._dim;
            ParamVector p = new ParamVector(rows);
            for(byte i = 0; i < rows; i++)
                p.c[i] = v1.c[i] - v2.c[i];

            return p;
        }
        /// <summary>
        /// Amplification of a vector by a scalar coefficient
        /// </summary>
        /// <param name="d">Value of coefficient</param>
        /// <param name="v">Vector to multiply</param>
        public static ParamVector operator *(double d, ParamVector v) {
            // No dimension check is needed here, since the result has the same dimension as v.
            byte m = v._dim;
            ParamVector p = new ParamVector(m);
            for(byte i = 0; i < m; i++)
                p.c[i] = d * v.c[i];

            return p;
        }
        /// <summary>
        /// Amplification of a vector by a scalar coefficient. Linear operator alternate order
        /// </summary>
        /// <param name="v">Vector to multiply</param>
        /// <param name="d">Value of coefficient</param>
        public static ParamVector operator *(ParamVector v, double d) {
            return (d * v);
        }
        /// <summary>
        /// Amplification of a vector by a scalar coefficient
        /// </summary>
        /// <param name="v">Vector to multiply</param>
        /// <param name="d">Value of coefficient</param>
        public static ParamVector operator /(ParamVector v, double d) {
            // Multiplies by the reciprocal, so d = 0 gives infinities or NaN rather than throwing.
            return (1.0 / d * v);
        }
        /// <summary>
        /// Dot product of 2 vectors of same dimension 
        /// </summary>
        public static double operator *(ParamVector v1, ParamVector v2) {
            // Dimensions must be equal, for example (1,2,3)·(4,5,6) = 4+10+18 = 32.
            if(v1._dim != v2._dim)
                throw new ArgumentException("Dot product: Vector dimensions don't match");
            double sum = 0.0;
            byte m = v1._dim;
            for(byte i = 0; i < m; i++)
                sum += v1.c[i] * v2.c[i];

            return sum;
        }
        /// <summary>
        /// Linear application by a ParamMatrix and ensuing projection on a ParamVector subspace
        /// </summary>
        /// <param name="M">Matrix applied to the vector</param>
        /// <param name="v">Vector to which M is applied</param>
        public static ParamVector operator *(ParamMatrix M, ParamVector v) {
            // The column count of M must equal the vector dimension. The result has M.DimRow
            // components, so a 3x2 matrix maps a 2-vector to a 3-vector.
            if(M.DimCol != v._dim)
                throw new ArgumentException("Matrix and vector dimensions don't match");
            byte i, j;
            byte rows = M.DimRow;
            byte cols = M.DimCol;
            ParamVector m = new ParamVector(rows);
            // m starts at zero from its constructor, so the products can be summed straight into
            // m.c[i].
            for(i = 0; i < rows; i++) {
                for(j = 0; j < cols; j++)
                    m.c[i] += M[i, j] * v.c[j];
            }
            return m;
        }
        /// <summary>
        /// Outer product operator ("tensor product")
        /// </summary>
        /// <param name="v1">Row vector</param>
        /// <param name="v2">Column vector</param>
        public static ParamMatrix operator %(ParamVector v1, ParamVector v2) {
            // No dimension check is needed: any pair gives a v1.Dim x v2.Dim matrix, e.g.
            // (1,2)%(3,4,5) is 2x3 with row 0 = (3,4,5).
            byte i, j;
            byte rows = v1._dim;
            byte cols = v2._dim;
            ParamMatrix M = new ParamMatrix(rows, cols);
            for(i = 0; i < rows; i++) {
                for(j = 0; j < cols; j++)
                    M[i, j] = v1.c[i] * v2.c[j];
            }
            return M;
        }
        #endregion

        /// <summary>
        /// Copy current content to a vector
        /// </summary>
        /// <param name="v">Vector to write content into</param>
        public void CopyTo(ParamVector v) {
            // Writes into an existing vector, so its dimension must already match.
            if(this._dim != v._dim)
                throw new ArgumentException("CopyTo ParamVector: Vector dimensions don't match");
            for(byte i = 0; i < this._dim; i++)
                v.c[i] = this.c[i];
        }
        /// <summary>
        /// Copy current content to an array
        /// </summary>
        /// <param name="v">array to write content into</param>
        public void CopyTo(double[] v) {
            if(this._dim != v.Length)
                throw new ArgumentException("CopyTo []: Vector dimensions don't match");
            for(byte i = 0; i < this._dim; i++)
                v[i] = this.c[i];
        }
        /// <summary>
        /// Copy contents of an array to the vector
        /// </summary>
        /// <param name="v">array of values</param>
        public void CopyFrom(double[] v) {
            // Overwrites every component, so the array length must equal the dimension.
            if(this._dim != v.Length)
                throw new ArgumentException("CopyTo []: Vector dimensions don't match");
            for(byte i = 0; i < this._dim; i++)
                this.c[i] = v[i];
        }
        /// <summary>
        /// Copy current content to a 2D array
        /// </summary>
        /// <param name="v">2D array to write into</param>
        /// <param name="ind">index of the column to write</param>
        public void CopyTo(double[,] v, byte ind) {
            // Only the column index is checked. If v has fewer rows than the dimension, writing
            // into it throws.
            if(ind > v.GetLength(1) - 1)
                throw new ArgumentException("CopyTo [,]: Vector dimensions don't match");
            for(byte i = 0; i < this._dim; i++)
                v[i, ind] = this.c[i];
        }

        /// <summary>
        /// Set all values to 0
        /// </summary>
        public void SetToZero() {
            for(byte i = 0; i < _dim; i++)
                c[i] = 0.0;
        }

        /// <summary>
        /// print to check contents
        /// </summary>
        public override string ToString() {
            string msg = "";
            // One component per line with three decimals, plus a trailing blank line.
            for(byte i = 0; i < this._dim; i++)
                msg += this.c[i].ToString("F3").PadLeft(8) + "\n";
            msg += "\n";
            return msg;
        }
    }
}
