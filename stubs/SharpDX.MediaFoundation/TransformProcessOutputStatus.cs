// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// What ProcessOutput reports besides the samples.
/// </summary>
[Flags]
public enum TransformProcessOutputStatus
{
    None = 0
}
