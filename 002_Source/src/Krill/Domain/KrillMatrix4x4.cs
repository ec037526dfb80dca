using System.Runtime.InteropServices;

namespace Krill.Domain;

/// <summary>
/// Row-major 4x4 float matrix, column-vector convention: p' = M * p, translation in M03/M13/M23,
/// the columns 0..2 are the transformed axes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct KrillMatrix4x4
{
    public float M00, M01, M02, M03;
    public float M10, M11, M12, M13;
    public float M20, M21, M22, M23;
    public float M30, M31, M32, M33;

    public KrillMatrix4x4(
        float m00, float m01, float m02, float m03,
        float m10, float m11, float m12, float m13,
        float m20, float m21, float m22, float m23,
        float m30, float m31, float m32, float m33)
    {
        M00 = m00; M01 = m01; M02 = m02; M03 = m03;
        M10 = m10; M11 = m11; M12 = m12; M13 = m13;
        M20 = m20; M21 = m21; M22 = m22; M23 = m23;
        M30 = m30; M31 = m31; M32 = m32; M33 = m33;
    }

    public static KrillMatrix4x4 Identity => new(1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f);

    /// <summary>a * b: applies b first, then a.</summary>
    public static KrillMatrix4x4 Multiply(in KrillMatrix4x4 a, in KrillMatrix4x4 b)
    {
        Span<float> l = stackalloc float[16];
        Span<float> r = stackalloc float[16];
        Span<float> o = stackalloc float[16];
        a.CopyTo(l);
        b.CopyTo(r);
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                o[row * 4 + col] = l[row * 4] * r[col] + l[row * 4 + 1] * r[4 + col] +
                                   l[row * 4 + 2] * r[8 + col] + l[row * 4 + 3] * r[12 + col];
            }
        }

        return FromSpan(o);
    }

    /// <summary>General inverse (Gauss-Jordan with partial pivoting, in double); false when singular.</summary>
    public readonly bool TryInvert(out KrillMatrix4x4 result)
    {
        Span<double> m = stackalloc double[16];
        Span<double> inv = stackalloc double[16];
        Span<float> f = stackalloc float[16];
        CopyTo(f);
        for (int i = 0; i < 16; i++)
        {
            m[i] = f[i];
            inv[i] = i % 5 == 0 ? 1d : 0d;
        }

        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            for (int row = col + 1; row < 4; row++)
            {
                if (Math.Abs(m[row * 4 + col]) > Math.Abs(m[pivot * 4 + col]))
                {
                    pivot = row;
                }
            }

            double p = m[pivot * 4 + col];
            if (Math.Abs(p) < 1e-20 || !double.IsFinite(p))
            {
                result = Identity;
                return false;
            }

            for (int k = 0; k < 4; k++)
            {
                (m[col * 4 + k], m[pivot * 4 + k]) = (m[pivot * 4 + k], m[col * 4 + k]);
                (inv[col * 4 + k], inv[pivot * 4 + k]) = (inv[pivot * 4 + k], inv[col * 4 + k]);
            }

            for (int k = 0; k < 4; k++)
            {
                m[col * 4 + k] /= p;
                inv[col * 4 + k] /= p;
            }

            for (int row = 0; row < 4; row++)
            {
                double factor = m[row * 4 + col];
                if (row == col || factor == 0d)
                {
                    continue;
                }

                for (int k = 0; k < 4; k++)
                {
                    m[row * 4 + k] -= factor * m[col * 4 + k];
                    inv[row * 4 + k] -= factor * inv[col * 4 + k];
                }
            }
        }

        for (int i = 0; i < 16; i++)
        {
            f[i] = (float)inv[i];
        }

        result = FromSpan(f);
        return true;
    }

    /// <summary>M * (x, y, z, 1), divided by w when the matrix is projective.</summary>
    internal readonly KrillVector3 TransformPoint(in KrillVector3 p)
    {
        float x = M00 * p.X + M01 * p.Y + M02 * p.Z + M03;
        float y = M10 * p.X + M11 * p.Y + M12 * p.Z + M13;
        float z = M20 * p.X + M21 * p.Y + M22 * p.Z + M23;
        float w = M30 * p.X + M31 * p.Y + M32 * p.Z + M33;
        return w != 1f && w != 0f ? new KrillVector3(x / w, y / w, z / w) : new KrillVector3(x, y, z);
    }

    /// <summary>M * (x, y, z, 0): the linear part only.</summary>
    internal readonly KrillVector3 TransformVector(in KrillVector3 v) => new(
        M00 * v.X + M01 * v.Y + M02 * v.Z,
        M10 * v.X + M11 * v.Y + M12 * v.Z,
        M20 * v.X + M21 * v.Y + M22 * v.Z);

    private readonly void CopyTo(Span<float> d)
    {
        d[0] = M00; d[1] = M01; d[2] = M02; d[3] = M03;
        d[4] = M10; d[5] = M11; d[6] = M12; d[7] = M13;
        d[8] = M20; d[9] = M21; d[10] = M22; d[11] = M23;
        d[12] = M30; d[13] = M31; d[14] = M32; d[15] = M33;
    }

    private static KrillMatrix4x4 FromSpan(ReadOnlySpan<float> s) => new(
        s[0], s[1], s[2], s[3], s[4], s[5], s[6], s[7], s[8], s[9], s[10], s[11], s[12], s[13], s[14], s[15]);
}
