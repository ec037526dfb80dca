using System.Runtime.InteropServices;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 8, Size = 96)]
internal struct ChunkBlock
{
    public MatrixPacker Transform;

    public BoundsBox Pivot;

    public uint Flags;

    public uint Stamp;
}
