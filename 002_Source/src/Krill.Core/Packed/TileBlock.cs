/*
 * Four 32-bit words that exactly fill the struct's declared 16-byte size.
 */
using System;
using System.Runtime.InteropServices;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 16, Size = 16)]
internal struct TileBlock
{
    public int Ordinal;

    public uint Flags;

    public uint Stamp;

    public uint Level;
}
