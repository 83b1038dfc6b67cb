/*
 * Splits the upper-left 3x3 block of a matrix into an orthogonal factor and a symmetric stretch.
 * It then turns the orthogonal factor into a rotation quaternion and, on request, turns the
 * stretch into three scale values. Every public Decompose overload calls PolarDecompose, and when
 * the returned determinant is negative it negates the orthogonal factor so that no reflection
 * reaches Quaternion.RotationMatrix. PolarDecompose runs a scaled Newton iteration on the
 * transposed matrix and falls back to the Householder helpers DoRank2 and DoRank1 when the matrix
 * is exactly singular. SpectralDecompose diagonalises the symmetric factor by Jacobi rotations,
 * and no state is kept between calls.
 */
using System;
using SlimDX;

namespace Zalrafen.Kernel.Gfx
{
    //** class based on DirectX.Matrix.Decompose() method with added Shear decomposition
    public class PolarDecomposition
    {
        /// <summary>
        /// Decomposes a matrix into its Rotation, Scaling and Translation components.
        /// Scaling and Translation information is discarded.
        /// </summary>
        public static Quaternion Decompose(Matrix matrix)
        {
            Matrix quadDirectionalScalingMatrix;
            Matrix symmetricMatrix;
            float mDet = PolarDecompose(matrix, out quadDirectionalScalingMatrix, out symmetricMatrix);
            // A negative value means the orthogonal factor contains a reflection, and multiplying
            // by -1 flips all three axes so it becomes a proper rotation. Singular input returns 0
            // and is never flipped.
            if (mDet < 0.0)
            {
                quadDirectionalScalingMatrix = Matrix.Multiply(quadDirectionalScalingMatrix, -1.0f);

                // Multiply scales all 16 entries and turns M44 into -1, so the fourth row and
                // column are reset to identity before conversion.
                quadDirectionalScalingMatrix.M41 = quadDirectionalScalingMatrix.M42 = quadDirectionalScalingMatrix.M43 =
                    quadDirectionalScalingMatrix.M14 = quadDirectionalScalingMatrix.M24 = quadDirectionalScalingMatrix.M34 = 0.0f;
                quadDirectionalScalingMatrix.M44 = 1.0f;
            }

            return Quaternion.RotationMatrix(quadDirectionalScalingMatrix);
        }

        /// <summary>
        /// Decomposes a matrix into its Rotation and Translation components.
        /// Scaling information is discarded.
        /// </summary>
        public static void Decompose(Matrix matrix, out Quaternion rotQuat, out Vector3 transVec)
        {
            // Translation is copied straight from the fourth row; the rotation comes from the 3x3
            // block alone, so translation never affects it.
            transVec = new Vector3(matrix.M41, matrix.M42, matrix.M43);

            Matrix quadDirectionalScalingMatrix;
            Matrix symmetricMatrix;
            float det = PolarDecompose(matrix, out quadDirectionalScalingMatrix, out symmetricMatrix);
            if (det < 0.0)
            {
                quadDirectionalScalingMatrix = Matrix.Multiply(quadDirectionalScalingMatrix, -1.0f);

                quadDirectionalScalingMatrix.M41 = quadDirectionalScalingMatrix.M42 = quadDirectionalScalingMatrix.M43 =
                    quadDirectionalScalingMatrix.M14 = quadDirectionalScalingMatrix.M24 = quadDirectionalScalingMatrix.M34 = 0.0f;
                quadDirectionalScalingMatrix.M44 = 1.0f;
            }

            rotQuat = Quaternion.RotationMatrix(quadDirectionalScalingMatrix);
        }

