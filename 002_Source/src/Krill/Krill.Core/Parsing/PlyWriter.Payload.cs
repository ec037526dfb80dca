using Krill.Data;

namespace Krill.Parsing;

public static partial class PlyWriter
{
    /// <summary>
    /// Writes the vertex rows in the header's property order (see the layout
    /// at the top of PlyWriter.cs). Opacity goes back through the logit that
    /// undoes <see cref="PlyParser.ParseFull"/>'s sigmoid; SH rest bytes are
    /// dequantized, zero without a stream.
    /// </summary>
    private static void WritePayload(Stream stream, ReadOnlySpan<SplatData> splats, byte[]? shRest)
    {
        var row = new float[VertexPropertyCount];
        var bytes = new byte[PerVertexBytes];
        for (int i = 0; i < splats.Length; i++)
        {
            ref readonly var s = ref splats[i];
            Array.Clear(row);
            row[0] = s.PositionX;
            row[1] = s.PositionY;
            row[2] = s.PositionZ;
            row[6] = s.ColorR;
            row[7] = s.ColorG;
            row[8] = s.ColorB;
            if (shRest != null)
            {
                for (int k = 0; k < KrillShStream.CoeffsPerSplat; k++)
                    row[9 + k] = KrillShStream.Dequantize(shRest[i * KrillShStream.CoeffsPerSplat + k]);
            }
            float opacity = Math.Clamp(s.Opacity, 1e-6f, 1f - 1e-6f);
            row[54] = MathF.Log(opacity / (1f - opacity));
            row[55] = s.ScaleX;
            row[56] = s.ScaleY;
            row[57] = s.ScaleZ;
            row[58] = s.RotationW;
            row[59] = s.RotationX;
            row[60] = s.RotationY;
            row[61] = s.RotationZ;
            Buffer.BlockCopy(row, 0, bytes, 0, PerVertexBytes);
            stream.Write(bytes, 0, PerVertexBytes);
        }
    }
}
