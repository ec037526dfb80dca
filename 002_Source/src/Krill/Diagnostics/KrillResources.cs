using System.Globalization;

namespace Krill.Diagnostics;

/// <summary>
/// The import-health sentences <see cref="KrillImportHealth"/> writes to the log and the host's output. The pieces
/// join without separators: each follow-on piece starts with its own space.
/// </summary>
internal static class KrillResources
{
    public static string Import_FileUnknown() => "(unknown file)";

    public static string Import_ScaleRepairedFmt(long repaired, string fileName) =>
        string.Format(CultureInfo.InvariantCulture, "Krill: repaired {0:N0} invalid splat scale value(s) in {1}.", repaired, fileName);

    public static string Import_ScaleRepairedAdvice() =>
        " The file displays correctly now; re-export it from its source tool to fix it for good.";

    public static string Import_SplatsDroppedAppendFmt(int dropped) =>
        string.Format(CultureInfo.InvariantCulture, " {0:N0} splat(s) could not be repaired and were left out.", dropped);

    public static string Import_ScaleSpanLeadFmt(string fileName, int ordersOfMagnitude) =>
        string.Format(CultureInfo.InvariantCulture,
            "Krill: the splat sizes in {0} span about {1} orders of magnitude, more than the display can resolve.",
            fileName, ordersOfMagnitude);

    public static string Import_ScaleSpanConsequenceNoBoundsFmt() =>
        " No SOG sidecar was built for it, so it is displayed without per-packet bounds.";

    public static string Import_ScaleSpanConsequenceMissFmt() =>
        " The smallest or largest splats may be missing from the display.";

    public static string Import_ScaleSpanAdvice() =>
        " Check the scale values of the file in its source tool.";
}
