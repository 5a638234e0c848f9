/*
 * Finds out whether an H.264 encoder is available through Media Foundation. Media Foundation is
 * started at most once, under a lock, before any encoder enumeration. Detection counts hardware
 * encoders first and searches software encoders only when no hardware one is found. Any exception
 * becomes an unavailable status carrying the exception type and message. The readiness and
 * description methods turn that status into the live-video decision and the text lines used in
 * support reports and live status.
 */
using SharpDX.MediaFoundation;

namespace RenriLia;

/// <summary>
/// Starts Media Foundation once and finds the H.264 encoder transforms, hardware first. Every
/// failure is reported as "not available" with its reason, so callers fall back to delta/JPEG
/// frames.
/// </summary>
public static class MediaFoundationVideo
{
    private const string HardwareEncoderName = "Windows H.264 Hardware Encoder";
    private const string SoftwareEncoderName = "Windows H.264 Software Encoder";
    private static readonly object StartLock = new();
    /// <summary>
    /// Read and set only under StartLock.
    /// </summary>
    private static bool _started;

    public static void EnsureStarted()
    {
        lock (StartLock)
        {
            if (_started)
            {
                return;
            }

            MediaManager.Startup();
            // Set only after Startup returns, so a failed start is retried on the next call.
            _started = true;
        }
    }

    public static MediaFoundationVideoStatus DetectH264Encoder()
    {
        try
        {
            // A hardware count above zero ends the search; an exception here returns unavailable
            // at once, without trying software.
            if (CountH264Encoders(TransformEnumFlag.Hardware | TransformEnumFlag.SortAndFilter) > 0)
            {
                return new MediaFoundationVideoStatus(true, true, HardwareEncoderName, "Hardware-Encoder gefunden.");
            }
        }
        catch (Exception ex)
        {
            return NotAvailable(ex);
        }

        return DetectSoftwareH264Encoder();
    }

    public static MediaFoundationVideoStatus DetectSoftwareH264Encoder()
    {
        try
        {
            // Searches synchronous, asynchronous and local transforms, without the hardware flag.
            return CountH264Encoders(TransformEnumFlag.Syncmft | TransformEnumFlag.Asyncmft | TransformEnumFlag.Localmft | TransformEnumFlag.SortAndFilter) > 0
                ? new MediaFoundationVideoStatus(true, false, SoftwareEncoderName, "Software-Encoder gefunden.")
                : new MediaFoundationVideoStatus(false, false, "", "Kein H.264 Encoder-MFT gefunden.");
        }
        catch (Exception ex)
        {
            return NotAvailable(ex);
        }
    }

    /// <summary>
    /// Live H.264 runs wherever an encoder exists, and asks for hardware where there is one.
    /// </summary>
    public static H264LiveReadiness GetH264LiveReadiness()
    {
        var status = DetectH264Encoder();
        if (!status.Available)
        {
            // The detection detail is passed on as the reason live H.264 is off.
            return new H264LiveReadiness(false, false, status.Detail);
        }

        return status.HardwareAccelerated
            ? new H264LiveReadiness(true, true, "Hardware-Encoder bereit.")
            : new H264LiveReadiness(true, false, "Software-Encoder bereit.");
    }

    public static string DescribeH264Status(MediaFoundationVideoStatus status)
    {
        if (!status.Available)
        {
            return "Video Encoder: Delta/JPEG Fallback - H.264 nicht verfügbar: " + status.Detail;
        }

        var kind = status.HardwareAccelerated ? "Hardware" : "Software";
        return $"Video Encoder: H.264 {kind} - {status.EncoderName} - {status.Detail}";
    }

    public static string DescribeH264LiveStatus(MediaFoundationVideoStatus status, H264LiveReadiness readiness)
    {
        // Falls back to the readiness detail when either the readiness is disabled or the encoder
        // status is unavailable.
        return readiness.Enabled && status.Available
            ? DescribeH264Status(status)
            : "Video Encoder: Delta/JPEG Fallback - " + readiness.Detail;
    }

    private static int CountH264Encoders(TransformEnumFlag flags)
    {
        // Enumeration needs Media Foundation running, so every count starts it first.
        EnsureStarted();
        H264MediaFoundationEncoder.EnumerateH264Encoders(flags, out var count);
        return count;
    }

    private static MediaFoundationVideoStatus NotAvailable(Exception ex)
    {
        return new MediaFoundationVideoStatus(false, false, "", $"{ex.GetType().Name}: {ex.Message}");
    }
}
