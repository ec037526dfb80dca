using System;
using System.Collections.Generic;
using Krill.Data;
using Krill.Domain;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Krill.Rendering.Volumes;

/// <summary>
/// Turns the crop/cut volume objects and clipping planes of a document into <see cref="KrillVolume"/>s: global
/// volumes, volumes bound to one splat proxy, and block-local volumes inside a splat's block definition.
/// A volume's planes face outward: a point is inside a convex piece when every plane gives n·p + d ≤ 0.
/// </summary>
public static class KrillVolumeComposition
{
    private const long MaxConvexTestWork = 4_000_000;
    private const int MaxCachedShapes = 256;

    private static readonly Dictionary<(Guid, uint), Shape> _shapes = new();

    public static void AppendGlobalCropVolumes(RhinoDoc doc, Action<KrillVolume> add)
    {
        foreach (Guid id in CropVolumeAssignmentHelper.GetGlobalCropIds(doc))
            AppendObjectVolume(doc, add, id, KrillVolumeMode.Crop, KrillVolumeScopeKind.Global, Guid.Empty, Transform.Identity, id);
    }

    public static void AppendGlobalCutVolumes(RhinoDoc doc, Action<KrillVolume> add)
    {
        foreach (Guid id in CutterAssignmentHelper.GetGlobalCutIds(doc))
            AppendObjectVolume(doc, add, id, KrillVolumeMode.Cut, KrillVolumeScopeKind.Global, Guid.Empty, Transform.Identity, id);
    }

    /// <summary>
    /// One cut plane per clipping plane object. Rhino hides what lies on the side its arrow points to, so the
    /// kept side is the one against the plane normal. The viewport mask has the bits of the viewports the plane
    /// clips, indexed through <paramref name="viewportIndices"/>.
    /// </summary>
    public static void AppendClippingPlanes(RhinoDoc doc, Action<KrillVolume> add, IReadOnlyDictionary<Guid, int> viewportIndices)
    {
        if (doc == null || add == null) return;
        foreach (RhinoObject obj in doc.Objects.FindByObjectType(ObjectType.ClipPlane))
        {
            if (obj == null || obj.IsDeleted || obj.Geometry is not ClippingPlaneSurface surface) continue;
            ulong mask = 0;
            foreach (Guid viewportId in surface.ViewportIds())
            {
                if (viewportIndices != null && viewportIndices.TryGetValue(viewportId, out int index) && index >= 0 && index < 64)
                    mask |= 1UL << index;
            }
            Plane plane = surface.Plane;
            Vector3d n = -plane.Normal;
            n.Unitize();
            Point3d o = plane.Origin;
            add(new KrillVolume
            {
                VolumeId = obj.Id,
                Name = obj.Attributes.Name ?? string.Empty,
                Mode = KrillVolumeMode.Cut,
                ScopeKind = KrillVolumeScopeKind.Global,
                ShapeKind = KrillVolumeShapeKind.Plane,
                EvalKind = KrillVolumeEvalKind.Plane,
                PlaneEquation = new KrillPlane(ToVector(n), (float)-(n.X * o.X + n.Y * o.Y + n.Z * o.Z)),
                ViewportMask = mask,
            });
        }
    }

    /// <summary>
    /// The volumes bound to one splat proxy (its cutters and crop volumes that are not global). Their geometry is
    /// in world space, so LocalToScope undoes the scope transform.
    /// </summary>
    public static void AppendLocalVolumes(RhinoDoc doc, Action<KrillVolume> add, Guid scopeId, Transform scopeTransform, SplatObject splat)
    {
        if (doc == null || add == null || splat == null) return;
        if (!scopeTransform.TryGetInverse(out Transform worldToScope)) return;
        var globals = new HashSet<Guid>(CutterAssignmentHelper.GetGlobalCutIds(doc));
        globals.UnionWith(CropVolumeAssignmentHelper.GetGlobalCropIds(doc));
        foreach (Guid id in splat.Cutters ?? new List<Guid>())
        {
            if (!globals.Contains(id))
                AppendObjectVolume(doc, add, id, KrillVolumeMode.Cut, KrillVolumeScopeKind.Assembly, scopeId, worldToScope, CombineVolumeId(id, scopeId, 1));
        }
        foreach (Guid id in splat.CropVolumes ?? new List<Guid>())
        {
            if (!globals.Contains(id))
                AppendObjectVolume(doc, add, id, KrillVolumeMode.Crop, KrillVolumeScopeKind.Assembly, scopeId, worldToScope, CombineVolumeId(id, scopeId, 1));
        }
    }

