using System.Runtime.InteropServices;
using Krill.Domain;

namespace Krill.Data.Sog
{
    /// <summary>
    /// A packet of a SOG file: a run of blocks at one level of detail with its local bounds. ParentPacketId is -1 for
    /// a root; a parent has the same RegionId and LodLevel + 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct KrillSogPacketRecord
    {
        public int PacketId;
        public int FirstBlock;
        public int BlockCount;
        public int LodLevel;
        public int SourceStartIndex;
        public int SourceCount;
        public int ParentPacketId;
        public int RegionId;
        public KrillSortClass SortClass;
        public KrillPacketFlags Flags;
        public KrillAabb LocalBounds;
        public float ErrorMetric;
    }
}
