/*
 * Runs H264LiveStreamEncoder end to end on the software encoder transform, which passes NV12 bytes
 * through unchanged, so the payload can be checked byte by byte. Covers cropping odd sizes down to
 * even ones, a key frame followed by a delta, sequence numbers and the FXH4 round trip. It also
 * checks that repeated encodes leave the MediaBuffer.Unreleased count unchanged and that a failing
 * encode turns the encoder over to the Delta/JPEG fallback.
 */
using System.Drawing;
using SharpDX.MediaFoundation;
using Xunit;

namespace RenriLia.Tests;

/// <summary>
/// Live H.264 on the SharpDX.MediaFoundation stand-in, whose only encoder is a software one that
/// hands the NV12 input back unchanged.
/// </summary>
public sealed class H264EncodingTests
{
    [Fact]
    public void TheLiveEncoderRunsOnTheSoftwareEncoderAndCropsToEvenSizes()
    {
        var encoder = new H264LiveStreamEncoder();
        Assert.True(encoder.IsAvailable);
        // 101x51 is odd in both sizes; the encoder drops the last column and row, giving 100x50,
        // since NV12's half-size UV plane needs even dimensions.
        using var white = TestBitmaps.Filled(101, 51, Color.White);

        var first = encoder.Encode(white);
        var second = encoder.Encode(white);

        Assert.NotNull(first);
        Assert.Equal((100, 50, true), (first.Width, first.Height, first.IsKeyFrame));
        Assert.False(second!.IsKeyFrame);
        Assert.Equal(first.Sequence + 1, second.Sequence);
        Assert.False(encoder.HardwareAccelerated);
        Assert.Contains("H.264 Software", encoder.DiagnosticLabel);
        // NV12 of a white frame: the Y plane at 235, the UV plane at 128.
        Assert.Equal(100 * 50 * 3 / 2, first.Payload.Length);
        Assert.Equal(235, first.Payload[0]);
        Assert.Equal(128, first.Payload[^1]);

        Assert.True(RealtimeTransport.TryUnpackH264Frame(RealtimeTransport.PackFrame(first), out var unpacked));
        Assert.Equal((first.Width, first.Height, first.Sequence, first.IsKeyFrame), (unpacked.Width, unpacked.Height, unpacked.Sequence, unpacked.IsKeyFrame));
        Assert.Equal(first.Payload, unpacked.Payload);
    }

    [Fact]
    public void EncodingReleasesTheOutputBuffersItAllocates()
    {
        var encoder = new H264LiveStreamEncoder();
        using var white = TestBitmaps.Filled(64, 64, Color.White);
        Assert.NotNull(encoder.Encode(white));
        // The count is taken after one encode; three more encodes must then leave it where it was.
        var unreleased = MediaBuffer.Unreleased;

        for (var frame = 0; frame < 3; frame++)
        {
            Assert.NotNull(encoder.Encode(white));
        }

        Assert.Equal(unreleased, MediaBuffer.Unreleased);
    }

    [Fact]
    public void AnEncodeErrorTurnsH264OffAndAsksForFallbackFrames()
    {
        var encoder = new H264LiveStreamEncoder();
        var broken = TestBitmaps.Filled(64, 64, Color.White);
        // Disposing the bitmap before encoding makes the encode fail inside, and Encode must
        // report that as null rather than throw.
        broken.Dispose();

        Assert.Null(encoder.Encode(broken));

        Assert.False(encoder.IsAvailable);
        Assert.True(encoder.ShouldSendFallbackFrame);
        Assert.StartsWith("Video Encoder: Delta/JPEG Fallback", encoder.DiagnosticLabel);
    }
}