    /// <summary>
    /// The volumes that live inside the block definition of the leaf instance <paramref name="leafId"/> (or of the
    /// splat when the leaf is not an instance). Their geometry is in definition space, which the scope transform maps
    /// to world.
    /// </summary>
    public static void AppendBlockLocalVolumesForSplat(RhinoDoc doc, Action<KrillVolume> add, Guid scopeId, Transform scopeTransform,
        SplatObject splat, Guid leafId)
    {
        if (doc == null || add == null || splat == null) return;
        InstanceDefinition def = (doc.Objects.FindId(leafId) as InstanceObject)?.InstanceDefinition;
        if (def == null && splat.DefId != Guid.Empty) def = doc.InstanceDefinitions.FindId(splat.DefId);
        if (def == null || def.IsDeleted) return;
        RhinoObject[] members;
        try { members = def.GetObjects(); } catch { members = null; }
        if (members == null) return;
        foreach (RhinoObject member in members)
        {
            string kind = member?.Attributes?.GetUserString(CropVolumeAssignmentHelper.KeyVolumeKind);
            if (string.IsNullOrEmpty(kind)) continue;
            var mode = string.Equals(kind, CropVolumeAssignmentHelper.VolumeKindCrop, StringComparison.OrdinalIgnoreCase)
                ? KrillVolumeMode.Crop
                : KrillVolumeMode.Cut;
            AppendObject(add, member, mode, KrillVolumeScopeKind.Leaf, scopeId, Transform.Identity, CombineVolumeId(member.Id, leafId, 2), doc);
        }
    }

    /// <summary>A deterministic id for the volume <paramref name="a"/> seen through the scope <paramref name="b"/>.</summary>
    public static Guid CombineVolumeId(Guid a, Guid b, int salt)
    {
        Span<byte> x = stackalloc byte[16];
        Span<byte> y = stackalloc byte[16];
        a.TryWriteBytes(x);
        b.TryWriteBytes(y);
        int shift = (salt & 15) + 1;
        for (int i = 0; i < 16; i++)
            x[i] = (byte)((x[i] ^ y[(i + shift) & 15]) * 31 + (salt >> (8 * (i & 3))));
        return new Guid(x);
    }

    private static void AppendObjectVolume(RhinoDoc doc, Action<KrillVolume> add, Guid id, KrillVolumeMode mode,
        KrillVolumeScopeKind scope, Guid ownerId, Transform localToScope, Guid volumeId)
    {
        if (doc == null || add == null || id == Guid.Empty) return;
        AppendObject(add, doc.Objects.FindId(id), mode, scope, ownerId, localToScope, volumeId, doc);
    }

    private static void AppendObject(Action<KrillVolume> add, RhinoObject obj, KrillVolumeMode mode, KrillVolumeScopeKind scope,
        Guid ownerId, Transform localToScope, Guid volumeId, RhinoDoc doc)
    {
        if (obj == null || obj.IsDeleted) return;
        Shape shape = GetShape(obj, doc);
        if (shape == null) return;
        add(new KrillVolume
        {
            VolumeId = volumeId,
            Name = KrillUserStringKeys.ReadVolumeName(obj),
            Mode = mode,
            ScopeKind = scope,
            ScopeOwnerId = ownerId,
            ShapeKind = shape.ShapeKind,
            EvalKind = shape.EvalKind,
            LocalToScope = localToScope,
            LocalBounds = shape.Bounds,
            LocalOrientedBounds = KrillObb.FromAabb(shape.Bounds),
            ConvexPieces = shape.Pieces,
            ViewportMask = KrillUserStringKeys.ReadViewportMask(obj),
        });
    }

