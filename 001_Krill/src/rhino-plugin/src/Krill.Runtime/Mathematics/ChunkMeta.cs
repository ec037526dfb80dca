using System.Runtime.InteropServices;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct ChunkMeta
{
    public int Index;
    public int Count;
    public int Capacity;
    public uint Mask;
}
