// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

using System.Runtime.InteropServices;

namespace SharpDX.MediaFoundation;

/// <summary>
/// The stand-in H.264 encoder transform. It has no codec: each NV12 input sample comes out
/// unchanged as one output sample, with its time, duration and key-frame request. It keeps the
/// rules FoxDesk relies on: the output type before the input type, matching frame sizes, and
/// output samples allocated by the caller.
/// </summary>
public class Transform : IDisposable
{
    private readonly Queue<PendingFrame> _pending = new();
    private long _frameSize;
    private int _frameBytes;
    private bool _inputTypeSet;
    private bool _disposed;

    public Transform(Guid classId)
    {
        MediaManager.CheckStarted();
        if (classId != MediaFactory.SoftwareH264EncoderClassId)
        {
            throw new COMException("Class not registered.", unchecked((int)0x80040154));
        }
    }

    public MediaAttributes Attributes { get; } = new();

    public void SetOutputType(int streamId, MediaType type, int flags)
    {
        CheckUsable(streamId);
        if (type.Get(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.H264)
        {
            throw InvalidMediaType();
        }

        _frameSize = type.Get(MediaTypeAttributeKeys.FrameSize);
        _inputTypeSet = false;
    }

    public void SetInputType(int streamId, MediaType type, int flags)
    {
        CheckUsable(streamId);
        if (_frameSize == 0)
        {
            throw new COMException("The output type is not set.", unchecked((int)0xC00D6D60));
        }

        if (type.Get(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12 || type.Get(MediaTypeAttributeKeys.FrameSize) != _frameSize)
        {
            throw InvalidMediaType();
        }

        // NV12: a full Y plane and a half-size interleaved UV plane.
        var width = (int)(_frameSize >> 32);
        var height = (int)(uint)_frameSize;
        _frameBytes = width * height * 3 / 2;
        _inputTypeSet = true;
    }

    public void ProcessMessage(TMessageType message, IntPtr parameter)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Frames pass straight through, so a drain has nothing held back to flush.
        if (message == TMessageType.NotifyEndStreaming)
        {
            _pending.Clear();
        }
    }

    public void ProcessInput(int streamId, Sample sample, int flags)
    {
        CheckUsable(streamId);
        if (!_inputTypeSet)
        {
            throw new COMException("The input type is not set.", unchecked((int)0xC00D6D60));
        }

        using var buffer = sample.ConvertToContiguousBuffer();
        var bytes = buffer.ToArray();
        if (bytes.Length != _frameBytes)
        {
            throw new COMException($"Expected {_frameBytes} NV12 bytes, got {bytes.Length}.", unchecked((int)0x80070057));
        }

        _pending.Enqueue(new PendingFrame(bytes, sample.SampleTime, sample.SampleDuration, sample.TryGet(SampleAttributeKeys.CleanPoint, out var cleanPoint) && cleanPoint));
    }

    public void GetOutputStreamInfo(int streamId, out TOutputStreamInformation info)
    {
        CheckUsable(streamId);
        // Flag 0x100 (transform provides samples) stays clear: the caller allocates them.
        info = new TOutputStreamInformation { DwFlags = 0, CbSize = _frameBytes, CbAlignment = 0 };
    }

    /// <summary>
    /// Returns false when no frame is waiting, which Media Foundation reports as "needs more
    /// input".
    /// </summary>
    public bool ProcessOutput(TransformProcessOutputFlags flags, TOutputDataBuffer[] outputSamples, out TransformProcessOutputStatus status)
    {
        CheckUsable(0);
        status = TransformProcessOutputStatus.None;
        if (_pending.Count == 0)
        {
            return false;
        }

        var sample = outputSamples[0].PSample ?? throw new COMException("The caller must supply the output sample.", unchecked((int)0x80004003));
        using (var buffer = sample.ConvertToContiguousBuffer())
        {
            buffer.Write(_pending.Peek().Bytes);
        }

        var frame = _pending.Dequeue();
        sample.SampleTime = frame.Time;
        sample.SampleDuration = frame.Duration;
        sample.Set(SampleAttributeKeys.CleanPoint, frame.KeyFrame);
        return true;
    }

    public void Dispose()
    {
        _pending.Clear();
        _disposed = true;
    }

    private void CheckUsable(int streamId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (streamId != 0)
        {
            throw new COMException("Invalid stream number.", unchecked((int)0xC00D36B3));
        }
    }

    private static COMException InvalidMediaType() => new("Media type not supported.", unchecked((int)0xC00D36B4));

    private sealed record PendingFrame(byte[] Bytes, long Time, long Duration, bool KeyFrame);
}
