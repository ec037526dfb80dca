/*
 * Record with 4-byte packing that holds a single KrillPlane value.
 */
using System.Runtime.InteropServices;
using Krill.Domain;

namespace Krill.Runtime.Scene;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct RuntimePlaneRecord
{
    public KrillPlane Plane;
}
