using System.Buffers.Binary;
using System.Text;
using Krill.Data;

namespace Krill.Parsing;

/// <summary>
/// Reader for the chunked "compressed PLY" layout (SuperSplat / splat-transform): an element <c>chunk</c> holding
/// per-256-splat min/max boxes (position, scale and optionally colour), an element <c>vertex</c> holding four packed
/// uints per splat (<c>packed_position</c>, <c>packed_rotation</c>, <c>packed_scale</c>, <c>packed_color</c>) and an
/// optional element <c>sh</c> of uchar <c>f_rest_N</c> properties. The splats come out as <see cref="PlyParser"/>
/// gives them: raw position, rotation (W = rot_0), log scale and DC colour, sigmoid opacity, quantized SH rest.
/// </summary>
public static class CompressedPlyParser
{
    private const int SplatsPerChunk = 256;
    private const float ShC0 = 0.28209479177387814f;
    private const int MaxHeaderBytes = 1 << 16;

    /// <summary>Chunk box columns: position min/max, log-scale min/max, colour min/max (colour defaults to 0..1).</summary>
    private static readonly string[] ChunkColumns =
    {
        "min_x", "min_y", "min_z", "max_x", "max_y", "max_z",
        "min_scale_x", "min_scale_y", "min_scale_z", "max_scale_x", "max_scale_y", "max_scale_z",
        "min_r", "min_g", "min_b", "max_r", "max_g", "max_b",
    };

