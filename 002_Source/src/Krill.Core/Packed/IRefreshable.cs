/*
 * Contract pairing a readiness check with a parameterless refresh call.
 */
namespace Krill.Packed;

internal interface IRefreshable
{
    bool IsReady();

    void Refresh();
}
