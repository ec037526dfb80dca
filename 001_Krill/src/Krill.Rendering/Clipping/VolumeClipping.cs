/*
 * Builds, for one splat instance, a flat list of enabled clipping volumes that apply to the active
 * viewport, each prepared for world-space tests, and then decides whether world points or mesh
 * triangles are clipped by that list. CollectVolumes gathers global crop and cut volumes, clipping
 * planes and local volumes, and routes each one through AddVolume. AddVolume filters by the
 * enabled flag and the viewport mask, and caches a world-to-local transform plus a world AABB.
 * IsPointClipped and ClipMesh consume the list, with ContainsPoint doing the per-shape test, and
 * ComputeHash turns the same list into an order-sensitive key. The viewport is read once at
 * collection time, so a list reflects the view that was active when it was built.
 */
using Krill.Data;
using Krill.Domain;
using Krill.Rendering;
using Krill.Rendering.Volumes;
using Rhino;
using Rhino.Geometry;

namespace Clipping;

/// <summary>
/// Gathers the crop/cut volumes and clipping planes that affect one splat instance. Tests points
/// and triangle meshes against them.
/// </summary>
internal static class VolumeClipping
{
    /// <summary>
    /// Slack in model units added to box faces and convex-piece planes, so a point within 0.0001 of
    /// a face still counts as inside; plane volumes get no slack.
    /// </summary>
    private const double Tolerance = 0.0001;

    /// <summary>
    /// Uses the entry's leaf id, and uses its world transform as the scope that carries local
    /// volumes into world space.
    /// </summary>
    internal static List<PreparedVolume> CollectVolumesForEntry(RhinoDoc doc, IRefSubmitEntry entry,
        SplatObject splatObject, IReadOnlyDictionary<Guid, int> viewportIndices)
    {
        return CollectVolumes(doc, entry.LeafIRefId, entry.WorldXform, splatObject, viewportIndices);
    }

    internal static List<PreparedVolume> CollectVolumes(RhinoDoc doc, Guid leafId, Transform scopeTransform,
        SplatObject splatObject, IReadOnlyDictionary<Guid, int> viewportIndices)
    {
        var prepared = new List<PreparedVolume>();
        var viewportIndex = -1;
        // The index stays -1 when there is no active view or its viewport is not in
        // viewportIndices; IsInViewportMask then lets every volume through.
        var activeViewportId = doc.Views.ActiveView?.ActiveViewportID ?? Guid.Empty;
        if (activeViewportId != Guid.Empty && viewportIndices.TryGetValue(activeViewportId, out var index))
        {
            viewportIndex = index;
        }

        // Global volumes are already in world space, so their scope is the identity; local and
        // block-local ones are carried into world by scopeTransform.
        Action<KrillVolume> addGlobal = volume => AddVolume(prepared, volume, Transform.Identity, viewportIndex);
        Action<KrillVolume> addLocal = volume => AddVolume(prepared, volume, scopeTransform, viewportIndex);

        // Append order fixes list order: ComputeHash depends on it, while IsPointClipped gives the
        // same answer in any order.
        KrillVolumeComposition.AppendGlobalCropVolumes(doc, addGlobal);
        KrillVolumeComposition.AppendGlobalCutVolumes(doc, addGlobal);
        KrillVolumeComposition.AppendClippingPlanes(doc, addGlobal, viewportIndices);
        KrillVolumeComposition.AppendLocalVolumes(doc, addLocal, leafId, scopeTransform, splatObject);
        KrillVolumeComposition.AppendBlockLocalVolumesForSplat(doc, addLocal, leafId, scopeTransform, splatObject,
            leafId);
        return prepared;
    }

    private static void AddVolume(List<PreparedVolume> prepared, KrillVolume volume, Transform scopeTransform,
        int viewportIndex)
    {
        if (!volume.IsEnabled)
        {
            return;
        }

        if (!IsInViewportMask(volume.ViewportMask, viewportIndex))
        {
            return;
        }

        // Rhino composes right to left: a point goes local to scope by LocalToScope, then scope to
        // world by scopeTransform.
        var localToWorld = scopeTransform * volume.LocalToScope;
        // When the matrix is singular HasInverse is false, and ContainsPoint then treats OBB and
        // convex-piece volumes as containing nothing; plane and AABB volumes do not use the
        // inverse.
        var hasInverse = localToWorld.TryGetInverse(out var worldToLocal);
        var bounds = BoundingBox.Empty;
        // AABB volumes are tested in world space: the local box is transformed once here into the
        // axis-aligned world box around it, so no per-point transform is needed. An invalid local
        // box leaves Bounds empty and the volume contains nothing.
        if (volume.EvalKind == KrillVolumeEvalKind.Aabb && volume.LocalBounds.IsValid)
        {
            bounds = new BoundingBox(
                new Point3d(volume.LocalBounds.Min.X, volume.LocalBounds.Min.Y, volume.LocalBounds.Min.Z),
                new Point3d(volume.LocalBounds.Max.X, volume.LocalBounds.Max.Y, volume.LocalBounds.Max.Z));
            bounds.Transform(localToWorld);
        }

        // The stored Transform is world-to-local, not local-to-world.
        prepared.Add(new PreparedVolume(volume, worldToLocal, hasInverse, bounds));
    }