    /// <summary>True when the file is a binary PLY with a <c>chunk</c> element and a <c>packed_position</c> property.</summary>
    public static bool IsCompressedPly(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            List<Element>? elements = ReadHeader(stream, out _);
            return elements != null && elements.Exists(e => e.Name == "chunk") &&
                   elements.Exists(e => e.Name == "vertex" && e.IndexOf("packed_position") >= 0);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Decodes every splat; <paramref name="progress"/> gets (splats decoded, total) after each chunk run.</summary>
    public static SplatDataResult ParseFull(string filePath, Action<long, long>? progress = null)
    {
        var result = new SplatDataResult { Success = false };
        if (!File.Exists(filePath))
        {
            result.ErrorMessage = "PLY file not found: " + filePath;
            return result;
        }

        try
        {
            using var stream = File.OpenRead(filePath);
            List<Element>? elements = ReadHeader(stream, out bool littleEndian);
            Element? chunk = elements?.Find(e => e.Name == "chunk");
            Element? vertex = elements?.Find(e => e.Name == "vertex");
            if (elements == null || chunk == null || vertex == null || !littleEndian)
            {
                result.ErrorMessage = "Not a little-endian compressed PLY (chunk and vertex elements).";
                return result;
            }

            int[] packed = { vertex.IndexOf("packed_position"), vertex.IndexOf("packed_rotation"), vertex.IndexOf("packed_scale"), vertex.IndexOf("packed_color") };
            if (Array.Exists(packed, i => i < 0) || vertex.Count <= 0 ||
                (long)chunk.Count * SplatsPerChunk < vertex.Count)
            {
                result.ErrorMessage = "Compressed PLY lacks packed vertex properties or chunk bounds.";
                return result;
            }

            var chunks = new float[chunk.Count][];
            var splats = new SplatData[vertex.Count];
            byte[]? shRest = null;
            foreach (Element element in elements)
            {
                byte[] row = new byte[element.Stride];
                if (element == chunk)
                {
                    for (int c = 0; c < chunk.Count; c++)
                    {
                        stream.ReadExactly(row);
                        chunks[c] = new float[ChunkColumns.Length];
                        for (int k = 0; k < ChunkColumns.Length; k++)
                        {
                            chunks[c][k] = element.Read(row, ChunkColumns[k], k < 15 ? 0f : 1f);
                        }
                    }
                }
                else if (element == vertex)
                {
                    for (int i = 0; i < vertex.Count; i++)
                    {
                        stream.ReadExactly(row);
                        splats[i] = Decode(row, vertex, packed, chunks[i / SplatsPerChunk]);
                        if ((i + 1) % SplatsPerChunk == 0 || i + 1 == vertex.Count)
                        {
                            progress?.Invoke(i + 1, vertex.Count);
                        }
                    }
                }
                else if (element.Name == "sh" && element.Count == vertex.Count && element.Properties.Count % 3 == 0 &&
                         element.Properties.TrueForAll(p => p.Type is "uchar" or "uint8"))
                {
                    shRest = new byte[checked(vertex.Count * KrillShStream.CoeffsPerSplat)];
                    for (int i = 0; i < element.Count; i++)
                    {
                        stream.ReadExactly(row);
                        DecodeSh(row, element, shRest.AsSpan(i * KrillShStream.CoeffsPerSplat, KrillShStream.CoeffsPerSplat));
                    }
                }
                else
                {
                    stream.Seek((long)element.Stride * element.Count, SeekOrigin.Current);
                }
            }

            result.ScaleRepair = SplatScaleRepair.Repair(ref splats, ref shRest);
            result.Splats = splats;
            result.ShRest = shRest;
            result.Success = true;
            return result;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or OverflowException)
        {
            result.ErrorMessage = "Failed to read PLY file: " + ex.Message;
            return result;
        }
    }

    private static SplatData Decode(byte[] row, Element vertex, int[] packed, float[] box)
    {
        uint position = vertex.ReadUInt(row, packed[0]);
        uint rotation = vertex.ReadUInt(row, packed[1]);
        uint scale = vertex.ReadUInt(row, packed[2]);
        uint color = vertex.ReadUInt(row, packed[3]);

        // Rotation: 2 bits name the largest component of (x, y, z, w); the other three are 10-bit
        // unorms of c / sqrt(2) + 0.5, in order; the largest is rebuilt from the unit length.
        Span<float> q = stackalloc float[4];
        int largest = (int)(rotation >> 30);
        float a = (Unorm(rotation >> 20, 10) - 0.5f) * MathF.Sqrt(2f);
        float b = (Unorm(rotation >> 10, 10) - 0.5f) * MathF.Sqrt(2f);
        float c = (Unorm(rotation, 10) - 0.5f) * MathF.Sqrt(2f);
        float m = MathF.Sqrt(MathF.Max(0f, 1f - (a * a + b * b + c * c)));
        for (int i = 0, k = 0; i < 4; i++)
        {
            q[i] = i == largest ? m : (k++ switch { 0 => a, 1 => b, _ => c });
        }

        float red = Lerp(box[12], box[15], Unorm(color >> 24, 8));
        float green = Lerp(box[13], box[16], Unorm(color >> 16, 8));
        float blue = Lerp(box[14], box[17], Unorm(color >> 8, 8));
        return SplatData.Create(
            Lerp(box[0], box[3], Unorm(position >> 21, 11)),
            Lerp(box[1], box[4], Unorm(position >> 11, 10)),
            Lerp(box[2], box[5], Unorm(position, 11)),
            q[0], q[1], q[2], q[3],
            Lerp(box[6], box[9], Unorm(scale >> 21, 11)),
            Lerp(box[7], box[10], Unorm(scale >> 11, 10)),
            Lerp(box[8], box[11], Unorm(scale, 11)),
            (red - 0.5f) / ShC0, (green - 0.5f) / ShC0, (blue - 0.5f) / ShC0,
            Unorm(color, 8));
    }

    /// <summary>f_rest bytes are unorm8 of coeff / 8 + 0.5, channel-major; repacked as 15 quantized coefficients per channel.</summary>
    private static void DecodeSh(byte[] row, Element sh, Span<byte> destination)
    {
        int perChannel = sh.Properties.Count / KrillShStream.Channels;
        destination.Fill(KrillShStream.ZeroByte);
        for (int channel = 0; channel < KrillShStream.Channels; channel++)
        {
            for (int k = 0; k < Math.Min(perChannel, KrillShStream.CoeffsPerChannel); k++)
            {
                int index = sh.IndexOf("f_rest_" + (channel * perChannel + k));
                if (index < 0)
                {
                    continue;
                }

                byte v = row[sh.Offsets[index]];
                float n = v == 0 ? 0f : (v + 0.5f) / 256f;
                destination[channel * KrillShStream.CoeffsPerChannel + k] = KrillShStream.Quantize((n - 0.5f) * 8f);
            }
        }
    }

    private static float Unorm(uint value, int bits) => (value & ((1u << bits) - 1u)) / (float)((1u << bits) - 1u);

    private static float Lerp(float min, float max, float t) => min + (max - min) * t;

    /// <summary>Reads the header up to end_header; null when it is not a binary PLY header.</summary>
    private static List<Element>? ReadHeader(Stream stream, out bool littleEndian)
    {
        littleEndian = true;
        var elements = new List<Element>();
        bool binary = false;
        var line = new StringBuilder();
        for (int read = 0, lineIndex = 0; read < MaxHeaderBytes; read++)
        {
            int ch = stream.ReadByte();
            if (ch < 0)
            {
                return null;
            }

            if (ch != '\n')
            {
                line.Append((char)ch);
                continue;
            }

            string[] parts = line.ToString().Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            line.Clear();
            if (lineIndex++ == 0 && (parts.Length != 1 || parts[0] != "ply"))
            {
                return null;
            }

            if (parts.Length == 0)
            {
                continue;
            }

            switch (parts[0])
            {
                case "end_header":
                    return binary ? elements : null;
                case "format" when parts.Length > 1:
                    binary = parts[1] is "binary_little_endian" or "binary_big_endian";
                    littleEndian = parts[1] == "binary_little_endian";
                    break;
                case "element" when parts.Length > 2:
                    elements.Add(new Element(parts[1], int.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture)));
                    break;
                case "property" when parts.Length > 2 && elements.Count > 0:
                    if (parts[1] == "list")
                    {
                        return null;
                    }

                    elements[^1].Add(parts[1], parts[2]);
                    break;
            }
        }

        return null;
    }

    private sealed class Element
    {
        public Element(string name, int count)
        {
            Name = name;
            Count = count;
        }

        public string Name { get; }
        public int Count { get; }
        public int Stride { get; private set; }
        public List<(string Type, string Name)> Properties { get; } = new();
        public List<int> Offsets { get; } = new();

        public void Add(string type, string name)
        {
            int size = type switch
            {
                "char" or "uchar" or "int8" or "uint8" => 1,
                "short" or "ushort" or "int16" or "uint16" => 2,
                "int" or "uint" or "float" or "int32" or "uint32" or "float32" => 4,
                "double" or "float64" => 8,
                _ => throw new InvalidDataException("Unknown PLY property type: " + type),
            };
            Properties.Add((type, name));
            Offsets.Add(Stride);
            Stride += size;
        }

        public int IndexOf(string name) => Properties.FindIndex(p => p.Name == name);

        public uint ReadUInt(byte[] row, int index) => BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(Offsets[index]));

        /// <summary>A float property by name; <paramref name="fallback"/> when the element lacks it.</summary>
        public float Read(byte[] row, string name, float fallback)
        {
            int index = IndexOf(name);
            return index < 0 ? fallback : BinaryPrimitives.ReadSingleLittleEndian(row.AsSpan(Offsets[index]));
        }
    }
}
