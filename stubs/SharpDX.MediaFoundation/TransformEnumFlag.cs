// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// Which transforms an enumeration lists.
/// </summary>
[Flags]
public enum TransformEnumFlag
{
    SyncMft = 0x01,
    AsyncMft = 0x02,
    HardwareMft = 0x04,
    LocalmFT = 0x10,
    Sortandfilter = 0x40
}
