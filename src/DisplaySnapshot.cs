namespace RenriLia;

/// <summary>
/// The monitor list together with the key of the display that is in use.
/// </summary>
public sealed record DisplaySnapshot(string SelectedKey, IReadOnlyList<DisplayInfo> Displays);
