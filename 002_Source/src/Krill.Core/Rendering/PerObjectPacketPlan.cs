using Krill.Data;

namespace Krill.Rendering;

/// <summary>
/// Packet layout within one object's source slice. Each packet may carry
/// its own quantization range.
/// </summary>
public sealed class PerObjectPacketPlan
{
    /// <summary>
    /// LocalStarts are relative to the object's slice. Counts and Ranges are indexed by packet and
    /// must be at least as long as LocalStarts.
    /// </summary>
    public required int[] LocalStarts { get; init; }
    public required int[] Counts { get; init; }
    public required SplatQuantRange?[] Ranges { get; init; }
}
