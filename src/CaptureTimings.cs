namespace RenriLia;

/// <summary>
/// Milliseconds spent grabbing one frame and resizing it to the profile.
/// </summary>
public readonly record struct CaptureTimings(int CaptureMs, int ResizeMs);
