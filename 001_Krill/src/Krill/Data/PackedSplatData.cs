using System.Runtime.InteropServices;

namespace Krill.Data
{
    /// <summary>
    /// One splat as the GPU receives it: 20 bytes, 5 words (see <see cref="SplatPacker.Pack"/>).
    /// Bit 8 of <see cref="Word4"/> marks the splat hidden.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PackedSplatData
    {
        public uint Word0;
        public uint Word1;
        public uint Word2;
        public uint Word3;
        public uint Word4;

        public static int SizeInBytes => 20;
    }
}
