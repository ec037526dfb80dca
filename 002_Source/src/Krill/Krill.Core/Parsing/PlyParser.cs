using System.Globalization;
using System.Text;
using App.Resources;
using Krill.Data;

namespace Krill.Parsing;

/// <summary>
/// Parses 3DGS .ply files (INRIA-style header + binary vertex body).
///
///   1. Vertex properties are resolved by NAME, not by position. Exporters
///      may list them in any order; each accessor is mapped to its actual
///      offset within the row, as the header describes it.
///   2. Any number of f_rest coefficients from 0 to 45 is accepted, as long
///      as the count is a multiple of 3 and every coefficient is a float.
///      Anything else is treated as "no SH".
///   3. Positions, rotations, scales and colors are read as stored.
///      Opacity is passed through a sigmoid.
///
/// The full row is parsed and returned as <see cref="SplatData"/>. The SH
/// rest is quantized into a parallel stream of 45 bytes per splat.
/// </summary>
public class PlyParser
{
    /// <summary>
    /// Fast path: a position-only parse for consumers that need the spatial
    /// extent but not the full splat data. Returns a <c>float[]</c> with
    /// N×3 entries.
    /// </summary>
    public static float[] ParsePositions(string filePath)
    {
        // The existence check runs before the try, so a missing file surfaces as
        // FileNotFoundException. Past this point any failure leaves as FileNotFoundException or
        // InvalidDataException, because the catch filter wraps every other exception type.
        if (!File.Exists(filePath))
            throw new FileNotFoundException(StringTable.CachedString81() + filePath);

        try
        {
            using var reader = new BinaryReader(File.OpenRead(filePath));

            // The first line must match the magic exactly after trimming. Any other first line is
            // rejected before the header loop starts.
            string magic = ReadLineAscii(reader);
            if (magic != StringTable.CachedString9())
                throw new InvalidDataException(StringTable.CachedString82());

            bool headerFound = false;
            bool isLittleEndian = true;
            int vertexCount = 0;

            var propNames = new List<string>();
            var headerPropTypes = new List<string>();
            int dataStartPos = 0;
            int rowStride = 0;

            while (true)
            {
                // The loop ends only at the end-of-header marker. A file without one reads on
                // until ReadByte hits end of stream and throws EndOfStreamException.
                string line = ReadLineAscii(reader);
                if (line == StringTable.CachedString18())
                {
                    // ReadLineAscii consumes one byte at a time, so the stream position here is
                    // exactly the first body byte.
                    dataStartPos = (int)reader.BaseStream.Position;
                    break;
                }

                // Tokens are split on spaces and tabs with empties dropped, so runs of whitespace
                // between words are tolerated.
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;

                if (parts[0] == StringTable.CachedString19())
                {
                    // The second token selects little- or big-endian. The third recognised value
                    // is refused outright instead of being parsed.
                    if (parts[1] == StringTable.CachedString24())              { headerFound = true; isLittleEndian = true;  continue; }
                    if (parts[1] == StringTable.CachedString83())           { headerFound = true; isLittleEndian = false; continue; }
                    if (parts[1] == StringTable.CachedString84()) throw new NotSupportedException(StringTable.CachedString85());
                }
                else if (parts[0] == StringTable.CachedString22() && parts[1] == StringTable.CachedString29())
                {
                    // int.Parse throws on a non-numeric count, and the catch below turns that into
                    // InvalidDataException. A repeated count line overwrites the earlier value.
                    vertexCount = int.Parse(parts[2]);
                }
                else if (parts[0] == StringTable.CachedString23())
                {
                    // Property lines with fewer than three tokens are skipped and add nothing to
                    // the stride.
                    if (parts.Length >= 3)
                    {
                        propNames.Add(parts[2]);
                        headerPropTypes.Add(parts[1]);
                        // Every declared property widens the row whether or not it is ever read.
                        // This keeps the offsets of later properties correct past unknown extras.
                        rowStride += TypeSize(parts[1]);
                    }
                }
            }

            if (!headerFound)    throw new NotSupportedException(StringTable.CachedString86());
            if (vertexCount <= 0) throw new InvalidDataException(StringTable.CachedString87());

            // The declared vertex count must fit in the bytes that follow
            // the header.
            if ((long)vertexCount * Math.Max(rowStride, 12) > reader.BaseStream.Length - dataStartPos)
                throw new EndOfStreamException();

            reader.BaseStream.Position = dataStartPos;

            // Read each row into one reused buffer and copy x/y/z, located
            // by name, into the output buffer in one pass. There is no
            // intermediate per-vertex struct and there are no per-row float arrays.
            var positionData = new float[checked(vertexCount * 3)];
            // w advances by three per row, so after the loop it equals positionData.Length.
            int w = 0;

            var offsets = new int[propNames.Count];
            var nameToIndex = new Dictionary<string, int>();
            // Offsets are prefix sums of the type sizes in header order. For example, float,
            // float, float, double give offsets 0, 4, 8, 12 and a stride of 20.
            for (int i = 0, o = 0; i < offsets.Length; o += TypeSize(headerPropTypes[i]), i++)
            {
                offsets[i] = o;
                // A property name declared twice maps to its last occurrence.
                nameToIndex[propNames[i]] = i;
            }
            // A coordinate missing from the header is not an error here. Attr marks it absent, and
            // FetchFloat then yields 0 for every row.
            var pX = Attr(nameToIndex, headerPropTypes, offsets, StringTable.CachedString89());
            var pY = Attr(nameToIndex, headerPropTypes, offsets, StringTable.CachedString90());
            var pZ = Attr(nameToIndex, headerPropTypes, offsets, StringTable.CachedString91());
            // One row buffer is reused for every vertex, so rows are read strictly one after
            // another.
            var row = new byte[rowStride];

            for (int i = 0; i < vertexCount; i++)
            {
                ReadExact(reader.BaseStream, row, rowStride);
                // The row offset is 0 because the buffer holds a single row.
                positionData[w++] = FetchFloat(in pX, row, 0, isLittleEndian);
                positionData[w++] = FetchFloat(in pY, row, 0, isLittleEndian);
                positionData[w++] = FetchFloat(in pZ, row, 0, isLittleEndian);
            }

            return positionData;
        }
        catch (Exception ex) when (ex is not FileNotFoundException and not InvalidDataException)
        {
            throw new InvalidDataException(StringTable.CachedString88() + ex.Message, ex);
        }
    }

