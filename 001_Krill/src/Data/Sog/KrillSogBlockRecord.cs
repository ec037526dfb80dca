using System.Runtime.InteropServices;

namespace Krill.Data.Sog
{
    /// <summary>A contiguous run of splats in a SOG file's stream order.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct KrillSogBlockRecord
    {
        public int SourceStartIndex;
        public int SourceCount;
    }
}
