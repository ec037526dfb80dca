/*
 * Log levels in rising verbosity, so a test such as level <= Info admits Error, Warn and Info.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Krill.Diagnostics;

public enum LogLevel
{
    Error = 0,
    Warn = 1,
    Info = 2,
    Debug = 3,
    Trace = 4
}