    /// <summary>
    /// Bit i of the mask enables viewport i, and only 64 bits exist, so indices outside 0..63 are
    /// not filtered. Example: index 3 with mask 0b1010 shifts to 0b1, so the volume is kept; mask
    /// 0b0100 shifts to 0, so it is skipped.
    /// </summary>
    private static bool IsInViewportMask(ulong mask, int viewportIndex)
    {
        if (viewportIndex < 0 || viewportIndex >= 64)
        {
            return true;
        }

        return ((mask >> viewportIndex) & 1ul) != 0ul;
    }

    /// <summary>FNV-style hash over the prepared volumes; never returns 0.</summary>
    internal static int ComputeHash(List<PreparedVolume> volumes)
    {
        // FNV-1a 32-bit offset basis, with the prime applied in Mix; each field is XORed in and
        // then multiplied, so the result depends on list order and on every mixed field. An empty
        // list returns the basis itself.
        var hash = unchecked((int)2166136261);
        for (var i = 0; i < volumes.Count; i++)
        {
            var volume = volumes[i].Volume;
            Mix(volume.VolumeId.GetHashCode(), ref hash);
            Mix((int)volume.Mode, ref hash);
            Mix((int)volume.EvalKind, ref hash);
            // Mixes the cached world-to-local matrix, top three rows only; the bottom row does not
            // affect the hash.
            var transform = volumes[i].Transform;
            Mix(transform.M00, ref hash);
            Mix(transform.M01, ref hash);
            Mix(transform.M02, ref hash);
            Mix(transform.M03, ref hash);
            Mix(transform.M10, ref hash);
            Mix(transform.M11, ref hash);
            Mix(transform.M12, ref hash);
            Mix(transform.M13, ref hash);
            Mix(transform.M20, ref hash);
            Mix(transform.M21, ref hash);
            Mix(transform.M22, ref hash);
            Mix(transform.M23, ref hash);
            Mix(volume.LocalBounds.Min.X, ref hash);
            Mix(volume.LocalBounds.Min.Y, ref hash);
            Mix(volume.LocalBounds.Min.Z, ref hash);
            Mix(volume.LocalBounds.Max.X, ref hash);
            Mix(volume.LocalBounds.Max.Y, ref hash);
            Mix(volume.LocalBounds.Max.Z, ref hash);
            Mix(volume.PlaneEquation.Normal.X, ref hash);
            Mix(volume.PlaneEquation.Normal.Y, ref hash);
            Mix(volume.PlaneEquation.Normal.Z, ref hash);
            Mix(volume.PlaneEquation.D, ref hash);
            // Every plane of every convex piece is mixed, so adding, removing or reordering pieces
            // changes the hash.
            for (var p = 0; p < volume.ConvexPieces.Length; p++)
            {
                KrillPlane[] planes = volume.ConvexPieces[p].Planes;
                for (var k = 0; k < planes.Length; k++)
                {
                    Mix(planes[k].Normal.X, ref hash);
                    Mix(planes[k].Normal.Y, ref hash);
                    Mix(planes[k].Normal.Z, ref hash);
                    Mix(planes[k].D, ref hash);
                }
            }
        }

        return hash != 0 ? hash : 1;
    }

    /// <summary>True when the point is clipped away: inside any cut volume, or outside every crop
    /// volume while at least one crop volume exists.</summary>
    internal static bool IsPointClipped(List<PreparedVolume> volumes, Point3d point)
    {
        var hasCrop = false;
        var insideCrop = false;
        // Crop volumes form a union of kept regions and cut volumes form a union of removed
        // regions; a cut hit returns at once, otherwise the answer waits for every crop. Example:
        // crops A and B with the point only in B give hasCrop and insideCrop both true, so the
        // point is not clipped. An empty list gives false.
        for (var i = 0; i < volumes.Count; i++)
        {
            var prepared = volumes[i];
            var inside = ContainsPoint(in prepared, point);
            if (volumes[i].Volume.Mode == KrillVolumeMode.Crop)
            {
                hasCrop = true;
                if (inside)
                {
                    insideCrop = true;
                }
            }
            else if (inside)
            {
                return true;
            }
        }

        return hasCrop && !insideCrop;
    }

