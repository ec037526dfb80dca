using App.Mathematics;
using Krill.Runtime.Scene;

namespace Clipping;

/// <summary>
/// The per-frame GPU tables of one traversal, filled by <see cref="SplitPathPlanner.Populate"/>:
/// one object record per asset, one scene desc per instance, one chunk header per assembly, one
/// chunk descriptor per volume, one chunk tag per convex piece, one chunk ref per plane, one chunk
/// transform per runtime packet and one chunk meta per visible packet.
/// </summary>
internal sealed class SplitPathPlan : IDisposable
{
    private readonly PooledBuffer<RecordEntry> _objectRecords = new();
    private readonly PooledBuffer<SceneDesc> _sceneDescs = new();
    private readonly PooledBuffer<ChunkHeader> _chunkHeaders = new();
    private readonly PooledBuffer<ChunkDescriptor> _chunkDescriptors = new();
    private readonly PooledBuffer<ChunkTag> _chunkTags = new();
    private readonly PooledBuffer<ChunkRef> _chunkRefs = new();
    private readonly PooledBuffer<ChunkTransform> _chunkTransforms = new();
    private readonly PooledBuffer<ChunkMeta> _chunkMetas = new();

    /// <summary>Content hash of <see cref="ChunkTransforms"/>; never 0 once populated.</summary>
    public ulong GeometryHash { get; internal set; }

    internal Diagnostics Stats;

    public PooledBuffer<RecordEntry> ObjectRecords() => _objectRecords;
    public PooledBuffer<SceneDesc> SceneDescs() => _sceneDescs;
    public PooledBuffer<ChunkHeader> ChunkHeaders() => _chunkHeaders;
    public PooledBuffer<ChunkDescriptor> ChunkDescriptors() => _chunkDescriptors;
    public PooledBuffer<ChunkTag> ChunkTags() => _chunkTags;
    public PooledBuffer<ChunkRef> ChunkRefs() => _chunkRefs;
    public PooledBuffer<ChunkTransform> ChunkTransforms() => _chunkTransforms;
    public PooledBuffer<ChunkMeta> ChunkMetas() => _chunkMetas;

    public ChunkCounts Counts() => new()
    {
        ObjectCount = (uint)_objectRecords.Count,
        SceneCount = (uint)_sceneDescs.Count,
        HeaderCount = (uint)_chunkHeaders.Count,
        DescriptorCount = (uint)_chunkDescriptors.Count,
        TagCount = (uint)_chunkTags.Count,
        RefCount = (uint)_chunkRefs.Count,
        TransformCount = (uint)_chunkTransforms.Count,
    };

    public Diagnostics GetDiagnostics() => Stats;

    internal void Clear()
    {
        _objectRecords.Clear();
        _sceneDescs.Clear();
        _chunkHeaders.Clear();
        _chunkDescriptors.Clear();
        _chunkTags.Clear();
        _chunkRefs.Clear();
        _chunkTransforms.Clear();
        _chunkMetas.Clear();
        GeometryHash = 0UL;
        Stats = default;
    }

    public void Dispose()
    {
        _objectRecords.Dispose();
        _sceneDescs.Dispose();
        _chunkHeaders.Dispose();
        _chunkDescriptors.Dispose();
        _chunkTags.Dispose();
        _chunkRefs.Dispose();
        _chunkTransforms.Dispose();
        _chunkMetas.Dispose();
    }

    /// <summary>Counters of the latest <see cref="SplitPathPlanner.Populate"/>.</summary>
    internal struct Diagnostics
    {
        /// <summary>Enabled volumes in the snapshot.</summary>
        public uint ActiveVolumeCount;
        /// <summary>Visible packets the traversal emitted.</summary>
        public uint TotalCandidateCount;
        /// <summary>Visible packets that carry a volume range (partly clipped or tinted).</summary>
        public uint CandidatesInsideVolumeCount;
        /// <summary>Visible packets whose record came from the asset's SOG sidecar.</summary>
        public uint ArchivedCount;
        /// <summary>Runtime packets left out of this frame.</summary>
        public uint DiscardedCount;
        /// <summary>Visible packets that point outside the snapshot (not planned).</summary>
        public uint UnresolvableCount;
    }
}
