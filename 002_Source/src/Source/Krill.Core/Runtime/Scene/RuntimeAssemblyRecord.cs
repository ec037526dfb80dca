/*
 * Assembly record with 4-byte packing: a parent index and first/count pairs for children and
 * instances, plus identifiers, visibility flags, a transform and world bounds.
 */
using System;
using System.Runtime.InteropServices;
using Krill.Domain;

namespace Krill.Runtime.Scene;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct RuntimeAssemblyRecord
{
    public Guid AssemblyId;
    public Guid HostOwnerId;
    public int ParentAssemblyIndex;
    public int FirstChild;
    public int ChildCount;
    public int FirstInstance;
    public int InstanceCount;
    public KrillVisibilityFlags VisibilityFlags;
    public uint Reserved0;
    public KrillMatrix4x4 LocalToWorld;
    public KrillAabb WorldBounds;
}
