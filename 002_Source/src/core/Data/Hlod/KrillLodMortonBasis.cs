namespace Krill.Data.Hlod;

/// <summary>
/// The Morton ordering a <see cref="KrillLodNestedClusteringResult"/> was built with, kept so
/// additional levels can be clustered into the same ordering.
/// </summary>
public sealed class KrillLodMortonBasis
{
    private readonly int bitsPerAxis;
    private readonly int depth;
    private readonly bool[] flags;
    private readonly int[] offsets;
    private readonly ulong[] codes;
    private readonly int[] order;

    internal KrillLodMortonBasis(int bitsPerAxis,
                                 int depth,
                                 bool[] flags,
                                 int[] offsets,
                                 ulong[] codes,
                                 int[] order)
    {
        this.bitsPerAxis = bitsPerAxis;
        this.depth = depth;
        this.flags = flags;
        this.offsets = offsets;
        this.codes = codes;
        this.order = order;
    }

    internal int BitsPerAxis => bitsPerAxis;
    internal int Depth => depth;
    internal bool[] Flags => flags;
    internal int[] Offsets => offsets;
    internal ulong[] Codes => codes;
    internal int[] Order => order;
}
