/*
 * A growable array list whose storage is rented from ArrayPool.Shared. Count tracks the used
 * slots, while Capacity is the rented length, which may exceed the request. Growth doubles from at
 * least 16 and copies the used prefix across. Dispose returns the array and clears it when T holds
 * references.
 */
using System.Buffers;
using System.Runtime.CompilerServices;

namespace Krill.Runtime.Scene;

public sealed class PooledBuffer<T> : IDisposable
{
    private T[]? storage;
    private int count;

    public int Count
    {
        get => count;
        private set => count = value;
    }

    public int Capacity => storage?.Length ?? 0;

    public ref T this[int index]
    {
        get
        {
            // The unsigned cast makes a negative index fail the same check as one past Count, so
            // slots between Count and Capacity cannot be reached here.
            if (storage == null || (uint)index >= (uint)Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            return ref storage[index];
        }
    }

    public void Clear()
    {
        Count = 0;
    }

    public void SetCount(int count)
    {
        // Raising the count exposes slots the caller has not written; they hold whatever the
        // rented array already contained.
        EnsureCapacity(count);
        Count = count;
    }

    public int Add(in T value)
    {
        int index = Count;
        EnsureCapacity(index + 1);
        storage![index] = value;
        Count = index + 1;
        return index;
    }

    public void EnsureCapacity(int minimum)
    {
        if (minimum <= Capacity)
            return;

        // Example: with Capacity 16 and a minimum of 40, next goes 16, 32, 64, so at least 64
        // slots are rented.
        int next = Math.Max(16, Capacity);
        while (next < minimum)
            next *= 2;

        T[] resized = ArrayPool<T>.Shared.Rent(next);
        if (storage != null && Count > 0)
        {
            Array.Copy(storage, 0, resized, 0, Count);
            ArrayPool<T>.Shared.Return(storage, RuntimeHelpers.IsReferenceOrContainsReferences<T>());
        }
        storage = resized;
    }

    public Span<T> AsSpan()
    {
        return (storage ?? Array.Empty<T>()).AsSpan(0, Count);
    }

    public Span<T> AsSpan(int start, int length)
    {
        return (storage ?? Array.Empty<T>()).AsSpan(start, length);
    }

    public ReadOnlySpan<T> AsReadOnlySpan()
    {
        return (storage ?? Array.Empty<T>()).AsSpan(0, Count);
    }

    public void Dispose()
    {
        if (storage != null)
        {
            ArrayPool<T>.Shared.Return(storage, RuntimeHelpers.IsReferenceOrContainsReferences<T>());
            storage = null;
        }
        Count = 0;
    }
}
