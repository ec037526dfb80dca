/*
 * Builds and uploads the GPU shader-storage buffers that describe cutter and crop volumes for a
 * list of splat objects. Update collects the volumes that each enabled object links to, plus the
 * document's global ones, in first-seen order. That order fixes each cutter's index in every
 * buffer. Per-object cutter lists, inverse dynamic matrices and the mapping hash are refreshed on
 * every Update that has a document. The BVH node, descriptor and triangle buffers are rebuilt only
 * when culling or masking stays on and the topology hash changes; RhinoCutterCache supplies each
 * cutter's BVH, and Cleanup deletes all buffers and resets state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Clipping;
using Krill.Data;
using Krill.Diagnostics;
using Licensing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Krill.Rendering.Cutters {
    public sealed class GpuCutterResources {
        /// <summary>
        /// Passed as the buffer target and the usage value to every GlLoader bind and BufferData
        /// call in this class.
        /// </summary>
        private const uint ShaderStorageBuffer = 0x90D2;
        private const uint DynamicDraw = 0x88E8;

        /// <summary>
        /// Each buffer id is 0 until EnsureBuffer creates it, and DeleteBuffer sets it back to 0.
        /// </summary>
        private uint nodesBufferId;
        private uint cutterDescriptorsBufferId;
        private uint triangleVerticesBufferId;
        private uint triangleIndexBufferId;
        private uint objectCuttersBufferId;
        private uint cutterInvDynamicMatricesBufferId;
        private Guid[] activeCutterIds = Array.Empty<Guid>();
        private readonly RhinoCutterCache cutterCache = new RhinoCutterCache();
        /// <summary>
        /// Rebuilt on each Update as the global cut ids followed by the global crop ids; VolumesOf
        /// appends it to every object's own links.
        /// </summary>
        private List<Guid> globalVolumeIds = new List<Guid>();
        /// <summary>
        /// Holds the global crop ids plus every listed object's own crop volumes; membership sets
        /// the crop flag in the descriptors and feeds the topology hash.
        /// </summary>
        private HashSet<Guid> cropVolumeIds = new HashSet<Guid>();

        private int cutterCount;
        private int objectCount;
        private bool cutterCullingEnabled;
        private bool cutterMaskEnabled;
        private int topologyHash;
        private int mappingHash;
        private bool hasAnyDynamicTransform;
        /// <summary>
        /// Topology hash of the last BVH upload; Update compares against it to skip rebuilding
        /// cutter geometry that has not changed.
        /// </summary>
        private int lastTopologyHash;

        public uint NodesBufferId => nodesBufferId;
        public uint CutterDescriptorsBufferId => cutterDescriptorsBufferId;
        public uint TriangleVerticesBufferId => triangleVerticesBufferId;
        public uint TriangleIndexBufferId => triangleIndexBufferId;
        public uint ObjectCuttersBufferId => objectCuttersBufferId;
        public uint CutterInvDynamicMatricesBufferId => cutterInvDynamicMatricesBufferId;
        public int CutterCount { get => cutterCount; private set => cutterCount = value; }
        public int ObjectCount { get => objectCount; private set => objectCount = value; }
        public bool EnableCutterCulling { get => cutterCullingEnabled; private set => cutterCullingEnabled = value; }
        public bool EnableCutterMask { get => cutterMaskEnabled; private set => cutterMaskEnabled = value; }
        public int TopologyHash { get => topologyHash; private set => topologyHash = value; }
        public int MappingHash { get => mappingHash; private set => mappingHash = value; }
        public bool HasAnyDynamicTransform { get => hasAnyDynamicTransform; private set => hasAnyDynamicTransform = value; }

        /// <summary>
        /// Drops one cutter's cached BVH, so the next build retriangulates it even if its counts
        /// and bounds are unchanged.
        /// </summary>
        public void InvalidateCutterCacheEntry(Guid id) {
            cutterCache.Invalidate(id);
        }


        /// <summary>
        /// Deletes every GL buffer and zeroes all counts, flags and hashes, including
        /// lastTopologyHash, so the next Update uploads everything again.
        /// </summary>
        public void Cleanup() {
            DeleteBuffer(ref nodesBufferId);
            DeleteBuffer(ref cutterDescriptorsBufferId);
            DeleteBuffer(ref triangleVerticesBufferId);
            DeleteBuffer(ref triangleIndexBufferId);
            DeleteBuffer(ref objectCuttersBufferId);
            DeleteBuffer(ref cutterInvDynamicMatricesBufferId);
            CutterCount = 0;
            ObjectCount = 0;
            EnableCutterCulling = false;
            EnableCutterMask = false;
            TopologyHash = 0;
            MappingHash = 0;
            HasAnyDynamicTransform = false;
            lastTopologyHash = 0;
            activeCutterIds = Array.Empty<Guid>();
            cutterCache.Clear();
        }

        /// <summary>
        /// Refreshes all cutter state for the current objects; maxCuttersPerObject caps how many
        /// volumes each object keeps, taken in VolumesOf order.
        /// </summary>
        public void Update(RhinoDoc? doc, IReadOnlyList<SplatObject>? descriptorObjects, bool enableCutterCulling, bool enableCutterMask, int maxCuttersPerObject) {
            // Without a document or object list, the flags and counts are cleared but the existing
            // buffers and lastTopologyHash are kept.
            if (doc == null || descriptorObjects == null) {
                EnableCutterCulling = false;
                EnableCutterMask = false;
                CutterCount = 0;
                ObjectCount = 0;
                TopologyHash = 0;
                MappingHash = 0;
                HasAnyDynamicTransform = false;
                return;
            }

            EnableCutterCulling = enableCutterCulling;
            EnableCutterMask = enableCutterMask;
            ObjectCount = descriptorObjects.Count;

            // cropVolumeIds starts from the global crop ids only; per-object crop links are added
            // after the merge into globalVolumeIds, so those links stay per-object.
            globalVolumeIds = CutterAssignmentHelper.GetGlobalCutIds(doc);
            cropVolumeIds = new HashSet<Guid>(CropVolumeAssignmentHelper.GetGlobalCropIds(doc));
            globalVolumeIds.AddRange(cropVolumeIds);
            foreach (var obj in descriptorObjects) {
                if (obj?.CropVolumes != null) {
                    cropVolumeIds.UnionWith(obj.CropVolumes);
                }
            }

            // Collects unique cutter ids in first-seen order over enabled objects, skipping empty
            // ids and ids whose Rhino object is missing, deleted or without geometry. Example:
            // objects with volumes [A, B] and [B, C] give the order A, B, C, so A is index 0 in
            // every buffer.
            var orderedCutterIds = new List<Guid>();
            var seenCutterIds = new HashSet<Guid>();
            foreach (var obj in descriptorObjects) {
                if (obj == null || obj.IsDeleted || !obj.IsEnabled) {
                    continue;
                }
                foreach (var cutterId in VolumesOf(obj)) {
                    if (cutterId == Guid.Empty) {
                        continue;
                    }
                    if (doc.Objects.FindId(cutterId) is not RhinoObject co || co.IsDeleted || co.Geometry == null) {
                        continue;
                    }
                    if (seenCutterIds.Add(cutterId)) {
                        orderedCutterIds.Add(cutterId);
                    }
                }
            }

            CutterCount = orderedCutterIds.Count;
            activeCutterIds = orderedCutterIds.ToArray();
            // These four steps run whenever a document is present, even when culling and masking
            // end up off, so the per-object lists and matrices always match the current cutter
            // order.
            MappingHash = CalculateMappingHash(doc, descriptorObjects, orderedCutterIds, maxCuttersPerObject);
            HasAnyDynamicTransform = ComputeHasAnyDynamicTransform(doc, orderedCutterIds);
            UploadCutterDescriptors(doc, descriptorObjects, orderedCutterIds, maxCuttersPerObject);
            UploadCutterInvDynamicMatrices(doc, orderedCutterIds);

            // Both features switch off when no cutter survived; the topology hash is then reported
            // as 0 and the BVH buffers are left as they were.
            EnableCutterCulling = EnableCutterCulling && CutterCount > 0;
            EnableCutterMask = EnableCutterMask && CutterCount > 0;
            if (!EnableCutterCulling && !EnableCutterMask) {
                TopologyHash = 0;
                return;
            }

            if (CutterCount <= 0 || (!EnableCutterCulling && !EnableCutterMask)) {
                return;
            }

            // Folds one bit per cutter, 1 for a crop volume, onto the geometry hash, so switching
            // a volume between cut and crop changes the hash even when its geometry does not.
            int topoHash = orderedCutterIds.Aggregate(BuildCutterTopologyHash(doc, orderedCutterIds), (h, id) => unchecked(h * 31 + (cropVolumeIds.Contains(id) ? 1 : 0)));
            TopologyHash = topoHash;
            // Skips the rebuild only if the hash matches the last upload and the node and triangle
            // buffers exist; after Cleanup those ids are 0, so the upload happens.
            if (topoHash == lastTopologyHash && nodesBufferId != 0 && triangleVerticesBufferId != 0 && triangleIndexBufferId != 0) {
                return;
            }
            lastTopologyHash = topoHash;

            UploadCutterBuffers(doc, orderedCutterIds);
        }

        // The volumes that apply to an object: its own cutter and crop links, then the document's global cut and crop volumes.
        private IEnumerable<Guid> VolumesOf(SplatObject obj) {
            // Distinct keeps the first occurrence, so an object's own links take the earlier slots
            // and count first against maxCuttersPerObject.
            return (obj.Cutters ?? new List<Guid>()).Concat(obj.CropVolumes ?? new List<Guid>()).Concat(globalVolumeIds).Distinct();
        }

        /// <summary>
        /// Builds cache entries ahead of Update, skipping empty, duplicate, missing or deleted ids;
        /// a build failure for one cutter is swallowed so the others still build.
        /// </summary>
        public void Prewarm(RhinoDoc? doc, IEnumerable<Guid>? cutterIds) {
            if (doc == null || cutterIds == null) {
                return;
            }

            var seen = new HashSet<Guid>();
            foreach (var id in cutterIds) {
                if (id == Guid.Empty) {
                    continue;
                }

                if (!seen.Add(id)) {
                    continue;
                }

                if (doc.Objects.FindId(id) is not RhinoObject co || co.IsDeleted || co.Geometry == null) {
                    continue;
                }

                try {
                    _ = cutterCache.GetOrBuild(co);
                } catch {
                }
            }
        }

        /// <summary>
        /// Hashes which cutter indices each object uses, walking VolumesOf with the same cap and
        /// index map as UploadCutterDescriptors, so a change in per-object assignment or cutter
        /// order changes the hash.
        /// </summary>
        private int CalculateMappingHash(RhinoDoc doc, IReadOnlyList<SplatObject> descriptorObjects, List<Guid> orderedCutterIds, int maxCuttersPerObject) {
            unchecked {
                int hash = 17;
                hash = hash * 31 + descriptorObjects.Count;
                hash = hash * 31 + orderedCutterIds.Count;

                var cutterIndices = new Dictionary<Guid, int>();
                for (int i = 0; i < orderedCutterIds.Count; i++) {
                    cutterIndices[orderedCutterIds[i]] = i;
                }

                for (int i = 0; i < descriptorObjects.Count; i++) {
                    var obj = descriptorObjects[i];
                    // Null, deleted or disabled objects still advance the hash by a multiply,
                    // which keeps later objects' positions distinct.
                    if (obj == null || obj.IsDeleted || !obj.IsEnabled) {
                        hash *= 31;
                        continue;
                    }

                    int count = 0;
                    foreach (var cutterId in VolumesOf(obj)) {
                        if (count >= maxCuttersPerObject) {
                            break;
                        }

                        // Volumes that are absent from the ordered list do not count toward the
                        // cap.
                        if (cutterIndices.TryGetValue(cutterId, out int idx)) {
                            hash = hash * 31 + idx;
                            count++;
                        }
                    }
                    hash = hash * 31 + count;
                }
                return hash;
            }
        }

        /// <summary>
        /// Returns true if any listed, undeleted cutter has a dynamic transform; any exception
        /// during the scan yields false.
        /// </summary>
        private static bool ComputeHasAnyDynamicTransform(RhinoDoc doc, List<Guid> orderedCutterIds) {
            try {
                for (int i = 0; i < orderedCutterIds.Count; i++) {
                    if (doc.Objects.FindId(orderedCutterIds[i]) is not RhinoObject obj || obj.IsDeleted) {
                        continue;
                    }
                    if (obj.HasDynamicTransform) {
                        return true;
                    }
                }
            } catch {
            }
            return false;
        }

        /// <summary>
        /// Combines each cutter's id, bounding box and element counts; extrusions contribute their
        /// profile count and solidity instead. Box coordinates are scaled by 1000 and truncated, so
        /// Min.X 1.2345 contributes 1234, and shifts under about 0.001 can leave the hash
        /// unchanged.
        /// </summary>
        private static int BuildCutterTopologyHash(RhinoDoc doc, List<Guid> orderedCutterIds) {
            unchecked {
                int hash = 17;
                hash = hash * 31 + orderedCutterIds.Count;
                foreach (var id in orderedCutterIds) {
                    hash = hash * 31 + id.GetHashCode();
                    if (doc.Objects.FindId(id) is RhinoObject obj && obj.Geometry != null) {
                        var bb = obj.Geometry.GetBoundingBox(true);
                        hash = hash * 31 + (int)(bb.Min.X * 1000);
                        hash = hash * 31 + (int)(bb.Min.Y * 1000);
                        hash = hash * 31 + (int)(bb.Min.Z * 1000);
                        hash = hash * 31 + (int)(bb.Max.X * 1000);
                        hash = hash * 31 + (int)(bb.Max.Y * 1000);
                        hash = hash * 31 + (int)(bb.Max.Z * 1000);

                        if (obj.Geometry is Mesh mesh) {
                            hash = hash * 31 + mesh.Vertices.Count;
                            hash = hash * 31 + mesh.Faces.Count;
                        } else if (obj.Geometry is Brep brep) {
                            hash = hash * 31 + brep.Vertices.Count;
                            hash = hash * 31 + brep.Faces.Count;
                        } else if (obj.Geometry is Extrusion extrusion) {
                            hash = hash * 31 + extrusion.ProfileCount;
                            hash = hash * 31 + (extrusion.IsSolid ? 1 : 0);
                        }
                    }
                }
                return hash;
            }
        }

        /// <summary>
        /// Concatenates every cutter's BVH into shared node, triangle and index arrays, uploads
        /// them with one 4-int descriptor per cutter, then logs timing and size.
        /// </summary>
        private void UploadCutterBuffers(RhinoDoc doc, List<Guid> orderedCutterIds) {
            long buildStart = Stopwatch.GetTimestamp();
            double totalCutterBvhBuildTimeMs = 0.0;

            EnsureBuffer(ref nodesBufferId);
            EnsureBuffer(ref cutterDescriptorsBufferId);
            EnsureBuffer(ref triangleVerticesBufferId);
            EnsureBuffer(ref triangleIndexBufferId);

            var nodeBytes = new List<byte>(1024);
            var descriptors = new List<int>(Math.Max(1, orderedCutterIds.Count * 4));
            var triangleVertices = new List<float>(1024);
            var triangleIndices = new List<int>(1024);
            int nodeOffset = 0;
            int indexOffset = 0;
            int triangleBase = 0;

            // Each cutter's local indices are rebased by the running totals. Example: if the first
            // cutter has 5 nodes, 12 index entries and 10 triangles, then in the second cutter a
            // node's Left of 1 becomes 6, a FirstTri of 0 becomes 12, and triangle index 3 becomes
            // 13.
            foreach (var id in orderedCutterIds) {
                if (doc.Objects.FindId(id) is not RhinoObject cutterObj || cutterObj.IsDeleted) {
                    continue;
                }

                long buildTriStart = Stopwatch.GetTimestamp();
                // Time spent in the cache counts as BVH build time, so a cache hit adds almost
                // nothing.
                var result = cutterCache.GetOrBuild(cutterObj);
                totalCutterBvhBuildTimeMs += (Stopwatch.GetTimestamp() - buildTriStart) * 1000.0 / Stopwatch.Frequency;

                // Descriptor layout: first node, node count, crop flag, and a zero that pads it to
                // four ints.
                descriptors.Add(nodeOffset);
                descriptors.Add(result.Nodes.Length);
                descriptors.Add(cropVolumeIds.Contains(id) ? 1 : 0);   // 1: a crop volume, which keeps what lies inside
                descriptors.Add(0);

                for (int i = 0; i < result.Triangles.Length; i++) {
                    var tri = result.Triangles[i];
                    // Each vertex is padded to four floats, so one triangle takes 12 floats.
                    triangleVertices.Add(tri.VertexA.X); triangleVertices.Add(tri.VertexA.Y); triangleVertices.Add(tri.VertexA.Z); triangleVertices.Add(0f);
                    triangleVertices.Add(tri.VertexB.X); triangleVertices.Add(tri.VertexB.Y); triangleVertices.Add(tri.VertexB.Z); triangleVertices.Add(0f);
                    triangleVertices.Add(tri.VertexC.X); triangleVertices.Add(tri.VertexC.Y); triangleVertices.Add(tri.VertexC.Z); triangleVertices.Add(0f);
                }
                for (int i = 0; i < result.TriangleIndices.Length; i++) {
                    triangleIndices.Add(result.TriangleIndices[i] + triangleBase);
                }

                for (int i = 0; i < result.Nodes.Length; i++) {
                    var node = result.Nodes[i];
                    // A negative child or triangle offset marks none and stays -1 instead of being
                    // rebased.
                    int left = node.Left >= 0 ? node.Left + nodeOffset : -1;
                    int right = node.Right >= 0 ? node.Right + nodeOffset : -1;
                    int firstTri = node.FirstTri >= 0 ? node.FirstTri + indexOffset : -1;
                    AppendCutterNode(nodeBytes, node.Min, left, node.Max, right, firstTri, node.TriCount);
                }

                nodeOffset += result.Nodes.Length;
                indexOffset += result.TriangleIndices.Length;
                triangleBase += result.Triangles.Length;
            }

            UploadBufferData(nodesBufferId, nodeBytes.ToArray());
            UploadIndexBuffer(cutterDescriptorsBufferId, descriptors.ToArray());
            UploadBufferData(triangleVerticesBufferId, triangleVertices.ToArray());
            UploadIndexBuffer(triangleIndexBufferId, triangleIndices.ToArray());
            // The logged upload time is this total minus the BVH build time.
            double totalUploadTimeMs = (Stopwatch.GetTimestamp() - buildStart) * 1000.0 / Stopwatch.Frequency;

            long nodeBytesCount = nodeBytes.Count;
            long descBytesCount = descriptors.Count * sizeof(int);
            long triVerticesBytesCount = triangleVertices.Count * sizeof(float);
            long triIndicesBytesCount = triangleIndices.Count * sizeof(int);
            long totalBytesCount = nodeBytesCount + descBytesCount + triVerticesBytesCount + triIndicesBytesCount;

            KrillLogger.Info(
                $"[CUTTER] Prepared {orderedCutterIds.Count} cutter objects | nodes={nodeOffset:N0} tris={triangleBase:N0} | " +
                $"BVH build={totalCutterBvhBuildTimeMs:0.#}ms upload={(totalUploadTimeMs - totalCutterBvhBuildTimeMs):0.#}ms VRAM={(totalBytesCount / 1024)}KB");
        }

        /// <summary>
        /// Writes one 48-byte node: min with the left child and max with the right child as two
        /// 16-byte rows, then the first triangle, the triangle count and two zero pads.
        /// </summary>
        private static void AppendCutterNode(List<byte> bytes, Vector3 min, int left, Vector3 max, int right, int firstTri, int triCount) {
            AppendFloat(bytes, min.X);
            AppendFloat(bytes, min.Y);
            AppendFloat(bytes, min.Z);
            AppendInt(bytes, left);
            AppendFloat(bytes, max.X);
            AppendFloat(bytes, max.Y);
            AppendFloat(bytes, max.Z);
            AppendInt(bytes, right);
            AppendInt(bytes, firstTri);
            AppendInt(bytes, triCount);
            AppendInt(bytes, 0);
            AppendInt(bytes, 0);
        }

        private static void AppendFloat(List<byte> bytes, float value) {
            bytes.AddRange(BitConverter.GetBytes(value));
        }

        private static void AppendInt(List<byte> bytes, int value) {
            bytes.AddRange(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Fills a flat int array with a fixed stride of 20 per object: slot 0 holds the count,
        /// followed by up to maxCuttersPerObject cutter indices, and unused slots stay -1. Example:
        /// an object using cutters 2 and 0 writes [2, 2, 0, -1, ...].
        /// </summary>
        private void UploadCutterDescriptors(RhinoDoc doc, IReadOnlyList<SplatObject> descriptorObjects, List<Guid> orderedCutterIds, int maxCuttersPerObject) {
            EnsureBuffer(ref objectCuttersBufferId);

            // Math.Max(1, ...) keeps the array non-empty when there are no objects.
            var objectCutters = new int[Math.Max(1, descriptorObjects.Count * 20)];
            Array.Fill(objectCutters, -1);

            var cutterIndices = new Dictionary<Guid, int>();
            for (int i = 0; i < orderedCutterIds.Count; i++) {
                cutterIndices[orderedCutterIds[i]] = i;
            }

            for (int i = 0; i < descriptorObjects.Count; i++) {
                var obj = descriptorObjects[i];
                int offset = i * 20;

                // Skipped objects get a count of 0, so their slot is never read as a list.
                if (obj == null || obj.IsDeleted || !obj.IsEnabled) {
                    objectCutters[offset] = 0;
                    continue;
                }

                int count = 0;
                foreach (var cutterId in VolumesOf(obj)) {
                    if (count >= maxCuttersPerObject) {
                        break;
                    }

                    if (cutterIndices.TryGetValue(cutterId, out int idx)) {
                        objectCutters[offset + 1 + count] = idx;
                        count++;
                    }
                }
                objectCutters[offset] = count;
            }

            UploadIndexBuffer(objectCuttersBufferId, objectCutters);
        }

        /// <summary>
        /// Stores the inverse of each cutter's dynamic transform as 16 floats at its cutter index;
        /// it is identity when the object is missing, has no dynamic transform, or the transform
        /// cannot be inverted.
        /// </summary>
        private void UploadCutterInvDynamicMatrices(RhinoDoc doc, List<Guid> orderedCutterIds) {
            EnsureBuffer(ref cutterInvDynamicMatricesBufferId);

            var mats = new float[Math.Max(1, orderedCutterIds.Count * 16)];

            for (int i = 0; i < orderedCutterIds.Count; i++) {
                var obj = doc.Objects.FindId(orderedCutterIds[i]);
                Rhino.Geometry.Transform mat = Rhino.Geometry.Transform.Identity;
                if (obj != null && obj.GetDynamicTransform(out var xform)) {
                    if (xform.TryGetInverse(out var inv)) {
                        mat = inv;
                    }
                }

                Array.Copy(TransformToArray(mat), 0, mats, i * 16, 16);
            }

            UploadBufferData(cutterInvDynamicMatricesBufferId, mats);
        }

        /// <summary>
        /// Emits the matrix column by column (M00, M10, M20, M30 first), which is column-major
        /// order.
        /// </summary>
        private static float[] TransformToArray(Rhino.Geometry.Transform t) {
            return new float[16] {
                (float)t.M00, (float)t.M10, (float)t.M20, (float)t.M30,
                (float)t.M01, (float)t.M11, (float)t.M21, (float)t.M31,
                (float)t.M02, (float)t.M12, (float)t.M22, (float)t.M32,
                (float)t.M03, (float)t.M13, (float)t.M23, (float)t.M33
            };
        }

        /// <summary>
        /// Creates a GL buffer name only when the id is 0, so repeated calls reuse the same buffer.
        /// </summary>
        private static void EnsureBuffer(ref uint id) {
            if (id != 0) {
                return;
            }
            var ids = new uint[1];
            GlLoader.GenBuffers(1, ids);
            id = ids[0];
        }

        /// <summary>
        /// Resets the id to 0 after deletion, so EnsureBuffer will create a new buffer next time.
        /// </summary>
        private static void DeleteBuffer(ref uint id) {
            if (id == 0) {
                return;
            }
            var ids = new[] { id };
            GlLoader.DeleteBuffers(1, ids);
            id = 0;
        }

        /// <summary>
        /// Pins the managed array so its address stays fixed during BufferData, which replaces the
        /// buffer's whole store with data.Length bytes. The target is unbound afterwards even if
        /// the call throws.
        /// </summary>
        private static void UploadBufferData(uint bufferId, byte[] data) {
            GlLoader.BindBuffer(ShaderStorageBuffer, bufferId);
            var pinned = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            try {
                GlLoader.BufferData(ShaderStorageBuffer, new IntPtr(data.Length), pinned.AddrOfPinnedObject(), DynamicDraw);
            } finally {
                pinned.Free();
                GlLoader.BindBuffer(ShaderStorageBuffer, 0u);
            }
        }

        /// <summary>
        /// Works like the byte overload, with the size in bytes given as element count times 4.
        /// </summary>
        private static void UploadIndexBuffer(uint bufferId, int[] data) {
            GlLoader.BindBuffer(ShaderStorageBuffer, bufferId);
            var pinned = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            try {
                GlLoader.BufferData(ShaderStorageBuffer, new IntPtr(data.Length * sizeof(int)), pinned.AddrOfPinnedObject(), DynamicDraw);
            } finally {
                pinned.Free();
                GlLoader.BindBuffer(ShaderStorageBuffer, 0u);
            }
        }

        private static void UploadBufferData(uint bufferId, float[] data) {
            GlLoader.BindBuffer(ShaderStorageBuffer, bufferId);
            var pinned = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            try {
                GlLoader.BufferData(ShaderStorageBuffer, new IntPtr(data.Length * sizeof(float)), pinned.AddrOfPinnedObject(), DynamicDraw);
            } finally {
                pinned.Free();
                GlLoader.BindBuffer(ShaderStorageBuffer, 0u);
            }
        }
    }
}
