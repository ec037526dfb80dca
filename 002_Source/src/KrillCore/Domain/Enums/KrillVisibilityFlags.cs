using System;

namespace Krill.Domain;

/// <summary>
/// Visibility flag bits.
/// </summary>
[Flags]
public enum KrillVisibilityFlags : uint
{
    None = 0,
    /// <summary>
    /// The bits combine, so Visible with HiddenByKrill gives 9.
    /// </summary>
    Visible = 1 << 0,
    Locked = 1 << 1,
    HiddenByRhino = 1 << 2,
    HiddenByKrill = 1 << 3,
}
