namespace RenriLia;

/// <summary>
/// The user's settings, kept in state.json beside the logs folder.
/// </summary>
public sealed class AppState
{
    /// <summary>
    /// Null until the user or an installer has chosen; FoxDeskAutostart then asks the registry.
    /// </summary>
    public bool? AutostartEnabled { get; set; }

    public string? Language { get; set; }

    public bool KeepIdAndCode { get; set; }

    public string DeviceId { get; set; } = "";

    public string Code { get; set; } = "";

    /// <summary>
    /// Address of the update feed.
    /// </summary>
    public string ServerUrl { get; set; } = "";
}
