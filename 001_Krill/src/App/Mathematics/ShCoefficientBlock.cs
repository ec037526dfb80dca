using System.Runtime.InteropServices;

namespace App.Mathematics
{
    /// <summary>One splat's SH coefficients as the engine takes them: 45 bytes padded to 48.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 48)]
    internal struct ShCoefficientBlock
    {
    }
}