        /// <summary>
        /// Decomposes a matrix into its Rotation, Scaling and Translation components.
        /// Euqivalent of XNA's Matrix.Decompose() method with optional Shear decomposition capability.
        /// </summary>
        public static void Decompose(Matrix matrix, out Vector3 scaleVec, out Quaternion rotQuat, out Vector3 transVec)
        {
            transVec = new Vector3(matrix.M41, matrix.M42, matrix.M43);

            Matrix quadDirectionalScalingMatrix;
            Matrix symmetricMatrix;
            float det = PolarDecompose(matrix, out quadDirectionalScalingMatrix, out symmetricMatrix);
            // Kept because the scales need the same sign flip as the rotation: a mirrored input
            // yields a proper rotation and all-negative scales.
            bool haveNegativeScaling = det < 0.0;
            if (haveNegativeScaling)
            {
                quadDirectionalScalingMatrix = Matrix.Multiply(quadDirectionalScalingMatrix, -1.0f);

                quadDirectionalScalingMatrix.M41 = quadDirectionalScalingMatrix.M42 = quadDirectionalScalingMatrix.M43 =
                    quadDirectionalScalingMatrix.M14 = quadDirectionalScalingMatrix.M24 = quadDirectionalScalingMatrix.M34 = 0.0f;
                quadDirectionalScalingMatrix.M44 = 1.0f;
            }

            rotQuat = Quaternion.RotationMatrix(quadDirectionalScalingMatrix);

            Matrix quadDirectionalShearingMatrix;
            scaleVec = SpectralDecompose(symmetricMatrix, out quadDirectionalShearingMatrix);
            if (haveNegativeScaling)
                scaleVec = Vector3.Negate(scaleVec);
        }

        /// <summary>
        /// Polar decomposition of 3x3 submatrix. M = Q * S computational order is specified so we can do Left multiplication.
        /// </summary>
        private static float PolarDecompose(Matrix M, out Matrix Q, out Matrix S)
        {
            // The tolerance is relative: the loop stops once the row-sum norm of the step is at
            // most 1e-6 times that of the new iterate.
            const double TOL = 0.000001;

            Matrix previousQ;

            // The iteration runs on the transpose. Only the 3x3 block enters any norm, adjoint or
            // determinant, so the translation that lands in M14..M34 is scaled along but ignored
            // and cleared afterwards.
            Matrix M_T = Matrix.Transpose(M);
            float norm1 = MatrixNorm1(M_T);
            float normInf = MatrixNormInf(M_T);

            Matrix MadjointT;
            float detM_T;
            float diffNorm;

            do
            {
                MadjointT = MatrixAdjointTranspose(M_T);

                // This is the first column of M_T dotted with the first column of its adjoint
                // transpose, i.e. col0·(col1×col2), the determinant.
                detM_T = M_T.M11 * MadjointT.M11 + M_T.M21 * MadjointT.M21 + M_T.M31 * MadjointT.M31;

                // if M^T is singular
                if (detM_T == 0)
                {
                    // With a zero determinant the Newton step would divide by zero, so DoRank2
                    // builds the orthogonal factor directly and the loop ends. detM_T stays 0, so
                    // callers never flip.
                    M_T = DoRank2(M_T, MadjointT);
                    break;
                }
                else
                {
                    float MadjointT_Norm1 = MatrixNorm1(MadjointT);
                    float MadjointT_NormInf = MatrixNormInf(MadjointT);

                    float gamma = (float)Math.Sqrt(
                        Math.Sqrt(
                            MadjointT_Norm1 * MadjointT_NormInf / (norm1 * normInf)
                        ) / Math.Abs(detM_T)
                    );

                    float gamma_2 = gamma * 0.5f;
                    float _1_8gamma = 0.5f / (gamma * detM_T);

                    previousQ = M_T;

                    M_T = (gamma_2) * M_T + (_1_8gamma) * MadjointT;

                    // previousQ now holds the old iterate minus the new one, and its norm measures
                    // the step.
                    previousQ = Matrix.Subtract(previousQ, M_T);

                    diffNorm = MatrixNorm1(previousQ);
                    norm1 = MatrixNorm1(M_T);
                    normInf = MatrixNormInf(M_T);

                }
            } while (diffNorm > TOL * norm1);
            // The converged iterate is the orthogonal factor of the transpose; transposing it back
            // gives Q.
            Q = Matrix.Transpose(M_T);

            // The fourth row and column are reset to identity so that only a pure 3x3 transform
            // leaves this method.
            Q.M34 = Q.M24 = Q.M14 = Q.M43 = Q.M42 = Q.M41 = 0.0f;
            Q.M44 = 1.0f;
            
            S = Matrix.Multiply(M, M_T);

            S.M34 = S.M24 = S.M14 = S.M43 = S.M42 = S.M41 = 0.0f;
            
            S.M44 = 1.0f;

            // Id like to use 1x3 k'x k array casts, but thats not allowed.
            // i figure its fine, since my column major and row major indicies are the exact same due to matrix symmetry, so ill just improvise.
            for (int i = 0; i < 3; i++)
                for (int j = i; j < 3; j++)
                {
                    // Rounding leaves S slightly asymmetric. Averaging each mirrored pair restores
                    // exact symmetry, which SpectralDecompose relies on because it reads only S32,
                    // S13 and S21.
                    float temp = 0.5f * (S[i, j] + S[j, i]);
                    S[j, i] = S[i, j] = temp;
                }

            return detM_T;
            
        }

