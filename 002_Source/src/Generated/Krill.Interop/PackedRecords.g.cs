using System.Numerics;
using Licensing;

namespace Krill.Packed;

internal struct RenderState
{
    public ulong SceneKey;
    public unsafe fixed uint Counts[7];
    public uint ChunkCapacity;
    public NativeSurfaceInfo PackedSplats;
    public NativeSurfaceInfo ShCoefficients;
    public NativeSurfaceInfo ObjectRecords;
    public NativeSurfaceInfo SceneDescs;
    public NativeSurfaceInfo ChunkHeaders;
    public NativeSurfaceInfo ChunkDescriptors;
    public NativeSurfaceInfo ChunkTags;
    public NativeSurfaceInfo ChunkRefs;
    public NativeSurfaceInfo ChunkTransforms;
    public Vector3 PosMin;
    public Vector3 PosMax;
    public Vector3 ScaleMin;
    public Vector3 ScaleMax;
}

internal struct ViewState
{
    public ulong SceneKey;
    public ulong FrameKey;
    public uint ViewIndex;
    public uint PassIndex;
    public uint ChunkBudget;
    public uint Flags;
    public unsafe fixed double Origin[4];
    public NativeSurfaceInfo ChunkRecords;
    public NativeSurfaceInfo ChunkBlocks;
    public NativeSurfaceInfo ChunkMetas;
    public NativeSurfaceInfo ChunkKeys;
    public unsafe fixed float ClipPlanes[24];
}
