// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// Options of ProcessOutput.
/// </summary>
[Flags]
public enum TransformProcessOutputFlags
{
    None = 0
}
