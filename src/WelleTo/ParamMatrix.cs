using System;

namespace WelleTo {
    /// <summary>
    /// ParamMatrix class pointed on rows and columns
    /// </summary>
    public class ParamMatrix {
        /// <summary>
        /// dim[0] is the row count and dim[1] the column count; both are bytes, so at most 255
        /// each.
        /// </summary>
        private byte[] dim;
        private double[,] c;

        public byte DimRow {
            get { return this.dim[0]; }
        }
        public byte DimCol {
            get { return this.dim[1]; }
        }
        public bool IsSquare {
            get { return (this.dim[0] == this.dim[1]); }
        }

        #region constructors
        public ParamMatrix(byte n) {
            this.dim = new byte[2];
            this.dim[0] = n;
            this.dim[1] = n;
            this.c = new double[n, n];
        }
        public ParamMatrix(byte n, byte m) {
            this.dim = new byte[2];
            this.dim[0] = n;
            this.dim[1] = m;
            this.c = new double[n, m];
        }
        /// <summary>
        /// Same byte truncation as the vector constructors if either side exceeds 255.
        /// </summary>
        public ParamMatrix(double[,] m) {
            this.dim = new byte[2];
            this.dim[0] = (byte)m.GetLength(0);
            this.dim[1] = (byte)m.GetLength(1);
            this.c = new double[this.dim[0], this.dim[1]];
            for(byte i = 0; i < this.dim[0]; i++) {
                for(byte j = 0; j < this.dim[1]; j++)
                    this.c[i, j] = m[i, j];
            }
        }
        #endregion

        /// <summary>
        /// Default indexer for individual values
        /// </summary>
        public double this[byte i, byte j] {
            get {
                // The getter tests with || but the setter with &&. Indices outside c still throw
                // from the array access itself.
                if(i < this.dim[0] || j < this.dim[1]) return this.c[i, j];
                else throw new IndexOutOfRangeException();
            }
            set {
                if(i < this.dim[0] && j < this.dim[1]) this.c[i, j] = value;
                else throw new IndexOutOfRangeException();
            }
        }

        #region operatorOverloads
        /// <summary>
        /// Operator addition to add two matrices
        /// </summary>
        public static ParamMatrix operator +(ParamMatrix m1, ParamMatrix m2) {
            if((m1.dim[0] != m2.dim[0]) || (m1.dim[1] != m2.dim[1]))
                throw new ArgumentException("Matrix dimensions don't match");
            byte rows = m1.dim[0];
            byte cols = m1.dim[1];
            ParamMatrix m = new ParamMatrix(rows, cols);
            for(byte i = 0; i < rows; i++) {
                for(byte j = 0; j < cols; j++)
                    m.c[i, j] = m1.c[i, j] + m2.c[i, j];
            }
            return m;
        }
        /// <summary>
        /// Operator substraction to substract two matrices
        /// </summary>
        public static ParamMatrix operator -(ParamMatrix m1, ParamMatrix m2) {
            if((m1.dim[0] != m2.dim[0]) || (m1.dim[1] != m2.dim[1]))
                throw new ArgumentException("Matrix dimensions don't match");
            byte rows = m1.dim[0];
            byte cols = m1.dim[1];
            ParamMatrix m = new ParamMatrix(rows, cols);
            for(byte i = 0; i < rows; i++) {
                for(byte j = 0; j < cols; j++)
                    m.c[i, j] = m1.c[i, j] - m2.c[i, j];
            }
            return m;
        }
        /// <summary>
        /// Amplification of a matrix by a scalar coefficient
        /// </summary>
        /// <param name="d">Value of coefficient</param>
        /// <param name="m">Matrix to multiply</param>
        public static ParamMatrix operator *(double d, ParamMatrix m) {
            byte rows = m.dim[0];
            byte cols = m.dim[1];
            ParamMatrix p = new ParamMatrix(rows, cols);
            for(byte i = 0; i < rows; i++) {
                for(byte j = 0; j < cols; j++)
                    p.c[i, j] = d * m.c[i, j];
            }
            return p;
        }
        /// <summary>
        /// Amplification of a matrix by a scalar coefficient. Alternate operator order
        /// </summary>
        /// <param name="m">Matrix to multiply</param>
        /// <param name="d">Value of coefficient</param>
        public static ParamMatrix operator *(ParamMatrix m, double d) {
            return (d * m);
        }
        /// <summary>
        /// Amplification of a matrix by a scalar coefficient
        /// </summary>
        /// <param name="m">Matrix to multiply</param>
        /// <param name="d">Value of coefficient</param>
        public static ParamMatrix operator /(ParamMatrix m, double d) {
            return (1.0 / d * m);
        }
        /// <summary>
        /// Matrix product
        /// </summary>
        public static ParamMatrix operator *(ParamMatrix m1, ParamMatrix m2) {
            // Standard row-by-column product: a (r x n) matrix times an (n x c) matrix gives an r
            // x c result.
            double s;
            byte i, j, k;
            byte dim_c = m1.dim[1];
            if (dim_c != m2.dim[0])
                throw new ArgumentException("Matrix dimensions don't match");
            byte rows = m1.dim[0];
            byte cols = m2.dim[1];
            ParamMatrix m = new ParamMatrix(rows, cols);
            for(i = 0; i < rows; i++) {
                for(j = 0; j < cols; j++) {
                    s = 0.0;
                    // Goes through the indexer rather than c directly, so every element access
                    // pays the bounds test.
                    for(k = 0; k < dim_c; k++) s += m1[i, k] * m2[k, j];
                    m[i, j] = s;
                }
            }
            return m;
        }
        #endregion

