/*
 * Converts between a symmetric 3×3 matrix, given by its six upper-triangle entries, and a rotation
 * with per-axis scales. Diagonalize runs cyclic Jacobi sweeps, each zeroing the xy, xz and yz
 * off-diagonal entries in turn, and accumulates the rotations into a row-major 3×3 span whose
 * columns become the eigenvectors. MatrixToQuaternion turns such a column-basis matrix into a unit
 * quaternion. TransformCovariance goes the other way, building R·diag(σ²)·Rᵀ from a quaternion and
 * three standard deviations. The methods share no state, but MatrixToQuaternion may write to the
 * span Diagonalize filled.
 */
using System;

namespace Krill.Packed;

internal static class RotationMath
{
    /// <summary>
    /// Caps the Jacobi loop so a matrix that never meets the tolerance still returns; the diagonal
    /// after the last sweep is then used as it stands.
    /// </summary>
    private const int MaxSweeps = 32;

    public static void Diagonalize(double m00, double m01, double m02, double m11, double m12, double m22, out double eigenvalue0, out double eigenvalue1, out double eigenvalue2, Span<double> eigenvectors)
    {
        double a00 = m00;
        double a01 = m01;
        double a02 = m02;
        double a11 = m11;
        double a12 = m12;
        double a22 = m22;
        // Starts the accumulated rotation at identity; each ApplyRotation multiplies it on the
        // right, so column k (entries k, k+3, k+6) ends as the eigenvector for eigenvalue k.
        eigenvectors[0] = 1.0;
        eigenvectors[1] = 0.0;
        eigenvectors[2] = 0.0;
        eigenvectors[3] = 0.0;
        eigenvectors[4] = 1.0;
        eigenvectors[5] = 0.0;
        eigenvectors[6] = 0.0;
        eigenvectors[7] = 0.0;
        eigenvectors[8] = 1.0;
        for (int sweep = 0; sweep < MaxSweeps; sweep++)
        {
            double offDiagonal = Math.Abs(a01) + Math.Abs(a02) + Math.Abs(a12);
            double diagonal = Math.Abs(a00) + Math.Abs(a11) + Math.Abs(a22);
            // Relative test: the off-diagonal absolute sum must be at most 1e-15 of the diagonal
            // absolute sum. An all-zero matrix stops at once, since 0 is not above a non-negative
            // threshold.
            if (offDiagonal <= 1E-15 * Math.Max(diagonal, double.Epsilon))
            {
                break;
            }

            // One sweep rotates each plane once, but a later rotation can make an earlier-zeroed
            // entry nonzero again, which is why the loop repeats.
            EliminateXY(ref a00, ref a01, ref a02, ref a11, ref a12, eigenvectors);
            EliminateXZ(ref a00, ref a01, ref a02, ref a12, ref a22, eigenvectors);
            EliminateYZ(ref a01, ref a02, ref a11, ref a12, ref a22, eigenvectors);
        }

        // Eigenvalues come out in diagonal order, unsorted, each paired with the matching
        // eigenvector column.
        eigenvalue0 = a00;
        eigenvalue1 = a11;
        eigenvalue2 = a22;
    }

    private static void EliminateXY(ref double a00, ref double a01, ref double a02, ref double a11, ref double a12, Span<double> eigenvectors)
    {
        // Skips the rotation when the entry is already zero; ComputeRotation divides by it.
        if (a01 == 0.0)
        {
            return;
        }

        ComputeRotation(a00, a11, a01, out double cos, out double sin);
        // Computes Jᵀ·A·J for the rotation in the axis 0–1 plane. The chosen cos and sin make the
        // new a01 exactly zero in exact arithmetic, so it is stored as 0, and the column-2 entries
        // turn as a 2-vector.
        double new00 = cos * cos * a00 - 2.0 * sin * cos * a01 + sin * sin * a11;
        double new11 = sin * sin * a00 + 2.0 * sin * cos * a01 + cos * cos * a11;
        double new02 = cos * a02 - sin * a12;
        double new12 = sin * a02 + cos * a12;
        a00 = new00;
        a11 = new11;
        a01 = 0.0;
        a02 = new02;
        a12 = new12;
        ApplyRotation(eigenvectors, 0, 1, cos, sin);
    }

