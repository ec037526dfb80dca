using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Krill.Data
{
    /// <summary>
    /// Single cut/crop semantics for interactive and batch export.
    /// Volumes use <see cref="Mesh.IsPointInside"/> after a <see cref="BoundingBox.Contains(Point3d)"/> broad phase.
    /// </summary>
    public static class ExportVolumeHelper
    {
        /// <summary>
        /// This pairs a volume mesh with its bounding box, which serves as the broad-phase test.
        /// </summary>
        public sealed class VolumeInfo
        {
            public required Mesh Mesh;
            public required BoundingBox Bbox;
        }

        /// <summary>
        /// Empty ids are dropped and duplicates removed. Missing, deleted, unmeshable or open
        /// objects are skipped, so the result can be shorter than the input, or empty.
        /// </summary>
        public static List<VolumeInfo> BuildVolumeMeshes(RhinoDoc doc, IEnumerable<Guid> volumeIds)
        {
            var list = new List<VolumeInfo>();
            foreach (var id in volumeIds.Where(id => id != Guid.Empty).Distinct())
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null || obj.IsDeleted || obj.Geometry == null)
                    continue;

                Mesh? mesh = null;
                if (obj.Geometry is Mesh m)
                {
                    mesh = m;
                }
                else if (obj.Geometry is Brep brep)
                {
                    var pieces = Mesh.CreateFromBrep(brep, CutterMeshingParametersHelper.Create(doc));
                    if (pieces != null && pieces.Length > 0)
                    {
                        mesh = new Mesh();
                        foreach (var p in pieces)
                            if (p != null)
                                mesh.Append(p);
                        mesh.Normals.ComputeNormals();
                        mesh.Compact();
                    }
                }
                else if (obj.Geometry is Extrusion ext)
                {
                    brep = null;
                    try
                    {
                        brep = ext.ToBrep();
                    }
                    catch
                    {
                        brep = null;
                    }

                    // A failed conversion, thrown or null, leaves mesh null, so the extrusion is
                    // skipped below.
                    if (brep != null)
                    {
                        var pieces = Mesh.CreateFromBrep(brep, CutterMeshingParametersHelper.Create(doc));
                        if (pieces != null && pieces.Length > 0)
                        {
                            mesh = new Mesh();
                            foreach (var p in pieces)
                                if (p != null)
                                    mesh.Append(p);
                            mesh.Normals.ComputeNormals();
                            mesh.Compact();
                        }
                    }
                }

                // Mesh.IsPointInside only gives a meaningful answer for a closed mesh, so invalid
                // or open volumes are dropped silently rather than failing later.
                if (mesh == null || !mesh.IsValid || !mesh.IsClosed)
                    continue;
                var bb = mesh.GetBoundingBox(true);
                if (!bb.IsValid)
                    continue;

                list.Add(new VolumeInfo
                {
                    Mesh = mesh,
                    Bbox = bb
                });
            }

            return list;
        }

        /// <summary>
        /// The cheap box test runs first, and the mesh test runs only for boxes that contain the
        /// point. An empty list returns false.
        /// </summary>
        public static bool IsPointInsideAnyVolume(Point3d p, List<VolumeInfo> volumes, double insideTolerance)
        {
            for (var i = 0; i < volumes.Count; i++)
            {
                var vi = volumes[i];
                if (!vi.Bbox.Contains(p))
                    continue;
                // strictlyIn is true, so a point lying within insideTolerance of the surface does
                // not count as inside.
                if (vi.Mesh.IsPointInside(p, insideTolerance, true))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps splats inside any crop volume (when any crops are bound) and outside every cutter volume.
        /// </summary>
        public static bool ShouldKeepSplat(Point3d center, List<VolumeInfo> cutters, List<VolumeInfo> crops, double insideTolerance)
        {
            // An empty crop list means no cropping, so every point counts as in the crop. A point
            // inside both a crop and a cutter is dropped, because the cut wins.
            var inCrop = crops.Count == 0 || IsPointInsideAnyVolume(center, crops, insideTolerance);
            var inCut = cutters.Count > 0 && IsPointInsideAnyVolume(center, cutters, insideTolerance);
            return inCrop && !inCut;
        }

        /// <summary>
        /// Volume mesh bundles for a splat's culling: for instanced splats the definition's resolved
        /// effective volumes, otherwise the object's own volumes
        /// (<see cref="SplatObject.CropVolumes"/>/<see cref="SplatObject.Cutters"/>) plus the global ones.
        /// Returns (cuts, crops) mesh lists.
        /// </summary>
        public static (List<VolumeInfo> Cuts, List<VolumeInfo> Crops) GatherVolumesForObject(
            RhinoDoc doc,
            SplatObject splat)
        {
            // Hash sets merge ids that appear both on the object and globally, so each volume is
            // meshed once.
            var cutIds = new HashSet<Guid>();
            var cropIds = new HashSet<Guid>();

            // An instanced splat takes only the volumes resolved for its definition; its own lists
            // and the global ids are not added on this path. A null splat skips this branch and
            // gets only the global volumes.
            if (splat != null && splat.DefId != Guid.Empty)
            {
                var eff = VolumeScopeResolver.ResolveEffectiveVolumesForSplatDef(doc, splat.DefId);
                foreach (var g in eff.CutIds)
                    cutIds.Add(g);
                foreach (var g in eff.CropIds)
                    cropIds.Add(g);
            }
            else
            {
                if (splat?.Cutters != null)
                    foreach (var g in splat.Cutters.Where(c => c != Guid.Empty))
                        cutIds.Add(g);
                if (splat?.CropVolumes != null)
                    foreach (var g in splat.CropVolumes.Where(c => c != Guid.Empty))
                        cropIds.Add(g);

                foreach (var g in CutterAssignmentHelper.GetGlobalCutIds(doc))
                    if (g != Guid.Empty)
                        cutIds.Add(g);
                foreach (var g in CropVolumeAssignmentHelper.GetGlobalCropIds(doc))
                    if (g != Guid.Empty)
                        cropIds.Add(g);
            }

            return (BuildVolumeMeshes(doc, cutIds), BuildVolumeMeshes(doc, cropIds));
        }

        /// <summary>
        /// The cheap global checks come first, then the document scan, then the per-object lists.
        /// True only means some volume id is assigned; those ids may still build no usable mesh.
        /// </summary>
        public static bool HasAnyVolumes(RhinoDoc doc, IEnumerable<SplatObject> objects)
        {
            if (CutterAssignmentHelper.GetGlobalCutIds(doc).Count > 0)
                return true;
            if (CropVolumeAssignmentHelper.GetGlobalCropIds(doc).Count > 0)
                return true;

            foreach (var obj in doc.Objects)
            {
                if (obj == null || obj.IsDeleted)
                    continue;
                if (string.IsNullOrEmpty(obj.Attributes.GetUserString(KrillUserStringKeys.CutterInstanceId)))
                    continue;
                // Only cutter instances whose scope kind is the definition scope count here,
                // compared case-insensitively.
                if (string.Equals(KrillUserStringKeys.ReadVolumeScopeKind(obj),
                        KrillUserStringKeys.VolumeScopeDef, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            foreach (var o in objects)
            {
                // This mirrors GatherVolumesForObject: non-instanced splats use their own lists,
                // and instanced ones use the volumes resolved for their definition.
                if (o.DefId == Guid.Empty)
                {
                    if (o.Cutters != null && o.Cutters.Any(c => c != Guid.Empty))
                        return true;
                    if (o.CropVolumes != null && o.CropVolumes.Any(c => c != Guid.Empty))
                        return true;
                    continue;
                }
                var eff = VolumeScopeResolver.ResolveEffectiveVolumesForSplatDef(doc, o.DefId);
                if (eff.CutIds.Count > 0 || eff.CropIds.Count > 0)
                    return true;
            }

            return false;
        }
    }
}
