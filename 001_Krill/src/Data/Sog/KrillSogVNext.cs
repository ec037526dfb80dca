/*
 * Defines the format constants and the fixed header struct that the reader reinterprets directly
 * from a file's first bytes. The header constructor stamps the current magic and version, so
 * callers supply only the remaining fields.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Krill.Domain;

namespace Krill.Data.Sog;

public static class KrillSogVNext
{
    public const uint Magic = 0x33474F53u; // "SOG3" little-endian.
    /// <summary>
    /// The reader rejects any file whose major version differs; it does not check the minor
    /// version.
    /// </summary>
    public const ushort VersionMajor = 9;
    public const ushort VersionMinor = 0;
    public const int KrillSogDecoderVersion = 5;
    /// <summary>
    /// Computed from the number of KrillSogStreamKind values, so adding or removing a kind changes
    /// how many stream records the reader expects.
    /// </summary>
    public static readonly int StreamDirectoryRecordCount = Enum.GetValues<KrillSogStreamKind>().Length;
}

/// <summary>
/// Sequential layout with Pack = 4 fixes field order and padding. Changing either shifts the offset
/// of every later field read from disk.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public readonly struct KrillSogHeaderVNext
{
    public readonly uint Magic;
    public readonly ushort VersionMajor;
    public readonly ushort VersionMinor;
    public readonly Guid AssetId;
    public readonly ulong SourceContentHash64;
    public readonly int SplatCount;
    public readonly int BlockCount;
    public readonly int PacketCount;
    public readonly long BlockDirectoryOffset;
    public readonly long PacketDirectoryOffset;
    public readonly long StreamDirectoryOffset;
    public readonly KrillAabb RootBounds;
    public readonly uint Flags;
    public KrillSogHeaderVNext(Guid assetId, ulong sourceContentHash64, int splatCount, int blockCount, int packetCount, long blockDirectoryOffset, long packetDirectoryOffset, long streamDirectoryOffset, KrillAabb rootBounds, uint flags)
    {
        Magic = KrillSogVNext.Magic;
        VersionMajor = KrillSogVNext.VersionMajor;
        VersionMinor = KrillSogVNext.VersionMinor;
        AssetId = assetId;
        SourceContentHash64 = sourceContentHash64;
        SplatCount = splatCount;
        BlockCount = blockCount;
        PacketCount = packetCount;
        BlockDirectoryOffset = blockDirectoryOffset;
        PacketDirectoryOffset = packetDirectoryOffset;
        StreamDirectoryOffset = streamDirectoryOffset;
        RootBounds = rootBounds;
        Flags = flags;
    }
}
