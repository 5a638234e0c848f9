namespace RenriLia;

/// <summary>
/// Thrown when desktop duplication delivers a floating-point (HDR) frame, which the capture cannot
/// turn into a bitmap; ScreenCapture drops the duplication and uses GDI for a while.
/// </summary>
public sealed class HdrDesktopDuplicationFrameException : Exception
{
    public HdrDesktopDuplicationFrameException(string message)
        : base(message)
    {
    }
}
