/*
 * Runs as a console check of DisplayManager on a fixed two-screen layout, outside any test
 * framework. It prints every display it gets, then checks the entry count, the order of entries,
 * labels, bounds, key resolution and the snapshot for a blank selection. Each Check prints ok or
 * FAILED and counts the result, and Main returns 1 when any check failed, so the calling script
 * reads the outcome from the exit code.
 */
namespace RenriLia.Tests;

/// <summary>
/// Checks the monitor list on the two screens that run.sh lays out: the primary, 800x600 at (640,0),
/// right of a 640x480 one at (0,0). Exits non-zero when a check fails.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Counters shared by Check and Main; only failed decides the exit code.
    /// </summary>
    private static int passed;
    private static int failed;

    private static int Main()
    {
        IReadOnlyList<DisplayInfo> displays = DisplayManager.GetDisplays();
        foreach (DisplayInfo display in displays)
        {
            Console.WriteLine($"display: {display}");
        }

        Check("three entries for two screens", displays.Count == 3);
        // The indexed checks run only with exactly three entries, so a wrong count gives one
        // failure instead of an index exception.
        if (displays.Count == 3)
        {
            DisplayInfo all = displays[0];
            DisplayInfo primary = displays[1];
            Check("the all-monitors entry comes first", all.IsAll && all.Key == DisplayManager.AllDisplaysKey && all.Label == "Alle Monitore");
            // The screens span x 0 to 640 and 640 to 1440, and the taller one is 600 high, so
            // their union is (0,0) 1440x600.
            Check("its bounds cover both screens", all.Bounds == new System.Drawing.Rectangle(0, 0, 1440, 600));
            Check("the primary comes next as Monitor 1, though it stands right", primary.IsPrimary && !primary.IsAll && primary.Label == "Monitor 1 (Hauptbildschirm)" && primary.Bounds == new System.Drawing.Rectangle(640, 0, 800, 600));
            Check("the other screen is Monitor 2", displays[2].Label == "Monitor 2" && displays[2].Bounds == new System.Drawing.Rectangle(0, 0, 640, 480));
            Check("the all-monitors key resolves to its entry", DisplayManager.Resolve(DisplayManager.AllDisplaysKey).IsAll);
            Check("an unknown key resolves to the primary single screen", DisplayManager.Resolve("no-such-monitor") == primary);

            DisplaySnapshot snapshot = DisplayManager.Snapshot("");
            Check("a blank selection snapshots the primary", snapshot.SelectedKey == primary.Key && snapshot.Displays.SequenceEqual(displays));
        }

        Console.WriteLine($"DisplayTests: {passed} passed, {failed} failed");
        return failed == 0 ? 0 : 1;
    }

    private static void Check(string what, bool ok)
    {
        Console.WriteLine((ok ? "ok: " : "FAILED: ") + what);
        if (ok)
        {
            passed++;
        }
        else
        {
            failed++;
        }
    }
}
