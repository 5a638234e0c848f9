namespace RenriLia;

/// <summary>
/// One selectable display in screen coordinates; IsAll marks the box around every monitor.
/// </summary>
public sealed record DisplayInfo(string Key, string Label, int Left, int Top, int Width, int Height, bool IsPrimary, bool IsAll)
{
    public System.Drawing.Rectangle Bounds => new(Left, Top, Width, Height);
}
