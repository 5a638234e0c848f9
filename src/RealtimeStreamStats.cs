/*
 * Accumulates per-frame byte counts and stage timings for one log area, and writes a summary line
 * at most once per three-second window. The summary holds frame rate, average and peak packet
 * size, and the worst total, capture, resize, encode and send times. After each write every
 * counter resets, so each line describes only the window since the previous one. The first window
 * starts at construction, and no lock guards the counters.
 */
using System;

namespace RenriLia;

public sealed class RealtimeStreamStats
{
    private readonly string _area;
    private int _frames;
    private long _bytes;
    private int _maxPacketBytes;
    private int _maxTotalMs;
    private int _maxCaptureMs;
    private int _maxResizeMs;
    private int _maxEncodeMs;
    private int _maxSendMs;
    private DateTime _lastLogAt = DateTime.Now;

    public RealtimeStreamStats(string area = "video-send")
    {
        _area = area;
    }

    /// <summary>
    /// Stage timings default to 0, so callers that omit them contribute nothing to those peaks.
    /// </summary>
    public void Record(string profile, int packetBytes, int totalMs, int width, int height, int captureMs = 0, int resizeMs = 0, int encodeMs = 0, int sendMs = 0)
    {
        _frames++;
        _bytes += packetBytes;
        _maxPacketBytes = Math.Max(_maxPacketBytes, packetBytes);
        _maxTotalMs = Math.Max(_maxTotalMs, totalMs);
        _maxCaptureMs = Math.Max(_maxCaptureMs, captureMs);
        _maxResizeMs = Math.Max(_maxResizeMs, resizeMs);
        _maxEncodeMs = Math.Max(_maxEncodeMs, encodeMs);
        _maxSendMs = Math.Max(_maxSendMs, sendMs);

        var now = DateTime.Now;
        // The 0.1 s floor keeps the divisor positive even if the local clock steps backward.
        // Example: 90 frames over 3.0 s log fps=30.0.
        var seconds = Math.Max(0.1, (now - _lastLogAt).TotalSeconds);
        if (seconds < 3)
        {
            return;
        }

        // avgKB divides total bytes by the frame count in integer arithmetic before converting to
        // KiB, so the fraction of a byte per frame is dropped.
        FoxDeskLog.Write(_area,
            $"profile={profile}; size={width}x{height}; fps={_frames / seconds:0.0}; avgKB={(_bytes / Math.Max(1, _frames) / 1024.0):0}; maxKB={(_maxPacketBytes / 1024.0):0}; maxMs total/cap/resize/encode/send={_maxTotalMs}/{_maxCaptureMs}/{_maxResizeMs}/{_maxEncodeMs}/{_maxSendMs}");

        _lastLogAt = now;
        _frames = 0;
        _bytes = 0;
        _maxPacketBytes = 0;
        _maxTotalMs = 0;
        _maxCaptureMs = 0;
        _maxResizeMs = 0;
        _maxEncodeMs = 0;
        _maxSendMs = 0;
    }
}
