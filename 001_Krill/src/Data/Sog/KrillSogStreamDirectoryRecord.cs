using System.Runtime.InteropServices;

namespace Krill.Data.Sog
{
    /// <summary>Where one stream of a SOG file lies; the directory holds one record per <see cref="KrillSogStreamKind"/>, in enum order.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct KrillSogStreamDirectoryRecord
    {
        public long OffsetBytes;
        public long LengthBytes;
        public int ElementStrideBytes;
    }
}
