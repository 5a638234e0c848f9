namespace RenriLia;

/// <summary>
/// Whether live H.264 may run, and whether it should insist on a hardware encoder.
/// </summary>
public sealed record H264LiveReadiness(bool Enabled, bool RequireHardware, string Detail);