    private static void EliminateXZ(ref double a00, ref double a01, ref double a02, ref double a12, ref double a22, Span<double> eigenvectors)
    {
        if (a02 == 0.0)
        {
            return;
        }

        // Same transform as EliminateXY in the axis 0–2 plane; a01 and a12 are the entries that
        // couple to the untouched axis 1.
        ComputeRotation(a00, a22, a02, out double cos, out double sin);
        double new00 = cos * cos * a00 - 2.0 * sin * cos * a02 + sin * sin * a22;
        double new22 = sin * sin * a00 + 2.0 * sin * cos * a02 + cos * cos * a22;
        double new01 = cos * a01 - sin * a12;
        double new12 = sin * a01 + cos * a12;
        a00 = new00;
        a22 = new22;
        a02 = 0.0;
        a01 = new01;
        a12 = new12;
        ApplyRotation(eigenvectors, 0, 2, cos, sin);
    }

    private static void EliminateYZ(ref double a01, ref double a02, ref double a11, ref double a12, ref double a22, Span<double> eigenvectors)
    {
        if (a12 == 0.0)
        {
            return;
        }

        // Same transform in the axis 1–2 plane; a01 and a02 couple to the untouched axis 0.
        ComputeRotation(a11, a22, a12, out double cos, out double sin);
        double new11 = cos * cos * a11 - 2.0 * sin * cos * a12 + sin * sin * a22;
        double new22 = sin * sin * a11 + 2.0 * sin * cos * a12 + cos * cos * a22;
        double new01 = cos * a01 - sin * a02;
        double new02 = sin * a01 + cos * a02;
        a11 = new11;
        a22 = new22;
        a12 = 0.0;
        a01 = new01;
        a02 = new02;
        ApplyRotation(eigenvectors, 1, 2, cos, sin);
    }