    // Decompositions by object and geometry version: volumes are composed for every instance and frame.
    private static Shape GetShape(RhinoObject obj, RhinoDoc doc)
    {
        var key = (obj.Id, obj.RuntimeSerialNumber);
        lock (_shapes)
        {
            if (_shapes.TryGetValue(key, out Shape cached)) return cached;
        }
        Mesh mesh = ToClosedMesh(obj.Geometry, doc);
        Shape shape = mesh != null ? Decompose(mesh) : null;
        lock (_shapes)
        {
            if (_shapes.Count >= MaxCachedShapes) _shapes.Clear();
            _shapes[key] = shape;
        }
        return shape;
    }

    private sealed class Shape
    {
        public KrillAabb Bounds;
        public KrillConvexPiece[] Pieces;
        public KrillVolumeShapeKind ShapeKind;
        public KrillVolumeEvalKind EvalKind;
    }

    private static Mesh ToClosedMesh(GeometryBase geometry, RhinoDoc doc)
    {
        if (geometry is Mesh mesh) return mesh.IsValid && mesh.IsClosed ? mesh : null;
        Brep brep = geometry as Brep;
        if (brep == null && geometry is Extrusion extrusion)
        {
            try { brep = extrusion.ToBrep(); } catch { brep = null; }
        }
        if (brep == null || !brep.IsSolid) return null;
        Mesh[] pieces = Mesh.CreateFromBrep(brep, CutterMeshingParametersHelper.Create(doc));
        if (pieces == null || pieces.Length == 0) return null;
        var joined = new Mesh();
        foreach (Mesh p in pieces)
            if (p != null) joined.Append(p);
        return joined.Vertices.Count > 0 ? joined : null;
    }

    /// <summary>
    /// The bounds and convex pieces of a closed mesh: one piece of its face planes when it is convex (an axis-aligned
    /// box evaluates as its AABB), otherwise one tetrahedron per triangle fanned from the vertex centroid, which is
    /// exact for meshes star-shaped about that point.
    /// </summary>
    private static Shape Decompose(Mesh mesh)
    {
        var v = new List<Point3d>(mesh.Vertices.Count);
        for (int i = 0; i < mesh.Vertices.Count; i++) v.Add(mesh.Vertices[i]);
        var tris = new List<(int A, int B, int C)>(mesh.Faces.Count * 2);
        for (int i = 0; i < mesh.Faces.Count; i++)
        {
            MeshFace f = mesh.Faces[i];
            tris.Add((f.A, f.B, f.C));
            if (f.IsQuad) tris.Add((f.A, f.C, f.D));
        }
        if (v.Count < 4 || tris.Count < 4) return null;

        var bounds = new BoundingBox(v);
        double tol = Math.Max(bounds.Diagonal.Length * 1e-6, 1e-9);
        Point3d c = bounds.Center;
        double signedVolume = 0;
        foreach (var t in tris) signedVolume += Vector3d.CrossProduct(v[t.A] - c, v[t.B] - c) * (v[t.C] - c);
        if (Math.Abs(signedVolume) <= tol * tol * tol) return null;
        double orientation = signedVolume > 0 ? 1 : -1;

        var shape = new Shape { Bounds = ToAabb(v), ShapeKind = KrillVolumeShapeKind.Mesh, EvalKind = KrillVolumeEvalKind.ConvexPieceUnion };

        // The convexity test costs vertices × triangles; large meshes go straight to the fan, which is exact for
        // convex meshes too.
        var facePlanes = new List<KrillPlane>();
        bool convex = (long)v.Count * tris.Count <= MaxConvexTestWork;
        foreach (var t in tris)
        {
            if (!convex) break;
            if (!TryPlane(v[t.A], v[t.B], v[t.C], orientation, out Vector3d n, out double d)) continue;
            foreach (Point3d p in v)
            {
                if (n * (p - Point3d.Origin) + d > tol) { convex = false; break; }
            }
            if (!convex) break;
            AddDistinct(facePlanes, n, d, tol);
        }

        if (convex)
        {
            shape.Pieces = new[] { new KrillConvexPiece { Planes = facePlanes.ToArray(), LocalBounds = shape.Bounds } };
            bool axisBox = facePlanes.Count == 6 && facePlanes.TrueForAll(p =>
                Math.Abs(Math.Abs(p.Normal.X) + Math.Abs(p.Normal.Y) + Math.Abs(p.Normal.Z) - 1f) < 1e-5f);
            if (axisBox)
            {
                shape.ShapeKind = KrillVolumeShapeKind.Aabb;
                shape.EvalKind = KrillVolumeEvalKind.Aabb;
            }
            return shape;
        }

        double cx = 0, cy = 0, cz = 0;
        foreach (Point3d p in v)
        {
            cx += p.X;
            cy += p.Y;
            cz += p.Z;
        }
        var centroid = new Point3d(cx / v.Count, cy / v.Count, cz / v.Count);
        var pieces = new List<KrillConvexPiece>(tris.Count);
        foreach (var t in tris)
        {
            Point3d a = v[t.A], b = v[t.B], e = v[t.C];
            // A face that turns its back on the centroid would subtract volume, which a union cannot express.
            if (!TryPlane(a, b, e, orientation, out Vector3d fn, out double fd) || fn * (centroid - Point3d.Origin) + fd >= 0) continue;
            var planes = new List<KrillPlane>(4);
            if (!AddTetraPlane(planes, a, b, e, centroid, tol)
                || !AddTetraPlane(planes, centroid, a, b, e, tol)
                || !AddTetraPlane(planes, centroid, b, e, a, tol)
                || !AddTetraPlane(planes, centroid, e, a, b, tol))
                continue;
            pieces.Add(new KrillConvexPiece { Planes = planes.ToArray(), LocalBounds = ToAabb(new[] { a, b, e, centroid }) });
        }
        shape.Pieces = pieces.ToArray();
        return pieces.Count > 0 ? shape : null;
    }

