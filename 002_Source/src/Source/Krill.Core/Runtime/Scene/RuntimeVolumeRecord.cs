/*
 * Per-volume runtime record keyed by two Guids, holding typed mode, scope, shape and evaluation
 * kinds, a convex-piece range, viewport mask, flags, color, and world-space box, oriented box and
 * plane.
 */
using System;
using System.Runtime.InteropServices;
using Krill.Domain;

namespace Krill.Runtime.Scene;

/// <summary>
/// Pack = 4 caps alignment at four bytes, so the Guid and ulong fields need not start on eight-byte
/// offsets.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct RuntimeVolumeRecord
{
    public Guid VolumeId;
    public Guid ScopeOwnerId;
    public KrillVolumeMode Mode;
    public KrillVolumeScopeKind ScopeKind;
    public KrillVolumeShapeKind ShapeKind;
    public KrillVolumeEvalKind EvalKind;
    public int FirstConvexPiece;
    public int ConvexPieceCount;
    public ulong ViewportMask;
    public KrillVolumeRuntimeFlags RuntimeFlags;
    public KrillColorRgb Color;
    public float Reserved0;
    public KrillAabb WorldBounds;
    public KrillObb WorldOrientedBounds;
    public KrillPlane WorldPlane;
}
