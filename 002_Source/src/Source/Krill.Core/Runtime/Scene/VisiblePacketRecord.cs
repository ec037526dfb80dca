/*
 * Four ints pairing instance and packet indices with a volume start/count range.
 */
using System.Runtime.InteropServices;

namespace Krill.Runtime.Hlod;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct VisiblePacketRecord
{
    public int InstanceIndex;
    public int PacketIndex;
    public int VolumeStart;
    public int VolumeCount;
}
