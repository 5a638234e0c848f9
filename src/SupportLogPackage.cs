using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenriLia;

/// <summary>
/// Builds the support report: a zip in the logs folder with the runtime snapshot, the diagnostics
/// ring buffer and the log files, every part with its secrets masked.
/// </summary>
public static class SupportLogPackage
{
    // The word must stand alone, so "encoder" or "codec" are not taken for "code"; the separator
    // covers "PIN 1234", "token=abc" and JSON's "code":"1234".
    private static readonly Regex SecretPattern = new(
        @"\b(pin|code|password|token|secret)\b([""']?\s*[:=]\s*[""']?|\s+)([^\s""',;]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Redact(string message)
    {
        return string.IsNullOrEmpty(message) ? message : SecretPattern.Replace(message, "$1$2***");
    }

    /// <summary>
    /// Returns the path of the new zip.
    /// </summary>
    public static string Create(SupportLogRuntimeSnapshot snapshot)
    {
        SharedFoxDeskPaths.EnsureLogsDirectory();
        var path = Path.Combine(SharedFoxDeskPaths.LogsDir, $"foxdesk-support-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        AddText(zip, "runtime.json", JsonSerializer.Serialize(snapshot, new JsonSerializerOptions(FoxDeskJson.Options) { WriteIndented = true }));
        AddText(zip, "diagnostics-ring.log", string.Join(Environment.NewLine, FoxDeskDiagnosticsRingBuffer.SnapshotLines()));
        foreach (var log in Directory.EnumerateFiles(SharedFoxDeskPaths.LogsDir, "*.log"))
        {
            // FoxDeskLog may be appending at the same time.
            using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            AddText(zip, "logs/" + Path.GetFileName(log), reader.ReadToEnd());
        }

        return path;
    }

    private static void AddText(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
        writer.Write(Redact(text));
    }
}
