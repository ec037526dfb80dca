/*
 * Keeps the set of hidden splat source indices and a Version counter that rises whenever that set
 * actually changes, so a reader can compare Version values to tell whether the mask was edited.
 * Hide and Unhide return how many indices really changed, and Snapshot and Restore copy the whole
 * set out and back in.
 */
namespace Krill.Data.Selection;

public sealed class KrillSplatDeletionMask
{
    /// <summary>
    /// A HashSet makes each index count once and keeps IsHidden a constant-time lookup.
    /// </summary>
    private readonly HashSet<uint> _hiddenSourceIndices = new();

    public int Version { get; private set; }

    public int HiddenCount => _hiddenSourceIndices.Count;

    public bool IsEmpty => _hiddenSourceIndices.Count == 0;

    public bool IsHidden(uint sourceIndex)
    {
        return _hiddenSourceIndices.Contains(sourceIndex);
    }

    public IReadOnlyCollection<uint> HiddenSourceIndices => _hiddenSourceIndices;

    public int Hide(IEnumerable<uint> sourceIndices)
    {
        if (sourceIndices is null)
        {
            return 0;
        }

        var hiddenNow = 0;
        foreach (var sourceIndex in sourceIndices)
        {
            if (_hiddenSourceIndices.Add(sourceIndex))
            {
                hiddenNow++;
            }
        }

        // Version moves only when at least one index was newly added. For example, hiding {3, 3,
        // 5} while 5 is already hidden returns 1 and raises Version once.
        if (hiddenNow > 0)
        {
            Version++;
        }

        return hiddenNow;
    }

    public int Unhide(IEnumerable<uint> sourceIndices)
    {
        if (sourceIndices is null)
        {
            return 0;
        }

        var unhiddenNow = 0;
        foreach (var sourceIndex in sourceIndices)
        {
            if (_hiddenSourceIndices.Remove(sourceIndex))
            {
                unhiddenNow++;
            }
        }

        if (unhiddenNow > 0)
        {
            Version++;
        }

        return unhiddenNow;
    }

    public void Clear()
    {
        // Clearing an empty mask returns early and leaves Version unchanged.
        if (_hiddenSourceIndices.Count == 0)
        {
            return;
        }

        _hiddenSourceIndices.Clear();
        Version++;
    }

    public uint[] Snapshot()
    {
        var snapshot = new uint[_hiddenSourceIndices.Count];
        // The array follows the set's enumeration order, which is not insertion order.
        _hiddenSourceIndices.CopyTo(snapshot);
        return snapshot;
    }

    public void Restore(uint[] snapshot)
    {
        _hiddenSourceIndices.Clear();
        if (snapshot is not null)
        {
            for (var index = 0; index < snapshot.Length; index++)
            {
                _hiddenSourceIndices.Add(snapshot[index]);
            }
        }

        // Version rises even if the restored set equals the old one. A null snapshot leaves the
        // mask empty.
        Version++;
    }
}
