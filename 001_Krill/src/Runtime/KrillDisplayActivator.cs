/*
 * Display optimization phases; None is the first member and so the default value (0).
 */
using Krill.Data;
using Krill.Diagnostics;
using Krill.Runtime.Scene;
using Krill.Rendering;
using Krill.Rendering.Gpu;

namespace Krill.Data
{
    public enum KrillDisplayOptimizationPhase
    {
        None,
        Optimizing,
        Activating,
        AwaitingFirstPresent
    }
}
