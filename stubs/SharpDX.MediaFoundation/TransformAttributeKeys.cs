// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// Transform attributes.
/// </summary>
public static class TransformAttributeKeys
{
    public static readonly MediaAttributeKey<int> TransformAsyncUnlock = new("E5666D6B-3422-4EB6-A421-DA7DB1F8E207");

    public static readonly MediaAttributeKey<Guid> MftTransformClsidAttribute = new("6821C42B-65A4-4E82-99BC-9A88205ECD0C");
}
