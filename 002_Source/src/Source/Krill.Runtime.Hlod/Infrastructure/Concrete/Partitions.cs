using System.Runtime.InteropServices;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 16, Size = 16)]
internal struct SlotBlock
{
    public PlaneData Basis;
}
