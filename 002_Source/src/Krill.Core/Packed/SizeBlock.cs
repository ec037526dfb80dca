/*
 * Four unsigned edges, left, top, right and bottom, laid out sequentially.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct SizeBlock
{
    public uint Left;

    public uint Top;

    public uint Right;

    public uint Bottom;
}
