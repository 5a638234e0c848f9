// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// A major type and subtype to match in an enumeration.
/// </summary>
public struct TRegisterTypeInformation
{
    public Guid GuidMajorType;

    public Guid GuidSubtype;
}
