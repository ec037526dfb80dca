using System.Runtime.InteropServices;
using Clipping;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 8, Size = 96)]
internal struct ChunkRecord
{
    public MatrixConverter Origin;
    public BoundingBoxF Table;
    public uint Offset;
    public uint Length;
}
