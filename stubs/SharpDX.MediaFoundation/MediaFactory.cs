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

    private const TransformEnumFlag KindFlags = TransformEnumFlag.SyncMft | TransformEnumFlag.AsyncMft | TransformEnumFlag.HardwareMft;

    /// <summary>
    /// Writes the matching class IDs into classIds as far as it reaches and gives the number of
    /// matches in count. Without a kind flag only synchronous transforms are listed, as on
    /// Windows; attributes are not filtered on.
    /// </summary>
    public static void TEnum(Guid category, int flags, TRegisterTypeInformation inputType, TRegisterTypeInformation outputType, MediaAttributes? attributes, Guid[] classIds, out int count)
    {
        MediaManager.CheckStarted();
        var kinds = (TransformEnumFlag)flags & KindFlags;
        if (kinds == 0)
        {
            kinds = TransformEnumFlag.SyncMft;
        }

        count = 0;
        var matches = category == TransformCategoryGuids.VideoEncoder
            && (kinds & TransformEnumFlag.SyncMft) != 0
            && inputType.GuidMajorType == MediaTypeGuids.Video && inputType.GuidSubtype == VideoFormatGuids.NV12
            && outputType.GuidMajorType == MediaTypeGuids.Video && outputType.GuidSubtype == VideoFormatGuids.H264;
        if (matches)
        {
            if (classIds.Length > 0)
            {
                classIds[0] = SoftwareH264EncoderClassId;
            }

            count = 1;
        }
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
}
