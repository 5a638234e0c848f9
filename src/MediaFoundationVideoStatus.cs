namespace RenriLia;

/// <summary>
/// What the H.264 encoder search found; Detail holds the reason when nothing is available.
/// </summary>
public sealed record MediaFoundationVideoStatus(bool Available, bool HardwareAccelerated, string EncoderName, string Detail);
