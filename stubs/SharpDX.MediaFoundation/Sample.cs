// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// A media sample: buffers, a time and a duration in 100 ns ticks, and attributes. It holds its own
/// reference on each buffer, so the caller may dispose a buffer once it is added.
/// </summary>
public class Sample : MediaAttributes
{
    private readonly List<MediaBuffer> _buffers = [];

    public long SampleTime { get; set; }

    public long SampleDuration { get; set; }

    public void AddBuffer(MediaBuffer buffer)
    {
        _buffers.Add(buffer.AddReference());
    }

    /// <summary>
    /// The caller disposes the returned buffer; a single buffer is handed out itself, several are
    /// copied into one.
    /// </summary>
    public MediaBuffer ConvertToContiguousBuffer()
    {
        if (_buffers.Count == 1)
        {
            return _buffers[0].AddReference();
        }

        var bytes = _buffers.SelectMany(buffer => buffer.ToArray()).ToArray();
        var joined = new MediaBuffer(bytes.Length);
        joined.Write(bytes);
        return joined;
    }

    public override void Dispose()
    {
        foreach (var buffer in _buffers)
        {
            buffer.Dispose();
        }

        _buffers.Clear();
        base.Dispose();
    }
}
