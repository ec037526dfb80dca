#nullable disable
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Krill;
using Krill.Commands;
using Krill.Data.Selection;
using Krill.Parsing;

namespace Krill.Data
{
    /// <summary>
    /// Represents a loaded Gaussian Splat object in the scene
    /// </summary>
    public class SplatObject
    {
        private SplatData[] splatData;
        private uint[] sourceIndices;
        private KrillSplatDeletionMask deletionMask;
        private int leafCount;
        private bool leavesInStoredOrder;
        private int leafOrderVersion;
        private Transform dataTransform;
        private Guid proxyObjectId;
        private Guid irefObjectId;
        private BoundingBox? cachedBoundingBox;
        private BoundingBox? originalBoundingBox;
        private Point3d[] cachedPoints;
        private List<Guid> cutters;
        private List<Guid> cropVolumes;
        private bool isEnabled;
        private bool isDeleted;

        /// <summary>
        /// Unique identifier for this splat instance
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Identifier for the splat definition (for instancing)
        /// </summary>
        public Guid DefId { get; set; }

        /// <summary>
        /// Path to the source file
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Display name for UI
        /// </summary>
        public string DisplayName { get; set; }

        public SplatData[] SplatData
        {
            get { return splatData; }
            set
            {
                splatData = value;
                quantRange        = null; // invalidate lazy bbox cache
                PacketQuantRanges = null; // invalidate contiguous per-packet bboxes
                SourceIndices     = null; // invalidate provenance sync with editor baking
            }
        }

        /// <summary>Contiguous per-packet quantization ranges (built by the chunked
        /// PLY path). Null on SPZ / in-memory loads; the GPU path then falls back to
        /// one whole-cloud bbox, so consumers must treat this as best-effort.</summary>
        public KrillPacketRangeSet PacketQuantRanges { get; set; }
        /// <summary>Returns the per-packet ranges only when they still describe this
        /// splat (null if absent or invalidated by a later edit); the GPU encode caches
        /// them and rebuilds with a whole-cloud bbox fallback, same as quantRange.</summary>
        public KrillPacketRangeSet GetEligiblePacketRanges()
        {
            var prs = PacketQuantRanges;
            var sd = splatData;
            if (prs == null || sd == null || sd.Length == 0 || !LeavesInStoredOrder) return null;
            return prs.TilesExactly(sd.Length) ? prs : null;
        }

        /// <summary>
        /// Source PLY row per array position — exactly one entry per array slot of
        /// <see cref="SplatData"/>/SH, so <c>SourceIndices[i]</c> is the original PLY
        /// row of <c>SplatData[i]</c> (editor column remap, index resolution). Non-null
        /// for a file-based load; null for in-memory generated assets (coordinate_cube,
        /// etc.) and when a rendered-Order load reorders the arrays in GPU memory
        /// (order.bin) — then arrays and PLY rows diverge, so consumers needing exact
        /// per-row resolution must bail. Invalidated with every bake/transform.
        /// </summary>
        public uint[] SourceIndices
        {
            get { return sourceIndices; }
            set { sourceIndices = value; }
        }

        /// <summary>
        /// Track which splats have been logically deleted.
        /// Deleted splats are hidden rather than changing the indices of remaining splats.
        /// </summary>
        public KrillSplatDeletionMask DeletionMask
        {
            get { return deletionMask; }
            set { deletionMask = value; }
        }

        /// <summary>
        /// Per-cloud quantisation ranges cached lazily by GetQuantRange. Cleared
        /// whenever SplatData is reassigned; baked systems consume it directly via
        /// BuildGpuBufferSystem so the per-frame bbox walk over every position is
        /// only paid once per object.
        /// </summary>
        private SplatQuantRange quantRange;

        /// <summary>
        /// Cloud-space bounding box over every position, cached after the first
        /// call. Skips the per-frame walk that quantised splat-only fallback
        /// systems would otherwise pay. The scene recompute path
        /// (RecomputeExportContext) caches the same range onto the snapshot row,
        /// so the downstream SplatQuantRange.ComputeBoundsMinMax call hits the
        /// cached path.
        /// </summary>
        public SplatQuantRange GetQuantRange()
        {
            if (quantRange != null) return quantRange;
            var arr = splatData;
            if (arr == null || arr.Length == 0) return null;
            quantRange = SplatQuantRange.Compute(arr, 0, arr.Length);
            return quantRange;
        }

