/*
 * Instance and packet indices plus a signed volume start and an unsigned volume count.
 */
using System.Runtime.InteropServices;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct ChunkMeta
{
    public int InstanceIndex;
    public int PacketIndex;
    public int VolumeStart;
    public uint VolumeCount;
}
