// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// Transform enumeration and sample creation. The stand-in registers no hardware encoder and one
/// software H.264 encoder, the pass-through Transform.
/// </summary>
public static class MediaFactory
{
    internal static readonly Guid SoftwareH264EncoderClassId = new("6CA50344-051A-4DED-9779-A43305165E35");

    private const TransformEnumFlag KindFlags = TransformEnumFlag.Syncmft | TransformEnumFlag.Asyncmft | TransformEnumFlag.Hardware;

    /// <summary>
    /// The extended enumeration: one activation object for each matching transform, holding its
    /// class ID. Without a kind flag only synchronous transforms are listed, as on Windows; a
    /// missing type matches every type.
    /// </summary>
    public static Activate[] FindTransform(Guid category, TransformEnumFlag flags, TRegisterTypeInformation? inputType, TRegisterTypeInformation? outputType)
    {
        MediaManager.CheckStarted();
        var kinds = flags & KindFlags;
        if (kinds == 0)
        {
            kinds = TransformEnumFlag.Syncmft;
        }

        var matches = category == TransformCategoryGuids.VideoEncoder
            && (kinds & TransformEnumFlag.Syncmft) != 0
            && Matches(inputType, VideoFormatGuids.NV12)
            && Matches(outputType, VideoFormatGuids.H264);
        return matches ? [new Activate(SoftwareH264EncoderClassId)] : [];
    }

    public static MediaBuffer CreateMemoryBuffer(int maxLength)
    {
        MediaManager.CheckStarted();
        return new MediaBuffer(maxLength);
    }

    public static Sample CreateSample()
    {
        MediaManager.CheckStarted();
        return new Sample();
    }

    private static bool Matches(TRegisterTypeInformation? type, Guid videoSubtype)
    {
        return type is not { } wanted || (wanted.GuidMajorType == MediaTypeGuids.Video && wanted.GuidSubtype == videoSubtype);
    }
}
