/*
 * Fixed 16-byte record of four 32-bit fields: plane start, stride, count and flags.
 */
using System.Runtime.InteropServices;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 16, Size = 16)]
internal struct ChunkTag
{
    public int FirstPlane;
    public uint PlaneStride;
    public uint PlaneCount;
    public uint Flags;
}
