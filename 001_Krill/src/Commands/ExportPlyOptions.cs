/*
 * Two option enums for PLY export: what to export and which volumes apply. VolumeMode is not
 * Flags, so Both is its own value (3).
 */
using Krill.Data;
using Krill.Data.Sog;
using Krill.Data.Selection;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Runtime.Scene;

namespace Krill.Commands
{
    public enum ExportPlyScope
    {
        Selection,
        DefOnly
    }

    public enum ExportPlyVolumeMode
    {
        None,
        Local,
        Global,
        Both
    }

}
