// Stand-in for the SharpDX.MediaFoundation package (Windows Media Foundation), which is not served
// here: only the members that FoxDesk calls, written from those calls.

namespace SharpDX.MediaFoundation;

/// <summary>
/// Media type attributes; sizes and rates pack two numbers into the high and low 32 bits.
/// </summary>
public static class MediaTypeAttributeKeys
{
    public static readonly MediaAttributeKey<Guid> MajorType = new("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");

    public static readonly MediaAttributeKey<Guid> Subtype = new("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");

    public static readonly MediaAttributeKey<int> AvgBitrate = new("20332624-FB0D-4D9E-BD0D-CBF6786C102E");

    public static readonly MediaAttributeKey<long> FrameSize = new("1652C33D-D6B2-4012-B834-72030849A37D");

    public static readonly MediaAttributeKey<long> FrameRate = new("C459A2E8-3D2C-4E44-B132-FEE5156C7BB0");

    public static readonly MediaAttributeKey<long> PixelAspectRatio = new("C6376A1E-8D0A-4027-BE45-6D9A0AD39BB6");

    public static readonly MediaAttributeKey<int> InterlaceMode = new("E2724BB8-E676-4806-B4B2-A8D6EFB44CCD");

    public static readonly MediaAttributeKey<int> AllSamplesIndependent = new("C9173739-5E56-461C-B713-46FB995CB95F");

    public static readonly MediaAttributeKey<int> MaxKeyframeSpacing = new("C16EB52B-73A1-476F-8D62-839D6A020652");
}