        #region getSet
        /// <summary>
        /// Set the diagonal of the matrix with values from the array
        /// </summary>
        /// <param name="p">Array of values</param>
        public void SetDiagonal(double[] p) {
            // The matrix must be square and p must hold one value per row. Every off-diagonal
            // entry is cleared too, not just the diagonal set.
            if(p.Length != dim[0] || !this.IsSquare)
                throw new ArgumentException("SetDiagonal: Matrix and Array dimensions don't match");
            for(byte i = 0; i < dim[0]; i++)
                for(byte j = 0; j < dim[0]; j++) 
                    this.c[i, j] = (i == j) ? p[i] : 0.0;
        }
        /// <summary>
        /// Sets matrix row values taken from an array
        /// </summary>
        /// <param name="p">Array of values</param>
        /// <param name="n">Index for row number</param>
        public void SetRow(double[] p, byte n) {
            if(p.Length != dim[1] || n >= dim[0])
                throw new ArgumentException("SetRow: Row number or dimension don't match");
            for(byte j = 0; j < dim[1]; j++)
                c[n, j] = p[j];
        }
        /// <summary>
        /// Set matrix column values taken from an array
        /// </summary>
        /// <param name="p">Array of values</param>
        /// <param name="n">Index for column number</param>
        public void SetColumn(double[] p, byte n) {
            if(p.Length != dim[0] || n >= dim[1])
                throw new ArgumentException("SetColumn: Column number or dimension don't match");
            for(byte i = 0; i < dim[0]; i++)
                c[i, n] = p[i];
        }
        /// <summary>
        /// Returns copy of the diagonal as an array
        /// </summary>
        public double[] GetDiagonal() {
            double[] p = new double[Math.Min(dim[0], dim[1])];
            for(byte i = 0; i < p.Length; i++) p[i] = c[i, i];
            return p;
        }
        /// <summary>
        /// Returns copy of a row as an array
        /// </summary>
        /// <param name="n">Row index</param>
        public double[] GetRow(byte n) {
            if(n >= dim[0])
                throw new ArgumentException("GetRow: Requested row number too high!");
            double[] p = new double[dim[1]];
            for(byte j = 0; j < dim[1]; j++)
                p[j] = c[n, j];
            return p;
        }
        /// <summary>
        /// Returns copy of a column as an array
        /// </summary>
        /// <param name="n">Column index</param>
        public double[] GetColumn(byte n) {
            if(n >= dim[1])
                throw new ArgumentException("GetColumn: Requested column number too high!");
            double[] p = new double[dim[0]];
            for(byte i = 0; i < dim[0]; i++)
                p[i] = c[i, n];
            return p;
        }
        #endregion

        /// <summary>
        /// Sets the matrix to identity
        /// </summary>
        public void Identity() {
            if(!this.IsSquare)
                throw new InvalidOperationException("Matrix not square");
            for(byte i = 0; i < this.dim[0]; i++)
                for(byte j = 0; j < this.dim[1]; j++) 
                    this.c[i, j] = (i == j) ? 1.0 : 0.0;
        }
        /// <summary>
        /// Sets all values to zero
        /// </summary>
        public void SetToZero() {
            for(byte i = 0; i < this.dim[0]; i++)
                for(byte j = 0; j < this.dim[1]; j++)
                    this.c[i, j] = 0.0;
        }
        /// <summary>
        /// Creates a transposed copy of the matrix
        /// </summary>
        public ParamMatrix Transpose() {
            // The result has swapped dimensions: a 2x3 matrix gives a 3x2 one.
            ParamMatrix m = new ParamMatrix(dim[1], dim[0]);
            for(byte i = 0; i < dim[0]; i++)
                for(byte j = 0; j < dim[1]; j++) 
                    m.c[j, i] = this.c[i, j];
            return m;
        }
        /// <summary>
        /// Create an identical copy of the matrix
        /// </summary>
        public ParamMatrix Duplicate() {
            // The new matrix is independent storage, so later edits to either one do not affect
            // the other.
            ParamMatrix m = new ParamMatrix(dim[0], dim[1]);
            for(byte i = 0; i < dim[0]; i++)
                for(byte j = 0; j < dim[1]; j++)
                    m.c[i, j] = this.c[i, j];
            return m;
        }
        /// <summary>
        /// Clone matrix to another one
        /// </summary>
        /// <param name="m">Matrix to write into</param>
        public void CopyTo(ParamMatrix m) {
            if(m.dim[0] != dim[0] || m.dim[1] != dim[1])
                throw new ArgumentException("Matrix dimensions don't match");
            for(byte i = 0; i < dim[0]; i++)
                for(byte j = 0; j < dim[1]; j++)
                    m.c[i, j] = c[i, j];
        }