    private static bool ContainsPoint(in PreparedVolume prepared, Point3d point)
    {
        var volume = prepared.Volume;
        // The plane equation is evaluated on the world point with no transform. Inside flips with
        // the mode: a crop plane contains distance >= 0 and a cut plane contains distance < 0, so
        // in both modes the negative side is what gets clipped. Example: normal (0,0,1), D = -5,
        // point z = 3 gives distance -2, which is clipped by a cut and lies outside a crop.
        if (volume.EvalKind == KrillVolumeEvalKind.Plane)
        {
            double distance = volume.PlaneEquation.Normal.X * point.X + volume.PlaneEquation.Normal.Y * point.Y +
                              volume.PlaneEquation.Normal.Z * point.Z + volume.PlaneEquation.D;
            if (volume.Mode != KrillVolumeMode.Crop)
            {
                return distance < 0d;
            }

            return distance >= 0d;
        }

        if (volume.EvalKind == KrillVolumeEvalKind.Aabb)
        {
            // Uses the world box from AddVolume, widened by Tolerance on every side.
            var bounds = prepared.Bounds;
            return bounds.IsValid &&
                   point.X >= bounds.Min.X - Tolerance && point.X <= bounds.Max.X + Tolerance &&
                   point.Y >= bounds.Min.Y - Tolerance && point.Y <= bounds.Max.Y + Tolerance &&
                   point.Z >= bounds.Min.Z - Tolerance && point.Z <= bounds.Max.Z + Tolerance;
        }

        if (!prepared.HasInverse)
        {
            return false;
        }

        // Point3d is a struct, so transforming the copy leaves the caller's point unchanged.
        var local = point;
        local.Transform(prepared.Transform);
        if (volume.EvalKind == KrillVolumeEvalKind.Obb)
        {
            return local.X >= volume.LocalBounds.Min.X - Tolerance && local.X <= volume.LocalBounds.Max.X + Tolerance &&
                   local.Y >= volume.LocalBounds.Min.Y - Tolerance && local.Y <= volume.LocalBounds.Max.Y + Tolerance &&
                   local.Z >= volume.LocalBounds.Min.Z - Tolerance && local.Z <= volume.LocalBounds.Max.Z + Tolerance;
        }

        // The point is inside when it lies in at least one piece, and a piece contains it when n·p
        // + D ≤ Tolerance for every plane, the negative half-space. Pieces with no planes are
        // skipped rather than treated as containing everything.
        if (volume.EvalKind == KrillVolumeEvalKind.ConvexPieceUnion)
        {
            for (var p = 0; p < volume.ConvexPieces.Length; p++)
            {
                KrillPlane[] planes = volume.ConvexPieces[p].Planes;
                if (planes.Length == 0)
                {
                    continue;
                }

                var insidePiece = true;
                for (var k = 0; k < planes.Length; k++)
                {
                    if (planes[k].Normal.X * local.X + planes[k].Normal.Y * local.Y + planes[k].Normal.Z * local.Z +
                        planes[k].D > Tolerance)
                    {
                        insidePiece = false;
                        break;
                    }
                }

                if (insidePiece)
                {
                    return true;
                }
            }

            return false;
        }

        // Any other eval kind contains nothing.
        return false;
    }

