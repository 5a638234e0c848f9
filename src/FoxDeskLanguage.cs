/*
 * Holds the current UI language as process-wide static state and looks up German and English texts
 * by key in a fixed table. Set turns a loosely written language name into one of the two codes. T
 * returns the text for whichever language is current at the moment of the call, and Code gives the
 * current language as a lowercase tag. A string already fetched through T does not change when Set
 * is called later; callers must look it up again to get the other language.
 */
namespace RenriLia;

public static class FoxDeskLanguage
{
    /// <summary>
    /// Each key maps to a (German, English) pair. Lookup is ordinal, so keys are case-sensitive,
    /// and a key differing only in case is treated as missing. The pair for Language.Toggle is
    /// reversed relative to Language.Current: under German, Toggle yields EN while Current yields
    /// DE, and under English it's DE and EN.
    /// </summary>
    private static readonly Dictionary<string, (string De, string En)> Texts = new(StringComparer.Ordinal)
    {
        ["Language.Toggle"] = ("EN", "DE"),
        ["Language.Current"] = ("DE", "EN"),
        ["Language.SwitchTo"] = ("Auf Englisch umstellen", "Switch to German"),
        ["Main.Receive"] = ("Hilfe erhalten", "Get help"),
        ["Main.Support"] = ("Hilfe geben", "Give help"),
        ["Main.MyId"] = ("Meine ID", "My ID"),
        ["Main.CopyMyId"] = ("Meine ID kopieren", "Copy my ID"),
        ["Main.Pin"] = ("PIN", "PIN"),
        ["Main.Name"] = ("Dein Name", "Your name"),
        ["Main.Optional"] = ("optional", "optional"),
        ["Main.EnterId"] = ("ID eingeben", "Enter ID"),
        ["Main.EnterPin"] = ("PIN eingeben", "Enter PIN"),
        ["Main.Connect"] = ("Verbinden", "Connect"),
        ["Main.Disconnect"] = ("Trennen", "Disconnect"),
        ["Main.Ready"] = ("Bereit", "Ready"),
        ["Main.Connecting"] = ("Verbinde...", "Connecting..."),
        ["Main.Connected"] = ("Verbunden", "Connected"),
        ["Main.Disconnected"] = ("Nicht verbunden", "Not connected"),
        ["Main.NewPin"] = ("Neue PIN", "New PIN"),
        ["Main.IdPinKept"] = ("ID und PIN bleibt", "ID and PIN kept"),
        ["Main.KeepActive"] = ("ID und PIN behalten ist aktiv", "Keep ID and PIN is active"),
        ["Main.RefreshPin"] = ("PIN aktualisieren", "Refresh PIN"),
        ["Main.Copied"] = ("ID kopiert", "ID copied"),
        ["Tray.SupportReport"] = ("Support-Bericht senden", "Send support report"),
        ["Tray.Info"] = ("Info", "Info"),
        ["Tray.Exit"] = ("Beenden", "Exit"),
        ["Tray.KeepIdPin"] = ("ID + PIN behalten", "Keep ID + PIN"),
        ["Tray.CheckUpdates"] = ("Update prüfen", "Check for updates"),
        ["Tray.CheckingUpdate"] = ("Update prüft...", "Checking update..."),
        ["Tray.UpToDate"] = ("FoxDesk ist aktuell", "FoxDesk is up to date"),
        ["Tray.Autostart"] = ("Mit Windows starten", "Start with Windows"),
        ["Crash.ReportPrompt"] = ("Jetzt einen Support-Bericht erstellen?", "Create a support report now?"),
        ["Viewer.Title"] = ("FoxDesk Verbindung", "FoxDesk Connection"),
        ["Viewer.Fullscreen"] = ("Vollbild", "Fullscreen"),
        ["Viewer.Window"] = ("Fenster", "Window"),
        ["Viewer.Fit"] = ("Anpassen", "Fit"),
        ["Viewer.Readable"] = ("Lesbar", "Readable"),
        ["Viewer.Actions"] = ("Aktionen", "Actions"),
        ["Viewer.Monitors"] = ("Bildschirm", "Screen"),
        ["Viewer.SavePhoto"] = ("Foto speichern", "Save photo"),
        ["Viewer.WaitingImage"] = ("Warte auf Bild...", "Waiting for image..."),
        ["Viewer.WaitingImageTitle"] = ("Warte auf Bild", "Waiting for image"),
        ["Viewer.StreamStarting"] = ("Stream startet.", "Stream is starting."),
        ["Viewer.Syncing"] = ("Synchronisiere...", "Synchronizing..."),
        ["Viewer.SyncingTitle"] = ("Synchronisiere", "Synchronizing"),
        ["Viewer.ImageRebuilding"] = ("Bild wird neu aufgebaut.", "Image is being rebuilt."),
        ["Viewer.WaitingSession"] = ("Warte auf Sitzung", "Waiting for session"),
        ["Viewer.Connected"] = ("Verbunden", "Connected"),
        ["Viewer.NotConnected"] = ("Nicht verbunden", "Not connected"),
        ["Viewer.ShowFullscreen"] = ("Vollbild anzeigen", "Show fullscreen"),
        ["Viewer.FitTooltip"] = ("Ganzer Zielbildschirm im Fenster", "Fit remote screen to window"),
        ["Viewer.ReadableTooltip"] = ("Größer anzeigen, mit Mausrad gedrückt verschieben", "Show larger, hold middle mouse button to pan"),
        ["Viewer.ActualTooltip"] = ("Pixelgenau anzeigen", "Show at actual size"),
        ["Viewer.StatsTooltip"] = ("Klicken für Diagnosewerte", "Click for diagnostics")
    };

    /// <summary>
    /// Defaults to German until Set is called, and can change only through Set.
    /// </summary>
    public static FoxDeskLanguageCode Current { get; private set; } = FoxDeskLanguageCode.De;

    public static void Set(string? value)
    {
        Current = Normalize(value);
    }

    public static FoxDeskLanguageCode Normalize(string? value)
    {
        // Only the whole strings en or english, in any case, select English. Null, empty, de or
        // any other value gives German. For example, EN gives En, but en-US gives De because the
        // whole string is compared, not a prefix.
        return string.Equals(value, "en", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "english", StringComparison.OrdinalIgnoreCase)
            ? FoxDeskLanguageCode.En
            : FoxDeskLanguageCode.De;
    }

    /// <summary>
    /// Derived from Current on each read, so it always agrees with the language T uses.
    /// </summary>
    public static string Code => Current == FoxDeskLanguageCode.En ? "en" : "de";

    public static string T(string key)
    {
        // A missing key returns the key itself, so an unknown key such as Main.Foo appears as-is
        // in the UI instead of causing an exception.
        if (!Texts.TryGetValue(key, out var text))
        {
            return key;
        }

        // Only the two enum values exist, so anything other than En takes the German text.
        return Current == FoxDeskLanguageCode.En ? text.En : text.De;
    }
}
