/*
 * Wraps a Media Foundation H.264 encoder for live frames and decides when it may be used.
 * Readiness is probed at construction and again at most every 700 ms through IsAvailable. Encode
 * trims frames to even sizes, recreates the native encoder on a size change or hardware switch,
 * picks key frames and wraps the output in sequenced packets. A hardware start that falls back to
 * software blocks the hardware preference for three minutes. Any exception during encoding
 * disables the instance for good, and ShouldSendFallbackFrame then reports true.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Lanveto.Core.Realtime;

namespace RenriLia;

public sealed class H264LiveStreamEncoder
{
    private const bool AllowSoftwareEncoderForLive = true;
    private static readonly CaptureProfile HardwareVideoProfile = new(2560, 98L, 6);
    private static readonly CaptureProfile SoftwareVideoProfile = new(1920, 96L, 8);
    private static readonly TimeSpan ReadinessRetryInterval = TimeSpan.FromMilliseconds(700);
    private static readonly TimeSpan HardwareRetryInterval = TimeSpan.FromMinutes(3);
    private const int KeyFrameInterval = 30;
    private static readonly TimeSpan KeyFrameMaxAge = TimeSpan.FromSeconds(2);
    private H264MediaFoundationEncoder? _encoder;
    private bool _enabled;
    private bool _requireHardware;
    private bool _preferHardware;
    private DateTime _nextReadinessCheckAt = DateTime.MinValue;
    private DateTime _suppressHardwareUntil = DateTime.MinValue;
    private int _width;
    private int _height;
    private int _frameIndex;
    private DateTime _lastOutputAt = DateTime.MinValue;
    private DateTime _lastKeyFrameAt = DateTime.MinValue;
    private long _sequence;
    private bool _failed;
    private bool _forceNextKeyFrame;

    /// <summary>
    /// With a live encoder the profile follows its actual hardware flag; before one exists it
    /// follows the current hardware preference.
    /// </summary>
    public CaptureProfile CurrentProfile => _encoder is not null
        ? (_encoder.HardwareAccelerated ? HardwareVideoProfile : SoftwareVideoProfile)
        : CanPreferHardwareNow() ? HardwareVideoProfile : SoftwareVideoProfile;
    public bool HardwareAccelerated => _encoder?.HardwareAccelerated ?? false;
    public string EncoderName => _encoder?.EncoderName ?? "Windows H.264";
    /// <summary>
    /// Reading this property can run a readiness probe and write logs, and it can dispose a
    /// software encoder when hardware becomes preferable.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            RefreshReadinessIfNeeded();
            return _enabled && !_failed;
        }
    }

    /// <summary>
    /// True after a failure or when no packet was produced within the last 700 ms; this includes
    /// the time before the first packet, since the MinValue start makes the gap huge.
    /// </summary>
    public bool ShouldSendFallbackFrame => _failed || DateTime.Now - _lastOutputAt > TimeSpan.FromMilliseconds(700);

    public string DiagnosticLabel { get; private set; } = "Video Encoder: prüft...";

    public H264LiveStreamEncoder()
    {
        RefreshReadiness(force: true);
        FoxDeskLog.Write("video-encoder", DiagnosticLabel);
        if (!_enabled)
        {
            FoxDeskLog.Write("h264-live", "waiting/disabled: " + DiagnosticLabel);
        }
    }

    public void ForceKeyFrame() => _forceNextKeyFrame = true;

    public H264VideoPacket? Encode(Bitmap bitmap)
    {
        if (!IsAvailable) return null;
        try
        {
            // Clearing the low bit rounds odd sizes down, so 1921x1081 becomes 1920x1080; a
            // 1-pixel dimension becomes 0 and the frame is skipped.
            var width = bitmap.Width & ~1;
            var height = bitmap.Height & ~1;
            if (width <= 0 || height <= 0) return null;

            // Only trimmed frames are copied, as 24bpp RGB, and the copy is disposed when the call
            // ends; even-sized bitmaps go to the encoder unchanged.
            using var normalized = width != bitmap.Width || height != bitmap.Height
                ? bitmap.Clone(new Rectangle(0, 0, width, height), PixelFormat.Format24bppRgb)
                : null;
            var source = normalized ?? bitmap;

            // This also runs after RefreshReadiness disposed a software encoder and zeroed the
            // size; a new encoder always starts with a forced key frame.
            if (_encoder is null || _width != source.Width || _height != source.Height)
            {
                _encoder?.Dispose();
                var preferHardware = CanPreferHardwareNow();
                _encoder = H264MediaFoundationEncoder.Create(
                    source.Width,
                    source.Height,
                    KeyFrameInterval,
                    BitrateFor(source.Width, source.Height),
                    requireHardware: false,
                    preferHardware: preferHardware);
                _width = source.Width;
                _height = source.Height;
                _frameIndex = 0;
                _forceNextKeyFrame = true;
                _lastKeyFrameAt = DateTime.MinValue;
                // Asking for hardware but getting software suppresses the hardware preference for
                // three minutes, so readiness probes don't tear this encoder down again straight
                // away.
                if (preferHardware && !_encoder.HardwareAccelerated)
                {
                    SuppressHardwareRetry("Hardware-Encoder konnte live nicht gestartet werden; stabiler Software-Modus aktiv.");
                }
                DiagnosticLabel = MediaFoundationVideo.DescribeH264Status(new MediaFoundationVideoStatus(true, _encoder.HardwareAccelerated, _encoder.EncoderName, "Live-Encoder gestartet."));
                FoxDeskLog.Write("h264-live", $"encoder-started width={_width} height={_height}; encoder=\"{_encoder.EncoderName}\"; hardware={_encoder.HardwareAccelerated}");
                FoxDeskLog.Write("video-encoder", DiagnosticLabel);
            }
            // A key frame is sent when forced, on the first frame, on every 30th frame, or when 2
            // seconds have passed since the last one went out; the MinValue start makes the age
            // rule fire at once.
            var isKeyFrame = _forceNextKeyFrame || _frameIndex == 0 || _frameIndex % KeyFrameInterval == 0 || DateTime.UtcNow - _lastKeyFrameAt >= KeyFrameMaxAge;
            _forceNextKeyFrame = false;
            var payload = _encoder.Encode(source, isKeyFrame);
            // The index advances even when the encoder returns nothing, and an empty result leaves
            // the last key-frame time unchanged, so a key frame that produced no output does not
            // count toward the 2-second age rule.
            _frameIndex++;
            if (payload.Length == 0) return null;
            _lastOutputAt = DateTime.Now;
            if (isKeyFrame) _lastKeyFrameAt = DateTime.UtcNow;
            // Sequence numbers start at 1 and rise by one per emitted packet; the tick is
            // Environment.TickCount64 in milliseconds.
            return new H264VideoPacket(source.Width, source.Height, payload, Interlocked.Increment(ref _sequence), Environment.TickCount64, isKeyFrame);
        }
        catch (Exception ex)
        {
            // Nothing in this class clears the failure flag, so IsAvailable stays false and
            // readiness is no longer probed.
            _failed = true;
            _encoder?.Dispose();
            _encoder = null;
            DiagnosticLabel = "Video Encoder: Delta/JPEG Fallback - H.264 Live-Encoder Fehler: " + ex.GetType().Name;
            FoxDeskLog.Write("h264-live", "encoder-disabled: " + ex.GetType().Name + ": " + ex.Message);
            FoxDeskLog.Write("video-encoder", DiagnosticLabel);
            return null;
        }
    }

    private static int BitrateFor(int width, int height)
    {
        // Ten times the pixel count, clamped to 8 to 45 million. For example, 1920x1080 gives
        // 20,736,000, 2560x1440 gives 36,864,000, and 640x480's 3,072,000 is raised to 8,000,000.
        return Math.Clamp(Math.Max(1, width * height) * 10, 8_000_000, 45_000_000);
    }

    private void RefreshReadinessIfNeeded()
    {
        if (_failed || DateTime.Now < _nextReadinessCheckAt) return;
        RefreshReadiness(force: false);
    }

    private void RefreshReadiness(bool force)
    {
        // The next probe time is set first, so even a probe that throws waits a full interval
        // before it is attempted again.
        _nextReadinessCheckAt = DateTime.Now + ReadinessRetryInterval;
        var status = MediaFoundationVideo.DetectH264Encoder();
        var readiness = MediaFoundationVideo.GetH264LiveReadiness();
        var wasEnabled = _enabled;
        _requireHardware = readiness.RequireHardware;
        // Hardware is preferred only when a hardware encoder is detected, readiness is enabled and
        // demands hardware, and no suppression is running.
        _preferHardware = status.HardwareAccelerated && readiness.Enabled && readiness.RequireHardware && DateTime.Now >= _suppressHardwareUntil;
        // Enabling needs an available encoder and enabled readiness; hardware matters only when
        // readiness requires it.
        _enabled = status.Available && readiness.Enabled && (!readiness.RequireHardware || status.HardwareAccelerated);
        DiagnosticLabel = _encoder is null ? MediaFoundationVideo.DescribeH264LiveStatus(status, readiness) : MediaFoundationVideo.DescribeH264Status(new MediaFoundationVideoStatus(true, _encoder.HardwareAccelerated, _encoder.EncoderName, "Live-Encoder aktiv."));
        // When live encoding is disabled and the readiness detail mentions "Selbsttest", an
        // available software encoder enables it without any hardware requirement.
        if (!_enabled && readiness.Detail.Contains("Selbsttest", StringComparison.OrdinalIgnoreCase))
        {
            var software = MediaFoundationVideo.DetectSoftwareH264Encoder();
            if (software.Available)
            {
                _requireHardware = false;
                _preferHardware = false;
                _enabled = true;
                DiagnosticLabel = "Video Encoder: H.264 Software-Sofortstart - Selbsttest läuft parallel";
            }
        }
        // Transitions to ready are logged to both channels; forced probes and ongoing not-ready
        // states go only to the live channel.
        if (_enabled && !wasEnabled)
        {
            FoxDeskLog.Write("h264-live", "ready: " + DiagnosticLabel);
            FoxDeskLog.Write("video-encoder", DiagnosticLabel);
        }
        else if (force || !_enabled)
        {
            FoxDeskLog.Write("h264-live", (_enabled ? "ready: " : "not-ready: ") + DiagnosticLabel);
        }

        // A running software encoder is dropped once hardware is preferable again; the zeroed size
        // makes the next Encode build a new one with the hardware preference.
        if (CanPreferHardwareNow() && _encoder?.HardwareAccelerated == false)
        {
            FoxDeskLog.Write("h264-live", "switching software encoder to hardware preference");
            _encoder.Dispose();
            _encoder = null;
            _width = 0;
            _height = 0;
            _forceNextKeyFrame = true;
        }
    }

    private bool CanPreferHardwareNow() => _preferHardware && DateTime.Now >= _suppressHardwareUntil;

    private void SuppressHardwareRetry(string reason)
    {
        _preferHardware = false;
        _suppressHardwareUntil = DateTime.Now + HardwareRetryInterval;
        FoxDeskLog.Write("h264-live", $"hardware-fallback: {reason}; retryAt={_suppressHardwareUntil:HH:mm:ss}");
    }
}
