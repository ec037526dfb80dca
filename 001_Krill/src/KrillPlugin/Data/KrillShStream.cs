using System;

namespace Krill.Data
{
    /// <summary>
    /// Fixed-point 8-bit quantizer for spherical-harmonic coefficients in the closed
    /// interval [<see cref="RangeMin"/>, <see cref="RangeMax"/>]; values outside saturate.
    /// </summary>
    public static class KrillShStream
    {
        public const int Channels = 3;
        public const int CoeffsPerChannel = 15;
        public const int CoeffsPerSplat = Channels * CoeffsPerChannel; // 45
        /// <summary>
        /// Three bytes more than CoeffsPerSplat (45).
        /// </summary>
        public const int GpuStrideBytes = 48;

        public const double RangeMin = -4.0;
        public const double RangeMax =  4.0;
        public const double RangeSpan = RangeMax - RangeMin; // 8.0

        public static byte Quantize(float coeff)
        {
            double t = (coeff - RangeMin) / RangeSpan;
            // Clamping is what saturates out-of-range input: -5 maps to t = 0 (byte 0) and 10 to t
            // = 1 (byte 255).
            if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
            // Midpoint goes to even: 0f gives t = 0.5 and 127.5, which rounds to 128.
            // Dequantize(128) is about 0.0157, so zero does not round-trip exactly.
            return (byte)Math.Round(t * 255.0, MidpointRounding.ToEven);
        }

        public static float Dequantize(byte b) =>
            (float)((b / 255.0 - 0.5) * RangeSpan);

        public static bool IsOutOfRange(float coeff) =>
            coeff < RangeMin || coeff > RangeMax;

        public static volatile bool StreamEnabled = true;

        /// <summary>Cached encoded byte for a zero coefficient.</summary>
        public static readonly byte ZeroByte = Quantize(0f);
    }
}
