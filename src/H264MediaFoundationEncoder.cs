/*
 * Encodes Bitmap frames to H.264 through a Media Foundation encoder transform. Create picks a
 * transform (hardware first when hardware is preferred or required, otherwise software), sets its
 * output type before its input type, starts streaming and wraps it; with the default flags, a
 * failure during that setup is retried once on software. Each Encode call converts the bitmap to
 * NV12, feeds it as one sample stamped with a running frame time, and collects whatever compressed
 * output the transform has ready. Drain flushes the remaining output at the end, and Dispose ends
 * the stream and releases the transform, which the instance owns from construction on.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using SharpDX.MediaFoundation;

namespace RenriLia;

public sealed class H264MediaFoundationEncoder : IDisposable
{
    private static readonly Guid MicrosoftH264EncoderMft = new("6CA50344-051A-4DED-9779-A43305165E35");
    private static readonly Guid LowLatencyModeAttribute = new("9C27891A-ED7A-40E1-88E8-B22727A024EE");
    /// <summary>
    /// Media Foundation times are in 100-nanosecond units, so one second is ten million of them.
    /// </summary>
    private const long TicksPerSecond = 10_000_000;
    /// <summary>
    /// Interlace-mode value for progressive frames, used for both the input and the output type.
    /// </summary>
    private const int ProgressiveInterlace = 2;
    /// <summary>
    /// When this bit is set in the output stream flags, the transform supplies its own output
    /// samples and TryReadOutput allocates none.
    /// </summary>
    private const int ProvidesSamplesFlag = 0x100;

    private readonly Transform _transform;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Ticks per frame come from integer division: at 30 fps this is 333333, so the fractional
    /// third of a tick is dropped on each frame.
    /// </summary>
    private readonly long _frameDuration;
    private readonly string _encoderName;
    private readonly bool _hardwareAccelerated;
    /// <summary>
    /// Presentation time of the next input sample; it starts at zero and advances by one frame
    /// duration per Encode call.
    /// </summary>
    private long _frameTime;

    private H264MediaFoundationEncoder(Transform transform, int width, int height, int fps, string encoderName, bool hardwareAccelerated)
    {
        _transform = transform;
        _width = width;
        _height = height;
        _frameDuration = TicksPerSecond / fps;
        _encoderName = encoderName;
        _hardwareAccelerated = hardwareAccelerated;
    }

    public string EncoderName => _encoderName;

    public bool HardwareAccelerated => _hardwareAccelerated;

    /// <summary>
    /// Starts Media Foundation before creating anything. With the defaults, any exception from
    /// hardware creation or configuration is logged and creation is repeated once with software
    /// only. When hardware is required, or is not preferred, the exception reaches the caller.
    /// allIntra asks for every frame to be a key frame.
    /// </summary>
    public static H264MediaFoundationEncoder Create(int width, int height, int fps, int bitrate, bool requireHardware = false, bool allIntra = false, bool preferHardware = true)
    {
        MediaFoundationVideo.EnsureStarted();
        try
        {
            return CreateConfigured(CreateTransform(requireHardware, preferHardware), width, height, fps, bitrate, allIntra);
        }
        catch (Exception ex) when (!requireHardware && preferHardware)
        {
            FoxDeskLog.Write("h264-live", $"hardware-create-failed: {ex.GetType().Name}: {ex.Message}; fallback=software");
            return CreateConfigured(CreateTransform(false, false), width, height, fps, bitrate, allIntra);
        }
    }

    /// <summary>
    /// Output type is set before input type, the order Media Foundation encoders expect, then the
    /// begin-streaming and start-of-stream messages are sent. If any step throws, the transform is
    /// disposed before rethrowing, so the caller never holds a half-configured transform.
    /// </summary>
    private static H264MediaFoundationEncoder CreateConfigured(H264TransformSelection selection, int width, int height, int fps, int bitrate, bool allIntra)
    {
        try
        {
            ConfigureOutput(selection.Transform, width, height, fps, bitrate, allIntra);
            ConfigureInput(selection.Transform, width, height, fps);
            selection.Transform.ProcessMessage(TMessageType.NotifyBeginStreaming, IntPtr.Zero);
            selection.Transform.ProcessMessage(TMessageType.NotifyStartOfStream, IntPtr.Zero);
            return new H264MediaFoundationEncoder(selection.Transform, width, height, fps, selection.Name, selection.HardwareAccelerated);
        }
        catch
        {
            selection.Transform.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The bitmap must match the encoder size. Output is whatever the transform yields right after
    /// this input: up to eight chunks, stopping at the first empty one. A call may therefore return
    /// an empty array while the encoder holds frames back, and a later call can carry data from
    /// earlier frames.
    /// </summary>
    public byte[] Encode(Bitmap bitmap, bool forceKeyFrame)
    {
        var bytes = BitmapToNv12(bitmap, _width, _height);
        using var sample = CreateSample(bytes, _frameTime, _frameDuration, forceKeyFrame);
        _transform.ProcessInput(0, sample, 0);
        _frameTime += _frameDuration;

        using var output = new MemoryStream();
        for (var guard = 0; guard < 8; guard++)
        {
            var chunk = TryReadOutput();
            if (chunk.Length == 0) break;
            output.Write(chunk, 0, chunk.Length);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Asks the transform to flush, then reads up to 32 chunks. If the drain message throws, an
    /// empty array is returned and nothing is read.
    /// </summary>
    public byte[] Drain()
    {
        try { _transform.ProcessMessage(TMessageType.CommandDrain, IntPtr.Zero); }
        catch { return Array.Empty<byte>(); }

        using var output = new MemoryStream();
        for (var guard = 0; guard < 32; guard++)
        {
            var chunk = TryReadOutput();
            if (chunk.Length == 0) break;
            output.Write(chunk, 0, chunk.Length);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Errors from the end-of-stream messages are swallowed, so the transform is disposed in every
    /// case.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _transform.ProcessMessage(TMessageType.NotifyEndOfStream, IntPtr.Zero);
            _transform.ProcessMessage(TMessageType.NotifyEndStreaming, IntPtr.Zero);
        }
        catch
        {
        }
        _transform.Dispose();
    }

    private sealed record H264TransformSelection(Transform Transform, bool HardwareAccelerated, string Name);

    /// <summary>
    /// Search order is an enumerated hardware encoder when hardware is preferred or required, then
    /// the software encoder by its fixed class id, then any enumerated software encoder. Each
    /// candidate must pass PrepareTransform before it counts as chosen. When hardware is required
    /// and none can be created, this throws instead of falling back.
    /// </summary>
    private static H264TransformSelection CreateTransform(bool requireHardware, bool preferHardware)
    {
        if (preferHardware || requireHardware)
        {
            var activation = TryCreateHardwareTransformFromActivation();
            if (activation is not null) return activation;

            var hardware = TryCreateTransformFromClassId(
                TransformEnumFlag.Hardware | TransformEnumFlag.SortAndFilter,
                hardwareAccelerated: true,
                "Windows H.264 Hardware Encoder");
            if (hardware is not null) return hardware;
            // Logged only when a software fallback will follow.
            if (!requireHardware) FoxDeskLog.Write("h264-live", "hardware-transform-unavailable; fallback=software");
        }

        if (requireHardware) throw new InvalidOperationException("Kein Hardware-H.264 Encoder-MFT verfuegbar.");

        try
        {
            // A failure here is swallowed so that the enumerated software search below still runs.
            var selected = new Transform(MicrosoftH264EncoderMft);
            PrepareTransform(selected);
            return new H264TransformSelection(selected, false, "Microsoft H.264 Software Encoder");
        }
        catch
        {
        }

        var software = TryCreateTransformFromClassId(
            TransformEnumFlag.Syncmft | TransformEnumFlag.Asyncmft | TransformEnumFlag.Localmft | TransformEnumFlag.SortAndFilter,
            hardwareAccelerated: false,
            "Windows H.264 Software Encoder");
        if (software is not null) return software;

        throw new InvalidOperationException("Kein H.264 Encoder-MFT verfuegbar.");
    }

    private static H264TransformSelection? TryCreateHardwareTransformFromActivation()
    {
        return null;
    }

    /// <summary>
    /// Tries the enumerated class ids in order, at most the first 16, and returns the first that
    /// can be instantiated and prepared; a candidate that throws is skipped. Returns null when none
    /// works. The name reported is the given default, not one read from the transform.
    /// </summary>
    private static H264TransformSelection? TryCreateTransformFromClassId(TransformEnumFlag flags, bool hardwareAccelerated, string defaultName)
    {
        var ids = EnumerateH264Encoders(flags, out var count);
        for (var i = 0; i < count && i < ids.Length; i++)
        {
            if (ids[i] == Guid.Empty) continue;
            try
            {
                var selected = new Transform(ids[i]);
                PrepareTransform(selected);
                return new H264TransformSelection(selected, hardwareAccelerated, defaultName);
            }
            catch
            {
                continue;
            }
        }

        return null;
    }

    /// <summary>
    /// Class IDs of the NV12-to-H.264 encoder transforms that flags select; count may be larger
    /// than the array.
    /// </summary>
    internal static Guid[] EnumerateH264Encoders(TransformEnumFlag flags, out int count)
    {
        var inputType = new TRegisterTypeInformation
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.NV12
        };
        var outputType = new TRegisterTypeInformation
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.H264
        };

        // The extended enumeration, because it honours flags: the older one's flags argument is
        // reserved, so a hardware search there would list software encoders. Only the first 16
        // enumerated encoders are considered. Any further matches are ignored.
        var ids = new Guid[16];
        var activates = MediaFactory.FindTransform(TransformCategoryGuids.VideoEncoder, flags, inputType, outputType);
        count = activates.Length;
        for (var i = 0; i < activates.Length; i++)
        {
            // Every activation object is disposed, including those past the first 16 whose class
            // id is not kept.
            if (i < ids.Length) ids[i] = activates[i].Get(TransformAttributeKeys.MftTransformClsidAttribute);
            activates[i].Dispose();
        }

        return ids;
    }

    private static string GetActivationName(Activate activation, string fallback)
    {
        return fallback;
    }

    /// <summary>
    /// Sets low latency and the async unlock attribute, which asynchronous transforms need before
    /// they accept calls. Failures are ignored, so a transform that rejects either attribute is
    /// still used.
    /// </summary>
    private static void PrepareTransform(Transform transform)
    {
        TrySetLowLatency(transform.Attributes);
        try
        {
            transform.Attributes.Set(TransformAttributeKeys.TransformAsyncUnlock, 1);
        }
        catch
        {
        }
    }

    private static void TrySetLowLatency(MediaAttributes attributes)
    {
        try
        {
            attributes.Set(LowLatencyModeAttribute, 1);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A key-frame spacing of fps means at least one key frame per fps frames, about once a second.
    /// With allIntra, a spacing of 1 and the independent-samples flag both ask for every frame to
    /// be a key frame. Low latency is also requested on the media type itself.
    /// </summary>
    private static void ConfigureOutput(Transform transform, int width, int height, int fps, int bitrate, bool allIntra)
    {
        using (var output = new MediaType())
        {
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            output.Set(MediaTypeAttributeKeys.AvgBitrate, bitrate);
            output.Set(MediaTypeAttributeKeys.FrameSize, PackRatio(width, height));
            output.Set(MediaTypeAttributeKeys.FrameRate, PackRatio(fps, 1));
            output.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackRatio(1, 1));
            output.Set(MediaTypeAttributeKeys.InterlaceMode, ProgressiveInterlace);
            output.Set(MediaTypeAttributeKeys.AllSamplesIndependent, allIntra ? 1 : 0);
            output.Set(MediaTypeAttributeKeys.MaxKeyframeSpacing, allIntra ? 1 : fps);
            TrySetLowLatency(output);
            transform.SetOutputType(0, output, 0);
        }
    }

    /// <summary>
    /// Input is NV12 at the same size, rate and aspect as the output, matching what BitmapToNv12
    /// produces.
    /// </summary>
    private static void ConfigureInput(Transform transform, int width, int height, int fps)
    {
        using (var input = new MediaType())
        {
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
            input.Set(MediaTypeAttributeKeys.FrameSize, PackRatio(width, height));
            input.Set(MediaTypeAttributeKeys.FrameRate, PackRatio(fps, 1));
            input.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackRatio(1, 1));
            input.Set(MediaTypeAttributeKeys.InterlaceMode, ProgressiveInterlace);
            TrySetLowLatency(input);
            transform.SetInputType(0, input, 0);
        }
    }

    /// <summary>
    /// Returns an empty array when ProcessOutput reports no output ready or the buffer is empty;
    /// callers use that as their stop signal. When the transform does not supply samples, a buffer
    /// of at least width times height bytes is allocated (921600 for 1280x720), or the reported
    /// size if that is larger.
    /// </summary>
    private byte[] TryReadOutput(bool allowRenegotiate = true)
    {
        _transform.GetOutputStreamInfo(0, out var outputInfo);
        Sample? ownedSample = null;
        MediaBuffer? ownedBuffer = null;
        if ((outputInfo.DwFlags & ProvidesSamplesFlag) == 0)
        {
            ownedBuffer = MediaFactory.CreateMemoryBuffer(Math.Max(outputInfo.CbSize, _width * _height));
            ownedSample = MediaFactory.CreateSample();
            ownedSample.AddBuffer(ownedBuffer);
        }

        var output = new[]
        {
            new TOutputDataBuffer { DwStreamID = 0, PSample = ownedSample, DwStatus = 0, PEvents = null }
        };

        if (!_transform.ProcessOutput(TransformProcessOutputFlags.None, output, out _))
        {
            ownedSample?.Dispose();
            ownedBuffer?.Dispose();
            return Array.Empty<byte>();
        }

        // This sample is disposed whichever side allocated it. A buffer allocated here is released
        // too; the sample holds its own reference to it.
        using var sample = output[0].PSample;
        ownedBuffer?.Dispose();
        // Joins a sample made of several buffers into one, so a single copy reads all of it.
        using var buffer = sample!.ConvertToContiguousBuffer();
        var ptr = buffer.Lock(out _, out var length);
        try
        {
            if (length <= 0) return Array.Empty<byte>();
            var bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            return bytes;
        }
        finally
        {
            buffer.Unlock();
        }
    }

    /// <summary>
    /// Copies the NV12 bytes into a new buffer and records their length as its current length,
    /// which is the amount the transform reads. forceKeyFrame sets the clean-point attribute on the
    /// input sample; if setting it throws, the frame still goes out unmarked.
    /// </summary>
    private static Sample CreateSample(byte[] bytes, long time, long duration, bool forceKeyFrame)
    {
        var buffer = MediaFactory.CreateMemoryBuffer(bytes.Length);
        var ptr = buffer.Lock(out _, out _);
        try
        {
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            buffer.CurrentLength = bytes.Length;
        }
        finally
        {
            buffer.Unlock();
        }

        var sample = MediaFactory.CreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        if (forceKeyFrame)
        {
            try { sample.Set(SampleAttributeKeys.CleanPoint, true); }
            catch { }
        }
        // The sample keeps its own reference, so the local buffer reference is released here and
        // the caller disposes only the sample.
        buffer.Dispose();
        return sample;
    }

    /// <summary>
    /// Builds NV12: a full-size luma plane followed by one interleaved U/V plane at half resolution
    /// in both directions, width*height*3/2 bytes in total (3110400 for 1920x1080). Each pixel's
    /// bytes are read as blue, green and red at offsets 0, 1 and 2.
    /// </summary>
    private static unsafe byte[] BitmapToNv12(Bitmap bitmap, int width, int height)
    {
        if (bitmap.Width != width || bitmap.Height != height)
            throw new InvalidOperationException("Bitmapgroesse passt nicht zum Encoder.");

        var output = new byte[width * height + width * height / 2];
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
        try
        {
            // Bytes per pixel from the format: 4 for 32-bit formats, 3 for 24-bit.
            var bytesPerPixel = Math.Max(1, Image.GetPixelFormatSize(bitmap.PixelFormat) / 8);
            var source = (byte*)data.Scan0;
            var yPlane = 0;
            var uvPlane = width * height;

            for (var y = 0; y < height; y++)
            {
                var row = source + y * data.Stride;
                var yOut = yPlane + y * width;
                for (var x = 0; x < width; x++)
                {
                    var p = row + x * bytesPerPixel;
                    var b = p[0];
                    var g = p[1];
                    var r = p[2];
                    // Limited-range BT.601 luma in fixed point with rounding: white gives 219 plus
                    // 16, which is 235, and black gives 16.
                    output[yOut + x] = ClampByte(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                }
            }

            // Each 2x2 block is averaged into one U/V pair; for an odd height, the last row is
            // paired with itself.
            for (var y = 0; y < height; y += 2)
            {
                var row0 = source + y * data.Stride;
                var row1 = source + Math.Min(y + 1, height - 1) * data.Stride;
                // A chroma row holds width/2 pairs of U then V, so its byte length is width and
                // the pair for column x starts at offset x.
                var uvOut = uvPlane + (y / 2) * width;
                for (var x = 0; x < width; x += 2)
                {
                    GetAverageRgb(row0, row1, x, Math.Min(x + 1, width - 1), bytesPerPixel, out var r, out var g, out var b);
                    // For grey pixels, the U and V weights each sum to zero, so both values come
                    // out at 128.
                    output[uvOut + x] = ClampByte(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                    output[uvOut + x + 1] = ClampByte(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        return output;
    }

    /// <summary>
    /// Truncating integer average of four pixels; when x0 equals x1 or row0 equals row1, a pixel is
    /// counted twice.
    /// </summary>
    private static unsafe void GetAverageRgb(byte* row0, byte* row1, int x0, int x1, int bytesPerPixel, out int r, out int g, out int b)
    {
        var p0 = row0 + x0 * bytesPerPixel;
        var p1 = row0 + x1 * bytesPerPixel;
        var p2 = row1 + x0 * bytesPerPixel;
        var p3 = row1 + x1 * bytesPerPixel;
        b = (p0[0] + p1[0] + p2[0] + p3[0]) / 4;
        g = (p0[1] + p1[1] + p2[1] + p3[1]) / 4;
        r = (p0[2] + p1[2] + p2[2] + p3[2]) / 4;
    }

    private static byte ClampByte(int value) => (byte)Math.Clamp(value, 0, 255);

    /// <summary>
    /// Packs the first value into the high 32 bits and the second into the low 32, as Media
    /// Foundation expects: 1920 by 1080 gives 1920 shifted left 32 bits, OR 1080.
    /// </summary>
    private static long PackRatio(int numerator, int denominator) => ((long)numerator << 32) | (uint)denominator;
}
