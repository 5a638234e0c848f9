/*
 * Lists the attached monitors as DisplayInfo entries and maps a stored selection key back to one
 * of them. GetDisplays puts the primary screen first, then sorts the rest left to right and top to
 * bottom. When there is more than one screen, it also puts a combined entry covering all of them
 * at the front. Resolve and Snapshot call GetDisplays again on each use, so their results follow
 * the current monitor layout.
 */
using System.Linq;
using System.Windows.Forms;

namespace RenriLia;

public static class DisplayManager
{
    public const string AllDisplaysKey = "__all";

    public static IReadOnlyList<DisplayInfo> GetDisplays()
    {
        // Sorting by Primary in descending order puts the primary screen first, because true sorts
        // after false. Ties are broken by Left, then Top, so the 1-based numbers in the labels
        // follow screen position.
        Screen[] screens = Screen.AllScreens
            .OrderByDescending(screen => screen.Primary)
            .ThenBy(screen => screen.Bounds.Left)
            .ThenBy(screen => screen.Bounds.Top)
            .ToArray();
        // If no screens are reported, a single placeholder primary entry of 1024x768 keeps the
        // list non-empty, which the displays[0] fallback in Resolve depends on.
        if (screens.Length == 0)
        {
            return new[] { FallbackPrimary() };
        }

        List<DisplayInfo> displays = new(screens.Length + 1);
        // The combined entry is added only when there are two or more screens, and it goes ahead
        // of the primary monitor.
        if (screens.Length > 1)
        {
            displays.Add(CreateAllDisplay(screens));
        }

        for (int index = 0; index < screens.Length; index++)
        {
            Screen screen = screens[index];
            System.Drawing.Rectangle bounds = screen.Bounds;
            string label = screen.Primary ? $"Monitor {index + 1} (Hauptbildschirm)" : $"Monitor {index + 1}";
            displays.Add(new DisplayInfo(
                screen.DeviceName,
                label,
                bounds.Left,
                bounds.Top,
                bounds.Width,
                bounds.Height,
                screen.Primary,
                false));
        }

        return displays;
    }

    public static DisplayInfo Resolve(string key)
    {
        IReadOnlyList<DisplayInfo> displays = GetDisplays();
        if (!string.IsNullOrWhiteSpace(key))
        {
            // Keys are compared ignoring case. An unmatched or blank key falls through to the
            // defaults below.
            DisplayInfo? selected = displays.FirstOrDefault(display => string.Equals(display.Key, key, StringComparison.OrdinalIgnoreCase));
            if (selected is not null)
            {
                return selected;
            }
        }

        // The fallback order is the primary real monitor, then any real monitor, then the first
        // entry, which is only the combined entry if no real monitor exists.
        return displays.FirstOrDefault(display => display.IsPrimary && !display.IsAll)
            ?? displays.FirstOrDefault(display => !display.IsAll)
            ?? displays[0];
    }

    public static DisplaySnapshot Snapshot(string selectedKey)
    {
        IReadOnlyList<DisplayInfo> displays = GetDisplays();
        DisplayInfo selected = Resolve(selectedKey);
        return new DisplaySnapshot(selected.Key, displays);
    }

    private static DisplayInfo CreateAllDisplay(IReadOnlyList<Screen> screens)
    {
        // Example: screens at (0,0,1920x1080) and (1920,0,1280x1024) give left 0, top 0, right
        // 3200 and bottom 1080, so the combined box is 3200x1080. Math.Max keeps both sizes at
        // least 1.
        int left = screens.Min(screen => screen.Bounds.Left);
        int top = screens.Min(screen => screen.Bounds.Top);
        int right = screens.Max(screen => screen.Bounds.Right);
        int bottom = screens.Max(screen => screen.Bounds.Bottom);
        return new DisplayInfo(
            AllDisplaysKey,
            "Alle Monitore",
            left,
            top,
            Math.Max(1, right - left),
            Math.Max(1, bottom - top),
            false,
            true);
    }

    private static DisplayInfo FallbackPrimary()
    {
        return new DisplayInfo("primary", "Monitor 1", 0, 0, 1024, 768, true, false);
    }
}