        /// <summary>
        /// print to check contents
        /// </summary>
        public override string ToString() {
            string msg = "";
            for(byte i = 0; i < this.dim[0]; i++) {
                for(byte j = 0; j < this.dim[1]; j++) msg += this.c[i, j].ToString("F3").PadLeft(8) + " ";
                msg += "\n";
            }
            return msg;
        }

        #region algebraOperators not optimized
        /// <summary>
        /// LUP decomposition with unit lower triangular matrix and pivoting via Gauss
        /// </summary>
        /// <param name="perm">Returned permutation array</param>
        /// <param name="toggle">Sign of the permutation (+1 or -1)</param>
        /// <returns>LU ParamMatrix (L below diagonal, U on and above the diagonal)</returns>
        public ParamMatrix Decompose(out byte[] perm,out int toggle) {
            // Requires a square matrix and works on a copy, so this matrix is left unchanged.
            if(!IsSquare)
                throw new Exception("Attempt decomposition of a non-square matrix");
            byte dim = this.dim[0];
            ParamMatrix m;
            byte i, j, k;      //index
            m = this.Duplicate();
            perm = new byte[dim];
            // perm starts as the identity 0..dim-1; perm[r] records which original row ends up at
            // row r.
            for(i = 0; i < dim; perm[i] = i++) ;
            toggle = 1;

            // The last column needs no elimination, so the loop stops at dim-2. A 1x1 matrix skips
            // the loop entirely.
            for(j = 0; j < dim - 1; j++) { // over matrix columns                        
                // Partial pivoting picks the largest absolute value in column j at or below the
                // diagonal. This limits growth of rounding errors.
                double max = Math.Abs(m[j, j]);
                byte colIdx = j;
                for(k = (byte)(j + 1); k < dim; k++) {
                    if(Math.Abs(m[k, j]) > max) {
                        max = Math.Abs(m[k, j]);          //find row with maximum value in curr column
                        colIdx = (byte)k;
                    }
                }
                // Each row swap flips toggle, so toggle ends as the permutation sign used by
                // Determinant.
                if(colIdx != j) {                          //(de)pivot if needed
                    double[] tmp = m.GetRow(colIdx);
                    m.SetRow(m.GetRow(j), colIdx);
                    m.SetRow(tmp, j);
                    byte tmpP = perm[colIdx];            //log the swap
                    perm[colIdx] = perm[j];
                    perm[j] = tmpP;
                    toggle = -toggle;
                }
                // Once the largest candidate is under 1E-20, the matrix is treated as singular and
                // null is returned instead of dividing.
                if(Math.Abs(m[j, j]) < 1E-20) //dangerous to divide
                    return null;         //matrix is degenerate
                for(k = (byte)(j + 1); k < dim; k++) {
                    // The multiplier is stored in place below the diagonal, forming L with an
                    // implicit unit diagonal.
                    m[k, j] /= m[j, j];      //rowIdx renormalization
                    for(i = (byte)(j + 1); i < dim; i++)
                        m[k, i] -= m[k, j] * m[j, i];
                }
            }
            return m;
        }
        /// <summary>
        /// the LUP algorithm Here the "b vector" is copied to the returned array, and then that array is transformed
        /// into the "x vector" because the "b vector" is no longer needed in the calling context
        /// </summary>
        private double[] HelperSolve(ParamMatrix luMatrix,double[] b) {
            // b must already be permuted by perm. The diagonal of L is 1, so forward substitution
            // starts at row 1 with no division.
            byte dim = luMatrix.dim[0];
            int i,j;

            //solve L*y = b;
            double[] x = new double[dim];
            // Working on a copy keeps the caller's b unchanged.
            b.CopyTo(x,0);
            for(i = 1; i < dim; ++i) {
                double sum = x[i];
                for(j = 0; j < i; ++j)
                    sum -= luMatrix[(byte)i, (byte)j] * x[j];
                x[i] = sum;
            }

            //solve upper U*x = y
            x[dim - 1] /= luMatrix[(byte)(dim - 1), (byte)(dim - 1)];
            // i is an int so the loop can reach -1 and stop; a byte counter would wrap to 255.
            for(i = dim - 2; i >= 0; --i) {
                double sum = x[i];
                for(j = (byte)(i + 1); j < dim; ++j)
                    sum -= luMatrix[(byte)i, (byte)j] * x[j];
                x[i] = sum / luMatrix[(byte)i, (byte)i];
            }
            return x;
        }
        /// <summary>
        /// Computes quadratic matrix inverse of current matrix (LUP decomposition method)
        /// </summary>
        public ParamMatrix Inverse() {
            if(!this.IsSquare)
                throw new InvalidOperationException("Inverse: Matrix not square");

            byte dim = this.dim[0];
            byte i, j;
            byte[] perm;
            int ws;
            ParamMatrix res = this.Duplicate();
            // Decompose runs even for 1x1, but its result is then ignored.
            ParamMatrix result = this.Decompose(out perm, out ws);
            double[] b = new double[dim];

            if(this.dim[0] == 1) {        //[[x]]^-1=[[1/x]]
                // A 1x1 matrix bypasses the singularity test, so a zero entry gives infinity.
                res[0, 0] = 1.0 / this.c[0, 0];
                return res;
            } else {
                if(result == null)
                    throw new Exception("Inverse: Unable to compute inverse");
                // Column i of the inverse solves M x = e_i. Row j of the permuted right side is 1
                // exactly when perm[j] == i.
                for(i = 0; i < dim; i++) {
                    for(j = 0; j < dim; j++) {
                        if(i == perm[j]) b[j] = 1.0; else b[j] = 0.0;
                    }
                    double[] x = HelperSolve(result, b);
                    for(j = 0; j < dim; j++) res[j, i] = x[j];
                }
                return res;
            }
        }
        /// <summary>
        /// ParamMatrix Determinant alogorithm optimized with decomposition into LUP
        /// </summary>
        /// <returns>ParamMatrix determinant</returns>
        public double Determinant() {
            if(!this.IsSquare)
                throw new InvalidOperationException("Determinant: Matrix not square");
            if(this.dim[0] == 1)
                return this.c[0, 0];
            else if(this.dim[0] == 2)
                return (this.c[0, 0] * this.c[1, 1] - this.c[1, 0] * this.c[0, 1]);
            else {
                byte[] perm;
                int ws;
                ParamMatrix luResult = this.Decompose(out perm, out ws);
                if(luResult == null)
                    throw new InvalidOperationException("Determinant: Unable to compute MatrixDeterminant");
                // Starting from the permutation sign, det = ±(product of U's diagonal), since L's
                // diagonal is all ones.
                double result = ws;
                for(byte i = 0; i < luResult.dim[0]; i++) {
                    result *= luResult[i, i];
                }
                return result;
            }
        }
        /// <summary>
        /// Solve system Mx=b using LUP decomposition
        /// </summary>
        /// <param name="b">Given right-hand vector
        /// </param>
        /// <returns>solution vector x</returns>
        public double[] SystemSolve(double[] b) {
            byte[] perm;
            int ws;
            byte dim = this.dim[0];
            // The right-hand side must have one entry per row.
            if(!this.IsSquare || this.dim[0] != b.Length)
                throw new InvalidOperationException("SystemSolve: Matrix not square or invalid vector dimension");
            ParamMatrix lum = this.Decompose(out perm,out ws);
            if(lum == null)
                return null;
            else {
                double[] b2 = new double[b.Length];
                for(byte i = 0; i < dim; ++i)
                    b2[i] = b[perm[i]];
                double[] x = HelperSolve(lum,b2);
                return x;
            }
        }
        /// <summary>
        /// Overload that writes the solution into x. If the matrix is singular it returns with x
        /// unchanged, giving the caller no signal.
        /// </summary>
        public void SystemSolve(double[] b, double[] x) {
            byte[] perm;
            int ws;
            byte dim = this.dim[0];
            if(!this.IsSquare || this.dim[0] != b.Length || x.Length != b.Length)
                throw new InvalidOperationException("SystemSolve: Matrix not square or invalid vector dimension");
            ParamMatrix lum = this.Decompose(out perm, out ws);
            if(lum == null)
                return;
            else {
                double[] b2 = new double[b.Length];
                for(byte i = 0; i < dim; ++i)
                    b2[i] = b[perm[i]];
                double[] x2 = HelperSolve(lum, b2);
                x2.CopyTo(x, 0);
            }
        }
        #endregion
    }
}
