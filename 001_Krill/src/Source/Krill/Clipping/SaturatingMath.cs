namespace Clipping;

internal static class SaturatingMath
{
    /// <summary>Adds two counters and clamps to MaxValue on unsigned overflow.</summary>
    public static ulong SaturatingAdd(this ulong left, ulong right)
    {
        // Example: ulong.MaxValue plus 2 wraps to 1, which is below left, so MaxValue is returned.
        ulong sum = left + right;
        // Unsigned addition wraps on overflow; sum < left iff wrap occurred.
        return sum >= left ? sum : ulong.MaxValue;
    }
}
