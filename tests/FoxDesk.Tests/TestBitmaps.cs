using System.Drawing;
using System.Drawing.Imaging;

namespace RenriLia.Tests;

/// <summary>
/// Bitmaps with known pixels for the capture and encoder tests.
/// </summary>
internal static class TestBitmaps
{
    public static Bitmap Filled(int width, int height, Color color)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(color);
        return bitmap;
    }

    /// <summary>
    /// Seeded noise, which JPEG can't squeeze, so its size follows the quality.
    /// </summary>
    public static Bitmap Noise(int width, int height)
    {
        var random = new Random(7);
        var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            }
        }

        return bitmap;
    }
}
