/*
 * Stores a splat's hidden indices as a prefixed base64 user string on its proxy object and reads
 * them back. EncodeMask sorts the indices and builds a delta-varint blob, and builds a bitset blob
 * only when that would be smaller. DecodeMask picks the decoder from the first byte and returns
 * null for anything it cannot read. SyncMasksToDocument writes each splat's encoding to its proxy
 * when the stored string differs. LoadMaskFromUserString fills an empty mask from that string.
 */
using System;
using System.Collections.Generic;
using Krill.Diagnostics;
using Krill.Data;
using Krill.Data.Selection;
using Rhino;

namespace App.Mathematics
{
    /// <summary>
    /// Persists <see cref="KrillSplatDeletionMask"/> as a UserString on the splat's proxy object so the
    /// mask survives save/reload. Storage: a base64 string under one key —
    /// delta-varint or bitset, whichever is smaller; see <see cref="EncodeMask"/>.
    /// </summary>
    internal static class SplatMaskCodec
    {
        /// <summary>
        /// DecodeMask rejects any value that does not start with this prefix.
        /// </summary>
        private const string MaskPrefix = "KDM1:";

        // ── Packed UserData mask (delta-varint vs bitset, smaller wins) ──
        //
        // Prefix `KDM1:` + base64(bytes). Format byte picks encoding:
        //   0 = delta-varint (hidden is sparse: a few thousand out of millions)
        //   1 = bitset       (hidden is dense: most splats are hidden)
        // A hidden index fits in uint32; a 4-byte count then payload.

        public static string EncodeMask(KrillSplatDeletionMask mask)
        {
            // An empty mask encodes to null, which SyncMasksToDocument treats as removing the
            // stored string.
            if (mask == null || mask.IsEmpty) return null;
            var indices = mask.Snapshot();
            // Sorting keeps every delta non-negative and puts the largest index last for the
            // bitset size.
            Array.Sort(indices);

            // Candidate A: delta-varint (sparse masks)
            var varintBlob = new List<byte>(indices.Length * 2 + 8);
            varintBlob.Add(0);                                          // encoding: varint
            AppendU32LE(varintBlob, (uint)indices.Length);              // count
            uint prev = 0;
            for (int i = 0; i < indices.Length; i++)
            {
                // The first delta is the index itself; {5,7,300} gives deltas 5, 2 and 293.
                uint delta = (i == 0) ? indices[0] : (indices[i] - prev);
                prev = indices[i];
                WriteVarint(varintBlob, delta);
            }

            // Candidate B: bitset covering [0, max] (dense masks), anchored at zero (not at min);
            // preceded by the 5-byte encoding+count header.
            long bitsetBytes = ((long)indices[indices.Length - 1] >> 3) + 1;
            byte[] bitsetBlob = null;
            // The bitset wins only when its bytes plus 6 are fewer than the varint blob, so ties
            // keep varint; for {5,7,300} the varint blob is 9 bytes and 38+6 is not less, so
            // varint is kept.
            if (bitsetBytes + 6 < varintBlob.Count)
            {
                bitsetBlob = new byte[bitsetBytes + 5];
                bitsetBlob[0] = 1;                                      // encoding: bitset
                // The count is written little-endian, matching AppendU32LE and the decoder's byte
                // order.
                bitsetBlob[1] = (byte)(indices.Length & 0xff);
                bitsetBlob[2] = (byte)((indices.Length >> 8) & 0xff);
                bitsetBlob[3] = (byte)((indices.Length >> 16) & 0xff);
                bitsetBlob[4] = (byte)((indices.Length >> 24) & 0xff);
                foreach (uint idx in indices)
                    bitsetBlob[5 + (int)(idx >> 3)] |= (byte)(1 << (int)(idx & 7));
            }

            var chosen = bitsetBlob ?? varintBlob.ToArray();
            return MaskPrefix + Convert.ToBase64String(chosen);
        }

        /// <summary>
        /// Decodes a <c>KDM1:</c> blob in either the delta-varint or the bitset encoding.
        /// Returns null if the blob is missing, unrecognized, or corrupt.
        /// </summary>
        public static uint[] DecodeMask(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            if (!value.StartsWith(MaskPrefix, StringComparison.Ordinal))
                return null;
            try
            {
                var blob = Convert.FromBase64String(value.Substring(MaskPrefix.Length));
                // Five bytes are the minimum: one format byte plus the four-byte count.
                if (blob.Length < 5) return null;  // need at least enc + count

                if (blob[0] == 0)
                {
                    // delta-varint
                    int p = 1;
                    uint count = ReadU32LE(blob, ref p);
                    // A count of zero or above 100 million is rejected before the array is
                    // allocated.
                    if (count == 0 || count > 100_000_000u) return null;
                    var hidden = new uint[count];
                    uint acc = 0;
                    for (int i = 0; i < (int)count; i++)
                    {
                        // A truncated varint throws FormatException, which the catch below turns
                        // into null.
                        uint delta = ReadVarint(blob, ref p);
                        acc = (i == 0) ? delta : (acc + delta);
                        hidden[i] = acc;
                    }
                    return hidden;
                }

                if (blob[0] == 1)
                {
                    // bitset
                    uint count = (uint)blob[1] | ((uint)blob[2] << 8) | ((uint)blob[3] << 16) | ((uint)blob[4] << 24);
                    if (count == 0 || count > 100_000_000u) return null;
                    var hidden = new List<uint>((int)count);
                    // Here the stored count is only range-checked; the result comes from the set
                    // bits, in ascending order.
                    for (int byteIdx = 5; byteIdx < blob.Length; byteIdx++)
                    {
                        byte b = blob[byteIdx];
                        if (b == 0) continue;
                        for (int bit = 0; bit < 8; bit++)
                            if ((b & (1 << bit)) != 0)
                                hidden.Add((uint)(((byteIdx - 5) << 3) + bit));
                    }
                    // A payload with no set bits decodes to null, like a missing blob.
                    return hidden.Count > 0 ? hidden.ToArray() : null;
                }
                // Any format byte other than 0 or 1 is unrecognized.
                return null;
            }
            catch
            {
                return null;
            }
        }

