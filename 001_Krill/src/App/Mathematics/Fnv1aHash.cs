/*
 * Computes 64-bit FNV-1a hashes over 32-bit words, folding one word or a pair into a running hash
 * so callers can chain several values.
 */
using System;

namespace App.Mathematics;

internal static class Fnv1aHash
{
    private const UInt64 OffsetBasis = 0xCBF29CE484222325UL;
    private const UInt64 Prime = 0x100000001B3UL;

    public static UInt64 HashPair(Int32 first, Int32 second) =>
        Fold(Fold(OffsetBasis, (UInt32)first), (UInt32)second);

    public static UInt64 MixWord(UInt64 hash, UInt32 word) => Fold(hash, word);

    public static UInt64 MixPair(UInt64 hash, Int32 first, Int32 second) =>
        Fold(Fold(hash, (UInt32)first), (UInt32)second);

    /// <summary>
    /// Feeds the word's four bytes low byte first; each byte is XORed into the hash, and the hash
    /// is then multiplied by the prime with wrap-around.
    /// </summary>
    private static UInt64 Fold(UInt64 hash, UInt32 word)
    {
        for (var shift = 0; shift < 32; shift += 8)
        {
            hash ^= (Byte) (word >> shift);
            hash *= Prime;
        }

        return hash;
    }
}
