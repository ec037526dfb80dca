/*
 * Wraps one plane value in a sequential struct padded to at least 16 bytes.
 */
using System.Runtime.InteropServices;
using PlaneData = Clipping.PlaneF;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 16, Size = 16)]
internal struct SlotBlock
{
    public PlaneData Basis;
}
