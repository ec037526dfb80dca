using System.Runtime.InteropServices;

namespace App.Mathematics;

/// <summary>Element counts of the seven per-scene tables of a <see cref="Clipping.SplitPathPlan"/>, in upload order.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct ChunkCounts
{
    public uint ObjectCount;
    public uint SceneCount;
    public uint HeaderCount;
    public uint DescriptorCount;
    public uint TagCount;
    public uint RefCount;
    public uint TransformCount;
}
