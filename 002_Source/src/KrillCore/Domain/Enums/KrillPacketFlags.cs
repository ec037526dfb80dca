/*
 * Defines one-bit ushort packet flags that can be combined, with None as zero.
 */
using System;

namespace Krill.Domain;

/// <summary>
/// Packet-flag bits.
/// </summary>
[Flags]
public enum KrillPacketFlags : ushort
{
    None = 0,
    Leaf = 1 << 0,
    Coarse = 1 << 1,
    Streamable = 1 << 2,
    SourceStable = 1 << 3,
}
