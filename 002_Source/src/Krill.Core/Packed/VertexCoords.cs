/*
 * Integer column, row and layer triple plus an unsigned mode word.
 */
using System.Runtime.InteropServices;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct VertexCoords
{
    public int Column;

    public int Row;

    public int Layer;

    public uint Mode;
}
