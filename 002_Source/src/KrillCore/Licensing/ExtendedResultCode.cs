/*
 * Uint result codes: Success is zero, the Bad codes run from two to seven, and the Degraded and
 * Fatal codes start at 100.
 */
namespace Licensing;

internal enum ExtendedResultCode : uint
{
    Success = 0,
    Retry = 1,
    BadHandle = 2,
    BadState = 3,
    BadSize = 4,
    BadFormat = 5,
    BadIndex = 6,
    BadCount = 7,
    Degraded = 100,
    DegradedRetry = 101,
    Fatal = 102,
    FatalRetry = 103,
}
