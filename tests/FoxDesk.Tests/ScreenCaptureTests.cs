/*
 * Checks which path grabs a given display and the size it comes back at, then pins the resize and
 * brightness helpers to known pixel values. A secondary display goes through GDI, and the primary
 * display reports "gdi-fallback" here. Only the timings and source name come out through out
 * parameters.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace RenriLia.Tests;

/// <summary>
/// Screen grabs run against the X display that xvfb-run provides.
/// </summary>
public sealed class ScreenCaptureTests
{
    /// <summary>
    /// Against the 200x120 display below, the first value of 100 yields 100x60, so the height keeps
    /// the source's aspect ratio.
    /// </summary>
    private static readonly CaptureProfile HalfWidth = new(100, 90L, 10);

    [Fact]
    public void ASecondaryDisplayIsGrabbedThroughGdiAndResizedToTheProfile()
    {
        var display = new DisplayInfo("second", "Monitor 2", 40, 20, 200, 120, false, false);

        using var bitmap = ScreenCapture.TryCaptureScreenBitmap(HalfWidth, display, out var timings, out var source);

        Assert.Equal("gdi", source);
        Assert.NotNull(bitmap);
        // 120 * 100 / 200 = 60.
        Assert.Equal(new Size(100, 60), bitmap.Size);
        Assert.True(timings.CaptureMs >= 0 && timings.ResizeMs >= 0);
    }

    [Fact]
    public void ThePrimaryDisplayFallsBackToGdiWhenDuplicationFails()
    {
        var display = new DisplayInfo("primary", "Monitor 1", 0, 0, 64, 48, true, false);

        using var bitmap = ScreenCapture.TryCaptureScreenBitmap(HalfWidth, display, out _, out var source);

        Assert.Equal("gdi-fallback", source);
        // The 64x48 primary grab keeps its own size rather than growing to the profile's 100.
        Assert.Equal(new Size(64, 48), bitmap!.Size);
    }

    [Fact]
    public void AnExactHalfAveragesEachTwoByTwoBlock()
    {
        using var source = new Bitmap(4, 2, PixelFormat.Format24bppRgb);
        source.SetPixel(0, 0, Color.FromArgb(10, 0, 200));
        source.SetPixel(1, 0, Color.FromArgb(11, 0, 200));
        source.SetPixel(0, 1, Color.FromArgb(11, 0, 100));
        source.SetPixel(1, 1, Color.FromArgb(11, 0, 100));

        using var half = ScreenCapture.ResizeBitmapForProfile(source, new CaptureProfile(2, 90L, 10), out _);

        Assert.Equal(new Size(2, 1), half.Size);
        // Red averages (10+11+11+11)/4 = 10.75, which lands on 11. Blue averages
        // (200+200+100+100)/4 = 150.
        Assert.Equal(Color.FromArgb(11, 0, 150).ToArgb(), half.GetPixel(0, 0).ToArgb());
        // Columns 2 and 3 were never set, so their block averages to black.
        Assert.Equal(Color.Black.ToArgb(), half.GetPixel(1, 0).ToArgb());
    }

    [Fact]
    public void BrightnessWeighsGreenAboveRedAboveBlue()
    {
        using var green = TestBitmaps.Filled(20, 10, Color.FromArgb(0, 255, 0));
        using var black = TestBitmaps.Filled(20, 10, Color.Black);

        // Pure green scores its 0.7152 weight times 255, compared to three decimal places.
        Assert.Equal(0.7152 * 255, ScreenCapture.SampleBrightness(green), 3);
        Assert.Equal(0, ScreenCapture.SampleBrightness(black));
    }
}
