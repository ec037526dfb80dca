/*
 * Convex piece stored as a first/count range of planes plus its world bounds.
 */
using System.Runtime.InteropServices;
using Krill.Domain;

namespace Krill.Runtime.Scene;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct RuntimeConvexPieceRecord
{
    public int FirstPlane;
    public int PlaneCount;
    public KrillAabb WorldBounds;
}
