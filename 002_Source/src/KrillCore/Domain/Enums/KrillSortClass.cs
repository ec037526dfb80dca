/*
 * Names sort classes as ushort values from zero to three, with Default as zero.
 */
namespace Krill.Domain;

public enum KrillSortClass : ushort
{
    Default = 0,
    OpaqueLike = 1,
    AlphaWeighted = 2,
    HighImportance = 3,
}
