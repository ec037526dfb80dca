namespace Clipping
{
    /// <summary>
    /// Execution view of the scene the engine holds: per-object splat ranges (<see cref="B"/>, <see cref="b"/>)
    /// and, when the packed splats are reordered by leaf, the per-asset ranges (<see cref="C"/>, <see cref="c"/>, <see cref="D"/>).
    /// </summary>
    internal sealed class EngineCreateOptions
    {
        public bool PackedSplatsAreSortedByLeafObb { get; init; }
        public int LeafObbSplatsSpanCount { get; init; }
        public int[] ObjectSplatStarts { get; init; }
        public int[] ObjectSplatCounts { get; init; }
        public uint[] AssetSourceLeafObbSorted { get; init; }
        public int[] AssetSourceLegacyObjectIndex { get; init; }
        public int[] AssetSourceSplatCount { get; init; }

        public bool A => PackedSplatsAreSortedByLeafObb;
        public int a => LeafObbSplatsSpanCount;
        public int[] B => ObjectSplatStarts;
        public int[] b => ObjectSplatCounts;
        public uint[] C => AssetSourceLeafObbSorted;
        public int[] c => AssetSourceLegacyObjectIndex;
        public int[] D => AssetSourceSplatCount;
    }
}
