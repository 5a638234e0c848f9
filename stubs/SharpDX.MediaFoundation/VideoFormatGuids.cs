// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// Video subtypes, each built from its FourCC.
/// </summary>
public static class VideoFormatGuids
{
    public static readonly Guid NV12 = new("3231564E-0000-0010-8000-00AA00389B71");

    public static readonly Guid H264 = new("34363248-0000-0010-8000-00AA00389B71");
}
