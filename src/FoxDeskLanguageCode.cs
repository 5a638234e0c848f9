namespace RenriLia;

/// <summary>
/// The interface languages; German comes first as the default.
/// </summary>
public enum FoxDeskLanguageCode
{
    De,
    En
}
