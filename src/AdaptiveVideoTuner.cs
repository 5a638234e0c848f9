/*
 * Converts per-frame send, acknowledgement and backlog reports into a single pressure level from 0
 * to 4, and turns that level into byte budgets, JPEG quality limits and capture delays for the
 * video sender. RecordFrameSent stores the latest packet's size and timings. RecordAck measures
 * the round trip from that send and either raises pressure or counts a stable ack. All state sits
 * behind one lock, so the property getters, Apply and the Record methods can be called from
 * different threads. Pressure moves one step at a time. Rises are rate-limited, while falls need a
 * run of stable acks.
 */
using System;

namespace RenriLia;

public sealed class AdaptiveVideoTuner
{
    /// <summary>
    /// Packet size above which a frame counts as heavy. RecordFrameSent and RecordAck both compare
    /// against it, and MotionJpegCapBytes returns it as its pressure-2 budget.
    /// </summary>
    private const int ComfortableRealtimePacketBytes = 520 * 1024;
    private readonly object _lock = new();
    /// <summary>
    /// Ranges from 0 to 4 and is changed only by IncreasePressure and DecreasePressure, one level
    /// per call.
    /// </summary>
    private int _pressure;
    /// <summary>
    /// Counts stable acks since the last pressure change or Reset. Acks in the middle band, which
    /// are neither congested nor stable, leave it untouched.
    /// </summary>
    private int _stableAckCount;
    /// <summary>
    /// UTC ticks of the latest RecordFrameSent. A value of 0 means nothing has been sent since
    /// Reset, so RecordAck has no start time and ignores the ack.
    /// </summary>
    private long _lastSentTicks;
    private int _lastAckMs;
    private int _lastSendMs;
    private int _lastTotalMs;
    private int _lastPacketBytes;
    /// <summary>
    /// Cooldown anchor shared by both directions, so a decrease also blocks increases for the next
    /// 900 ms.
    /// </summary>
    private DateTime _lastPressureChangedAt = DateTime.MinValue;

    /// <summary>
    /// Budget for a live JPEG frame, shrinking from 3200 KiB at level 0 to 720 KiB at level 4; the
    /// default arm also covers any value above 3.
    /// </summary>
    public int LiveJpegCapBytes
    {
        get
        {
            lock (_lock)
            {
                return _pressure switch
                {
                    0 => 3200 * 1024,
                    1 => 2400 * 1024,
                    2 => 1600 * 1024,
                    3 => 1000 * 1024,
                    _ => 720 * 1024
                };
            }
        }
    }

    public int MotionJpegCapBytes
    {
        get
        {
            lock (_lock)
            {
                return _pressure switch
                {
                    0 => 720 * 1024,
                    1 => 620 * 1024,
                    2 => ComfortableRealtimePacketBytes,
                    3 => 440 * 1024,
                    _ => 360 * 1024
                };
            }
        }
    }

    public int SharpRefreshCapBytes
    {
        get
        {
            lock (_lock)
            {
                return _pressure switch
                {
                    0 => 920 * 1024,
                    1 => 760 * 1024,
                    2 => 640 * 1024,
                    3 => 540 * 1024,
                    _ => 460 * 1024
                };
            }
        }
    }

