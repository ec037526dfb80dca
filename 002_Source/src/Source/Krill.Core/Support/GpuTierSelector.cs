/*
 * Sorts a GPU into a coarse tier using its vendor and device name, and turns that tier into a
 * fraction of a memory budget. SelectTier returns Mobile on macOS before it looks at any text.
 * Otherwise it lowercases the joined names and checks them against string-table entries in a fixed
 * order, so the first matching group decides the tier. GetTierScale maps each tier to a fraction.
 * ScaleBudget applies that fraction to a byte count. BuildSummary formats the total, the fraction,
 * the budget, the tier and the device name into one string with the same fraction.
 */
using System.Runtime.InteropServices;
using App.Resources;

namespace Krill.Packed;

internal static class GpuTierSelector
{
    internal const uint ProfileSalt = 85u;
    internal const int ProfileSeed = 22369621;

    internal static GpuTier SelectTier(string vendor, string deviceName)
    {
        if (IsMacOS())
            return GpuTier.Mobile;

        // A null vendor or device name becomes empty, so it is matched like an empty one, and the
        // joined text is never null.
        var text = ((vendor ?? string.Empty) + StringTable.CachedString632() + (deviceName ?? string.Empty)).ToLowerInvariant();
        // This one entry decides between Discrete and Integrated by itself; when it matches, none
        // of the later checks run.
        if (text.Contains(StringTable.CachedString633()))
            return text.Contains(StringTable.CachedString634()) ? GpuTier.Discrete : GpuTier.Integrated;

        // A match on any of these six entries, or on the three below, gives Discrete; text that
        // matches none of them falls through to Unknown.
        if (text.Contains(StringTable.CachedString635())
            || text.Contains(StringTable.CachedString636())
            || text.Contains(StringTable.CachedString637())
            || text.Contains(StringTable.CachedString638())
            || text.Contains(StringTable.CachedString639())
            || text.Contains(StringTable.CachedString640()))
            return GpuTier.Discrete;

        if (text.Contains(StringTable.CachedString641())
            || text.Contains(StringTable.CachedString642())
            || text.Contains(StringTable.CachedString643()))
            return GpuTier.Discrete;

        return GpuTier.Unknown;
    }

    internal static double GetTierScale(GpuTier tier)
        => tier switch
        {
            GpuTier.Discrete => 0.75,
            GpuTier.Integrated => 0.35,
            GpuTier.Mobile => 0.7,
            GpuTier.Unknown => 0.5,
            _ => 0.5,
        };

    internal static ulong ScaleBudget(ulong bytes, GpuTier tier)
    {
        // Zero returns early. Otherwise the product is truncated toward zero: 8 GiB (8589934592
        // bytes) on Integrated gives 8589934592 * 0.35 = 3006477107 bytes.
        if (bytes == 0UL)
            return 0UL;
        return (ulong)(bytes * GetTierScale(tier));
    }

    internal static bool IsWindows()
        => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    internal static bool IsMacOS()
        => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    internal static bool IsLinux()
        => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

    internal static string BuildSummary(ulong bytes, GpuTier tier, string deviceName)
    {
        // Dividing by 2^30 shows the total and the budget in GiB, so 8589934592 bytes prints as 8
        // before formatting.
        var totalGib = bytes / 1073741824.0;
        var scale = GetTierScale(tier);
        var budgetGib = totalGib * scale;
        // A blank device name is replaced by a table string, so the summary always names
        // something.
        var name = string.IsNullOrWhiteSpace(deviceName) ? StringTable.CachedString231() : deviceName;
        return totalGib.ToString(StringTable.CachedString200())
            + StringTable.CachedString644()
            + scale.ToString(StringTable.CachedString5())
            + StringTable.CachedString645()
            + budgetGib.ToString(StringTable.CachedString200())
            + StringTable.CachedString646()
            + tier
            + StringTable.CachedString59()
            + name
            + StringTable.CachedString79();
    }

    /// <summary>
    /// The values are explicit; GetTierScale gives 0.5 to Unknown and also to any value outside
    /// these four.
    /// </summary>
    internal enum GpuTier
    {
        Discrete = 0,
        Integrated = 1,
        Mobile = 2,
        Unknown = 3,
    }
}