        /// <summary>
        /// Spectral decomposition of symetric 3x3 matrix. Divides it into its Shear and Scale components.
        /// </summary>
        private static Vector3 SpectralDecompose(Matrix S, out Matrix U)
        {
            // Cyclic Jacobi runs at most 20 sweeps, and each sweep zeroes the three off-diagonal
            // entries in turn.
            int MAX_SWEEPS = 20;
            double[] D = new double[3];
            double[] Z = new double[3];
            double AOFFD;
            double t, u, v, w, m, n, o;
            // i steps cyclically to the next index. Z[k] couples indices i[k] and i[i[k]]; for
            // example, Z[2] = S21 couples 0 and 1.
            int[] i = new int[] { 1, 2, 0 };

            // U accumulates the rotations row by row and starts as identity, so a diagonal S
            // returns at once with its diagonal as the scales.
            U = Matrix.Identity;

            D[0] = S.M11;
            D[1] = S.M22;
            D[2] = S.M33;

            Z[0] = S.M32;
            Z[1] = S.M13;
            Z[2] = S.M21;

            for (int sweepCount = MAX_SWEEPS; sweepCount > 0; sweepCount--)
            {
                float sum = (float)(System.Math.Abs(Z[0]) + System.Math.Abs(Z[1]) + System.Math.Abs(Z[2]));

                // The loop exits early only when every off-diagonal entry is exactly zero;
                // otherwise the diagonal is returned after the last sweep.
                if (sum == 0) break;

                for (int k = 2; k >= 0; k--)
                {
                    int ip = i[k];
                    int iq = i[ip];
                    v = System.Math.Abs(Z[k]);
                    AOFFD = 100 * v;
                    if (v <= 0) continue;

                    u = D[iq] - D[ip];
                    t = System.Math.Abs(u);
                    // If 100·|Z| vanishes against |D[iq]-D[ip]| in rounding, the entry is tiny and
                    // tan ≈ Z/u is used. Otherwise w is the smaller root, sign(m)/(|m|+sqrt(m²+1))
                    // with m = u/(2Z).
                    if (t + AOFFD == t)
                        w = Z[k] / u;
                    else
                    {
                        m = 0.5 * u / Z[k];
                        w = 1 / (System.Math.Abs(m) + System.Math.Sqrt(m * m + 1));
                        if (m < 0.0)
                            w = -w;
                    }

                    // n is the cosine, o the sine, and v = sin/(1+cos) feeds the stable updates.
                    // Example: D = (1,1,·) with Z[2] = 1 gives u = 0, m = 0 and w = 1, so D[0]
                    // becomes 0 and D[1] becomes 2, the eigenvalues of [[1,1],[1,1]].
                    n = 1 / System.Math.Sqrt(w * w + 1);
                    o = w * n;
                    v = o / (n + 1);

                    t = w * Z[k];
                    Z[k] = 0;
                    D[ip] -= t;
                    D[iq] += t;

                    // The rotation mixes the two remaining off-diagonal entries that touch the
                    // third index; u keeps the old Z[iq] because Z[iq] is overwritten first.
                    u = Z[iq];
                    Z[iq] -= o * (Z[ip] + v * Z[iq]);
                    Z[ip] += o * (u - v * Z[ip]);

                    // The same plane rotation is applied to rows ip and iq of U, with the old
                    // entries kept in m and n.
                    for (int j = 2; j >= 0; j--)
                    {
                        m = U[ip, j];
                        n = U[iq, j];
                        U[ip, j] -= (float)(o * (n + v * m));
                        U[iq, j] += (float)(o * (m - v * n));
                    }
                }
            }


            return new Vector3((float)(D[0]), (float)(D[1]), (float)(D[2]));

        }

