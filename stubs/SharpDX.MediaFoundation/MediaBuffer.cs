// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

using System.Runtime.InteropServices;

namespace SharpDX.MediaFoundation;

/// <summary>
/// A block of memory with a valid length. Like a COM object it counts references: it is released
/// when every holder has disposed it.
/// </summary>
public class MediaBuffer : IDisposable
{
    private static int _unreleased;
    private readonly byte[] _memory;
    private int _references = 1;
    private int _currentLength;
    private int _locks;

    internal MediaBuffer(int maxLength)
    {
        // Pinned, so the pointer that Lock hands out stays valid.
        _memory = GC.AllocateArray<byte>(maxLength, pinned: true);
        Interlocked.Increment(ref _unreleased);
    }

    /// <summary>
    /// How many buffers some holder has not yet released: where Windows would leak native memory,
    /// a test sees this number grow.
    /// </summary>
    internal static int Unreleased => Volatile.Read(ref _unreleased);

    public int CurrentLength
    {
        get => _currentLength;
        set
        {
            CheckAlive();
            ArgumentOutOfRangeException.ThrowIfGreaterThan((uint)value, (uint)_memory.Length, nameof(value));
            _currentLength = value;
        }
    }

    public IntPtr Lock(out int maxLength, out int currentLength)
    {
        CheckAlive();
        _locks++;
        maxLength = _memory.Length;
        currentLength = _currentLength;
        return Marshal.UnsafeAddrOfPinnedArrayElement(_memory, 0);
    }

    public void Unlock()
    {
        if (_locks == 0)
        {
            throw new InvalidOperationException("The buffer is not locked.");
        }

        _locks--;
    }

    public void Dispose()
    {
        if (_references > 0 && --_references == 0)
        {
            Interlocked.Decrement(ref _unreleased);
        }
    }

    internal MediaBuffer AddReference()
    {
        CheckAlive();
        _references++;
        return this;
    }

    internal byte[] ToArray()
    {
        CheckAlive();
        return _memory.AsSpan(0, _currentLength).ToArray();
    }

    internal void Write(byte[] bytes)
    {
        CheckAlive();
        if (bytes.Length > _memory.Length)
        {
            throw new COMException("The buffer is too small.", unchecked((int)0xC00D36B1));
        }

        bytes.CopyTo(_memory, 0);
        _currentLength = bytes.Length;
    }

    private void CheckAlive()
    {
        ObjectDisposedException.ThrowIf(_references == 0, this);
    }
}
