/*
 * Volume evaluation modes and a per-visible-packet record. With Pack = 4 and four ints,
 * VisiblePacketRecord is 16 bytes with no padding.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Krill.Data.Hlod;
using Krill.Domain;
using Krill.Rendering;

namespace Krill.Runtime.Hlod
{
    public enum KrillVolumeEvaluationMode : uint
    {
        NormalDiscard = 0,
        VolumeEditTint = 1
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct VisiblePacketRecord
    {
        public int InstanceIndex;
        public int PacketIndex;
        public int VolumeStart;
        public int VolumeCount;
    }
}
