// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// An activation object for a transform. The stand-in enumerates class IDs only, so none is ever
/// handed out.
/// </summary>
public class Activate
{
}
