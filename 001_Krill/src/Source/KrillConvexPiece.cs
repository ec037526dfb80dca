using System;

namespace Krill.Domain
{
    /// One convex piece of a decomposed mesh. Planes are inward-facing half-spaces;
    /// LocalBounds is the piece's local-space AABB and is the fast broad-phase reject.
    public sealed class KrillConvexPiece
    {
        public KrillPlane[] Planes { get; init; } = Array.Empty<KrillPlane>();
        /// <summary>
        /// Both members default to empty values, never null, when an initializer omits them.
        /// </summary>
        public KrillAabb LocalBounds { get; init; } = KrillAabb.Empty;
    }
}
