// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// Sample attributes.
/// </summary>
public static class SampleAttributeKeys
{
    /// <summary>
    /// On input, asks for a key frame; on output, marks one.
    /// </summary>
    public static readonly MediaAttributeKey<bool> CleanPoint = new("9CDF01D8-A0F0-43BA-B077-EAA06CBD728A");
}
