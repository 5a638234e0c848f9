/*
 * Records crashes across runs using files in the shared logs directory. At startup, MarkStarted
 * checks whether the previous run left its active-run record behind. If it did, it appends an
 * abnormal-exit entry to the crash log; it then writes a fresh record for this run. MarkCleanExit
 * deletes that record unless Write has logged an exception in this process, so a crashed run is
 * reported at the next start. The prompted and sent marker files carry meaning only through their
 * last write times. ShouldPromptCrashReport compares those times with the crash log's last write
 * time, and most I/O failures are swallowed.
 */
using System.IO;
using System.Text.Json;

namespace RenriLia;

public static class FoxDeskCrashStore
{
    /// <summary>
    /// The crash log is only ever appended to, and its last write time is the crash time that both
    /// marker files are compared against.
    /// </summary>
    private static readonly string CrashPath = Path.Combine(SharedFoxDeskPaths.LogsDir, "foxdesk-crash.log");
    /// <summary>
    /// If this file still exists when the app starts, the previous process exited without
    /// MarkCleanExit deleting it.
    /// </summary>
    private static readonly string ActiveRunPath = Path.Combine(SharedFoxDeskPaths.LogsDir, "foxdesk-active-run.json");
    private static readonly string CrashPromptedPath = Path.Combine(SharedFoxDeskPaths.LogsDir, "foxdesk-crash-prompted.marker");
    private static readonly string CrashSentPath = Path.Combine(SharedFoxDeskPaths.LogsDir, "foxdesk-crash-sent.marker");
    /// <summary>
    /// Set by Write, possibly from another thread, so that MarkCleanExit keeps the active-run file
    /// and the next start logs this run as abnormal.
    /// </summary>
    private static volatile bool CurrentProcessCrashed;

    public static void MarkStarted()
    {
        try
        {
            SharedFoxDeskPaths.EnsureLogsDirectory();
            if (File.Exists(ActiveRunPath))
            {
                // The previous run's JSON record (start time, process id, version, executable) is
                // copied into the crash entry as context.
                var previous = File.ReadAllText(ActiveRunPath);
                File.AppendAllText(
                    CrashPath,
                    $"[{DateTimeOffset.Now:O}] abnormal-exit{Environment.NewLine}" +
                    $"FoxDesk wurde beim letzten Lauf nicht sauber beendet.{Environment.NewLine}" +
                    $"{previous}{Environment.NewLine}{Environment.NewLine}");
            }
            else
            {
                // The previous run ended cleanly, so any crash entries already present are marked
                // as prompted and do not raise a new prompt.
                MarkExistingCrashLogHandled();
            }

            var now = DateTimeOffset.Now;
            var json = JsonSerializer.Serialize(new
            {
                startedAt = now,
                processId = Environment.ProcessId,
                version = AppInfo.DisplayVersion,
                executable = Environment.ProcessPath
            }, new JsonSerializerOptions { WriteIndented = true });
            // This must run after the existence check above; written earlier, it would make every
            // start look like an abnormal exit.
            File.WriteAllText(ActiveRunPath, json);
        }
        catch
        {
        }
    }

    private static void MarkExistingCrashLogHandled()
    {
        try
        {
            var crash = new FileInfo(CrashPath);
            if (!crash.Exists || crash.Length <= 0)
            {
                return;
            }

            var prompted = GetMarkerTimestampUtc(CrashPromptedPath);
            // For example, a prompted marker written at 09:00 and a crash log last written at
            // 10:00 cause the marker to be rewritten with the current time.
            if (!prompted.HasValue || prompted.Value < crash.LastWriteTimeUtc)
            {
                WriteMarker(CrashPromptedPath);
            }
        }
        catch
        {
        }
    }

    public static void MarkCleanExit()
    {
        try
        {
            // After a crash the record is left in place so that the next MarkStarted appends it to
            // the crash log.
            if (!CurrentProcessCrashed && File.Exists(ActiveRunPath))
            {
                File.Delete(ActiveRunPath);
            }
        }
        catch
        {
        }
    }

    public static void Write(string area, Exception exception)
    {
        try
        {
            // The flag is set before any file I/O, so the active-run record is kept even if
            // appending to the log fails.
            CurrentProcessCrashed = true;
            SharedFoxDeskPaths.EnsureLogsDirectory();
            File.AppendAllText(
                CrashPath,
                $"[{DateTimeOffset.Now:O}] {area}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    public static bool ShouldPromptCrashReport()
    {
        var crashTime = GetCrashTimestampUtc();
        if (!crashTime.HasValue)
        {
            return false;
        }

        var promptedTime = GetMarkerTimestampUtc(CrashPromptedPath);
        // For example, a crash at 10:00 with a prompt at 09:00 returns true; a prompt at 10:05
        // returns false until the log is appended again.
        return !promptedTime.HasValue || promptedTime.Value < crashTime.Value;
    }

    public static string BuildPendingCrashDescription()
    {
        var fallback = "FoxDesk wurde beim letzten Mal unerwartet beendet.";
        try
        {
            if (!File.Exists(CrashPath))
            {
                return fallback;
            }

            // The twelve lines are the last non-blank lines of the whole log, so they may span
            // several entries or cut one off partway.
            var lines = File.ReadLines(CrashPath)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .TakeLast(12)
                .ToArray();

            return lines.Length > 0
                ? $"{fallback}{Environment.NewLine}{Environment.NewLine}" + string.Join(Environment.NewLine, lines)
                : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    public static void MarkPrompted() => WriteMarker(CrashPromptedPath);

    public static void MarkReportSent() => WriteMarker(CrashSentPath);

    private static DateTime? GetCrashTimestampUtc()
    {
        try
        {
            var crash = new FileInfo(CrashPath);
            if (!crash.Exists || crash.Length <= 0)
            {
                return null;
            }

            var sent = GetMarkerTimestampUtc(CrashSentPath);
            // A sent marker at or after the log's last write suppresses the crash; any later
            // append makes it pending again.
            return sent.HasValue && sent.Value >= crash.LastWriteTimeUtc
                ? null
                : crash.LastWriteTimeUtc;
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? GetMarkerTimestampUtc(string path)
    {
        try
        {
            var marker = new FileInfo(path);
            // The marker's contents are never read; only its last write time counts.
            return marker.Exists ? marker.LastWriteTimeUtc : null;
        }
        catch
        {
            return null;
        }
    }

    private static void WriteMarker(string path)
    {
        try
        {
            SharedFoxDeskPaths.EnsureLogsDirectory();
            File.WriteAllText(path, DateTimeOffset.Now.ToString("O"));
        }
        catch
        {
        }
    }
}
