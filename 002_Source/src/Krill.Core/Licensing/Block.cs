/*
 * Plain mutable record for one licensing block; Payload starts as an empty array rather than null.
 */
namespace Licensing;

internal sealed class Block
{
    public ExtendedResultCode Owner { get; set; }

    public uint Flags { get; set; }

    public uint Version { get; set; }

    public ulong Hash { get; set; }

    public byte[] Payload { get; set; } = System.Array.Empty<byte>();
}