    /// <summary>
    /// Reads up to '\n' byte by byte, so no body bytes are consumed past the header. '\r' bytes are
    /// dropped, so CRLF headers compare the same as LF ones.
    /// </summary>
    private static string ReadLineAscii(BinaryReader reader)
    {
        var list = new List<byte>();
        while (true)
        {
            byte b = reader.ReadByte();
            if (b == (byte)'\n') break;
            if (b != (byte)'\r') list.Add(b);
        }
        return Encoding.ASCII.GetString(list.ToArray()).Trim();
    }

    /// <summary>
    /// Full parse: identifies every property by name, reads each row at
    /// the offsets the header describes, and returns the splats together
    /// with the quantized SH rest stream.
    ///
    /// <paramref name="progress"/> reports (rows decoded, total rows)
    /// after each chunk. The caller is responsible for forwarding it to
    /// the UI thread.
    /// </summary>
    public static SplatDataResult ParseFull(string filePath, Action<long, long>? progress = null)
    {
        // Success starts false and is set true only as the last step. Every early return therefore
        // reports failure with ErrorMessage set.
        var result = new SplatDataResult { Success = false };
        if (!File.Exists(filePath))
        {
            result.ErrorMessage = StringTable.CachedString81() + filePath;
            return result;
        }

        // Parse failures are never thrown from here. The catch below turns any exception,
        // including the EndOfStreamException from the size check, into ErrorMessage.
        try
        {
            using (var reader = new BinaryReader(File.OpenRead(filePath)))
            {
            // ----- header pass ---------------------------------------
            string magic = ReadLineAscii(reader);
            if (magic != StringTable.CachedString9())
            {
                result.ErrorMessage = StringTable.CachedString82();
                return result;
            }

            bool headerFound = false;
            bool isLittleEndian = true;
            int vertexCount = 0;
            var propNameToIndex = new Dictionary<string, int>();
            var headerPropTypes = new List<string>();
            var propNames = new List<string>();
            int dataStartPos = 0;

            int totalStride = 0;

            while (true)
            {
                string line = ReadLineAscii(reader);
                if (line == StringTable.CachedString18())
                {
                    // As in ParsePositions, this is the first body byte.
                    dataStartPos = (int)reader.BaseStream.Position;
                    break;
                }

                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;

                if (parts[0] == StringTable.CachedString19())
                {
                    if (parts[1] == StringTable.CachedString24())
                    {
                        headerFound = true;
                        isLittleEndian = true;
                        continue;
                    }
                    if (parts[1] == StringTable.CachedString83())
                    {
                        headerFound = true;
                        isLittleEndian = false;
                        continue;
                    }
                    if (parts[1] == StringTable.CachedString84())
                    {
                        result.ErrorMessage = StringTable.CachedString85();
                        return result;
                    }
                }
                else if (parts[0] == StringTable.CachedString22() && parts[1] == StringTable.CachedString29())
                {
                    vertexCount = int.Parse(parts[2]);
                }
                else if (parts[0] == StringTable.CachedString23())
                {
                    if (parts.Length >= 3)
                    {
                        string type = parts[1];
                        string name = parts[2];
                        // A repeated name points at its last declaration, while earlier ones still
                        // count toward the stride.
                        propNameToIndex[name] = propNames.Count;
                        headerPropTypes.Add(type);
                        propNames.Add(name);
                        totalStride += TypeSize(type);
                    }
                }
            }

            if (!headerFound)
            {
                result.ErrorMessage = StringTable.CachedString86();
                return result;
            }
            if (vertexCount <= 0)
            {
                result.ErrorMessage = StringTable.CachedString87();
                return result;
            }

            // ----- row layout ----------------------------------------
            int srcStride = totalStride;

            // The declared vertex count must fit in the bytes that follow
            // the header.
            if ((long)vertexCount * srcStride > reader.BaseStream.Length - dataStartPos)
                throw new EndOfStreamException();

            // The size check above multiplies in long so that large counts cannot overflow. For
            // example, 10,000,000 rows of 248 bytes are 2,480,000,000 bytes, past int range.
            var srcOffsets = new int[propNames.Count];
            int cur = 0;
            for (int i = 0; i < propNames.Count; i++)
            {
                srcOffsets[i] = cur;
                cur += TypeSize(headerPropTypes[i]);
            }

            // Vertex element layout. Each attribute has up to 3 candidate
            // names, which are tried in order so that exporters with
            // slightly different spellings still match.
            var pOffX        = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString89());
            var pOffY        = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString90());
            var pOffZ        = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString91());

