namespace Clipping
{
    /// <summary>
    /// Execution view of the scene the engine holds: per-object splat ranges (<see cref="ObjectSplatStarts"/>, <see cref="ObjectSplatCounts"/>)
    /// and, when the packed splats are reordered by leaf, the per-asset ranges (<see cref="AssetSourceLeafObbSorted"/>, <see cref="AssetSourceLegacyObjectIndex"/>, <see cref="AssetSourceSplatCount"/>).
    /// </summary>
    internal sealed class SceneExecutionView
    {
        public bool PackedSplatsAreSortedByLeafObb { get; init; }
        public int LeafObbSplatsSpanCount { get; init; }
        public int[] ObjectSplatStarts { get; init; }
        public int[] ObjectSplatCounts { get; init; }
        public uint[] AssetSourceLeafObbSorted { get; init; }
        public int[] AssetSourceLegacyObjectIndex { get; init; }
        public int[] AssetSourceSplatCount { get; init; }
    }
}