        /// <summary>
        /// Builds the orthogonal factor for a matrix of rank at most 1. A zero matrix returns
        /// identity. Otherwise one reflection sends the row holding the largest entry onto the z
        /// axis and a second does the same for the resulting third column, leaving only M[2,2]. The
        /// answer diag(1,1,±1) takes that entry's sign and is mapped back by the same reflections.
        /// </summary>
        private static Matrix DoRank1(Matrix M)
        {
            Matrix answerMat = Matrix.Identity;
            Vector3 u = default(Vector3);
            Vector3 v = default(Vector3);

            int r = MatrixFindMaxRow(M);
            if (r < 0)
                return answerMat;

            u[0] = M[r, 0];
            u[1] = M[r, 1];
            u[2] = M[r, 2];
            u = VectorMakeReflector(u);

            MatrixReflectRows(ref M, u);
            v[0] = M[0, 2];
            v[1] = M[1, 2];
            v[2] = M[2, 2];
            v = VectorMakeReflector(v);

            MatrixReflectCols(ref M, v);
            float detAns = M[2, 2];

            if (detAns < 0)
                answerMat[2, 2] = -1;

            MatrixReflectRows(ref answerMat, u);
            MatrixReflectCols(ref answerMat, v);

            return answerMat;
        }

        /// <summary>
        /// Builds the orthogonal factor for a singular matrix whose adjoint transpose is nonzero;
        /// an all-zero adjoint falls through to DoRank1. Reflections from one adjoint row and from
        /// the cross product of the first two columns reduce the problem to the upper-left 2x2
        /// block.
        /// </summary>
        private static Matrix DoRank2(Matrix M, Matrix MadjT)
        {
            Matrix answerMat = new Matrix();
            Vector3 v;
            int r = MatrixFindMaxRow(MadjT);

             if (r < 0)
                return DoRank1(M);

            Vector3 u = new Vector3(MadjT[r, 0], MadjT[r, 1], MadjT[r, 2]);
            u = VectorMakeReflector(u);

            MatrixReflectRows(ref M, u);

            v = Vector3.Cross(new Vector3(M.M11,M.M21,M.M31), new Vector3(M.M12, M.M22, M.M32));
            v = VectorMakeReflector(v);

            MatrixReflectCols(ref M, v);

            float a, b, c, d, e, s, t, d1, d2;

             a = M[0, 0];
             b = M[1, 0];

             c = M[0, 1];
             d = M[1, 1];

            // a·d > b·c means the 2x2 block has a positive determinant, so the rotation [s t; -t
            // s] is built from (a+d, c-b) normalised; a = d = 1 with b = c = 0 gives the identity.
            // Otherwise the reflection [-s t; t s] is built from (d-a, c+b).
            if (a * d > b * c)
            {
                s = d + a;
                t = c - b;
                d1 = (float)Math.Sqrt(s * s + t * t);
                s = s / d1;
                t = t / d1;
                answerMat[0, 0] = answerMat[1, 1] = s;
                answerMat[1, 0] = -(answerMat[0, 1] = t);
            }

            else
            {
                s = d - a;
                t = c + b;
                d2 = (float)Math.Sqrt(s * s + t * t);
                s = s / d2;
                t = t / d2;

                answerMat[0, 0] = -(answerMat[1, 1] = s);
                answerMat[1, 0] = answerMat[0, 1] = t;
            }

            answerMat[2, 0] = answerMat[0, 2] = 0.0f;

            answerMat[2, 1] = answerMat[1, 2] = 0.0f;

            answerMat[2, 2] = 1.0f;

            MatrixReflectRows(ref answerMat, u);
            MatrixReflectCols(ref answerMat, v);

            return answerMat;
        }

        /// <summary>
        /// Returns the largest absolute row sum of the 3x3 block, while MatrixNormInf returns the
        /// largest column sum. Example: rows (1,2,0), (0,0,0), (0,0,0) give 3 here and 2 there.
        /// </summary>
        private static float MatrixNorm1(Matrix M)
        {
            float max = 0.0f;

            for (int i = 0; i < 3; i++)
            {
                float sum = (float)Math.Abs(M[i, 0]) + (float)Math.Abs(M[i, 1]) + (float)Math.Abs(M[i, 2]);

                if (max < sum)
                    max = sum;
            }

            return max;
        }

