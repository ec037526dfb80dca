/*
 * Moment orders numbered from 1, so default(KrillMomentOrder), which is 0, matches no member.
 */
namespace Krill.Data.Hlod
{
    public enum KrillMomentOrder
    {
        Mean = 1,
        SecondMoment = 2
    }
}