    // The plane through p, q, r facing away from the opposite corner.
    private static bool AddTetraPlane(List<KrillPlane> planes, Point3d p, Point3d q, Point3d r, Point3d opposite, double tol)
    {
        if (!TryPlane(p, q, r, 1, out Vector3d n, out double d)) return false;
        double side = n * (opposite - Point3d.Origin) + d;
        if (Math.Abs(side) <= tol) return false;
        if (side > 0)
        {
            n = -n;
            d = -d;
        }
        planes.Add(new KrillPlane(ToVector(n), (float)d));
        return true;
    }

    private static bool TryPlane(Point3d a, Point3d b, Point3d c, double orientation, out Vector3d n, out double d)
    {
        n = Vector3d.CrossProduct(b - a, c - a) * orientation;
        d = 0;
        if (!n.Unitize()) return false;
        d = -(n * (a - Point3d.Origin));
        return true;
    }

    private static void AddDistinct(List<KrillPlane> planes, Vector3d n, double d, double tol)
    {
        foreach (KrillPlane p in planes)
        {
            if (Math.Abs(p.Normal.X - n.X) < 1e-5 && Math.Abs(p.Normal.Y - n.Y) < 1e-5 && Math.Abs(p.Normal.Z - n.Z) < 1e-5
                && Math.Abs(p.D - d) <= tol)
                return;
        }
        planes.Add(new KrillPlane(ToVector(n), (float)d));
    }

    private static KrillAabb ToAabb(IEnumerable<Point3d> points)
    {
        var box = new BoundingBox(points);
        return new KrillAabb(
            new KrillVector3((float)box.Min.X, (float)box.Min.Y, (float)box.Min.Z),
            new KrillVector3((float)box.Max.X, (float)box.Max.Y, (float)box.Max.Z));
    }

    private static KrillVector3 ToVector(Vector3d v) => new KrillVector3((float)v.X, (float)v.Y, (float)v.Z);
}
