/*
 * Folds 32-bit integers into a 64-bit hash one byte at a time, lowest byte first. Each byte is
 * xored into the running value, which is then multiplied by a fixed prime. HashInts starts from a
 * fixed offset value, while AppendValue and AppendPair extend a hash the caller already holds.
 */
namespace Krill.Packed;

internal static class FnvHash
{
    private const ulong Offset = 14695981039346656037UL;
    private const ulong Prime = 1099511628211UL;

    public static ulong HashInts(int left, int right)
        => Mix(Mix(Offset, (uint)left), (uint)right);

    public static ulong AppendValue(ulong left, uint right)
        => Mix(left, right);

    public static ulong AppendPair(ulong left, int right, int extra)
    {
        left = Mix(left, (uint)right);
        return Mix(left, (uint)extra);
    }

    private static ulong Mix(ulong value, uint word)
    {
        for (var shift = 0; shift < 32; shift += 8)
        {
            value ^= (byte)(word >> shift);
            value *= Prime;
        }
        return value;
    }
}
