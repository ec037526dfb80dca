using System.Runtime.InteropServices;
using Clipping;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct ChunkDescriptor
{
    public Vector3d2 Source;
    public Vector3d2 Target;
    public uint Kind;
    public uint Level;
    public uint Width;
    public uint Height;
    public uint Depth;
    public int Layer;
    public uint Slice;
    public uint Pitch;
    public ulong Key;
    public BoundingBoxF Table;
    public PlaneF Vector;
    public float Scale;
    public float Bias;
    public float Weight;
    public float Threshold;
}
