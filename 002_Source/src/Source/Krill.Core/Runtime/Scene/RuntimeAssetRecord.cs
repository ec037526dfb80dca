/*
 * Asset record with 4-byte packing: an id, a first/count packet range, a splat offset, local
 * bounds, and minimum and maximum corners for position and scale quantization.
 */
using System;
using System.Runtime.InteropServices;
using Krill.Domain;

namespace Krill.Runtime.Scene;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct RuntimeAssetRecord
{
    public Guid AssetId;
    public int FirstPacket;
    public int PacketCount;
    public uint GlobalSplatOffset;
    public uint Reserved0;
    public KrillAabb LocalBounds;
    // Quantization range per attribute.
    public float QuantPosMinX;
    public float QuantPosMinY;
    public float QuantPosMinZ;
    public float QuantPosMaxX;
    public float QuantPosMaxY;
    public float QuantPosMaxZ;
    /// <summary>
    /// The scale range follows the position range, each stored as minimum X, Y, Z and then maximum
    /// X, Y, Z.
    /// </summary>
    public float QuantScaleMinX;
    public float QuantScaleMinY;
    public float QuantScaleMinZ;
    public float QuantScaleMaxX;
    public float QuantScaleMaxY;
    public float QuantScaleMaxZ;
}