            // W defaults to 1 and X, Y, Z default to 0 when absent, so a file without rotations
            // reads as the identity quaternion.
            var pRotW        = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString92());
            var pRotX        = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString93(),  StringTable.CachedString94(), StringTable.CachedString95());
            var pRotY        = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString96(),  StringTable.CachedString97(), StringTable.CachedString98());
            var pRotZ        = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString99(),  StringTable.CachedString100(), StringTable.CachedString101());

            var pOffSX       = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString102());
            var pOffSY       = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString103());
            var pOffSZ       = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString104());

            // Candidates are tried left to right, so when a file carries both spellings the first
            // one wins.
            var pColR        = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString105(), StringTable.CachedString106());
            var pColG        = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString107(), StringTable.CachedString108());
            var pColB        = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString109(), StringTable.CachedString110());

            var pOpacity     = Attr(propNameToIndex, headerPropTypes, srcOffsets, StringTable.CachedString111());

            // SH discovery: count the contiguous f_rest_N properties,
            // starting at 0 and stopping at 45.
            int propSh = 0;
            // Counting stops at the first missing index. With indices 0 to 8 and 10 present,
            // propSh is 9 and index 10 is ignored.
            while (propSh < KrillShStream.CoeffsPerSplat && propNameToIndex.ContainsKey(StringTable.CachedString112() + propSh.ToString(CultureInfo.InvariantCulture)))
                propSh++;

            // ----- SH layout gate ------------------------------------
            // The SH rest is only used when the count splits evenly into
            // three channels and every coefficient is stored as a float.
            // Any other layout is treated as "no SH".
            int coeffsPerChannel = 0;
            int[]? shSrcOffsets = null;
            // 45 coefficients give 15 per channel, 9 give 3, and 24 give 8. A count of 10 fails
            // the divisibility test, and the file is treated as having no SH.
            if (propSh > 0 && propSh % KrillShStream.Channels == 0)
            {
                int cc = propSh / KrillShStream.Channels;
                var offs = new int[propSh];
                bool canonical = true;
                for (int j = 0; j < propSh; j++)
                {
                    int pi = propNameToIndex[StringTable.CachedString112() + j.ToString(CultureInfo.InvariantCulture)];
                    // One non-float coefficient rejects the whole SH set; nothing is converted.
                    if (headerPropTypes[pi] != StringTable.CachedString32()) { canonical = false; break; }
                    offs[j] = srcOffsets[pi];
                }
                if (canonical)
                {
                    shSrcOffsets = offs;
                    coeffsPerChannel = cc;
                }
            }

            // The product is taken in long. For example, 50,000,000 splats need 2,250,000,000
            // bytes, above int.MaxValue, so shRest stays null and the splats load without SH
            // instead of failing.
            long canonicalShBytesLong = (long)vertexCount * 45L;

            // The SH stream is only allocated when a usable SH layout was
            // found. Degree 0 has no SH payload.
            var shRest = shSrcOffsets != null && canonicalShBytesLong <= int.MaxValue
                ? new byte[(int)canonicalShBytesLong]
                : null;
            long shClampedCount = 0;

            // This check runs before any body byte is read, so a file without positions fails
            // without reading the body.
            bool havePositions = pOffX.IsPresent && pOffY.IsPresent && pOffZ.IsPresent;
            if (!havePositions)
            {
                result.ErrorMessage = StringTable.CachedString113();
                return result;
            }

            // Reposition to data start; we read directly from the
            // reader's underlying stream into a per-batch scratch
            // buffer rather than allocating a fresh array per row.
            reader.BaseStream.Position = dataStartPos;
            Stream src = reader.BaseStream;

            // A 4 MiB chunk target batches the I/O.
            const int TargetChunkBytes = 4 * 1024 * 1024;
            // For 248-byte rows, 4,194,304 / 248 gives 16,912 rows per chunk and a 4,194,176-byte
            // scratch buffer. Max(1, …) keeps a row wider than 4 MiB readable, one row per chunk.
            int rowsPerChunk = Math.Max(1, TargetChunkBytes / srcStride);

            var rows = new SplatData[vertexCount];
            // A single chunk scratch buffer, reused for every chunk.
            var scratch = new byte[rowsPerChunk * srcStride];

            int written = 0;
            while (written < vertexCount)
            {
                int rowsRemaining = vertexCount - written;
                // The last chunk shrinks to the rows left, so ReadExact never asks for bytes past
                // the declared body.
                int rowsThisChunk = Math.Min(rowsPerChunk, rowsRemaining);
                int bytesThisChunk = rowsThisChunk * srcStride;

                ReadExact(src, scratch, bytesThisChunk);

                for (int k = 0; k < rowsThisChunk; k++)
                {
                    int rowOffset = k * srcStride;
                    float x  = FetchFloat(in pOffX,  scratch, rowOffset, isLittleEndian);
                    float y  = FetchFloat(in pOffY,  scratch, rowOffset, isLittleEndian);
                    float z  = FetchFloat(in pOffZ,  scratch, rowOffset, isLittleEndian);
                    float rx = FetchFloat(in pRotX,  scratch, rowOffset, isLittleEndian);
                    float ry = FetchFloat(in pRotY,  scratch, rowOffset, isLittleEndian);
                    float rz = FetchFloat(in pRotZ,  scratch, rowOffset, isLittleEndian);
                    float rw = FetchFloat(in pRotW,  scratch, rowOffset, isLittleEndian, def:1f);
                    float sx = FetchFloat(in pOffSX, scratch, rowOffset, isLittleEndian);
                    float sy = FetchFloat(in pOffSY, scratch, rowOffset, isLittleEndian);
                    float sz = FetchFloat(in pOffSZ, scratch, rowOffset, isLittleEndian);
                    // Colors missing from the header default to 1. An 8-bit color is scaled by
                    // 1/255, so 255 reads as 1.0, while float colors pass through unscaled.
                    float cR = FetchFloat(in pColR,  scratch, rowOffset, isLittleEndian, def: 1f);
                    float cG = FetchFloat(in pColG,  scratch, rowOffset, isLittleEndian, def: 1f);
                    float cB = FetchFloat(in pColB,  scratch, rowOffset, isLittleEndian, def: 1f);

                    // Opacity defaults to 1.0 when the property is missing.
                    float op = FetchFloat(in pOpacity, scratch, rowOffset, isLittleEndian, def: 1f);
                    // Sigmoid, so that `SplatData.Opacity` is already in
                    // [0, 1] when it is handed downstream.
                    op = 1f / (1f + (float)Math.Exp(-op));

                    // op is already the sigmoid output here. A stored 0 becomes 0.5, and the 1.0
                    // default for a missing property becomes about 0.731.
                    rows[written + k] = SplatData.Create(x, y, z, rx, ry, rz, rw, sx, sy, sz, cR, cG, cB, op);

                    if (shRest != null)
                    {
                        // The destination does not depend on the file's layout: splat i's block
                        // always starts at i × CoeffsPerSplat.
                        int dstBase = (written + k) * KrillShStream.CoeffsPerSplat;

                        // One 15-byte block per channel. Coefficients beyond
                        // the file's count are zero-filled.
                        for (int channel = 0; channel < KrillShStream.Channels; channel++)
                        {
                            int dstChannel = dstBase + (channel * KrillShStream.CoeffsPerChannel);
                            // Source coefficients are packed per channel at coeffsPerChannel
                            // spacing, while destinations use the fixed 15 spacing. With 3 per
                            // channel, source index 4 (channel 1, k 1) lands at destination 16.
                            int srcChannelBase = channel * coeffsPerChannel;
                            for (int kIdx = 0; kIdx < KrillShStream.CoeffsPerChannel; kIdx++)
                            {
                                if (kIdx < coeffsPerChannel)
                                {
                                    float f = FetchFloat(
                                        scratch,
                                        rowOffset + shSrcOffsets![srcChannelBase + kIdx],
                                        isLittleEndian);
                                    // The count is taken before Quantize, and the coefficient is
                                    // quantized and stored either way.
                                    if (Krill.Data.KrillShStream.IsOutOfRange(f)) shClampedCount++;
                                    shRest[dstChannel + kIdx] = Krill.Data.KrillShStream.Quantize(f);
                                }
                                else
                                {
                                    shRest[dstChannel + kIdx] = Krill.Data.KrillShStream.ZeroByte;
                                }
                            }
                        }
                    }
                }

                written += rowsThisChunk;
                // Counts are cumulative, and the last call always has written equal to
                // vertexCount. The callback runs on the parsing thread.
                progress?.Invoke(written, vertexCount);
            }

            // Post-parse scale-degeneracy repair.
            result.ScaleRepair = SplatScaleRepair.Repair(ref rows, ref shRest);
            // Splats and ShRest are read after the repair because both arrays were passed by ref
            // and may have been replaced.
            result.Splats = rows;
            result.ShRest = shRest;
            result.ShClampedCoeffCount = shClampedCount;
            result.Success = true;

            return result;
            }
        }
        catch (Exception ex)
        {
            // Only the message is kept; the exception object is not returned.
            result.ErrorMessage = StringTable.CachedString88() + ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Returns the first candidate name present in the header. An offset of -1 marks the attribute
    /// absent.
    /// </summary>
    private static FieldLocation Attr(
        Dictionary<string, int> propNameToIndex,
        List<string> headerPropTypes,
        int[] srcOffsets,
        params string[] names)
    {
        foreach (string name in names)
        {
            if (propNameToIndex.TryGetValue(name, out int index))
                return new FieldLocation(srcOffsets[index], KindOf(headerPropTypes[index]));
        }
        return new FieldLocation(-1, 0);
    }

    // 0 = float, 1 = double, 2 = 8-bit normalized, 3 = unsupported.
    private static byte KindOf(string type)
    {
        // These kinds must stay in step with the switch in FetchFloat.
        if (type == StringTable.CachedString32()) return 0;
        if (type == StringTable.CachedString114()) return 1;
        if (type == StringTable.CachedString38()) return 2;
        if (type == StringTable.CachedString115()) return 2;
        return 3;
    }

    /// <summary>
    /// An absent field yields def, while an unsupported kind yields 0 regardless of def.
    /// </summary>
    private static float FetchFloat(in FieldLocation field, byte[] buffer, int rowOffset, bool littleEndian, float def = 0f)
    {
        if (!field.IsPresent)
            return def;

        int offset = rowOffset + field.Offset;
        switch (field.Kind)
        {
            case 0:
                return FetchFloat(buffer, offset, littleEndian);
            case 1:
                return (float)FetchDouble(buffer, offset, littleEndian);
            case 2:
                // Reads a single byte, so 255 gives 1.0 and 128 gives about 0.502.
                return buffer[offset] / 255f;
            default:
                return 0f;
        }
    }

    private static float FetchFloat(byte[] buffer, int offset, bool littleEndian)
    {
        if (littleEndian)
            return BitConverter.ToSingle(buffer, offset);

        // Big-endian bytes are reversed into a stack buffer, so the row buffer is left untouched.
        Span<byte> tmp = stackalloc byte[4];
        tmp[0] = buffer[offset + 3];
        tmp[1] = buffer[offset + 2];
        tmp[2] = buffer[offset + 1];
        tmp[3] = buffer[offset];
        return BitConverter.ToSingle(tmp);
    }

    private static double FetchDouble(byte[] buffer, int offset, bool littleEndian)
    {
        if (littleEndian)
            return BitConverter.ToDouble(buffer, offset);

        Span<byte> tmp = stackalloc byte[8];
        for (int i = 0; i < 8; i++)
            tmp[i] = buffer[offset + 7 - i];
        return BitConverter.ToDouble(tmp);
    }

    private static void ReadExact(Stream stream, byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            // Stream.Read may return fewer bytes than asked, hence the loop. A return of 0 before
            // count is reached means the file ended early.
            int n = stream.Read(buffer, read, count - read);
            if (n <= 0)
                throw new EndOfStreamException(
                    $"{StringTable.CachedString116()}{count}{StringTable.CachedString117()}{read}{StringTable.CachedString49()}");
            read += n;
        }
    }

    private static int TypeSize(string type)
    {
        // Sizes must agree with KindOf. A type listed here but mapped to kind 3 keeps its width in
        // the stride but reads as 0.
        if (type == StringTable.CachedString32()) return 4;
        if (type == StringTable.CachedString114()) return 8;
        if (type == StringTable.CachedString38()) return 1;
        if (type == StringTable.CachedString115()) return 1;
        if (type == StringTable.CachedString118()) return 4;
        if (type == StringTable.CachedString35()) return 4;
        // Unrecognised type names are counted as 4 bytes.
        return 4;
    }

    private readonly struct FieldLocation
    {
        public readonly int Offset;
        public readonly byte Kind;

        public FieldLocation(int offset, byte kind)
        {
            Offset = offset;
            Kind = kind;
        }

        /// <summary>
        /// Offset -1 from Attr is the only absent marker, and Kind is ignored when absent.
        /// </summary>
        public bool IsPresent => Offset >= 0;
    }
}
