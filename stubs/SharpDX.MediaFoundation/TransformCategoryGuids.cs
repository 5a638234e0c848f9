// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// Transform categories for enumeration.
/// </summary>
public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("F79EAC7D-E545-4387-BDEE-D647D7BDE42A");
}
