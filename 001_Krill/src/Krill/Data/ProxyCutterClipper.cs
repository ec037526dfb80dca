/*
 * Rebuilds the point cloud of each splat's proxy object so that points lying inside any closed
 * cutter volume are dropped. Two entry points pick the affected splats from the document's
 * SplatObjectManager, either by cutter id or by proxy id, and pass them to
 * UpdateProxyClippingForSplatObjects. That method turns the cutters into meshes with bounding
 * boxes, moves the source points into world space with the splat's model transform, and keeps only
 * the points outside every cutter. It writes the result back with a document replace and keeps the
 * proxy's selection. A splat with no usable cutter gets its unclipped original points back
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Adapters = Krill.Data;
using Krill.Diagnostics;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Krill.Data
{
    /// <summary>
    /// Clips proxy point clouds against cutter geometry.
    /// </summary>
    public static class ProxyCutterClipper
    {
        private const bool EnableProxyClipping = true;

        /// <summary>
        /// Reclips every live splat that has a proxy and lists at least one of the given cutters.
        /// It returns silently on a null doc or id list, or when no non-empty id remains.
        /// </summary>
        public static void UpdateProxyClippingForCutterIds(RhinoDoc doc, IEnumerable<Guid> cutterIds)
        {
            if (doc == null || cutterIds == null)
            {
                return;
            }

            // Empty ids are dropped and duplicates collapsed, so [A, Empty, A, B] becomes [A, B].
            var distinctCutterIds = cutterIds.Where(id => id != Guid.Empty).Distinct().ToList();
            if (distinctCutterIds.Count == 0)
            {
                return;
            }

            var splatObjects = SplatObjectManager.ForDoc(doc)
                .GetAllObjects()
                .Where(s => s != null
                    && !s.IsDeleted
                    && s.ProxyObjectId != Guid.Empty
                    && s.Cutters != null
                    && s.Cutters.Any(distinctCutterIds.Contains))
                .ToList();

            UpdateProxyClippingForSplatObjects(doc, splatObjects);
        }

        /// <summary>
        /// Reclips the splats whose proxy object id is in the given set.
        /// </summary>
        public static void UpdateProxyClippingForProxyIds(RhinoDoc doc, IEnumerable<Guid> proxyIds)
        {
            if (doc == null || proxyIds == null)
            {
                return;
            }

            // Guid.Empty is excluded here because splats without a proxy carry that value and
            // would otherwise all match.
            var proxySet = new HashSet<Guid>(proxyIds.Where(id => id != Guid.Empty));
            if (proxySet.Count == 0)
            {
                return;
            }

            var splatObjects = SplatObjectManager.ForDoc(doc)
                .GetAllObjects()
                .Where(s => s != null && !s.IsDeleted && proxySet.Contains(s.ProxyObjectId))
                .ToList();

            UpdateProxyClippingForSplatObjects(doc, splatObjects);
        }

        /// <summary>
        /// Processes each splat on its own. It skips a splat that is null or deleted, has no proxy
        /// id, or whose proxy is missing, deleted or not a PointCloud.
        /// </summary>
        public static void UpdateProxyClippingForSplatObjects(
            RhinoDoc doc,
            IEnumerable<SplatObject> splatObjects)
        {
            if (doc == null || splatObjects == null)
            {
                return;
            }

            // Read once per call and shared by every splat and cutter in this batch.
            double cutterInsideTolerance = VolumeInsideTolerance.ForDoc(doc);

            foreach (var splat in splatObjects)
            {
                if (splat == null || splat.IsDeleted || splat.ProxyObjectId == Guid.Empty)
                {
                    continue;
                }

                var proxyObj = doc.Objects.FindId(splat.ProxyObjectId);
                if (proxyObj == null || proxyObj.IsDeleted)
                {
                    continue;
                }

                if (proxyObj.Geometry is not PointCloud proxyCloud)
                {
                    continue;
                }

                // No cutters means "no clipping": restore the proxy to the source splat geometry.
                if (splat.Cutters == null || splat.Cutters.Count == 0)
                {
                    RestoreProxyToSourceSplat(doc, splat, proxyObj);
                    continue;
                }

                // Cutters that are deleted, of an unsupported geometry type or not closed produce
                // no entry. When none survive, the splat is treated as uncut.
                var cutterMeshes = PrepareCutterMeshes(doc, splat.Cutters);
                if (cutterMeshes.Count == 0)
                {
                    RestoreProxyToSourceSplat(doc, splat, proxyObj);
                    continue;
                }

                // OriginalPoints are untransformed and need ModelTransform. When they are absent,
                // the proxy's current points are clipped instead. Those points are already in
                // world space, and any points an earlier clip removed are not among them.
                var sourcePoints = splat.OriginalPoints;
                bool sourceInWorld = false;
                if (sourcePoints == null || sourcePoints.Length == 0)
                {
                    if (proxyObj.Geometry is PointCloud cloud)
                    {
                        sourcePoints = cloud.GetPoints().ToArray();
                        sourceInWorld = true;
                    }
                }

                // With no points to work from, the proxy is left unchanged.
                if (sourcePoints == null || sourcePoints.Length == 0)
                {
                    continue;
                }

                var transformedPoints = new PointCloud();
                for (int i = 0; i < sourcePoints.Length; i++)
                {
                    var p = sourcePoints[i];
                    // Point3d is a struct, so transforming the local copy p leaves sourcePoints
                    // untouched.
                    if (!sourceInWorld && !splat.ModelTransform.IsIdentity)
                    {
                        p.Transform(splat.ModelTransform);
                    }

                    // Points outside every cutter are kept in their original order. Points inside
                    // any cutter are dropped.
                    if (!IsInsideAnyMesh(p, cutterMeshes, cutterInsideTolerance))
                    {
                        transformedPoints.Add(p);
                    }
                }

                // Swap the object's geometry via a doc replace instead of mutating the geometry
                // obtained from FindId; the selection state is restored afterwards.
                ReplaceProxyPointCloud(doc, splat.ProxyObjectId, transformedPoints);
            }
        }

        /// <summary>
        /// Writes the full set of original points, each moved by ModelTransform, into the proxy.
        /// Unlike the clipping path, it has no fallback to the proxy's own points, so with no
        /// originals the proxy keeps whatever it shows.
        /// </summary>
        private static void RestoreProxyToSourceSplat(RhinoDoc doc, SplatObject splat, RhinoObject proxyObj)
        {
            if (doc == null || splat == null || proxyObj == null)
            {
                return;
            }

            if (splat.OriginalPoints is null || splat.OriginalPoints.Length == 0)
            {
                return;
            }

            var restoredPoints = new PointCloud();
            for (int i = 0; i < splat.OriginalPoints.Length; i++)
            {
                Point3d p = splat.OriginalPoints[i];
                if (!splat.ModelTransform.IsIdentity)
                {
                    p.Transform(splat.ModelTransform);
                }
                restoredPoints.Add(p);
            }

            ReplaceProxyPointCloud(doc, splat.ProxyObjectId, restoredPoints);
        }

        /// <summary>
        /// Replaces the proxy's geometry by id and logs point counts before and after. It reads the
        /// selection state before the replace and reapplies it only when the replace reports
        /// success.
        /// </summary>
        private static void ReplaceProxyPointCloud(RhinoDoc doc, Guid proxyObjectId, PointCloud newCloud)
        {
            if (doc == null || proxyObjectId == Guid.Empty || newCloud is null)
            {
                return;
            }

            var oldObj = doc.Objects.FindId(proxyObjectId);
            bool wasSelected = oldObj != null && oldObj.IsSelected(false) > 0;

            // A count of -1 in the log means the object was not found or did not hold a
            // PointCloud.
            int oldCount = oldObj?.Geometry is PointCloud oldPc ? oldPc.Count : -1;

            KrillLogger.Debug($"[ProxyClip] ReplaceProxyPointCloud start proxyId={proxyObjectId} selected={wasSelected} oldPts={oldCount} newPts={newCloud.Count}");

            bool replaced = doc.Objects.Replace(proxyObjectId, newCloud);

            if (wasSelected && replaced)
            {
                doc.Objects.FindId(proxyObjectId)?.Select(true);
            }

            var newObj = doc.Objects.FindId(proxyObjectId);
            bool nowSelected = newObj != null && newObj.IsSelected(false) > 0;
            int newCount = newObj?.Geometry is PointCloud newPc ? newPc.Count : -1;

            KrillLogger.Debug($"[ProxyClip] ReplaceProxyPointCloud done proxyId={proxyObjectId} replaced={replaced} selectedAfter={nowSelected} ptsAfter={newCount}");
        }

        /// <summary>
        /// Pairs each usable cutter mesh with its bounding box so IsInsideAnyMesh can reject points
        /// cheaply.
        /// </summary>
        private sealed class CutterEntry
        {
            /// <summary>
            /// Closed cutter mesh.
            /// </summary>
            public required Mesh Mesh;

            /// <summary>
            /// Bounding box of the cutter mesh.
            /// Used for fast rejection before calling IsPointInside.
            /// </summary>
            public required BoundingBox Bounds;
        }

        /// <summary>
        /// Builds one entry per distinct, non-empty cutter id. Meshes are used as they are. A Brep
        /// is meshed with the document's cutter meshing parameters. An Extrusion is first converted
        /// to a Brep. Any other geometry type yields no entry.
        /// </summary>
        private static List<CutterEntry> PrepareCutterMeshes(RhinoDoc doc, IEnumerable<Guid> cutterIds)
        {
            var results = new List<CutterEntry>();

            foreach (var cutterId in cutterIds.Where(id => id != Guid.Empty).Distinct())
            {
                var obj = doc.Objects.FindId(cutterId);
                if (obj == null || obj.IsDeleted || obj.Geometry == null)
                {
                    continue;
                }

                Mesh? mesh = null;

                if (obj.Geometry is Mesh directMesh)
                {
                    mesh = directMesh;
                }
                else if (obj.Geometry is Brep brep)
                {
                    Mesh[]? meshes = Mesh.CreateFromBrep(
                        brep,
                        Adapters.CutterMeshingParametersHelper.Create(doc));
                    if (meshes != null && meshes.Length > 0)
                    {
                        // The Brep's per-face meshes are appended into one mesh so that the whole
                        // solid acts as a single cutter. Normals are then recomputed and unused
                        // data compacted.
                        mesh = new Mesh();
                        foreach (var m in meshes)
                        {
                            if (m != null)
                            {
                                mesh.Append(m);
                            }
                        }
                        mesh.Normals.ComputeNormals();
                        mesh.Compact();
                    }
                }
                else if (obj.Geometry is Extrusion extrusion)
                {
                    brep = null;
                    // A failed conversion is treated like a missing Brep, and the cutter is
                    // skipped.
                    try
                    {
                        brep = extrusion.ToBrep();
                    }
                    catch
                    {
                        brep = null;
                    }

                    if (brep != null)
                    {
                        Mesh[]? meshes = Mesh.CreateFromBrep(
                            brep,
                            Adapters.CutterMeshingParametersHelper.Create(doc));
                        if (meshes != null && meshes.Length > 0)
                        {
                            mesh = new Mesh();
                            foreach (var m in meshes)
                            {
                                if (m != null)
                                {
                                    mesh.Append(m);
                                }
                            }
                            mesh.Normals.ComputeNormals();
                            mesh.Compact();
                        }
                    }
                }

                // An inside test only has meaning for a closed volume, so open or invalid meshes
                // are left out instead of giving arbitrary results.
                if (mesh != null && mesh.IsValid && mesh.IsClosed)
                {
                    // The accurate box keeps the rejection test in IsInsideAnyMesh tight.
                    var bbox = mesh.GetBoundingBox(accurate: true);
                    if (bbox.IsValid)
                    {
                        results.Add(new CutterEntry { Mesh = mesh, Bounds = bbox });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Tests whether a point is inside any cutter mesh.
        /// The AABB pre-check is a cheap rejection filter; only points that might be inside
        /// a cutter AABB pay for the more expensive IsPointInside test.
        /// </summary>
        private static bool IsInsideAnyMesh(in Point3d p, List<CutterEntry> meshes, double tolerance)
        {
            // Returns true at the first cutter that contains the point. For example, with three
            // cutters where the point lies only in the second, the third is never tested.
            for (int i = 0; i < meshes.Count; i++)
            {
                var cm = meshes[i];

                // Fast reject: skip expensive IsPointInside if point is outside the bounding box
                if (!cm.Bounds.Contains(p))
                {
                    continue;
                }

                // Because strictlyInside is true, a point within tolerance of the cutter surface
                // counts as outside, so it stays in the proxy.
                if (cm.Mesh.IsPointInside(p, tolerance, strictlyInside: true))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
