using System.IO;

namespace RenriLia;

/// <summary>
/// Diagnostic log: each line goes to foxdesk.log in the logs folder and to the in-memory ring
/// buffer. Logging never throws, so callers can write from catch blocks.
/// </summary>
public static class FoxDeskLog
{
    private static readonly object Sync = new();
    private static readonly string LogPath = Path.Combine(SharedFoxDeskPaths.LogsDir, "foxdesk.log");

    public static void Write(string area, string message)
    {
        try
        {
            FoxDeskDiagnosticsRingBuffer.Add(area, message);
            lock (Sync)
            {
                SharedFoxDeskPaths.EnsureLogsDirectory();
                File.AppendAllText(LogPath, $"[{DateTimeOffset.Now:O}] {area}: {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