    private static void ComputeRotation(double app, double aqq, double apq, out double cos, out double sin)
    {
        // theta is cot(2φ) for the angle φ that zeros apq, and tangent is the smaller-magnitude
        // root of t² + 2θt − 1 = 0, which keeps |φ| ≤ 45°. Example app=2, aqq=4, apq=1: theta=1,
        // tangent=1/(1+√2)≈0.414.
        double theta = (aqq - app) / (2.0 * apq);
        double tangent = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1.0));
        // Math.Sign(0) is 0, which would mean no rotation, but equal diagonals need a 45° turn.
        // Example app=aqq=1, apq=0.5: tangent=1, cos=sin≈0.707, new diagonal 0.5 and 1.5.
        if (theta == 0.0)
        {
            tangent = 1.0;
        }

        cos = 1.0 / Math.Sqrt(tangent * tangent + 1.0);
        sin = tangent * cos;
    }

    private static void ApplyRotation(Span<double> matrix, int p, int q, double cos, double sin)
    {
        // Rotates columns p and q of the row-major matrix, using the same cos/sin sign convention
        // as the Eliminate methods.
        for (int row = 0; row < 3; row++)
        {
            double valueP = matrix[row * 3 + p];
            double valueQ = matrix[row * 3 + q];
            matrix[row * 3 + p] = cos * valueP - sin * valueQ;
            matrix[row * 3 + q] = sin * valueP + cos * valueQ;
        }
    }

    public static void MatrixToQuaternion(Span<double> matrix, out float qx, out float qy, out float qz, out float qw)
    {
        // Determinant of the matrix. When it is negative the basis is a reflection, so column 0 is
        // negated in the caller's span to make a proper rotation before conversion.
        if (matrix[0] * (matrix[4] * matrix[8] - matrix[5] * matrix[7]) - matrix[1] * (matrix[3] * matrix[8] - matrix[5] * matrix[6]) + matrix[2] * (matrix[3] * matrix[7] - matrix[4] * matrix[6]) < 0.0)
        {
            matrix[0] = -matrix[0];
            matrix[3] = -matrix[3];
            matrix[6] = -matrix[6];
        }

        double m00 = matrix[0];
        double m01 = matrix[1];
        double m02 = matrix[2];
        double m10 = matrix[3];
        double m11 = matrix[4];
        double m12 = matrix[5];
        double m20 = matrix[6];
        double m21 = matrix[7];
        double m22 = matrix[8];
        double trace = m00 + m11 + m22;
        double x;
        double y;
        double z;
        double w;
        // Branches on the trace and then on the largest diagonal entry so the divisor scale stays
        // well away from zero. Example identity: trace=3, scale=4, w=1, x=y=z=0.
        if (trace > 0.0)
        {
            double scale = Math.Sqrt(trace + 1.0) * 2.0;
            w = 0.25 * scale;
            x = (m21 - m12) / scale;
            y = (m02 - m20) / scale;
            z = (m10 - m01) / scale;
        }
        else if (m00 > m11 && m00 > m22)
        {
            double scale = Math.Sqrt(1.0 + m00 - m11 - m22) * 2.0;
            w = (m21 - m12) / scale;
            x = 0.25 * scale;
            y = (m01 + m10) / scale;
            z = (m02 + m20) / scale;
        }
        else if (m11 > m22)
        {
            double scale = Math.Sqrt(1.0 + m11 - m00 - m22) * 2.0;
            w = (m02 - m20) / scale;
            x = (m01 + m10) / scale;
            y = 0.25 * scale;
            z = (m12 + m21) / scale;
        }
        else
        {
            double scale = Math.Sqrt(1.0 + m22 - m00 - m11) * 2.0;
            w = (m10 - m01) / scale;
            x = (m02 + m20) / scale;
            y = (m12 + m21) / scale;
            z = 0.25 * scale;
        }

        // Renormalizes to absorb rounding; a zero length leaves the components unscaled. Narrowing
        // to float happens only after this.
        double length = Math.Sqrt(x * x + y * y + z * z + w * w);
        double inverseLength = ((length > 0.0) ? (1.0 / length) : 1.0);
        qx = (float)(x * inverseLength);
        qy = (float)(y * inverseLength);
        qz = (float)(z * inverseLength);
        qw = (float)(w * inverseLength);
    }

    public static void TransformCovariance(double qx, double qy, double qz, double qw, double sigmaX, double sigmaY, double sigmaZ, out double c00, out double c01, out double c02, out double c11, out double c12, out double c22)
    {
        // A zero quaternion falls back to identity; any other is normalized so that R below is a
        // pure rotation.
        double length = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
        if (length > 0.0)
        {
            double inverseLength = 1.0 / length;
            qx *= inverseLength;
            qy *= inverseLength;
            qz *= inverseLength;
            qw *= inverseLength;
        }
        else
        {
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
        // Builds the rotation matrix in the row-major layout that MatrixToQuaternion reads, so a
        // quaternion from that method rebuilds its (possibly sign-flipped) matrix here, up to
        // float rounding.
        double r00 = 1.0 - 2.0 * (yy + zz);
        double r01 = 2.0 * (xy - wz);
        double r02 = 2.0 * (xz + wy);
        double r10 = 2.0 * (xy + wz);
        double r11 = 1.0 - 2.0 * (xx + zz);
        double r12 = 2.0 * (yz - wx);
        double r20 = 2.0 * (xz - wy);
        double r21 = 2.0 * (yz + wx);
        double r22 = 1.0 - 2.0 * (xx + yy);
        // Squaring makes the sign of each sigma irrelevant.
        double varianceX = sigmaX * sigmaX;
        double varianceY = sigmaY * sigmaY;
        double varianceZ = sigmaZ * sigmaZ;
        // Computes R·diag(σx², σy², σz²)·Rᵀ and outputs only the upper triangle, since the result
        // is symmetric. Example: identity quaternion with sigmas 1, 2, 3 gives c00=1, c11=4, c22=9
        // and zero off-diagonals.
        c00 = r00 * r00 * varianceX + r01 * r01 * varianceY + r02 * r02 * varianceZ;
        c01 = r00 * r10 * varianceX + r01 * r11 * varianceY + r02 * r12 * varianceZ;
        c02 = r00 * r20 * varianceX + r01 * r21 * varianceY + r02 * r22 * varianceZ;
        c11 = r10 * r10 * varianceX + r11 * r11 * varianceY + r12 * r12 * varianceZ;
        c12 = r10 * r20 * varianceX + r11 * r21 * varianceY + r12 * r22 * varianceZ;
        c22 = r20 * r20 * varianceX + r21 * r21 * varianceY + r22 * r22 * varianceZ;
    }
}
