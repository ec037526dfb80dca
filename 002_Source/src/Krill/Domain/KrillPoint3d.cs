using System.Runtime.InteropServices;

namespace Krill.Domain;

/// <summary>Three doubles; host-neutral twin of a CAD point (world origins, camera positions).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct KrillPoint3d
{
    public double X;
    public double Y;
    public double Z;
}
