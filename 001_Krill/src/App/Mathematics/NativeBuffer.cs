using System.Runtime.InteropServices;
using Licensing;

namespace App.Mathematics;

/// <summary>
/// Zeroed, aligned unmanaged array handed to the native engine by pointer (see <see cref="View"/>).
/// </summary>
internal sealed unsafe class NativeBuffer<T> : IDisposable where T : unmanaged
{
    private readonly int _count;
    private T* _data;

    public NativeBuffer(int count, nuint alignment)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        if (alignment < (nuint)IntPtr.Size || (alignment & (alignment - 1)) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(alignment));
        }

        _count = count;
        if (count > 0)
        {
            nuint bytes = checked((nuint)sizeof(T) * (nuint)count);
            _data = (T*)NativeMemory.AlignedAlloc(bytes, alignment);
            NativeMemory.Clear(_data, bytes);
        }
    }

    ~NativeBuffer()
    {
        Free();
    }

    public int Count() => _count;

    public Span<T> Span()
    {
        ObjectDisposedException.ThrowIf(_data == null && _count != 0, this);
        return _data == null ? Span<T>.Empty : new Span<T>(_data, _count);
    }

    public Span<T> AsSpan() => Span();

    /// <summary>The buffer as the engine reads it: width = element size in bytes, height = element count.</summary>
    public NativeSurfaceInfo View(ulong key)
    {
        ObjectDisposedException.ThrowIf(_data == null && _count != 0, this);
        return new NativeSurfaceInfo { Data = _data, Width = (uint)sizeof(T), Height = (uint)_count, Format = 0u, Cookie = key };
    }

    public void Dispose()
    {
        Free();
        GC.SuppressFinalize(this);
    }

    private void Free()
    {
        if (_data != null)
        {
            NativeMemory.AlignedFree(_data);
            _data = null;
        }
    }
}
