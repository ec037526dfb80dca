/*
 * Turns a symmetric 3×3 matrix into rotation and scale terms, and builds one back from them.
 * JacobiEigenDecompose diagonalises the six upper-triangle values with repeated plane rotations.
 * It returns three eigenvalues and writes the eigenvectors as the columns of a row-major
 * nine-element span. MatrixToQuaternion reads a row-major rotation span of that layout and yields
 * a normalised float quaternion. ComputeQuaternionSquaredMatrix goes the other way, producing
 * R·diag(s²)·Rᵀ with its outputs in the same order as the decomposition's inputs. Every method
 * works only on its arguments.
 */
using System;

namespace App.Mathematics
{
    internal static class RotationMath
    {
        /// <summary>
        /// The eigenvectors span is indexed up to element 8, so it needs at least nine values. It
        /// is first overwritten with the identity, then each rotation is folded into its columns,
        /// so column k (elements k, k+3, k+6) pairs with eigen k. Eigenvalues come back in the
        /// order the sweeps leave them, not sorted.
        /// </summary>
        public static void JacobiEigenDecompose(double m00, double m01, double m02, double m11, double m12, double m22, out double eigen0, out double eigen1, out double eigen2, Span<double> eigenvectors)
        {
            double a00 = m00;
            double a01 = m01;
            double a02 = m02;
            double a11 = m11;
            double a12 = m12;
            double a22 = m22;
            eigenvectors[0] = 1.0; eigenvectors[1] = 0.0; eigenvectors[2] = 0.0;
            eigenvectors[3] = 0.0; eigenvectors[4] = 1.0; eigenvectors[5] = 0.0;
            eigenvectors[6] = 0.0; eigenvectors[7] = 0.0; eigenvectors[8] = 1.0;
            // A later rotation can refill an entry an earlier one zeroed, so sweeps repeat until
            // the test below passes or 32 have run. After that the current diagonal is returned as
            // it stands.
            for (int sweep = 0; sweep < 32; sweep++)
            {
                double offDiagonal = Math.Abs(a01) + Math.Abs(a02) + Math.Abs(a12);
                double diagonal = Math.Abs(a00) + Math.Abs(a11) + Math.Abs(a22);
                // For input that is already diagonal, such as the identity, offDiagonal is 0, so
                // the loop exits before any rotation and the eigenvectors stay the identity.
                if(offDiagonal <= 1e-15 * Math.Max(diagonal, double.Epsilon))
                {
                    break;
                }
                // The pivots (0,1), (0,2) and (1,2) run in this fixed order, each reading through
                // ref the entries the previous rotation just updated.
                RotateXY(ref a00, ref a01, ref a02, ref a11, ref a12, eigenvectors);
                RotateXZ(ref a00, ref a01, ref a02, ref a12, ref a22, eigenvectors);
                RotateYZ(ref a01, ref a02, ref a11, ref a12, ref a22, eigenvectors);
            }
            eigen0 = a00;
            eigen1 = a11;
            eigen2 = a22;
        }
        /// <summary>
        /// Computes Jᵀ·A·J in the 0–1 plane and sets the pivot entry to exactly 0 instead of
        /// computing it. The entries pairing with index 2 mix by the same c and s. When a01 is
        /// already zero, nothing changes, including the eigenvectors.
        /// </summary>
        private static void RotateXY(ref double a00, ref double a01, ref double a02, ref double a11, ref double a12, Span<double> eigenvectors)
        {
            if(a01 == 0.0)
            {
                return;
            }
            // Example: a00 = a11 = 2 and a01 = 1 give θ = 0, so c = s = √½. Then new00 = 1 and
            // new11 = 3, and column 0 of the eigenvectors becomes (0.707, −0.707, 0), the
            // eigenvector for eigenvalue 1.
            ComputeJacobiRotation(a00, a11, a01, out double c, out double s);
            double new00 = (c * c * a00) - 2.0 * s * c * a01 + s * s * a11;
            double new11 = s * s * a00 + 2.0 * s * c * a01 + c * c * a11;
            double new02 = c * a02 - s * a12;
            double new12 = s * a02 + c * a12;
            a00 = new00;
            a11 = new11;
            a01 = 0.0;
            a02 = new02;
            a12 = new12;
            ApplyRotation(eigenvectors, 0, 1, c, s);
        }
        private static void RotateXZ(ref double a00, ref double a01, ref double a02, ref double a12, ref double a22, Span<double> eigenvectors)
        {
            if(a02 == 0.0)
            {
                return;
            }
            ComputeJacobiRotation(a00, a22, a02, out double c, out double s);
            double new00 = (c * c * a00) - 2.0 * s * c * a02 + s * s * a22;
            double new22 = s * s * a00 + 2.0 * s * c * a02 + c * c * a22;
            double new01 = c * a01 - s * a12;
            double new12 = s * a01 + c * a12;
            a00 = new00;
            a22 = new22;
            a02 = 0.0;
            a01 = new01;
            a12 = new12;
            ApplyRotation(eigenvectors, 0, 2, c, s);
        }
        private static void RotateYZ(ref double a01, ref double a02, ref double a11, ref double a12, ref double a22, Span<double> eigenvectors)
        {
            if(a12 == 0.0)
            {
                return;
            }
            ComputeJacobiRotation(a11, a22, a12, out double c, out double s);
            double new11 = (c * c * a11) - 2.0 * s * c * a12 + s * s * a22;
            double new22 = s * s * a11 + 2.0 * s * c * a12 + c * c * a22;
            double new01 = c * a01 - s * a02;
            double new02 = s * a01 + c * a02;
            a11 = new11;
            a22 = new22;
            a12 = 0.0;
            a01 = new01;
            a02 = new02;
            ApplyRotation(eigenvectors, 1, 2, c, s);
        }
        /// <summary>
        /// Chooses c and s so the rotated off-diagonal entry vanishes. With t = s/c this needs t² +
        /// 2θt − 1 = 0, and the root taken has |t| ≤ 1, so the rotation never exceeds 45°.
        /// </summary>
        private static void ComputeJacobiRotation(double app, double aqq, double apq, out double c, out double s)
        {
            double theta = (aqq - app) / (2.0 * apq);
            // Written as sign/(|θ| + √(θ²+1)) rather than −θ + √(θ²+1) to avoid cancellation for
            // large θ. For example, app = 1, aqq = 3 and apq = 1 give θ = 1 and t = 1/(1+√2) ≈
            // 0.414.
            double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1.0));
            // Math.Sign(0) is 0, which would give t = 0 and no rotation. Equal diagonal entries
            // need a 45° turn, so t is forced to 1.
            if(theta == 0.0)
            {
                t = 1.0;
            }
            c = 1.0 / Math.Sqrt(t * t + 1.0);
            s = t * c;
        }
        private const int MaxSweeps = 32;
        /// <summary>
        /// Post-multiplies the row-major matrix by the rotation, changing only columns p and q in
        /// each row. Its signs match the Rotate methods, so the input matrix always equals V·A·Vᵀ
        /// for the current V and A.
        /// </summary>
        private static void ApplyRotation(Span<double> matrix, int columnP, int columnQ, double c, double s)
        {
            for(int row = 0; row < 3; row++)
            {
                double valueP = matrix[row * 3 + columnP];
                double valueQ = matrix[row * 3 + columnQ];
                matrix[row * 3 + columnP] = (c * valueP) - (s * valueQ);
                matrix[row * 3 + columnQ] = (s * valueP) + (c * valueQ);
            }
        }

        public static void MatrixToQuaternion(Span<double> m, out float x, out float y, out float z, out float w)
        {
            // A negative determinant marks a reflection. Column 0 is then negated in place, which
            // also changes the caller's span.
            if (m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) + m[2] * (m[3] * m[7] - m[4] * m[6]) < 0.0)
            {
                m[0] = -m[0];
                m[3] = -m[3];
                m[6] = -m[6];
            }
            double m00 = m[0];
            double m01 = m[1];
            double m02 = m[2];
            double m10 = m[3];
            double m11 = m[4];
            double m12 = m[5];
            double m20 = m[6];
            double m21 = m[7];
            double m22 = m[8];
            double trace = m00 + m11 + m22;
            double qx;
            double qy;
            double qz;
            double qw;
            // Uses the trace when it is positive, otherwise the largest diagonal entry, so that s
            // stays well away from zero before it is divided by. For example, the identity has
            // trace 3, giving s = 4, qw = 1 and x = y = z = 0.
            if(trace > 0.0)
            {
                double s = Math.Sqrt(trace + 1.0) * 2.0;
                qw = 0.25 * s;
                qx = (m21 - m12) / s;
                qy = (m02 - m20) / s;
                qz = (m10 - m01) / s;
            }
            else if(m00 > m11 && m00 > m22)
            {
                // Example: a 180° turn about X, with diagonal (1, −1, −1), has trace −1, so this
                // branch gives s = 4 and qx = 1.
                double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2.0;
                qw = (m21 - m12) / s;
                qx = 0.25 * s;
                qy = (m01 + m10) / s;
                qz = (m02 + m20) / s;
            }
            else if(m11 > m22)
            {
                double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2.0;
                qw = (m02 - m20) / s;
                qx = (m01 + m10) / s;
                qy = 0.25 * s;
                qz = (m12 + m21) / s;
            }
            else
            {
                double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2.0;
                qw = (m10 - m01) / s;
                qx = (m02 + m20) / s;
                qy = (m12 + m21) / s;
                qz = 0.25 * s;
            }
            // Renormalises to absorb rounding and non-orthogonal input. A zero length leaves the
            // components unscaled, and narrowing to float happens only at the end.
            double length = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
            double invLength = length > 0.0 ? 1.0 / length : 1.0;
            x = (float)(qx * invLength);
            y = (float)(qy * invLength);
            z = (float)(qz * invLength);
            w = (float)(qw * invLength);
        }

        /// <summary>
        /// Only the squares of sx, sy and sz are used, so their signs do not affect the result.
        /// </summary>
        public static void ComputeQuaternionSquaredMatrix(double qx, double qy, double qz, double qw, double sx, double sy, double sz,
                      out double c00, out double c01, out double c02, out double c11, out double c12, out double c22)
        {
            double length = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
            if(length > 0.0)
            {
                double invLength = 1.0 / length;
                qx *= invLength;
                qy *= invLength;
                qz *= invLength;
                qw *= invLength;
            }
            else
            {
                // A zero quaternion becomes the identity (0,0,0,1), so R is the identity rather
                // than all zeros.
                qx = 0.0;
                qy = 0.0;
                qz = 0.0;
                qw = 1.0;
            }
            double xx = qx * qx;
            double yy = qy * qy;
            double zz = qz * qz;
            double xy = qx * qy;
            double xz = qx * qz;
            double yz = qy * qz;
            double wx = qw * qx;
            double wy = qw * qy;
            double wz = qw * qz;
            // This is the rotation matrix of the unit quaternion, named rRowColumn.
            double r00 = 1.0 - 2.0 * (yy + zz);
            double r01 = 2.0 * (xy - wz);
            double r02 = 2.0 * (xz + wy);
            double r10 = 2.0 * (xy + wz);
            double r11 = 1.0 - 2.0 * (xx + zz);
            double r12 = 2.0 * (yz - wx);
            double r20 = 2.0 * (xz - wy);
            double r21 = 2.0 * (yz + wx);
            double r22 = 1.0 - 2.0 * (xx + yy);
            double sx2 = sx * sx;
            double sy2 = sy * sy;
            double sz2 = sz * sz;
            // Each entry is the sum over k of r_ik·r_jk·s_k². For example, the identity quaternion
            // with scales (2, 3, 4) gives c00 = 4, c11 = 9, c22 = 16 and zero off-diagonals.
            c00 = r00 * r00 * sx2 + r01 * r01 * sy2 + r02 * r02 * sz2;
            c01 = r00 * r10 * sx2 + r01 * r11 * sy2 + r02 * r12 * sz2;
            c02 = r00 * r20 * sx2 + r01 * r21 * sy2 + r02 * r22 * sz2;
            c11 = r10 * r10 * sx2 + r11 * r11 * sy2 + r12 * r12 * sz2;
            c12 = r10 * r20 * sx2 + r11 * r21 * sy2 + r12 * r22 * sz2;
            c22 = r20 * r20 * sx2 + r21 * r21 * sy2 + r22 * r22 * sz2;
        }
    }
}
