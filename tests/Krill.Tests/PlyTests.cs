using Krill.Data;
using Krill.Parsing;
using Xunit;

namespace Krill.Tests;

public class PlyTests
{
    [Fact]
    public void WrittenPlyReadsBackWithItsValuesAndShCoefficients()
    {
        var splats = new[]
        {
            SplatData.Create(1f, -2.5f, 3.75f, 0.1f, 0.2f, 0.3f, 0.9f, -1.5f, 0.5f, -2f, 0.5f, -0.25f, 0.8f, 0.95f),
            SplatData.Create(-100f, 200f, -300f, 0.5f, -0.5f, 0.5f, 0.5f, -3f, -3.5f, -4f, 1.25f, 0.75f, -0.125f, 0.25f),
        };
        var shRest = new byte[splats.Length * KrillShStream.CoeffsPerSplat];
        for (int i = 0; i < shRest.Length; i++)
            shRest[i] = (byte)(i * 7 % 256);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ply");
        try
        {
            PlyWriter.Write(splats, shRest, path);
            var result = PlyParser.ParseFull(path);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(splats.Length, result.Count);
            for (int i = 0; i < splats.Length; i++)
            {
                var a = splats[i];
                var b = result.Splats[i];
                Assert.Equal((a.PositionX, a.PositionY, a.PositionZ), (b.PositionX, b.PositionY, b.PositionZ));
                Assert.Equal((a.RotationX, a.RotationY, a.RotationZ, a.RotationW), (b.RotationX, b.RotationY, b.RotationZ, b.RotationW));
                Assert.Equal((a.ScaleX, a.ScaleY, a.ScaleZ), (b.ScaleX, b.ScaleY, b.ScaleZ));
                Assert.Equal((a.ColorR, a.ColorG, a.ColorB), (b.ColorR, b.ColorG, b.ColorB));
                Assert.Equal(a.Opacity, b.Opacity, 5);
            }
            Assert.Equal(shRest, result.ShRest);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
