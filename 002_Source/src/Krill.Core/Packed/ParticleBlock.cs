/*
 * Sequential, 8-byte-packed struct with three integer grid coordinates, seven integer bookkeeping
 * words, an extent and fourteen float parameters; no Size is set, so its length follows its
 * fields.
 */
using System.Runtime.InteropServices;
using BoundsBox = Clipping.BoundingBoxF;

namespace Krill.Packed;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct ParticleBlock
{
    /// <summary>
    /// Column, Row and Layer match the first three fields of VertexCoords.
    /// </summary>
    public int Column;

    public int Row;

    public int Layer;

    public uint Flags;

    public uint Mask;

    public int Index;

    public int Order;

    public uint Group;

    public uint Stamp;

    public uint Level;

    public BoundsBox Extent;

    public float Bias;

    public float Gain;

    public float Scale;

    public float Threshold;

    public float Falloff;

    public float Min;

    public float Max;

    public float Offset;

    public float Spread;

    public float Decay;

    public float Limit;

    public float Ratio;

    public float Step;

    public float Phase;
}
