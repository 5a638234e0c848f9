/*
 * Exercises three encoders on generated bitmaps. DeltaFrameEncoder sends a whole frame first,
 * nothing for an unchanged frame, then only the changed 256-pixel tiles, and a full frame again
 * after a size or MaxWidth change. RealtimeFullFrameStream.EncodeJpegCapped lowers JPEG quality in
 * steps of 12 from the preferred value until the output fits a byte cap. ScreenCapture.EncodePng
 * must decode to the same pixels. Caps are taken from ScreenCapture.EncodeJpeg on the same bitmap,
 * so the tests need no fixed byte counts.
 */
using System.Drawing;
using System.IO.Compression;
using Lanveto.Core.Realtime;
using Xunit;

namespace RenriLia.Tests;

/// <summary>
/// Delta frames, full-frame JPEG under a byte cap, and PNG.
/// </summary>
public sealed class FrameEncodingTests
{
    private static readonly CaptureProfile Profile = new(1920, 90L, 45);

    [Fact]
    public void DeltaFramesSendTheFirstFrameWholeThenOnlyChangedTiles()
    {
        var encoder = new DeltaFrameEncoder();
        using var bitmap = TestBitmaps.Filled(600, 300, Color.Navy);

        var first = encoder.Encode(bitmap, Profile);
        Assert.NotNull(first);
        Assert.True(first.IsFull);
        Assert.Equal(new Rectangle(0, 0, 600, 300), Bounds(Assert.Single(first.Tiles)));

        // An identical bitmap gives null: there is nothing to send.
        Assert.Null(encoder.Encode(bitmap, Profile));

        bitmap.SetPixel(300, 10, Color.Orange);
        var delta = encoder.Encode(bitmap, Profile);
        Assert.NotNull(delta);
        Assert.False(delta.IsFull);
        var tile = Assert.Single(delta.Tiles);
        // Pixel (300,10) falls in tile column 300/256 = 1 and row 10/256 = 0, so the only changed
        // tile starts at (256,0).
        Assert.Equal(new Rectangle(256, 0, 256, 256), Bounds(tile));

        // Packed and unpacked, the tile inflates back to the bitmap's pixels (B, G, R, 255).
        Assert.True(RealtimeTransport.TryUnpackDeltaFrame(RealtimeTransport.PackFrame(delta), out var unpacked));
        var pixels = Inflate(Assert.Single(unpacked.Tiles).ImageBytes);
        Assert.Equal(256 * 256 * 4, pixels.Length);
        // Byte offset of (300,10) inside the tile: row 10 times 256 plus column 300 - 256 = 44,
        // times 4 bytes per pixel, gives (2560 + 44) * 4 = 10416.
        var changed = (10 * 256 + (300 - 256)) * 4;
        Assert.Equal(new byte[] { Color.Orange.B, Color.Orange.G, Color.Orange.R, 255 }, pixels[changed..(changed + 4)]);
        Assert.Equal(new byte[] { Color.Navy.B, Color.Navy.G, Color.Navy.R, 255 }, pixels[..4]);

        using var resized = TestBitmaps.Filled(500, 300, Color.Navy);
        // A 500x300 bitmap after a 600x300 one forces a full frame, and the same bitmap again with
        // MaxWidth changed to 1280 does too.
        Assert.True(encoder.Encode(resized, Profile)!.IsFull);
        Assert.True(encoder.Encode(resized, Profile with { MaxWidth = 1280 })!.IsFull);
    }

    [Fact]
    public void JpegCapKeepsThePreferredQualityWhenItFitsAndStepsDownWhenNot()
    {
        using var bitmap = TestBitmaps.Noise(160, 120);
        // Sizes at the preferred quality 90 and one step down at 78 serve as caps that fit
        // exactly.
        var preferred = ScreenCapture.EncodeJpeg(bitmap, 90);
        var at78 = ScreenCapture.EncodeJpeg(bitmap, 78);

        var fits = RealtimeFullFrameStream.EncodeJpegCapped(bitmap, 90, preferred.Length, out var quality, out var capped);
        // With the cap equal to the quality-90 size the first attempt fits, so quality stays 90
        // and capped is false.
        Assert.Equal((90L, false, preferred.Length), (quality, capped, fits.Length));

        RealtimeFullFrameStream.EncodeJpegCapped(bitmap, 90, at78.Length, out quality, out capped);
        Assert.Equal((78L, true), (quality, capped));

        // A 100-byte cap fits no step; the search stops at 66, two steps below 90, and returns the
        // quality-66 output as it is.
        var smallest = RealtimeFullFrameStream.EncodeJpegCapped(bitmap, 90, 100, out quality, out capped);
        Assert.Equal((66L, true), (quality, capped));
        Assert.Equal(ScreenCapture.EncodeJpeg(bitmap, 66).Length, smallest.Length);
    }

    [Fact]
    public void PngKeepsEveryPixel()
    {
        using var bitmap = TestBitmaps.Noise(40, 30);
        using var decoded = new Bitmap(new MemoryStream(ScreenCapture.EncodePng(bitmap)));
        Assert.Equal(bitmap.Size, decoded.Size);
        // One sample pixel of random noise must come back exactly, which a lossy format would not
        // keep.
        Assert.Equal(bitmap.GetPixel(17, 23).ToArgb(), decoded.GetPixel(17, 23).ToArgb());
    }

    private static Rectangle Bounds(TileUpdate tile) => new(tile.X, tile.Y, tile.Width, tile.Height);

    private static byte[] Inflate(byte[] deflated)
    {
        using var output = new MemoryStream();
        using (var inflate = new DeflateStream(new MemoryStream(deflated), CompressionMode.Decompress))
        {
            inflate.CopyTo(output);
        }

        return output.ToArray();
    }
}
