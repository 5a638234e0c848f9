/*
 * Drives AdaptiveVideoTuner through frame sends, backlog skips and acks, then reads its pressure
 * level from LabelSuffix, its JPEG byte caps, and the profiles that Apply and ApplyForH264 derive.
 * Pressure rises at most one step per 900 ms, so the first test sleeps past that gap and takes
 * about a second.
 */
using Xunit;

namespace RenriLia.Tests;

/// <summary>
/// Network pressure from send and ack timings, and what it does to caps and profiles.
/// </summary>
public sealed class AdaptiveVideoTunerTests
{
    /// <summary>
    /// At level 0, a low-latency Apply already turns this 98 into 94 and leaves the other two
    /// values unchanged.
    /// </summary>
    private static readonly CaptureProfile Profile = new(1920, 98L, 5);

    [Fact]
    public void HeavyFramesAndBacklogRaisePressureOncePer900Milliseconds()
    {
        var tuner = new AdaptiveVideoTuner();
        Assert.Equal((3200 * 1024, new CaptureProfile(1920, 94L, 5)), (tuner.LiveJpegCapBytes, tuner.Apply(Profile, lowLatency: true)));

        tuner.RecordFrameSent(600 * 1024, 10, 20);
        tuner.RecordFrameSent(600 * 1024, 10, 20);
        Assert.StartsWith("-net1-", tuner.LabelSuffix);
        Assert.Equal(2400 * 1024, tuner.LiveJpegCapBytes);

        // Two heavy sends inside one window raised the level only once; waiting past 900 ms lets
        // the backlog skip raise it to 2.
        Thread.Sleep(950);
        tuner.RecordBacklogSkip();
        Assert.StartsWith("-net2-", tuner.LabelSuffix);
        Assert.Equal((1600 * 1024, 520 * 1024, 640 * 1024), (tuner.LiveJpegCapBytes, tuner.MotionJpegCapBytes, tuner.SharpRefreshCapBytes));
        Assert.Equal(new CaptureProfile(1920, 90L, 10), tuner.Apply(Profile, lowLatency: true));
        Assert.Equal(new CaptureProfile(1920, 95L, 50), tuner.Apply(Profile, lowLatency: false));
        Assert.Equal(8, tuner.ApplyForH264(Profile, hardwareAccelerated: false).DelayMilliseconds);
    }

    [Fact]
    public void EightStableAcksLowerPressureAndAnAckBeforeAnySendIsIgnored()
    {
        var tuner = new AdaptiveVideoTuner();
        // An ack with no send before it changes nothing: the level stays 0 and the measured ack
        // time stays 0 ms.
        tuner.RecordAck();
        Assert.Equal("-net0-ack0ms", tuner.LabelSuffix);

        tuner.RecordFrameSent(1024, 200, 210);
        Assert.StartsWith("-net1-", tuner.LabelSuffix);
        // After one slow send raised the level, it drops back to 0 only at the eighth quick send
        // and ack, not before.
        for (var ack = 1; ack <= 8; ack++)
        {
            tuner.RecordFrameSent(1024, 1, 2);
            tuner.RecordAck();
            Assert.StartsWith(ack < 8 ? "-net1-" : "-net0-", tuner.LabelSuffix);
        }
    }
}
