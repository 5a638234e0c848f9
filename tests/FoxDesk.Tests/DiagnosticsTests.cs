/*
 * Checks the process-wide diagnostics path. FoxDeskLog.Write reaches both the log file and the
 * ring buffer, with the PIN masked only in the ring buffer copy. It also covers how Redact matches
 * keys, the 4000-line ring cap, a zipped support report that masks secrets in every entry, and the
 * summary line RealtimeStreamStats writes after its three-second window. All tests share one log
 * file and ring buffer, so each tags its lines with its own source or a fresh marker and searches
 * for them instead of counting all lines.
 */
using System.IO.Compression;
using Xunit;

namespace RenriLia.Tests;

/// <summary>
/// The diagnostic log, the ring buffer, masking, and the support report built from them.
/// </summary>
public sealed class DiagnosticsTests
{
    private static readonly string LogPath = Path.Combine(SharedFoxDeskPaths.LogsDir, "foxdesk.log");

    [Fact]
    public void LogLinesReachTheFileAndTheRingBufferWithThePinMasked()
    {
        // A fresh GUID keeps the search from matching a line written by another test or an earlier
        // run.
        var marker = Guid.NewGuid().ToString("N");

        FoxDeskLog.Write("diag-test", $"{marker} PIN 482913");

        // The file line keeps the digits while the ring buffer line ends in ***, so masking
        // happens on the ring buffer path only.
        Assert.Contains(File.ReadLines(LogPath), line => line.Contains($"diag-test: {marker} PIN 482913"));
        Assert.Contains(FoxDeskDiagnosticsRingBuffer.SnapshotLines(), line => line.EndsWith($"diag-test: {marker} PIN ***"));
    }

    [Fact]
    public void RedactMasksSecretValuesButNotWordsThatContainTheKeys()
    {
        Assert.Equal(
            "pin=*** token: *** \"code\":\"***\" Password ***; encoder=MFT codec=h264",
            SupportLogPackage.Redact("pin=1234 token: abc.def \"code\":\"987654\" Password hunter2; encoder=MFT codec=h264"));
    }

    [Fact]
    public void TheRingBufferKeepsTheNewest4000Lines()
    {
        for (var i = 0; i <= 4000; i++)
        {
            FoxDeskDiagnosticsRingBuffer.Add("ring-test", "line " + i);
        }

        var lines = FoxDeskDiagnosticsRingBuffer.SnapshotLines();
        Assert.Equal(4000, lines.Length);
        Assert.EndsWith("ring-test: line 1", lines[0]);
    }

    [Fact]
    public void TheSupportReportHoldsSnapshotRingBufferAndLogsWithSecretsMasked()
    {
        FoxDeskLog.Write("report-test", "Sitzung mit PIN 551177");
        var snapshot = new SupportLogRuntimeSnapshot("https://updates.invalid", "123456789", "Absturz, PIN 773311", [], "", "", "", DateTimeOffset.Now, null, null, "Video Encoder: test", new CaptureStatsSnapshot());

        var path = SupportLogPackage.Create(snapshot);

        using var zip = ZipFile.OpenRead(path);
        var texts = zip.Entries.ToDictionary(entry => entry.FullName, entry => new StreamReader(entry.Open()).ReadToEnd());
        Assert.Contains("\"deviceId\": \"123456789\"", texts["runtime.json"]);
        Assert.Contains("Absturz, PIN ***", texts["runtime.json"]);
        Assert.Contains("report-test: Sitzung mit PIN ***", texts["diagnostics-ring.log"]);
        Assert.Contains("report-test: Sitzung mit PIN ***", texts["logs/foxdesk.log"]);
        // No secret digits may survive in any entry, including the copied log file.
        Assert.DoesNotContain(texts.Values, text => text.Contains("551177") || text.Contains("773311"));
    }

    [Fact]
    public void StreamStatisticsLogOneLineAfterAThreeSecondWindow()
    {
        var stats = new RealtimeStreamStats("stats-test");
        stats.Record("delta", 2048, 5, 1920, 1080);
        // Sleeping past three seconds closes the window, so the second Record writes the summary:
        // its total 9 and captureMs 3 become the maxMs figures.
        Thread.Sleep(3050);
        stats.Record("delta", 4096, 9, 1920, 1080, captureMs: 3);

        var line = Assert.Single(FoxDeskDiagnosticsRingBuffer.SnapshotLines(), line => line.Contains("stats-test:"));
        // Two frames in a little over three seconds.
        Assert.Matches(@"profile=delta; size=1920x1080; fps=0\.[5-7]; avgKB=3; maxKB=4; maxMs total/cap/resize/encode/send=9/3/0/0/0$", line);
    }
}
