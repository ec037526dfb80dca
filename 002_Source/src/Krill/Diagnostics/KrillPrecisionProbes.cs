using System;
using System.Threading;
using Krill.Data;

namespace Krill.Diagnostics;

/// <summary>
/// Probes for precision artefacts, switched by the hidden KrillProbe* commands. The giant-splat drop packs every
/// splat whose largest sigma exceeds a limit, or whose axes differ by more than 8:1, at opacity 0, and counts them.
/// </summary>
public static class KrillPrecisionProbes
{
    // ln(8): the largest-to-smallest axis ratio above which a splat counts as a needle.
    private const float LogAspectLimit = 2.0794415f;

    private static long _giantSeen;
    private static long _giantDropped;

    public static bool GiantSplatDrop { get; set; }

    /// <summary>Natural log of the largest sigma (document units) a splat may have before it is dropped.</summary>
    public static float GiantLogSigmaMaxDocUnits { get; set; } = float.PositiveInfinity;

    public static bool SortDepthLog { get; set; }

    public static long GiantSeen => Interlocked.Read(ref _giantSeen);

    public static long GiantDropped => Interlocked.Read(ref _giantDropped);

    public static void ResetGiantCounters()
    {
        Interlocked.Exchange(ref _giantSeen, 0);
        Interlocked.Exchange(ref _giantDropped, 0);
    }

    /// <summary>Counts the splat and, when it is giant, returns its packed form with the alpha byte cleared.</summary>
    public static PackedSplatData ApplyGiantDrop(in SplatData splat, PackedSplatData packed)
    {
        Interlocked.Increment(ref _giantSeen);
        float max = Math.Max(splat.ScaleX, Math.Max(splat.ScaleY, splat.ScaleZ));
        float min = Math.Min(splat.ScaleX, Math.Min(splat.ScaleY, splat.ScaleZ));
        if (max > GiantLogSigmaMaxDocUnits || max - min > LogAspectLimit)
        {
            Interlocked.Increment(ref _giantDropped);
            packed.Word4 &= ~0xFFu;
        }
        return packed;
    }
}
