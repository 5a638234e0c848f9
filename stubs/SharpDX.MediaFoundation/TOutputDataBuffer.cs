// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// One output stream's slot in ProcessOutput: the sample to fill, its status and events.
/// </summary>
public struct TOutputDataBuffer
{
    public int DwStreamID;

    public Sample? PSample;

    public int DwStatus;

    public object? PEvents;
}
