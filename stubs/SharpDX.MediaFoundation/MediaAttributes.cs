// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// A typed key-value store, the base of media types and samples.
/// </summary>
public class MediaAttributes : IDisposable
{
    private readonly Dictionary<Guid, object?> _values = new();

    public void Set<T>(Guid key, T value)
    {
        _values[key] = value;
    }

    public void Set<T>(MediaAttributeKey<T> key, T value)
    {
        Set(key.Guid, value);
    }

    public T Get<T>(MediaAttributeKey<T> key)
    {
        return TryGet(key, out var value)
            ? value
            : throw new System.Runtime.InteropServices.COMException("Attribute not found.", unchecked((int)0xC00D36E6));
    }

    internal bool TryGet<T>(MediaAttributeKey<T> key, out T value)
    {
        if (_values.TryGetValue(key.Guid, out var stored) && stored is T typed)
        {
            value = typed;
            return true;
        }

        value = default!;
        return false;
    }

    public virtual void Dispose()
    {
        _values.Clear();
    }
}
