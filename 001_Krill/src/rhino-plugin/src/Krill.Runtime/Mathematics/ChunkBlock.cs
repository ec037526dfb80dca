/*
 * Fixed 144-byte sequential record pairing a world-to-local MatrixConverter with local and world
 * bounds, a plane, and four unsigned fields.
 */
using System.Runtime.InteropServices;
using Clipping;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 8, Size = 144)]
internal struct ChunkBlock
{
    public MatrixConverter WorldToLocal;
    public BoundingBoxF LocalBounds;
    public BoundingBoxF WorldBounds;
    public PlaneF Plane;
    public uint Offset;
    public uint Length;
    public uint Flags;
    public uint Stride;
}
