/*
 * Holds a section's raw bytes and its blocks; both start empty, not null.
 */
using System.Collections.Generic;

namespace Licensing;

internal sealed class Section
{
    public byte[] Data { get; set; } = System.Array.Empty<byte>();

    public List<Block> Blocks { get; set; } = new List<Block>();
}