        /// <summary>
        /// Raw AC bands (k=1..3) for every SH-bearing splat, packed as
        /// Float16 directly into SH_C1 shader layout — so 45 floats per
        /// splat become 24 bytes per splat and the per-frame packer skips
        /// a Float16 conversion pass too. Populated by the parser when the
        /// source file carries higher-order DC bands; null otherwise.
        /// </summary>
        public byte[] ShRest { get; set; }

        /// <summary>
        /// Authoritative count of original Gaussians in this object. Loose tri-stream
        /// assets can keep the Data chunk physically larger than this count.
        /// </summary>
        public int LeafCount
        {
            get => leafCount;
            set => leafCount = value;
        }

        /// <summary>
        /// Effective Gaussian count for rendering, editing, export, and status. This
        /// deliberately differs from SplatData.Length for loose tri-stream inputs,
        /// where the Data chunk may contain alignment padding after the real leaves.
        /// </summary>
        public int EffectiveLeafCount
        {
            get
            {
                int arrayLen = SplatData?.Length ?? 0;
                return leafCount > 0 && leafCount <= arrayLen ? leafCount : arrayLen;
            }
        }

        /// <summary>
        /// True when SplatData is in original Gaussian-ID order (SplatData[i] describes
        /// leaf i). False for a loose tri-stream asset loaded straight from the GPU in
        /// render order, where SplatData[k] describes an unknown leaf — the editor must
        /// not index leaves by SplatData position (its arr.Length / leafCount loops would
        /// mismatch and read far out of range).
        /// </summary>
        public bool LeavesInStoredOrder
        {
            get => leavesInStoredOrder;
            set => leavesInStoredOrder = value;
        }

        static int leafOrderVersionSource;

        /// <summary>
        /// Bumped whenever this object's SplatData leaf order changes. Renderers pair
        /// it with Id so cached per-leaf metadata is not reused after an order switch.
        /// </summary>
        public int LeafOrderVersion
        {
            get => leafOrderVersion;
            set => leafOrderVersion = value;
        }

        /// <summary>Mints a fresh global leaf-order version; call after every in-place
        /// reordering of <see cref="SplatData"/> so renderer caches invalidate.</summary>
        public static int NextLeafOrderVersion()
        {
            return System.Threading.Interlocked.Increment(ref leafOrderVersionSource);
        }

        /// <summary>
        /// Current cloud-to-Rhino-idef transform. Cloud-local data stays unchanged;
        /// edit committing rolls this accumulator into the baked cloud bytes.
        /// </summary>
        public Transform Transform
        {
            get { return dataTransform; }
            set { dataTransform = value; }
        }

        /// <summary>
        /// Backwards-compatible alias for Transform.
        /// </summary>
        public Transform ModelTransform
        {
            get { return Transform; }
            set { Transform = value; }
        }

        /// <summary>
        /// ID of the GH proxy object (e.g. a proxy mesh in Rhino).
        /// </summary>
        public Guid ProxyObjectId
        {
            get { return proxyObjectId; }
            set { proxyObjectId = value; }
        }

        /// <summary>
        /// RhinoObject ID of the associated InstanceReferenceGeometry (populated when _Place is run).
        /// </summary>
        public Guid IRefObjectId
        {
            get { return irefObjectId; }
            set { irefObjectId = value; }
        }

        /// <summary>
        /// The InDefTransform currently applied to the live IRef objects in Rhino.
        /// Identity when not moved via _Inst. Used to compute the delta transform when committing.
        /// </summary>
        private Transform inDefTransform = Transform.Identity;
        public Transform InDefTransform
        {
            get { return inDefTransform; }
            set { inDefTransform = value; }
        }

        /// <summary>
        /// Snapshot of InDefTransform taken when _Inst transform begins. Used to measure the delta on commit.
        /// Null when no _Inst move is in progress.
        /// </summary>
        private Transform? inDefTransformSnapshot;
        public Transform? InDefTransformSnapshot
        {
            get { return inDefTransformSnapshot; }
            set { inDefTransformSnapshot = value; }
        }

