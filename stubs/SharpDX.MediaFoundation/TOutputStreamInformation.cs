// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// An output stream's needs: flags, and the size and alignment of its samples.
/// </summary>
public struct TOutputStreamInformation
{
    public int DwFlags;

    public int CbSize;

    public int CbAlignment;
}
