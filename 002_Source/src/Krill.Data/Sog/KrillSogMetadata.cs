/*
 * Bundles a .sog header with its stream directory, block and packet record lists as one read-only
 * object. The constructor turns null lists into empty arrays, so consumers can enumerate them
 * without null checks. Empty returns one shared instance with a zeroed header and no records.
 */
using Krill.Domain;

namespace Krill.Data.Sog;

public sealed class KrillSogMetadata
{
    /// <summary>
    /// The shared Empty instance uses an empty GUID, zero counts and offsets, and empty bounds.
    /// </summary>
    private static readonly KrillSogMetadata EmptyMetadata = new(new KrillSogHeaderVNext(
        Guid.Empty, 0ul, 0, 0, 0, 0L, 0L, 0L, KrillAabb.Empty, 0u), Array.Empty<KrillSogStreamDirectoryRecord>(), Array.Empty<KrillSogBlockRecord>(), Array.Empty<KrillSogPacketRecord>());

    private readonly KrillSogHeaderVNext _header;
    private readonly IReadOnlyList<KrillSogStreamDirectoryRecord> _streams;
    private readonly IReadOnlyList<KrillSogBlockRecord> _blocks;
    private readonly IReadOnlyList<KrillSogPacketRecord> _packets;

    public static KrillSogMetadata Empty
    {
        get { return EmptyMetadata; }
    }

    public KrillSogMetadata(
        KrillSogHeaderVNext header,
        IReadOnlyList<KrillSogStreamDirectoryRecord> streams,
        IReadOnlyList<KrillSogBlockRecord> blocks,
        IReadOnlyList<KrillSogPacketRecord> packets)
    {
        // Only the three lists get a null replacement. The header is kept exactly as passed.
        _header = header;
        _streams = streams ?? Array.Empty<KrillSogStreamDirectoryRecord>();
        _blocks = blocks ?? Array.Empty<KrillSogBlockRecord>();
        _packets = packets ?? Array.Empty<KrillSogPacketRecord>();
    }

    public KrillSogHeaderVNext Header
    {
        get { return _header; }
    }

    public IReadOnlyList<KrillSogStreamDirectoryRecord> Streams
    {
        get { return _streams; }
    }

    public IReadOnlyList<KrillSogBlockRecord> Blocks
    {
        get { return _blocks; }
    }

    public IReadOnlyList<KrillSogPacketRecord> Packets
    {
        get { return _packets; }
    }
}