    /// <summary>Keeps the triangles whose world-space centroid is not clipped and compacts their
    /// vertices.</summary>
    internal static ClipResult ClipMesh(float[] positions, uint[] indices, Transform toWorld,
        List<PreparedVolume> volumes, out float[] clippedPositions, out uint[] clippedIndices,
        out float[] aabbMin, out float[] aabbMax)
    {
        // The out arrays are filled only on Partial; on Full or Empty they stay empty and the
        // bounds stay zero, and Full means the input mesh applies unchanged.
        clippedPositions = Array.Empty<float>();
        clippedIndices = Array.Empty<uint>();
        aabbMin = new float[3];
        aabbMax = new float[3];
        var triCount = indices.Length / 3;
        var vertexCount = positions.Length / 3;
        if (triCount == 0 || vertexCount == 0)
        {
            return ClipResult.Empty;
        }

        var kept = new List<int>(triCount);
        for (var t = 0; t < triCount; t++)
        {
            var a = indices[t * 3];
            var b = indices[(t * 3) + 1];
            var c = indices[(t * 3) + 2];
            // A triangle with an out-of-range index is dropped, so any such triangle rules out
            // Full.
            if (a >= vertexCount || b >= vertexCount || c >= vertexCount)
            {
                continue;
            }

            // The centroid is taken in the mesh's own space and then carried to world by toWorld,
            // because the volumes are prepared in world space. There is one test per triangle, so
            // a triangle is kept or removed whole and never split.
            var cx = (positions[a * 3] + positions[b * 3] + positions[c * 3]) / 3d;
            var cy = (positions[(a * 3) + 1] + positions[(b * 3) + 1] + positions[(c * 3) + 1]) / 3d;
            var cz = (positions[(a * 3) + 2] + positions[(b * 3) + 2] + positions[(c * 3) + 2]) / 3d;
            var centroid = new Point3d(cx, cy, cz);
            centroid.Transform(toWorld);
            if (!IsPointClipped(volumes, centroid))
            {
                kept.Add(t);
            }
        }

        if (kept.Count == triCount)
        {
            return ClipResult.Full;
        }

        if (kept.Count == 0)
        {
            return ClipResult.Empty;
        }

        // remap maps an old vertex index to a new one, with -1 meaning not yet emitted. Vertices
        // are numbered in first-use order over kept triangles: kept (4,2,9) then (2,9,6) become
        // (0,1,2) then (1,2,3), and only those four vertices are copied.
        var remap = new int[vertexCount];
        for (var i = 0; i < remap.Length; i++)
        {
            remap[i] = -1;
        }

        var outPositions = new List<float>(kept.Count * 3);
        var outIndices = new uint[kept.Count * 3];
        var minX = float.PositiveInfinity;
        var minY = float.PositiveInfinity;
        var minZ = float.PositiveInfinity;
        var maxX = float.NegativeInfinity;
        var maxY = float.NegativeInfinity;
        var maxZ = float.NegativeInfinity;
        var nextIndex = 0;
        for (var k = 0; k < kept.Count; k++)
        {
            var t = kept[k];
            for (var corner = 0; corner < 3; corner++)
            {
                var v = indices[(t * 3) + corner];
                var newIndex = remap[v];
                if (newIndex < 0)
                {
                    newIndex = nextIndex++;
                    remap[v] = newIndex;
                    var x = positions[v * 3];
                    var y = positions[(v * 3) + 1];
                    var z = positions[(v * 3) + 2];
                    outPositions.Add(x);
                    outPositions.Add(y);
                    outPositions.Add(z);
                    // The bounds cover only emitted vertices and stay in the input's local space,
                    // not world.
                    if (x < minX)
                    {
                        minX = x;
                    }

                    if (y < minY)
                    {
                        minY = y;
                    }

                    if (z < minZ)
                    {
                        minZ = z;
                    }

                    if (x > maxX)
                    {
                        maxX = x;
                    }

                    if (y > maxY)
                    {
                        maxY = y;
                    }

                    if (z > maxZ)
                    {
                        maxZ = z;
                    }
                }

                outIndices[(k * 3) + corner] = (uint)newIndex;
            }
        }

        clippedPositions = outPositions.ToArray();
        clippedIndices = outIndices;
        aabbMin[0] = minX;
        aabbMin[1] = minY;
        aabbMin[2] = minZ;
        aabbMax[0] = maxX;
        aabbMax[1] = maxY;
        aabbMax[2] = maxZ;
        return ClipResult.Partial;
    }

    /// <summary>
    /// FNV-1a step; unchecked lets the multiply wrap instead of throwing in a checked context.
    /// </summary>
    private static void Mix(int value, ref int hash)
    {
        hash = unchecked((hash ^ value) * 16777619);
    }

    private static void Mix(float value, ref int hash)
    {
        Mix(BitConverter.SingleToInt32Bits(value), ref hash);
    }

    /// <summary>
    /// Doubles are narrowed to float first, so values that round to the same float, such as 1.0 and
    /// 1.0 + 1e-12, hash the same.
    /// </summary>
    private static void Mix(double value, ref int hash)
    {
        Mix((float)value, ref hash);
    }

    /// <summary>
    /// Per-volume cache built by AddVolume. Transform is world-to-local and meaningful only when
    /// HasInverse is true. Bounds is the world AABB, set only for AABB volumes with valid local
    /// bounds and empty otherwise.
    /// </summary>
    internal readonly struct PreparedVolume
    {
        public readonly KrillVolume Volume;
        public readonly Transform Transform;
        public readonly bool HasInverse;
        public readonly BoundingBox Bounds;

        public PreparedVolume(KrillVolume volume, Transform transform, bool hasInverse, BoundingBox bounds)
        {
            this.Volume = volume;
            this.Transform = transform;
            this.HasInverse = hasInverse;
            this.Bounds = bounds;
        }
    }

    /// <summary>
    /// Full: every triangle kept; Partial: some kept, with compacted arrays filled; Empty: none
    /// kept, or no usable input.
    /// </summary>
    internal enum ClipResult
    {
        Full = 0,
        Partial = 1,
        Empty = 2,
    }
}
