// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// Which transforms an enumeration lists.
/// </summary>
[Flags]
public enum TransformEnumFlag
{
    Syncmft = 0x01,
    Asyncmft = 0x02,
    Hardware = 0x04,
    Localmft = 0x10,
    SortAndFilter = 0x40
}
