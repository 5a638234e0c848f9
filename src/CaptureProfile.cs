namespace RenriLia;

/// <summary>
/// What a capture aims for: the widest frame sent, the JPEG quality (GDI+ 0 to 100 scale) and the
/// pause between frames.
/// </summary>
public sealed record CaptureProfile(int MaxWidth, long Quality, int DelayMilliseconds);