        /// <summary>
        /// Session-local delta transforms from _Inst commits. Used for undo (not serialised).
        /// </summary>
        private readonly System.Collections.Generic.List<Transform> inDefTransformUndoStack
            = new System.Collections.Generic.List<Transform>();
        public System.Collections.Generic.List<Transform> InDefTransformUndoStack => inDefTransformUndoStack;

        /// <summary>
        /// Redo stack for InDefTransform operations.
        /// </summary>
        private readonly System.Collections.Generic.List<Transform> inDefTransformRedoStack
            = new System.Collections.Generic.List<Transform>();
        public System.Collections.Generic.List<Transform> InDefTransformRedoStack => inDefTransformRedoStack;

        /// <summary>
        /// Cached world-space bounding box of the selection region.
        /// Computed on selection commit, used for draw() which only gets bounding box callback.
        /// </summary>
        public BoundingBox? BoundingBox
        {
            get { return cachedBoundingBox; }
            set { cachedBoundingBox = value; }
        }

        /// <summary>
        /// Original bounding box before transforms (for restore/reset)
        /// </summary>
        public BoundingBox? OriginalBoundingBox
        {
            get { return originalBoundingBox; }
            set { originalBoundingBox = value; }
        }

        /// <summary>
        /// Original points before transforms (for restore/reset)
        /// </summary>
        public Point3d[] OriginalPoints
        {
            get { return cachedPoints; }
            set { cachedPoints = value; }
        }

        /// <summary>
        /// List of cutting object IDs associated with this splat
        /// </summary>
        public List<Guid> Cutters
        {
            get { return cutters; }
            set { cutters = value; }
        }

        /// <summary>
        /// List of crop volume object IDs for cutting
        /// </summary>
        public List<Guid> CropVolumes
        {
            get { return cropVolumes; }
            set { cropVolumes = value; }
        }

        /// <summary>
        /// Whether this object is enabled
        /// </summary>
        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        /// <summary>
        /// Whether this object has been deleted all elements.
        /// </summary>
        public bool IsDeleted
        {
            get { return isDeleted; }
            set { isDeleted = value; }
        }

        public SplatObject()
        {
            Id = Guid.NewGuid();
            DefId = Guid.Empty;
            FilePath = string.Empty;
            DisplayName = string.Empty;
            Transform = Transform.Identity;
            ProxyObjectId = Guid.Empty;
            IRefObjectId = Guid.Empty;
            Cutters = new List<Guid>();
            CropVolumes = new List<Guid>();
            IsEnabled = true;
            IsDeleted = false;
        }

        /// <summary>
        /// Create a new SplatObject with specified file path and splat data
        /// </summary>
        public SplatObject(string filePath, SplatData[] splatData) : this()
        {
            FilePath = filePath;
            DisplayName = System.IO.Path.GetFileNameWithoutExtension(filePath);
            SplatData = splatData;
            LeafCount = splatData != null ? splatData.Length : 0;
        }

        /// <summary>
        /// Get transformed splat data based on current model transform.
        /// </summary>
        public SplatData[] GetTransformedSplatData()
        {
            if (SplatData == null || Transform.IsIdentity)
                return SplatData;

            var transformed = new SplatData[SplatData.Length];

            for (int i = 0; i < SplatData.Length; i++)
            {
                transformed[i] = SplatData[i];
                
                var pos = new Point3d(SplatData[i].PositionX, SplatData[i].PositionY, SplatData[i].PositionZ);
                pos.Transform(Transform);
                transformed[i].PositionX = (float)pos.X;
                transformed[i].PositionY = (float)pos.Y;
                transformed[i].PositionZ = (float)pos.Z;

                ExportPlyCommand.BakeRotationScale(
                    SplatData[i].RotationX, SplatData[i].RotationY, SplatData[i].RotationZ, SplatData[i].RotationW,
                    SplatData[i].ScaleX, SplatData[i].ScaleY, SplatData[i].ScaleZ,
                    Transform.M00, Transform.M01, Transform.M02, Transform.M10, Transform.M11, Transform.M12, Transform.M20, Transform.M21, Transform.M22,
                    out transformed[i].RotationX, out transformed[i].RotationY, out transformed[i].RotationZ, out transformed[i].RotationW,
                    out transformed[i].ScaleX, out transformed[i].ScaleY, out transformed[i].ScaleZ);
            }

            return transformed;
        }
    }
}
