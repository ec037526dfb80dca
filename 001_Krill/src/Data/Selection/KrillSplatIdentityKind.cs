/*
 * Splat identity sources; the default value 0 is ParseOrderIdentity, not Unavailable.
 */
namespace Krill.Data.Selection
{
    public enum KrillSplatIdentityKind
    {
        ParseOrderIdentity = 0,
        SidecarStream = 1,
        Unavailable = 2
    }
}
