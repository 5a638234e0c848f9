// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// Major media types.
/// </summary>
public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
}
