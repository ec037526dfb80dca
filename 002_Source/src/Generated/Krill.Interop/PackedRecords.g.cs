using System.Numerics;
using Licensing;

namespace Krill.Packed;

internal struct RenderState
{
    public ulong SceneKey;
    public App.Mathematics.ChunkCounts Counts;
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

    public static RenderState Create(ulong sceneKey, App.Mathematics.ChunkCounts counts) =>
        new RenderState { SceneKey = sceneKey, Counts = counts };

    public void SetBounds(Vector3 posMin, Vector3 posMax, Vector3 scaleMin, Vector3 scaleMax)
    {
        PosMin = posMin;
        PosMax = posMax;
        ScaleMin = scaleMin;
        ScaleMax = scaleMax;
    }
}

internal struct ViewState
{
    public ulong SceneKey;
    public ulong FrameKey;
    public uint ViewIndex;
    public uint PassIndex;
    public uint ChunkBudget;
    public uint Flags;
    public Vector4d Origin;
    public NativeSurfaceInfo ChunkRecords;
    public NativeSurfaceInfo ChunkBlocks;
    public NativeSurfaceInfo ChunkMetas;
    public NativeSurfaceInfo ChunkKeys;
    public unsafe fixed float ClipPlanes[24];

    public static ViewState Create(ulong sceneKey) => new ViewState { SceneKey = sceneKey };
}

internal struct Vector4d
{
    public double X;
    public double Y;
    public double Z;
    public double W;

    public Vector4d(double x, double y, double z, double w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }
}
