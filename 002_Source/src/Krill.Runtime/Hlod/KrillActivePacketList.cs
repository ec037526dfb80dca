/*
 * Wraps one pooled list of VisiblePacketRecord entries plus an optional probe; Clear empties it
 * but keeps its rented array, and Dispose returns the array to the pool.
 */
using Krill.Runtime.Scene;

namespace Krill.Runtime.Hlod;

public sealed class KrillActivePacketList : IDisposable
{
    private readonly PooledBuffer<VisiblePacketRecord> records;
    public KrillHlodBuildProbe? Probe;

    public KrillActivePacketList()
    {
        records = new PooledBuffer<VisiblePacketRecord>();
    }

    public PooledBuffer<VisiblePacketRecord> Records => records;
    public int Count => Records.Count;

    public void Clear()
    {
        Records.Clear();
    }

    public void Dispose()
    {
        Records.Dispose();
    }
}