        public static void SyncMasksToDocument(RhinoDoc doc)
        {
            if (doc == null) return;
            int n = 0;
            foreach (var splat in SplatObjectManager.ForDoc(doc).GetAllObjects())
            {
                // Deleted splats and splats without a proxy id are skipped.
                if (splat == null || splat.IsDeleted || splat.ProxyObjectId == Guid.Empty) continue;
                var obj = doc.Objects.FindId(splat.ProxyObjectId);
                if (obj?.Attributes == null) continue;
                try
                {
                    var encoded = EncodeMask(splat.DeletionMask);
                    var cur = obj.Attributes.GetUserString(KrillSplatMaskTables.ProxyUserStringKey);
                    // When both are null, or both match, the write and CommitChanges are skipped.
                    if (string.Equals(encoded, cur, StringComparison.Ordinal))
                        continue;
                    if (encoded == null)
                        obj.Attributes.DeleteUserString(KrillSplatMaskTables.ProxyUserStringKey);
                    else
                        obj.Attributes.SetUserString(KrillSplatMaskTables.ProxyUserStringKey, encoded);
                    // The attribute change is committed back to the proxy object.
                    obj.CommitChanges();
                    n++;
                }
                catch (Exception ex)
                {
                    // A failure on one proxy is logged and the loop goes on to the next splat.
                    KrillLogger.Warn(
                        "KrillSplatMaskUserDataBridge.Persist: UserString write failed for " +
                        splat.DisplayName + ": " + ex.Message);
                }
            }

            // n counts only proxies whose stored string was written or removed.
            if (n > 0)
                KrillLogger.Info($"KrillSplatMaskUserDataBridge.Persist: wrote masks on {n} proxy Mesh(es)");
        }

        public static void LoadMaskFromUserString(RhinoDoc doc, SplatObject splat)
        {
            if (doc == null || splat == null || splat.ProxyObjectId == Guid.Empty) return;
            var mask = splat.DeletionMask;
            // A non-empty mask already in memory takes priority; only a missing or empty mask is
            // filled from the stored string.
            if (mask != null && !mask.IsEmpty) return;
            try
            {
                var value = doc.Objects.FindId(splat.ProxyObjectId)?.Attributes?
                    .GetUserString(KrillSplatMaskTables.ProxyUserStringKey);
                var restored = DecodeMask(value);
                if (restored == null || restored.Length == 0) return;
                var m = splat.DeletionMask ??= new KrillSplatDeletionMask();
                m.Restore(restored);
                KrillLogger.Info(
                    $"KrillSplatMaskUserDataBridge.Restore: {splat.DisplayName}: re-hid {restored.Length} " +
                    "samples from proxy Mesh UserData");
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(
                    "KrillSplatMaskUserDataBridge.Restore: failed for " + splat.DisplayName + ": " + ex.Message);
            }
        }

        private static void AppendU32LE(List<byte> buffer, uint value)
        {
            buffer.Add((byte)(value & 0xff));
            buffer.Add((byte)((value >> 8) & 0xff));
            buffer.Add((byte)((value >> 16) & 0xff));
            buffer.Add((byte)((value >> 24) & 0xff));
        }

        private static uint ReadU32LE(byte[] blob, ref int pos)
        {
            if (pos + 4 > blob.Length)
                throw new FormatException("Mask blob is truncated.");
            // The four bytes are combined in an int and cast back, which keeps the same 32 bits.
            int value = blob[pos] | (blob[pos + 1] << 8) | (blob[pos + 2] << 16) | (blob[pos + 3] << 24);
            pos += 4;
            return (uint)value;
        }

        private static void WriteVarint(List<byte> buffer, uint value)
        {
            // Seven bits go out per byte, low bits first, with 0x80 marking that more bytes
            // follow; 293 is written as 0xA5 then 0x02.
            for (; value >= 0x80u; value >>= 7)
                buffer.Add((byte)(value | 0x80u));
            buffer.Add((byte)value);
        }

        private static uint ReadVarint(byte[] blob, ref int pos)
        {
            uint result = 0;
            int shift = 0;
            while (true)
            {
                // Shift stops after 28, so a value may take at most five bytes, enough for 32
                // bits.
                if (pos >= blob.Length || shift > 28)
                    throw new FormatException("Mask blob is truncated.");
                byte b = blob[pos++];
                result |= (b & 0x7Fu) << shift;
                if ((b & 0x80) == 0)
                    return result;
                shift += 7;
            }
        }
    }
}
