using System;
namespace Krill.Rendering;

/// <summary>
/// Identifies one merge source by key, data reference, length and leaf-order version. A change in
/// any of these makes a stored snapshot stale.
/// </summary>
public readonly struct KrillMergeSourceStamp
{
    public KrillMergeSourceStamp(Guid key, object? dataRef, int length, int leafOrderVersion)
    {
        Key = key;
        DataRef = dataRef;
        Length = length;
        LeafOrderVersion = leafOrderVersion;
    }

    public Guid Key { get; }
    public object? DataRef { get; }
    public int Length { get; }

    /// <summary>
    /// Leaf-order generation of the source. It is part of the stamp, so a
    /// snapshot taken with a different leaf layout no longer matches.
    /// </summary>
    public int LeafOrderVersion { get; }
}
