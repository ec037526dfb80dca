/*
 * Estimates how much of a device's memory to use. It sorts the platform and the vendor and device
 * names into a quality tier, maps that tier to a fraction, and scales a byte count by it.
 * DescribeEstimate formats the same calculation as text, and the three platform checks wrap
 * RuntimeInformation.
 */
using App.Resources;
using System;
using System.Runtime.InteropServices;

namespace App.Mathematics;

internal static class MemoryEstimator
{
    internal const UInt32 Marker = 85;
    private const Int64 SizeLimit = 2147483644;
    private const Int64 Alignment = 8;
    private const Int64 HeaderBytes = 12;
    internal const Int32 MagicSeed = 22369621;

    /// <summary>
    /// On macOS this returns Standard without looking at the names. Otherwise it joins vendor and
    /// device with a separator, lowercases the result, and tests substrings in order. A match on
    /// the first substring gives Premium if the second also matches, and Economy if not. A match in
    /// either of the next two groups gives Premium, and no match gives Balanced. Null names count
    /// as empty.
    /// </summary>
    internal static QualityTier ClassifyTier(String vendor, String device)
    {
        if (IsMacOS())
            return QualityTier.Standard;

        var text = (vendor ?? String.Empty) + StringTable.GetString153() + (device ?? String.Empty);
        text = text.ToLowerInvariant();
        if (text.Contains(StringTable.lY()))
        {
            if (text.Contains(StringTable.ly()))
                return QualityTier.Premium;

            return QualityTier.Economy;
        }

        if (text.Contains(StringTable.lZ()) ||
            text.Contains(StringTable.lz()) ||
            text.Contains(StringTable.MA()) ||
            text.Contains(StringTable.Ma()) ||
            text.Contains(StringTable.MB()) ||
            text.Contains(StringTable.Mb()))
            return QualityTier.Premium;

        if (text.Contains(StringTable.MC()) ||
            text.Contains(StringTable.Mc()) ||
            text.Contains(StringTable.MD()))
            return QualityTier.Premium;

        return QualityTier.Balanced;
    }

    /// <summary>
    /// Premium maps to 0.75, Standard to 0.70, Balanced to 0.50 and Economy to 0.35; any other
    /// value falls back to 0.50.
    /// </summary>
    internal static Double GetQualityFactor(QualityTier tier)
    {
        return tier switch
        {
            QualityTier.Premium => 0.75,
            QualityTier.Economy => 0.35,
            QualityTier.Standard => 0.70,
            QualityTier.Balanced => 0.50,
            _ => 0.50
        };
    }

    /// <summary>
    /// Multiplies through Double and truncates: 1000 bytes at Economy gives 350, and 3 bytes at
    /// Balanced gives 1 (1.5 truncated).
    /// </summary>
    internal static UInt64 ScaleBytes(UInt64 bytes, QualityTier tier)
    {
        if (bytes == 0)
            return 0;
        return (UInt64) (bytes * GetQualityFactor(tier));
    }

    internal static Boolean IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    internal static Boolean IsMacOS() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    internal static Boolean IsLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

    /// <summary>
    /// Converts bytes to GiB and applies the tier factor. It then builds one string from the raw
    /// size, the factor, the scaled size, the tier name and the device name. A null or blank
    /// deviceName is replaced by fallback text.
    /// </summary>
    internal static String DescribeEstimate(UInt64 bytes, QualityTier tier, String deviceName)
    {
        var gb = bytes / 1073741824.0;
        var factor = GetQualityFactor(tier);
        var scaled = gb * factor;
        var name = String.IsNullOrWhiteSpace(deviceName) ? StringTable.KS() : deviceName;
        return $"{gb.ToString(StringTable.GetString302())}{StringTable.Md()}{factor.ToString(StringTable.GetString304())}{StringTable.GetText559()}{scaled.ToString(StringTable.GetString302())}{StringTable.KT()}{tier}{StringTable.GetString142()}{name}{StringTable.GetString73()}";
    }

    /// <summary>
    /// The tiers carry explicit values 0 to 3, and GetQualityFactor switches on them by name.
    /// </summary>
    internal enum QualityTier
    {
        Premium = 0,
        Economy = 1,
        Standard = 2,
        Balanced = 3,
    }
}