    public string LabelSuffix
    {
        // For example, pressure 2 with a 140 ms ack yields "-net2-ack140ms".
        get { lock (_lock) return $"-net{_pressure}-ack{_lastAckMs}ms"; }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _pressure = 0;
            _stableAckCount = 0;
            _lastSentTicks = 0;
            _lastAckMs = 0;
            _lastSendMs = 0;
            _lastTotalMs = 0;
            _lastPacketBytes = 0;
            _lastPressureChangedAt = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Keeps the width, caps quality, and reshapes the delay by level. In low-latency mode the
    /// delay is clamped into a narrow window; otherwise it gets a floor from level 2 upward.
    /// Example at level 2: lowLatency with delay 5 gives Min(Max(5,10),12)=10, while without
    /// lowLatency delay 5 becomes 50.
    /// </summary>
    public CaptureProfile Apply(CaptureProfile profile, bool lowLatency)
    {
        lock (_lock)
        {
            var width = profile.MaxWidth;
            var quality = profile.Quality;
            var delay = profile.DelayMilliseconds;

            switch (_pressure)
            {
                case 0:
                    quality = lowLatency ? Math.Min(quality, 94) : Math.Min(quality, 98);
                    delay = lowLatency ? Math.Min(delay, 8) : delay;
                    break;
                case 1:
                    quality = lowLatency ? Math.Min(quality, 92) : Math.Min(quality, 97);
                    delay = lowLatency ? Math.Min(Math.Max(delay, 8), 10) : delay;
                    break;
                case 2:
                    quality = lowLatency ? Math.Min(quality, 90) : Math.Min(quality, 95);
                    delay = lowLatency ? Math.Min(Math.Max(delay, 10), 12) : Math.Max(delay, 50);
                    break;
                case 3:
                    quality = lowLatency ? Math.Min(quality, 88) : Math.Min(quality, 92);
                    delay = lowLatency ? Math.Min(Math.Max(delay, 12), 14) : Math.Max(delay, 70);
                    break;
                default:
                    quality = lowLatency ? Math.Min(quality, 86) : Math.Min(quality, 90);
                    delay = lowLatency ? Math.Min(Math.Max(delay, 14), 16) : Math.Max(delay, 90);
                    break;
            }

            return new CaptureProfile(width, quality, delay);
        }
    }

    /// <summary>
    /// Ignores the incoming delay and uses a fixed one: 6 ms hardware or 8 ms software below level
    /// 3, and 10 or 14 ms at level 3 and above.
    /// </summary>
    public CaptureProfile ApplyForH264(CaptureProfile profile, bool hardwareAccelerated)
    {
        lock (_lock)
        {
            var delay = hardwareAccelerated
                ? (_pressure >= 3 ? 10 : 6)
                : (_pressure >= 3 ? 14 : 8);
            return new CaptureProfile(profile.MaxWidth, profile.Quality, delay);
        }
    }

    public void RecordFrameSent(int packetBytes, int sendMs, int totalMs)
    {
        lock (_lock)
        {
            _lastSentTicks = DateTime.UtcNow.Ticks;
            _lastPacketBytes = packetBytes;
            _lastSendMs = sendMs;
            _lastTotalMs = totalMs;

            // Any one of these signals raises pressure at once, before an ack arrives: a packet
            // over 520 KiB, a send over 90 ms, or a total over 190 ms.
            if (packetBytes > ComfortableRealtimePacketBytes || sendMs > 90 || totalMs > 190)
            {
                IncreasePressure();
            }
        }
    }

    public void RecordBacklogSkip()
    {
        lock (_lock)
        {
            // Raising the stored total to at least 300 ms makes the next RecordAck also see
            // congestion (300 > 190), unless a RecordFrameSent overwrites it first.
            _lastTotalMs = Math.Max(_lastTotalMs, 300);
            IncreasePressure();
        }
    }

    public void RecordAck()
    {
        lock (_lock)
        {
            if (_lastSentTicks <= 0)
            {
                return;
            }

            // Latency is measured from the most recent send only, so if several frames are in
            // flight the ack is timed against the newest one. The result is clamped to 0..5000 ms.
            var elapsed = (DateTime.UtcNow - new DateTime(_lastSentTicks, DateTimeKind.Utc)).TotalMilliseconds;
            _lastAckMs = (int)Math.Clamp(elapsed, 0, 5000);

            // A heavy packet counts as congested at a lower ack threshold (over 100 ms) than a
            // normal one (over 180 ms).
            if (_lastAckMs > 180 || _lastSendMs > 80 || _lastTotalMs > 190 ||
                (_lastPacketBytes > ComfortableRealtimePacketBytes && _lastAckMs > 100))
            {
                IncreasePressure();
            }
            else if (_lastAckMs < 90 && _lastSendMs < 35 && _lastTotalMs < 120)
            {
                // A stable ack needs all three timings low at once. Eight of them step pressure
                // down one level, and the count then restarts from zero.
                _stableAckCount++;
                if (_stableAckCount >= 8)
                {
                    DecreasePressure();
                }
            }
        }
    }

    /// <summary>
    /// Refuses at the ceiling or within 900 ms of the last change, so a burst of bad reports climbs
    /// at most one level per 900 ms. A refused attempt leaves _stableAckCount as it is.
    /// </summary>
    private void IncreasePressure()
    {
        var now = DateTime.UtcNow;
        if (_pressure >= 4 || now - _lastPressureChangedAt < TimeSpan.FromMilliseconds(900))
        {
            return;
        }

        _pressure = Math.Min(4, _pressure + 1);
        _stableAckCount = 0;
        _lastPressureChangedAt = now;
        FoxDeskLog.Write("video-auto", $"pressure={_pressure}; ackMs={_lastAckMs}; sendMs={_lastSendMs}; totalMs={_lastTotalMs}; packetKB={_lastPacketBytes / 1024}");
    }

    /// <summary>
    /// Has no cooldown of its own; at level 0 it only clears the stable count, so another eight
    /// stable acks are needed before it is called again.
    /// </summary>
    private void DecreasePressure()
    {
        if (_pressure <= 0)
        {
            _stableAckCount = 0;
            return;
        }

        _pressure = Math.Max(0, _pressure - 1);
        _stableAckCount = 0;
        _lastPressureChangedAt = DateTime.UtcNow;
        FoxDeskLog.Write("video-auto", $"pressure={_pressure}; stable ackMs={_lastAckMs}; sendMs={_lastSendMs}; totalMs={_lastTotalMs}");
    }
}