        private static float MatrixNormInf(Matrix M)
        {
            float max = 0.0f;

            for (int i = 0; i < 3; i++)
            {
                float sum = (float)Math.Abs(M[0, i]) + (float)Math.Abs(M[1, i]) + (float)Math.Abs(M[2, i]);

                if (max < sum)
                    max = sum;
            }

            return max;
        }

        /// <summary>
        /// Crosses the xyz parts; W is 0, so any column this fills gets 0 in its fourth row.
        /// </summary>
        private static Vector4 VectorVCross(Vector4 a, Vector4 b)
        {
            return new Vector4(a[1] * b[2] - b[1] * a[2],
                                a[2] * b[0] - b[2] * a[0],
                                a[0] * b[1] - b[0] * a[1],
                                0.0f);
        }

        /// <summary>
        /// This is a set of cross-products - 
        /// first 3 elements of 1st row X (1st 3 elements of 2nd row X 1st 3 elements of 3rd row), ... 
        /// </summary>
        private static Matrix MatrixAdjointTranspose(Matrix M)
        {
            // Column k is the cross product of the other two columns in cyclic order. Starting
            // from identity keeps M44 = 1.
            Matrix Qstar = Matrix.Identity;

            Qstar.set_Columns(0, VectorVCross(M.get_Columns(1), M.get_Columns(2)));
            Qstar.set_Columns(1, VectorVCross(M.get_Columns(2), M.get_Columns(0)));
            Qstar.set_Columns(2, VectorVCross(M.get_Columns(0), M.get_Columns(1)));


            return Qstar;
        }

        /// <summary>
        /// Returns the row of the largest-magnitude entry, or -1 when the 3x3 block is all zero; on
        /// ties the first entry in row-major order wins.
        /// </summary>
        private static int MatrixFindMaxRow(Matrix M)
        {
            int b = -1;

            float max = 0.0f;

            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    float rijAbs = M[i, j];

                    if (rijAbs < 0)
                        rijAbs = -rijAbs;

                    if (rijAbs > max)
                    {
                        max = rijAbs;
                        b = i;

                    }

                }

            return b;
        }

        /// <summary>
        /// Replaces each row r with r - (u·r)u, i.e. M·H with H = I - u·uᵀ, which is a reflection
        /// when |u|² = 2.
        /// </summary>
        private static void MatrixReflectRows(ref Matrix M, Vector3 u)
        {
            for (int i = 0; i < 3; i++)
            {
                int j = 0;
                float s = u[0] * M[i, 0] + u[1] * M[i, 1] + u[2] * M[i, 2];

                for (j = 0; j < 3; j++)
                    M[i, j] -= u[j] * s;
            }

        }

        /// <summary>
        /// Applies the same reflection to each column c as c - (u·c)u, i.e. H·M.
        /// </summary>
        private static void MatrixReflectCols(ref Matrix M, Vector3 u)
        {
            for (int i = 0; i < 3; i++)
            {
                int j = 0;
                float s = u[0] * M[0, i] + u[1] * M[1, i] + u[2] * M[2, i];
                for (j = 0; j < 3; j++)
                    M[j, i] -= u[j] * s;
            }

        }

        /// <summary>
        /// Builds the Householder vector that maps v onto the z axis: it adds sign(v.z)·|v| to z to
        /// avoid cancellation, then scales to squared length 2. Example: (3,0,4) becomes
        /// (3,0,9)/√45, and reflecting v with it gives (0,0,-5).
        /// </summary>
        private static Vector3 VectorMakeReflector(Vector3 v)
        {

            float length = (float)v.Length();
            Vector3 answerVector = v;

            answerVector[2] = v[2] + ((v[2] < 0) ? -length : length);
            length = (float)Math.Sqrt(2 / answerVector.LengthSquared());

            answerVector[0] = answerVector[0] * length;
            answerVector[1] = answerVector[1] * length;
            answerVector[2] = answerVector[2] * length;

            return answerVector;
        }
    }
}
