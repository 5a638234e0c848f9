// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// An attribute GUID together with the type of its value.
/// </summary>
public sealed class MediaAttributeKey<T>
{
    public MediaAttributeKey(string guid)
    {
        Guid = new Guid(guid);
    }

    public Guid Guid { get; }
}
