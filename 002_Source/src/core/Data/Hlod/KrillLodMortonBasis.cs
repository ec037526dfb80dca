/*
 * Holds the Morton ordering state of one nested clustering: codes, order, exempt flags, exempt
 * count and storage order. A later clustering, such as the cells level in KrillLodBaker, can then
 * be passed the same basis.
 */
namespace Krill.Data.Hlod;

/// <summary>
/// The Morton ordering a <see cref="KrillLodNestedClusteringResult"/> was built with, kept so
/// additional levels can be clustered into the same ordering.
/// </summary>
public sealed class KrillLodMortonBasis
{
    private readonly int splatCount;
    private readonly int exemptCount;
    private readonly bool[] exempt;
    private readonly int[] mortonOrder;
    private readonly ulong[] codes;
    private readonly int[] storageOrder;

    internal KrillLodMortonBasis(int splatCount,
                                 int exemptCount,
                                 bool[] exempt,
                                 int[] mortonOrder,
                                 ulong[] codes,
                                 int[] storageOrder)
    {
        // Arrays are kept and returned by reference, so a change made through any property is seen
        // by every holder of this basis.
        this.splatCount = splatCount;
        this.exemptCount = exemptCount;
        this.exempt = exempt;
        this.mortonOrder = mortonOrder;
        this.codes = codes;
        this.storageOrder = storageOrder;
    }

    internal int SplatCount => splatCount;
    internal int ExemptCount => exemptCount;
    internal bool[] Exempt => exempt;
    internal int[] MortonOrder => mortonOrder;
    internal ulong[] Codes => codes;
    internal int[] StorageOrder => storageOrder;
}
