/*
 * Flat, sequentially laid out entry holding center and extents, kind and mode codes stored as
 * plain uint, a convex-piece start and count, a 64-bit viewport mask, world bounds and plane, RGB
 * color floats and a threshold.
 */
using System.Runtime.InteropServices;
using Clipping;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct ChunkDescriptor
{
    public Vector3d2 Center;
    public Vector3d2 Extents;
    public uint EvalKind;
    public uint Mode;
    public uint ScopeKind;
    public uint ShapeKind;
    public uint RuntimeFlags;
    public int FirstConvexPiece;
    public uint ConvexPieceCount;
    public uint Pitch;
    public ulong ViewportMask;
    public BoundingBoxF WorldBounds;
    public PlaneF WorldPlane;
    public float ColorR;
    public float ColorG;
    public float ColorB;
    public float Threshold;
}
