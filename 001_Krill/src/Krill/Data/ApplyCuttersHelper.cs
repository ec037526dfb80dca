/*
 * Bakes cutter volumes into splat objects. For each target, its assigned cutters become closed
 * meshes, and every leaf whose world position lies inside one is dropped. The object's splat data,
 * local points, bounding boxes, proxy point cloud and cutter list are then rebuilt. Each changed
 * object gets a before and after snapshot in one shared batch, which is registered as a single
 * custom undo event. The handler for that event applies one snapshot and re-registers itself with
 * the flag flipped, so undo and redo alternate. Cutter objects named in either state are
 * reconciled for visibility, and the conduit's merged data is marked dirty before a redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Krill.Conduits;
using Krill.Diagnostics;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Krill.Data
{
    public static class ApplyCuttersHelper
    {
        /// <summary>
        /// Returns how many objects were actually cut. It returns 0 when the document or targets
        /// are null, when no target is eligible, or when no leaf fell inside any cutter.
        /// </summary>
        public static int ApplyToSplatObjects(RhinoDoc doc, IEnumerable<SplatObject> targets)
        {
            if (doc == null || targets == null) return 0;
            double insideTol = VolumeInsideTolerance.ForDoc(doc);

            // Only live objects with a proxy and some splat data qualify; Distinct keeps a target
            // listed twice from being cut twice.
            var list = targets.Where(t => t != null && !t.IsDeleted && t.ProxyObjectId != System.Guid.Empty && t.SplatData != null && t.SplatData.Length > 0).Distinct().ToList();
            if (list.Count == 0) return 0;

            // One batch per call, so the whole operation undoes as a single step.
            var batch = new CutterUndoBatch();
            int applied = 0;
            int totalRemoved = 0;
            var reconcileCutterIds = new System.Collections.Generic.HashSet<System.Guid>();

            foreach (var target in list)
            {
                // Cutters that cannot become a valid closed mesh are skipped; a target with no
                // usable cutter is left untouched and gets no record.
                var cutters = BuildClosedMeshes(doc, target.Cutters);
                if (cutters.Count == 0) continue;

                // Taken before any mutation so undo can restore the uncut data.
                var before = CaptureMergeState(target);
                int removed;
                var kept = ApplyCutters(target, cutters, insideTol, out removed);
                if (kept == null || removed == 0) continue;

                totalRemoved += removed;
                // Cutter ids are collected here because the target's cutter list is cleared a few
                // lines below.
                foreach (var cutterId in target.Cutters.Where(id => id != System.Guid.Empty))
                    reconcileCutterIds.Add(cutterId);
                target.SplatData = kept;
                target.LeafCount = kept.Length;
                // The kept leaves are a compacted subset, so the stored-order flag is reset and a
                // fresh order version is taken.
                target.LeavesInStoredOrder = false;
                target.LeafOrderVersion = SplatObject.NextLeafOrderVersion();
                // Points and the local box are built from untransformed positions; the world box
                // comes from applying ModelTransform to the local box.
                target.OriginalPoints = BuildPoints(kept);
                target.OriginalBoundingBox = BuildBoundingBox(target.OriginalPoints);
                target.BoundingBox = BuildWorldBoundingBox(target.OriginalBoundingBox, target.ModelTransform);
                target.Cutters.Clear();
                CutterAssignmentHelper.SyncCutterIdsToProxy(doc, target);
                SetProxyPoints(doc, target);
                SplatObjectManager.ForDoc(doc).UpdateObject(target);

                // Captured after every field and the proxy have been updated, so redo reproduces
                // the finished state.
                var after = CaptureMergeState(target);
                batch.GetRecords().Add(new ObjectCutRecord
                {
                    ProxyId = target.ProxyObjectId,
                    DisplayName = target.DisplayName ?? StringTable.Qk(),
                    BeforeState = before,
                    AfterState = after
                });
                applied++;
            }

            if (applied == 0 || batch.GetRecords().Count == 0) return 0;

            foreach (var cutterId in reconcileCutterIds)
                CutterVisibilityHelper.ReconcileCutterObjectState(doc, cutterId);

            // restoreBefore true makes the first undo apply the before snapshots.
            RegisterApplyUndo(doc, batch, restoreBefore: true);
            SplatConduit.Instance?.MarkMergedDataDirty();
            doc.Views.Redraw();
            KrillLogger.Info($"{StringTable.QL()}{applied}{StringTable.Ql()}{totalRemoved}{StringTable.GetString9()}");
            return applied;
        }

        /// <summary>
        /// The handler passes IsRedo straight to ApplyBatchChanges as useBefore, so true restores
        /// BeforeState. It then registers the same batch again with the flag inverted, so the next
        /// undo or redo applies the other state. If nothing could be applied, nothing is
        /// re-registered. A failure to register is only logged.
        /// </summary>
        private static void RegisterApplyUndo(RhinoDoc doc, CutterUndoBatch batch, bool restoreBefore)
        {
            try
            {
                doc.AddCustomUndoEvent(StringTable.QM(), (object sender, Rhino.Commands.CustomUndoEventArgs args) =>
                {
                    // Ignores events whose tag is not this state type, or that have no batch or no
                    // document.
                    if (args?.Tag is not UndoState record || record.Batch == null || args.Document == null) return;
                    if (!ApplyBatchChanges(args.Document, record.Batch, record.IsRedo)) return;
                    RegisterApplyUndo(args.Document, record.Batch, !record.IsRedo);
                }, new UndoState { Batch = batch, IsRedo = restoreBefore });
            }
            catch (System.Exception ex)
            {
                KrillLogger.Warn($"{StringTable.Qm()}{ex.Message}");
            }
        }

        private sealed class UndoState
        {
            public required CutterUndoBatch Batch;
            public bool IsRedo;
        }

        /// <summary>
        /// Applies the chosen snapshot to each record's object, looked up again by proxy id;
        /// missing or deleted objects are skipped. Cutter ids from both snapshots are reconciled
        /// because the cutter list differs between them (assigned before, empty after). Returns
        /// true if any object changed, and only then redraws.
        /// </summary>
        private static bool ApplyBatchChanges(RhinoDoc doc, CutterUndoBatch changes, bool useBefore)
        {
            bool any = false;
            System.Collections.Generic.HashSet<System.Guid> reconcileIds = new System.Collections.Generic.HashSet<System.Guid>();
            foreach (var change in changes.GetRecords())
            {
                if (change == null || change.ProxyId == System.Guid.Empty) continue;
                var target = SplatObjectManager.ForDoc(doc).GetObjectByProxyId(change.ProxyId);
                if (target == null || target.IsDeleted) continue;
                var state = useBefore ? change.BeforeState : change.AfterState;
                if (state == null) continue;

                ApplyMergeState(target, state);
                if (change.BeforeState?.Cutters != null)
                    foreach (var cid in change.BeforeState.Cutters.Where(id => id != System.Guid.Empty)) reconcileIds.Add(cid);
                if (change.AfterState?.Cutters != null)
                    foreach (var cid in change.AfterState.Cutters.Where(id => id != System.Guid.Empty)) reconcileIds.Add(cid);

                CutterAssignmentHelper.SyncCutterIdsToProxy(doc, target);
                SetProxyPoints(doc, target);
                SplatObjectManager.ForDoc(doc).UpdateObject(target);
                any = true;
            }
            if (any)
            {
                foreach (var cutterId in reconcileIds)
                    CutterVisibilityHelper.ReconcileCutterObjectState(doc, cutterId);
                SplatConduit.Instance?.MarkMergedDataDirty();
                doc.Views.Redraw();
            }
            return any;
        }

        /// <summary>
        /// SplatData, OriginalPoints and Cutters are copied into new arrays or lists so later
        /// changes to the target cannot alter the snapshot. PacketQuantRanges and SourceIndices are
        /// stored as the same references.
        /// </summary>
        private static SplatSnapshot CaptureMergeState(SplatObject target)
        {
            return new SplatSnapshot
            {
                SplatData = (target.SplatData ?? Array.Empty<SplatData>()).ToArray(),
                LeafCount = target.EffectiveLeafCount,
                LeavesInStoredOrder = target.LeavesInStoredOrder,
                PacketQuantRanges = target.PacketQuantRanges,
                SourceIndices = target.SourceIndices,
                OriginalPoints = target.OriginalPoints?.ToArray() ?? Array.Empty<Point3d>(),
                OriginalBoundingBox = target.OriginalBoundingBox,
                BoundingBox = target.BoundingBox,
                ModelTransform = target.ModelTransform,
                Cutters = target.Cutters?.ToList() ?? new System.Collections.Generic.List<System.Guid>(),
            };
        }

        /// <summary>
        /// Copies out of the snapshot again so it stays intact across repeated undo and redo, and
        /// takes a new leaf order version on every apply.
        /// </summary>
        private static void ApplyMergeState(SplatObject target, SplatSnapshot state)
        {
            target.SplatData = (state.SplatData ?? Array.Empty<SplatData>()).ToArray();
            target.LeafCount = state.LeafCount;
            target.LeavesInStoredOrder = state.LeavesInStoredOrder;
            target.PacketQuantRanges = state.PacketQuantRanges;
            target.SourceIndices = state.SourceIndices;
            target.LeafOrderVersion = SplatObject.NextLeafOrderVersion();
            target.OriginalPoints = state.OriginalPoints?.ToArray() ?? Array.Empty<Point3d>();
            target.OriginalBoundingBox = state.OriginalBoundingBox;
            target.BoundingBox = state.BoundingBox;
            target.ModelTransform = state.ModelTransform;
            target.Cutters = state.Cutters?.ToList() ?? new System.Collections.Generic.List<System.Guid>();
        }

        private sealed class SplatSnapshot
        {
            public int LeafCount;
            public bool LeavesInStoredOrder;
            public KrillPacketRangeSet PacketQuantRanges;
            public uint[] SourceIndices;
            /// <summary>
            /// Null when there were no points to bound.
            /// </summary>
            public BoundingBox? OriginalBoundingBox;
            public BoundingBox? BoundingBox;
            public SplatData[] SplatData = Array.Empty<SplatData>();
            public Point3d[] OriginalPoints = Array.Empty<Point3d>();
            public Transform ModelTransform = Transform.Identity;
            public System.Collections.Generic.List<System.Guid> Cutters = new System.Collections.Generic.List<System.Guid>();
        }

        private sealed class ObjectCutRecord
        {
            public System.Guid ProxyId;
            public SplatSnapshot BeforeState;
            public SplatSnapshot AfterState;
            public string DisplayName = string.Empty;
        }

        private sealed class CutterUndoBatch
        {
            private readonly System.Collections.Generic.List<ObjectCutRecord> records = new System.Collections.Generic.List<ObjectCutRecord>();

            /// <summary>
            /// Returns the live list; callers add records to it directly.
            /// </summary>
            public System.Collections.Generic.List<ObjectCutRecord> GetRecords()
            {
                return records;
            }
        }

        /// <summary>
        /// Keeps only leaves outside every cutter and counts the rest. For example, with 10
        /// effective leaves of which 3 are inside, removed is 3 and 7 are returned. Only the first
        /// EffectiveLeafCount entries are read, so later entries are not copied into the result. It
        /// returns null when there is no data or no cutter.
        /// </summary>
        private static SplatData[] ApplyCutters(SplatObject target, System.Collections.Generic.List<CutterMesh> cutters, double insideTol, out int removed)
        {
            removed = 0;
            if (target.SplatData == null || target.SplatData.Length == 0 || cutters.Count == 0) return null;
            int effN = target.EffectiveLeafCount;

            var kept = new System.Collections.Generic.List<SplatData>(effN);
            for (int i = 0; i < effN; i++)
            {
                var v = target.SplatData[i];
                var p = new Point3d(v.PositionX, v.PositionY, v.PositionZ);
                // Leaf positions are local to the model; they are moved into world space to
                // compare against cutter geometry taken from the document.
                if (!target.ModelTransform.IsIdentity) p.Transform(target.ModelTransform);
                if (ShouldRemove(p, cutters, insideTol)) removed++;
                else kept.Add(v);
            }
            return kept.ToArray();
        }

        private sealed class CutterMesh
        {
            public required Mesh MeshGeometry;
            public required BoundingBox MeshBounds;
        }

        /// <summary>
        /// Stores untransformed, local positions, one per leaf in the same order.
        /// </summary>
        private static Point3d[] BuildPoints(SplatData[] splatData)
        {
            Point3d[] points = new Point3d[splatData.Length];
            for (int i = 0; i < splatData.Length; i++)
                points[i] = new Point3d(splatData[i].PositionX, splatData[i].PositionY, splatData[i].PositionZ);
            return points;
        }

        private static BoundingBox? BuildBoundingBox(Point3d[] points)
        {
            if (points == null || points.Length == 0) return null;
            return new BoundingBox(points);
        }

        /// <summary>
        /// Transforming the box gives the axis-aligned box around its transformed corners.
        /// </summary>
        private static BoundingBox? BuildWorldBoundingBox(BoundingBox? localBox, Transform transform)
        {
            if (!localBox.HasValue) return null;
            var box = localBox.Value;
            if (!transform.IsIdentity) box.Transform(transform);
            return box;
        }

        /// <summary>
        /// Replaces the proxy geometry with a world-space point cloud of the current leaves.
        /// Selection is read before the replace and reapplied after, so a selected proxy stays
        /// selected.
        /// </summary>
        private static void SetProxyPoints(RhinoDoc doc, SplatObject target)
        {
            if (doc == null || target == null || target.ProxyObjectId == System.Guid.Empty || target.SplatData == null) return;

            var pc = new PointCloud();
            foreach (var v in target.SplatData)
            {
                var p = new Point3d(v.PositionX, v.PositionY, v.PositionZ);
                if (!target.ModelTransform.IsIdentity) p.Transform(target.ModelTransform);
                pc.Add(p);
            }

            var proxyObj = doc.Objects.FindId(target.ProxyObjectId);
            bool wasSelected = proxyObj != null && proxyObj.IsSelected(false) > 0;
            bool replaced = doc.Objects.Replace(target.ProxyObjectId, pc);
            if (replaced && wasSelected) doc.Objects.FindId(target.ProxyObjectId)?.Select(true);
        }

        private static System.Collections.Generic.List<CutterMesh> BuildClosedMeshes(RhinoDoc doc, IEnumerable<System.Guid> cutterIds)
        {
            var list = new System.Collections.Generic.List<CutterMesh>();
            // Empty and repeated ids are skipped, so each cutter is meshed once.
            foreach (var id in cutterIds.Where(id => id != System.Guid.Empty).Distinct())
            {
                var rhObj = doc.Objects.FindId(id);
                if (rhObj == null || rhObj.IsDeleted || rhObj.Geometry == null) continue;
                Mesh closedMesh = null;
                if (rhObj.Geometry is Mesh mesh) closedMesh = mesh;
                else if (rhObj.Geometry is Brep brep)
                {
                    // A brep is meshed with the document's cutter meshing parameters, and the
                    // pieces are appended into one mesh.
                    var pieces = Mesh.CreateFromBrep(brep, CutterMeshingParametersHelper.Create(doc));
                    if (pieces != null && pieces.Length > 0)
                    {
                        var joined = new Mesh();
                        foreach (var piece in pieces) if (piece != null) joined.Append(piece);
                        // Normals are recomputed and the mesh compacted after appending the
                        // pieces.
                        joined.Normals.ComputeNormals();
                        joined.Compact();
                        closedMesh = joined;
                    }
                }
                else if (rhObj.Geometry is Extrusion extrusion)
                {
                    Brep converted = null;
                    // An extrusion that fails to convert to a brep is skipped rather than stopping
                    // the loop.
                    try { converted = extrusion.ToBrep(); }
                    catch { converted = null; }
                    if (converted != null)
                    {
                        var pieces = Mesh.CreateFromBrep(converted, CutterMeshingParametersHelper.Create(doc));
                        if (pieces != null && pieces.Length > 0)
                        {
                            var joined = new Mesh();
                            foreach (var piece in pieces) if (piece != null) joined.Append(piece);
                            joined.Normals.ComputeNormals();
                            joined.Compact();
                            closedMesh = joined;
                        }
                    }
                }
                // Only valid, closed meshes with a valid box are kept, since an inside test needs
                // a closed volume.
                if (closedMesh == null || !closedMesh.IsValid || !closedMesh.IsClosed) continue;
                var bounds = closedMesh.GetBoundingBox(true);
                if (!bounds.IsValid) continue;
                list.Add(new CutterMesh { MeshGeometry = closedMesh, MeshBounds = bounds });
            }
            return list;
        }

        /// <summary>
        /// Returns true for the first cutter that contains the point. The cheap bounding box test
        /// rejects most cutters before the mesh test. With strictlyInside set, a point must be
        /// inside by at least the tolerance, so points on or near a surface are kept.
        /// </summary>
        private static bool ShouldRemove(Point3d p, System.Collections.Generic.List<CutterMesh> cutters, double tol)
        {
            for (int i = 0; i < cutters.Count; i++)
            {
                CutterMesh cutter = cutters[i];
                if (!cutter.MeshBounds.Contains(p)) continue;
                if (cutter.MeshGeometry.IsPointInside(p, tol, true)) return true;
            }
            return false;
        }
    }
}
