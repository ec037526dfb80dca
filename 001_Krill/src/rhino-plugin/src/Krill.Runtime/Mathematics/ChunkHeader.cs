/*
 * Sequential record of two Vector3d2 positions, instance and child start-and-count pairs,
 * visibility flags, a stride, a local-to-world MatrixConverter and world bounds.
 */
using System.Runtime.InteropServices;
using Clipping;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct ChunkHeader
{
    public Vector3d2 WorldOrigin;
    public Vector3d2 SecondaryHandle;
    public int FirstInstance;
    public int InstanceCount;
    public int VisibilityFlags;
    public uint FirstChild;
    public uint ChildCount;
    public uint Stride;
    public MatrixConverter LocalToWorld;
    public BoundingBoxF WorldBounds;
}
