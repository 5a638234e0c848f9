/*
 * Grabs one display into a Bitmap and optionally shrinks it to a profile's maximum width. Encoders
 * turn the result into JPEG, PNG or deflated 32-bit pixel tiles. Capture uses a single shared
 * desktop-duplication instance for the primary display, guarded by a lock, with retry backoff and
 * throttled logging kept in static fields. GDI screen copy handles other displays and every
 * duplication failure. Returned bitmaps belong to the caller, and any original replaced by a
 * resize is disposed here.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RenriLia;

public static class ScreenCapture
{
    private static readonly object DesktopCaptureLock = new();
    /// <summary>
    /// Created lazily on first use and thrown away after any non-timeout failure, so the next
    /// attempt after the backoff builds a new one.
    /// </summary>
    private static DesktopDuplicationCapture? _desktopCapture;
    /// <summary>
    /// Until this time duplication is skipped entirely and callers fall back to GDI.
    /// </summary>
    private static DateTime _nextDesktopCaptureRetryAt = DateTime.MinValue;
    private static DateTime _lastDesktopCaptureErrorLogAt = DateTime.MinValue;
    private static DateTime _lastBlackDxgiFallbackLogAt = DateTime.MinValue;

    public static Bitmap CaptureScreenBitmap(CaptureProfile profile, DisplayInfo display, bool forceGdi = false)
    {
        // Never returns null: when duplication has no new frame, this path falls back to GDI like
        // any other failure.
        var original = CaptureBitmap(forceGdi, display, out _);
        if (original.Width <= profile.MaxWidth)
        {
            return original;
        }

        using (original)
        {
            return ResizeBitmap(original, profile.MaxWidth, ShouldUseFastResize(profile), out _, out _);
        }
    }

    /// <summary>
    /// Returns null only when duplication reports no new frame, with captureSource set to
    /// "dxgi-wait" and only the capture time filled in.
    /// </summary>
    public static Bitmap? TryCaptureScreenBitmap(CaptureProfile profile, DisplayInfo display, out CaptureTimings timings, out string captureSource, bool forceGdi = false)
    {
        var captureStarted = Environment.TickCount64;
        var original = TryCaptureBitmap(forceGdi, display, out captureSource);
        var capturedAt = Environment.TickCount64;
        if (original is null)
        {
            timings = new CaptureTimings((int)Math.Max(0, capturedAt - captureStarted), 0);
            return null;
        }

        // An average brightness under 1 on the 0..255 scale means a near-black duplication frame.
        // It is swapped for a GDI copy only if that copy is brighter, and capturedAt is moved so
        // the capture time includes the GDI grab.
        if (captureSource == "dxgi" && SampleBrightness(original) < 1)
        {
            var gdiFrame = CaptureWithGdi(display.Bounds);
            var gdiBrightness = SampleBrightness(gdiFrame);
            if (gdiBrightness > 1)
            {
                original.Dispose();
                original = gdiFrame;
                captureSource = "gdi-black-fallback";
                capturedAt = Environment.TickCount64;
                // Uses its own timestamp, so this note is written at most once every 10 seconds.
                if (DateTime.Now - _lastBlackDxgiFallbackLogAt > TimeSpan.FromSeconds(10))
                {
                    _lastBlackDxgiFallbackLogAt = DateTime.Now;
                    FoxDeskLog.Write("desktop-capture", $"dxgi-black-frame-fallback brightness={gdiBrightness:0.0}");
                }
            }
            else
            {
                gdiFrame.Dispose();
            }
        }

        if (original.Width <= profile.MaxWidth)
        {
            timings = new CaptureTimings((int)Math.Max(0, capturedAt - captureStarted), 0);
            return original;
        }

        using (original)
        {
            // The original is disposed as the using block ends, leaving only the resized bitmap
            // for the caller. The second timing value covers just the resize.
            var dst = ResizeBitmap(original, profile.MaxWidth, ShouldUseFastResize(profile), out _, out _);
            var resizedAt = Environment.TickCount64;
            timings = new CaptureTimings((int)Math.Max(0, capturedAt - captureStarted), (int)Math.Max(0, resizedAt - capturedAt));
            return dst;
        }
    }

    /// <summary>
    /// When no resize is needed it returns a clone, so the caller always gets a separate bitmap to
    /// dispose and the source stays its own.
    /// </summary>
    public static Bitmap ResizeBitmapForProfile(Bitmap source, CaptureProfile profile, out int resizeMs)
    {
        var started = Environment.TickCount64;
        if (source.Width <= profile.MaxWidth)
        {
            resizeMs = 0;
            return (Bitmap)source.Clone();
        }

        var resized = ResizeBitmap(source, profile.MaxWidth, ShouldUseFastResize(profile), out _, out _);
        resizeMs = (int)Math.Max(0, Environment.TickCount64 - started);
        return resized;
    }

    public static byte[] EncodeJpeg(Bitmap output, long quality)
    {
        using var ms = new MemoryStream();
        // First throws if no installed encoder reports the JPEG MIME type.
        var jpegCodec = ImageCodecInfo.GetImageEncoders().First(encoder => encoder.MimeType == "image/jpeg");
        using var jpegParams = new EncoderParameters(1);
        // GDI+ reads the quality parameter on a 0..100 scale.
        jpegParams.Param[0] = new EncoderParameter(Encoder.Quality, quality);
        output.Save(ms, jpegCodec, jpegParams);
        return ms.ToArray();
    }

    public static byte[] EncodePng(Bitmap output)
    {
        using var ms = new MemoryStream();
        output.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    public static byte[] EncodeBgr32DeflateTile(Bitmap bitmap, Rectangle rect)
    {
        // Locks the whole bitmap in its own pixel format, so the pointer overload reads the native
        // byte layout. The finally unlocks it even if encoding throws.
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
        try
        {
            var bytesPerPixel = Math.Max(1, Image.GetPixelFormatSize(bitmap.PixelFormat) / 8);
            return EncodeBgr32DeflateTile(data.Scan0, data.Stride, bytesPerPixel, rect);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// The caller must keep rect inside the locked image, because rows and columns are addressed
    /// without bounds checks. Output is always 4 bytes per pixel before compression, so a 64x64
    /// tile is 16384 bytes going into deflate.
    /// </summary>
    public static unsafe byte[] EncodeBgr32DeflateTile(nint scan0, int sourceStride, int bytesPerPixel, Rectangle rect)
    {
        var rowBytes = rect.Width * 4;
        var pixels = new byte[rowBytes * rect.Height];

        var basePtr = (byte*)scan0;
        for (var yy = 0; yy < rect.Height; yy++)
        {
            var srcRow = basePtr + (rect.Y + yy) * sourceStride;
            var dstOffset = yy * rowBytes;
            for (var xx = 0; xx < rect.Width; xx++)
            {
                var s = srcRow + (rect.X + xx) * bytesPerPixel;
                var dst = dstOffset + xx * 4;
                pixels[dst] = *s;
                // Sources with one or two bytes per pixel reuse the first byte for the missing
                // channels. The fourth byte is always set to 255 regardless of any source alpha.
                pixels[dst + 1] = bytesPerPixel > 1 ? s[1] : *s;
                pixels[dst + 2] = bytesPerPixel > 2 ? s[2] : *s;
                pixels[dst + 3] = 255;
            }
        }

        using var output = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable, and disposing the deflate stream before ToArray
        // flushes its final block into output.
        using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, true))
        {
            deflate.Write(pixels, 0, pixels.Length);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Averages a sparse grid of about 96 by 54 samples rather than every pixel. For 1920x1080 both
    /// steps are 20, giving 5184 samples. Channel weights favour green, and the result is on the
    /// 0..255 scale.
    /// </summary>
    public static unsafe double SampleBrightness(Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
        try
        {
            var bytesPerPixel = Math.Max(1, Image.GetPixelFormatSize(bitmap.PixelFormat) / 8);
            var basePtr = (byte*)data.Scan0;
            var strideX = Math.Max(1, bitmap.Width / 96);
            var strideY = Math.Max(1, bitmap.Height / 54);
            double sum = 0;
            var count = 0;
            for (var y = 0; y < bitmap.Height; y += strideY)
            {
                var row = basePtr + y * data.Stride;
                for (var x = 0; x < bitmap.Width; x += strideX)
                {
                    var pixel = row + x * bytesPerPixel;
                    var b = pixel[0];
                    var g = bytesPerPixel > 1 ? pixel[1] : b;
                    var r = bytesPerPixel > 2 ? pixel[2] : b;
                    sum += 0.2126 * r + 0.7152 * g + 0.0722 * b;
                    count++;
                }
            }

            // A zero-size bitmap yields 0 rather than dividing by zero.
            return count == 0 ? 0 : sum / count;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private static Bitmap CaptureBitmap(bool forceGdi, DisplayInfo display, out string captureSource)
    {
        // Duplication is tried only for a single primary display. Forced GDI, the all-displays
        // view and secondary displays copy their bounds directly.
        if (forceGdi || display.IsAll || !display.IsPrimary)
        {
            captureSource = "gdi";
            return CaptureWithGdi(display.Bounds);
        }

        var captured = TryCaptureWithDesktopDuplication(out _);
        if (captured is not null)
        {
            captureSource = "dxgi";
            return captured;
        }

        captureSource = "gdi-fallback";
        return CaptureWithGdi(display.Bounds);
    }

    private static Bitmap? TryCaptureBitmap(bool forceGdi, DisplayInfo display, out string captureSource)
    {
        if (forceGdi || display.IsAll || !display.IsPrimary)
        {
            captureSource = "gdi";
            return CaptureWithGdi(display.Bounds);
        }

        // Differs from CaptureBitmap only here: a no-new-frame result is passed up as null instead
        // of triggering a GDI copy.
        var captured = TryCaptureWithDesktopDuplication(out var noNewFrame);
        if (captured is not null)
        {
            captureSource = "dxgi";
            return captured;
        }

        if (noNewFrame)
        {
            captureSource = "dxgi-wait";
            return null;
        }

        captureSource = "gdi-fallback";
        return CaptureWithGdi(display.Bounds);
    }

    private static Bitmap? TryCaptureWithDesktopDuplication(out bool noNewFrame)
    {
        noNewFrame = false;
        // Inside the backoff window it returns null with noNewFrame false, so callers treat this
        // as a failure and use GDI. The field is read before the lock is taken.
        if (DateTime.Now < _nextDesktopCaptureRetryAt)
        {
            return null;
        }

        lock (DesktopCaptureLock)
        {
            try
            {
                // An exception from Create lands in the generic catch below, which starts the
                // 5-second backoff.
                _desktopCapture ??= DesktopDuplicationCapture.Create();
                return _desktopCapture.CaptureBitmap();
            }
            catch (TimeoutException)
            {
                // A timeout keeps the existing instance, because it only means the desktop has not
                // changed since the last frame.
                noNewFrame = true;
                return null;
            }
            catch (HdrDesktopDuplicationFrameException ex)
            {
                // HDR frame failures retry sooner (2 s) than other errors (5 s). Both share one
                // 10-second log throttle.
                _desktopCapture?.Dispose();
                _desktopCapture = null;
                _nextDesktopCaptureRetryAt = DateTime.Now.AddSeconds(2);
                if (DateTime.Now - _lastDesktopCaptureErrorLogAt > TimeSpan.FromSeconds(10))
                {
                    _lastDesktopCaptureErrorLogAt = DateTime.Now;
                    FoxDeskLog.Write("desktop-capture", "dxgi-hdr-fallback: " + ex.Message);
                }
                return null;
            }
            catch (Exception ex)
            {
                _desktopCapture?.Dispose();
                _desktopCapture = null;
                _nextDesktopCaptureRetryAt = DateTime.Now.AddSeconds(5);
                if (DateTime.Now - _lastDesktopCaptureErrorLogAt > TimeSpan.FromSeconds(10))
                {
                    _lastDesktopCaptureErrorLogAt = DateTime.Now;
                    FoxDeskLog.Write("desktop-capture", "dxgi-disabled: " + ex.GetType().Name + ": " + ex.Message);
                }
                return null;
            }
        }
    }

    private static Bitmap CaptureWithGdi(Rectangle bounds)
    {
        // Always 24 bits per pixel, which is one of the two formats the fast resize paths accept.
        var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(bitmap);
        // Copies the rectangle at its screen coordinates into the bitmap's origin.
        graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
        return bitmap;
    }

    private static Bitmap ResizeBitmap(Bitmap source, int maxWidth, bool lowLatency, out int width, out int height)
    {
        width = maxWidth;
        // Width is fixed to maxWidth and height keeps the aspect ratio. Example: 2560x1440 at 1280
        // gives 720, an exact half that takes the averaging path. 1920x1080 at 1280 also gives
        // 720, is not a half, and falls through to GDI+ drawing.
        height = (int)Math.Round(source.Height * (maxWidth / (double)source.Width));
        if (TryFastResizeHalfAverage(source, width, height, out var fastResized))
        {
            return fastResized;
        }

        var resized = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(resized);
        // The lowLatency flag only switches plain bilinear for high-quality bilinear; the other
        // three settings are identical in both branches.
        if (lowLatency)
        {
            graphics.CompositingQuality = CompositingQuality.HighSpeed;
            graphics.InterpolationMode = InterpolationMode.Bilinear;
            graphics.PixelOffsetMode = PixelOffsetMode.HighSpeed;
            graphics.SmoothingMode = SmoothingMode.HighSpeed;
        }
        else
        {
            graphics.CompositingQuality = CompositingQuality.HighSpeed;
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.PixelOffsetMode = PixelOffsetMode.HighSpeed;
            graphics.SmoothingMode = SmoothingMode.HighSpeed;
        }
        graphics.DrawImage(source, 0, 0, width, height);
        return resized;
    }

    private static bool ShouldUseFastResize(CaptureProfile profile)
    {
        // For example, delay 8 with quality 92 selects the faster bilinear mode, while delay 16 or
        // quality 95 does not.
        return profile.DelayMilliseconds <= 14 && profile.Quality <= 94;
    }

    private static unsafe bool TryFastResizeHalfAverage(Bitmap source, int width, int height, out Bitmap resized)
    {
        resized = null!;
        // Accepts only an exact 2:1 reduction in both directions, so each output pixel maps to one
        // whole 2x2 source block.
        if (width <= 0 || height <= 0 || source.Width != width * 2 || source.Height != height * 2)
        {
            return false;
        }

        var bitsPerPixel = Image.GetPixelFormatSize(source.PixelFormat);
        if (bitsPerPixel is not 24 and not 32)
        {
            return false;
        }

        Bitmap? output = null;
        BitmapData? srcData = null;
        BitmapData? dstData = null;
        var succeeded = false;
        try
        {
            output = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            srcData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
            dstData = output.LockBits(new Rectangle(0, 0, output.Width, output.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            // Bottom-up bitmaps report a negative stride. Returning false sends them to the GDI+
            // path, and the finally block disposes the unused output.
            if (srcData.Stride <= 0 || dstData.Stride <= 0)
            {
                return false;
            }

            var bytesPerPixel = bitsPerPixel / 8;
            var srcBase = (byte*)srcData.Scan0;
            var dstBase = (byte*)dstData.Scan0;
            for (var y = 0; y < height; y++)
            {
                var row0 = srcBase + y * 2 * srcData.Stride;
                var row1 = row0 + srcData.Stride;
                var dstRow = dstBase + y * dstData.Stride;
                for (var x = 0; x < width; x++)
                {
                    var sx = x * 2 * bytesPerPixel;
                    var p00 = row0 + sx;
                    var p01 = p00 + bytesPerPixel;
                    var p10 = row1 + sx;
                    var p11 = p10 + bytesPerPixel;
                    var dst = dstRow + x * 3;
                    // The +2 rounds the four-sample mean to nearest: 10, 11, 12 and 13 give
                    // (46+2)/4 = 12. For 32-bit sources the fourth byte is never read, so alpha is
                    // dropped.
                    dst[0] = (byte)((p00[0] + p01[0] + p10[0] + p11[0] + 2) / 4);
                    dst[1] = (byte)((p00[1] + p01[1] + p10[1] + p11[1] + 2) / 4);
                    dst[2] = (byte)((p00[2] + p01[2] + p10[2] + p11[2] + 2) / 4);
                }
            }

            resized = output;
            succeeded = true;
            return true;
        }
        catch
        {
            resized = null!;
            return false;
        }
        finally
        {
            // Unlocks both bitmaps on every exit, and disposes the output on any path that did not
            // hand it to the caller.
            if (dstData is not null && output is not null)
            {
                output.UnlockBits(dstData);
            }
            if (srcData is not null)
            {
                source.UnlockBits(srcData);
            }
            if (!succeeded)
            {
                output?.Dispose();
            }
        }
    }

    /// <summary>
    /// Point-sampling counterpart to the half-average resize that accepts any target size, with the
    /// same format, stride and cleanup rules.
    /// </summary>
    private static unsafe bool TryFastResizeNearest(Bitmap source, int width, int height, out Bitmap resized)
    {
        resized = null!;
        if (width <= 0 || height <= 0 || source.Width <= 0 || source.Height <= 0)
        {
            return false;
        }

        var bitsPerPixel = Image.GetPixelFormatSize(source.PixelFormat);
        if (bitsPerPixel is not 24 and not 32)
        {
            return false;
        }

        Bitmap? output = null;
        BitmapData? srcData = null;
        BitmapData? dstData = null;
        var succeeded = false;
        try
        {
            output = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            srcData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
            dstData = output.LockBits(new Rectangle(0, 0, output.Width, output.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            if (srcData.Stride <= 0 || dstData.Stride <= 0)
            {
                return false;
            }

            var bytesPerPixel = bitsPerPixel / 8;
            var xMap = new int[width];
            for (var x = 0; x < width; x++)
            {
                // Column offsets are computed once per call. The long product avoids int overflow,
                // and Min clamps to the last column. Example: 1920 down to 1280 maps output
                // columns 1 and 2 to source columns 1 and 3.
                var srcX = Math.Min(source.Width - 1, (int)((long)x * source.Width / width));
                xMap[x] = srcX * bytesPerPixel;
            }

            var srcBase = (byte*)srcData.Scan0;
            var dstBase = (byte*)dstData.Scan0;
            for (var y = 0; y < height; y++)
            {
                var srcY = Math.Min(source.Height - 1, (int)((long)y * source.Height / height));
                var srcRow = srcBase + srcY * srcData.Stride;
                var dstRow = dstBase + y * dstData.Stride;
                for (var x = 0; x < width; x++)
                {
                    var src = srcRow + xMap[x];
                    var dst = dstRow + x * 3;
                    // Copies the first three bytes of each source pixel, dropping any alpha byte.
                    dst[0] = src[0];
                    dst[1] = src[1];
                    dst[2] = src[2];
                }
            }

            resized = output;
            succeeded = true;
            return true;
        }
        catch
        {
            resized = null!;
            return false;
        }
        finally
        {
            if (dstData is not null && output is not null)
            {
                output.UnlockBits(dstData);
            }
            if (srcData is not null)
            {
                source.UnlockBits(srcData);
            }
            if (!succeeded)
            {
                output?.Dispose();
            }
        }
    }
}
