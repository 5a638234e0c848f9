/*
 * Covers persistence of the app state and the autostart and language helpers that depend on it.
 * Every test reads and writes the same state.json, so each one saves the state it needs first.
 * Tests run one at a time, so these writes don't collide. Language is global too, so its test
 * restores it afterwards.
 */
using Xunit;

namespace RenriLia.Tests;

/// <summary>
/// The stored settings: app state, the autostart choice and the interface language.
/// </summary>
public sealed class SettingsTests
{
    private static readonly string StatePath = Path.Combine(SharedFoxDeskPaths.RootDir, "state.json");

    [Fact]
    public void AppStateIsSavedAndLoadedBack()
    {
        AppStateStore.Save(new AppState { KeepIdAndCode = true, DeviceId = "123456789", Code = "424242", Language = "en", ServerUrl = "https://updates.invalid/foxdesk" });

        var loaded = AppStateStore.Load();

        // AutostartEnabled stays null when Save was given no value, which is distinct from an
        // explicit false.
        Assert.Equal((true, "123456789", "424242", "en", "https://updates.invalid/foxdesk", (bool?)null), (loaded.KeepIdAndCode, loaded.DeviceId, loaded.Code, loaded.Language, loaded.ServerUrl, loaded.AutostartEnabled));
    }

    [Fact]
    public void AnUnreadableStateFileThrowsFromLoadButNotFromAutostart()
    {
        // Malformed JSON, so Load must fail to parse it.
        File.WriteAllText(StatePath, "{ kaputt");

        Assert.ThrowsAny<System.Text.Json.JsonException>(() => AppStateStore.Load());
        // The autostart checks read the same file but absorb the parse error and report false.
        Assert.False(FoxDeskAutostart.IsExplicitlyDisabled());
        Assert.False(FoxDeskAutostart.IsEnabled());
        // Removed so later tests don't load the broken file.
        File.Delete(StatePath);
    }

    [Fact]
    public void AnExplicitAutostartOptOutWinsOverTheDefault()
    {
        AppStateStore.Save(new AppState { AutostartEnabled = false });
        FoxDeskAutostart.ApplyStoredPreferenceOrDefault(true);
        Assert.True(FoxDeskAutostart.IsExplicitlyDisabled());
        Assert.False(FoxDeskAutostart.IsEnabled());

        // A fresh AppState stores no autostart choice, so the default of true gets applied and
        // written back.
        AppStateStore.Save(new AppState());
        FoxDeskAutostart.ApplyStoredPreferenceOrDefault(true);
        Assert.True(AppStateStore.Load().AutostartEnabled);
        Assert.True(FoxDeskAutostart.IsEnabled());
    }

    [Fact]
    public void OnlyEnOrEnglishGiveEnglishAndUnknownKeysShowThemselves()
    {
        try
        {
            // Matching is case-insensitive.
            FoxDeskLanguage.Set("EN");
            Assert.Equal(("Exit", "en"), (FoxDeskLanguage.T("Tray.Exit"), FoxDeskLanguage.Code));
            FoxDeskLanguage.Set("english");
            Assert.Equal(FoxDeskLanguageCode.En, FoxDeskLanguage.Current);
            // Any unrecognised code, such as "fr", falls back to German.
            FoxDeskLanguage.Set("fr");
            Assert.Equal(("Beenden", "de"), (FoxDeskLanguage.T("Tray.Exit"), FoxDeskLanguage.Code));
            // An unknown key comes back as the key itself.
            Assert.Equal("Tray.Missing", FoxDeskLanguage.T("Tray.Missing"));
        }
        finally
        {
            // Resets the shared language so the choice made here doesn't leak into other tests.
            FoxDeskLanguage.Set(null);
        }
    }
}
