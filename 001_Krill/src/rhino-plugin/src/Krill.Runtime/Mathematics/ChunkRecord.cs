/*
 * Fixed 96-byte sequential record: a local-to-origin MatrixConverter, world bounds, and an
 * unsigned volume start and count.
 */
using System.Runtime.InteropServices;
using Clipping;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 8, Size = 96)]
internal struct ChunkRecord
{
    public MatrixConverter LocalToOrigin;
    public BoundingBoxF WorldBounds;
    public uint VolumeStart;
    public uint VolumeCount;
}
