using System.Runtime.InteropServices;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 16, Size = 16)]
internal struct ChunkTag
{
    public int Index;
    public uint Stride;
    public uint Count;
    public uint Flags;
}
