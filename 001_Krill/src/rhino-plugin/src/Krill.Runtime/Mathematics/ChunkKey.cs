/*
 * Four unsigned 32-bit values laid out in order, sixteen bytes with no padding.
 */
using System.Runtime.InteropServices;

namespace App.Mathematics;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct ChunkKey
{
    public uint First;
    public uint Second;
    public uint Third;
    public uint Fourth;
}
