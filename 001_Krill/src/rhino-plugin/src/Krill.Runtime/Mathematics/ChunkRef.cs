/*
 * Wraps one PlaneF in a struct fixed at 16 bytes.
 */
using System.Runtime.InteropServices;
using Clipping;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 16, Size = 16)]
internal struct ChunkRef
{
    public PlaneF Plane;
}
