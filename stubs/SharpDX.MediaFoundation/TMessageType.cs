// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// Messages to a transform.
/// </summary>
public enum TMessageType
{
    CommandDrain,
    NotifyBeginStreaming,
    NotifyEndStreaming,
    NotifyEndOfStream,
    NotifyStartOfStream
}
