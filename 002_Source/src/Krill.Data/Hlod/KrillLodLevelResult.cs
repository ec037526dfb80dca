namespace Krill.Data.Hlod;

/// <summary>
/// One simplified LOD level produced by the bake: its reduction factor and its representative proxies,
/// whose median visible diameter (ellipse-area derived) and per-proxy visible diameters drive the writer's
/// efficiency mark and this level's center radius. ProxyShRest, when present, carries the d = 3 view-dependent
/// color residual (zigzag varint, 45 bytes per proxy) for the level's compressed counterpart; null keeps the level a
/// constant-only proxy set.
/// </summary>
public sealed class KrillLodLevelResult
{
    private readonly int _reduction;
    private readonly SplatData[] _proxies;
    private readonly double _medianVisibleDiameter;
    /// <summary>
    /// One entry per proxy, in the same order as Proxies. Nothing here checks that the two lengths
    /// match.
    /// </summary>
    private readonly float[] _proxyVisibleDiameters;
    /// <summary>
    /// At 45 bytes per proxy, a level of 1,000 proxies carries a 45,000-byte residual blob.
    /// </summary>
    private readonly byte[]? _proxyShRest;

    /// <summary>
    /// Arrays are kept by reference; the writer reads Proxies, ProxyVisibleDiameters and
    /// ProxyShRest as parallel per-proxy data.
    /// </summary>
    public KrillLodLevelResult(int reduction, SplatData[] proxies, double medianVisibleDiameter, float[] proxyVisibleDiameters, byte[]? proxyShRest = null)
    {
        _reduction = reduction;
        _proxies = proxies;
        _medianVisibleDiameter = medianVisibleDiameter;
        _proxyVisibleDiameters = proxyVisibleDiameters;
        _proxyShRest = proxyShRest;
    }

    public int Reduction
    {
        get { return _reduction; }
    }

    public SplatData[] Proxies
    {
        get { return _proxies; }
    }

    public double MedianVisibleDiameter
    {
        get { return _medianVisibleDiameter; }
    }

    public float[] ProxyVisibleDiameters
    {
        get { return _proxyVisibleDiameters; }
    }

    /// <summary>Per-proxy d = 3 view-dependent-color residual blobs (45 bytes each, zigzag varint, full precision); null when the level has no residual payload.</summary>
    public byte[]? ProxyShRest
    {
        get { return _proxyShRest; }
    }
}
