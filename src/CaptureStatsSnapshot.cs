namespace RenriLia;

/// <summary>
/// Capture counters of a running screen session for the support report. The tray program runs no
/// session, so its reports carry an empty one.
/// </summary>
public sealed record CaptureStatsSnapshot;
