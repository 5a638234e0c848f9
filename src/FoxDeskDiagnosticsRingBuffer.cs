/*
 * Keeps a thread-safe in-memory trail of recent diagnostic messages for support output. Each
 * message is passed through SupportLogPackage.Redact before it is stored. Both Add and
 * SnapshotLines trim, under the Sync lock, entries older than ten minutes and any beyond 4000.
 */
namespace RenriLia;

public static class FoxDeskDiagnosticsRingBuffer
{
    private const int MaxEntries = 4000;
    private static readonly object Sync = new();
    private static readonly Queue<DiagnosticRingEntry> Entries = new();
    private static readonly TimeSpan Retention = TimeSpan.FromMinutes(10);

    public static void Add(string area, string message)
    {
        // An entry is skipped only when both area and message are blank.
        if (string.IsNullOrWhiteSpace(area) && string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        lock (Sync)
        {
            var now = DateTimeOffset.Now;
            Entries.Enqueue(new DiagnosticRingEntry(now, area, SupportLogPackage.Redact(message)));
            TrimLocked(now);
        }
    }

    public static string[] SnapshotLines()
    {
        lock (Sync)
        {
            TrimLocked(DateTimeOffset.Now);
            return Entries
                .Select(entry => $"[{entry.Timestamp:O}] {entry.Area}: {entry.Message}")
                .ToArray();
        }
    }

    private static void TrimLocked(DateTimeOffset now)
    {
        // The oldest entries sit at the head of the queue, so trimming stops at the first entry
        // still inside the ten-minute window.
        while (Entries.Count > 0 && now - Entries.Peek().Timestamp > Retention)
        {
            Entries.Dequeue();
        }

        // The count cap is applied after the age trim and drops the oldest entries first.
        while (Entries.Count > MaxEntries)
        {
            Entries.Dequeue();
        }
    }

    private sealed record DiagnosticRingEntry(DateTimeOffset Timestamp, string Area, string Message);
}
