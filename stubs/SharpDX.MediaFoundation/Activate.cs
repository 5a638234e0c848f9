// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// An activation object for a transform, as the extended enumeration hands it out: its attributes
/// name the transform's class ID.
/// </summary>
public class Activate : MediaAttributes
{
    internal Activate(Guid classId)
    {
        Set(TransformAttributeKeys.MftTransformClsidAttribute, classId);
    }
}
