// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// Media Foundation start-up; every other call needs it first, as on Windows.
/// </summary>
public static class MediaManager
{
    private static volatile bool _started;

    public static void Startup()
    {
        _started = true;
    }

    internal static void CheckStarted()
    {
        if (!_started)
        {
            throw new System.Runtime.InteropServices.COMException("Media Foundation is not started.", unchecked((int)0xC00D36B0));
        }
    }
}
