/*
 * Runs the program as a tray application. Main first lets Velopack handle installer and updater
 * hook arguments, sets the crash-run marks around the WPF run, and marks a clean exit in its
 * finally block. OnStartup loads the saved state and sets the language. Unless the user chose to
 * keep them, it makes a new 9-digit ID and 6-digit code, puts up the tray icon, may show the info
 * window, and offers a crash report. The tray menu calls back into App, and each setting change is
 * written through UpdateState while _state keeps the in-memory copy the menu reads.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows;
using Velopack;
using Forms = System.Windows.Forms;
using WpfMedia = System.Windows.Media;

namespace RenriLia;

/// <summary>
/// Starts FoxDesk as a tray program: crash-run markers, language, device ID and PIN, the tray icon
/// with its menu, and the crash-report prompt. `--tray` starts without the info window.
/// </summary>
public sealed class App : Application
{
    private static readonly WpfMedia.Color AccentColor = WpfMedia.Color.FromRgb(233, 82, 42);
    /// <summary>
    /// Taken when App is constructed and passed into every support report snapshot.
    /// </summary>
    private readonly DateTimeOffset _startedAt = DateTimeOffset.Now;
    private readonly bool _trayOnly;
    /// <summary>
    /// Replaced by the loaded state in OnStartup; if loading throws, this default stays, and its
    /// empty ID and code force new ones.
    /// </summary>
    private AppState _state = new();
    private Forms.NotifyIcon? _notifyIcon;
    /// <summary>
    /// Only the most recent menu; ShowMenu closes the previous one before opening another.
    /// </summary>
    private TrayMenuWindow? _menu;
    /// <summary>
    /// Remembered here so a menu opened while an update check is running shows the update action
    /// disabled.
    /// </summary>
    private bool _updateEnabled = true;

    private App(bool trayOnly)
    {
        _trayOnly = trayOnly;
        // Closing the info window or a dialog does not end the process; only the menu's Shutdown
        // callback does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Handled is left false, so WPF still treats the exception as unhandled after it is
        // recorded.
        DispatcherUnhandledException += (_, args) => FoxDeskCrashStore.Write("dispatcher", args.Exception);
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // Installer and updater start the exe with hook arguments; Run handles them and exits.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => FoxDeskAutostart.ApplyStoredPreferenceOrDefault(true))
            .OnAfterUpdateFastCallback(_ => FoxDeskAutostart.ApplyStoredPreferenceOrDefault(true))
            .OnBeforeUninstallFastCallback(_ => FoxDeskAutostart.DisableForInstalledScope())
            .Run();
        FoxDeskTaskbarIcon.InitializeProcessIdentity();
        // A run that never reaches the finally block below keeps this started mark without a
        // clean-exit mark.
        FoxDeskCrashStore.MarkStarted();
        // Covers exceptions thrown on threads other than the UI dispatcher.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => FoxDeskCrashStore.Write("unhandled", (Exception)args.ExceptionObject);
        try
        {
            // The flag is matched without case, so "--TRAY" also starts without the info window.
            new App(args.Contains("--tray", StringComparer.OrdinalIgnoreCase)).Run();
        }
        finally
        {
            FoxDeskCrashStore.MarkCleanExit();
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            _state = AppStateStore.Load();
        }
        catch (Exception ex)
        {
            // The default state is kept, so the empty ID and code below are regenerated.
            FoxDeskLog.Write("state", $"Zustand nicht lesbar: {ex.GetType().Name}: {ex.Message}");
        }

        FoxDeskLanguage.Set(_state.Language);
        // Example: KeepIdAndCode is true but the saved DeviceId is blank, so both values are still
        // renewed.
        if (!_state.KeepIdAndCode || string.IsNullOrWhiteSpace(_state.DeviceId) || string.IsNullOrWhiteSpace(_state.Code))
        {
            var deviceId = NewDigits(9);
            var code = NewDigits(6);
            // UpdateState changes its own freshly loaded copy, so the same values are also set on
            // _state for the windows and menu.
            UpdateState(state => (state.DeviceId, state.Code) = (deviceId, code));
            (_state.DeviceId, _state.Code) = (deviceId, code);
        }

        _notifyIcon = new Forms.NotifyIcon { Icon = FoxDeskTaskbarIcon.LoadDrawingIcon(16, 16), Text = "FoxDesk", Visible = true };
        // Every mouse button opens the menu.
        _notifyIcon.MouseClick += (_, _) => ShowMenu();
        if (!_trayOnly)
        {
            WithHeadIcon(new FoxDeskInfoWindow(_state.DeviceId, _state.Code)).Show();
        }

        if (FoxDeskCrashStore.ShouldPromptCrashReport())
        {
            var description = FoxDeskCrashStore.BuildPendingCrashDescription();
            var answer = MessageBox.Show(description + Environment.NewLine + Environment.NewLine + FoxDeskLanguage.T("Crash.ReportPrompt"), "FoxDesk", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Marked after the answer either way, whether or not the user asked for a report.
            FoxDeskCrashStore.MarkPrompted();
            if (answer == MessageBoxResult.Yes)
            {
                // The crash description becomes the report's problem text.
                CreateSupportReport(description);
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing removes the icon from the tray when the application exits.
        _notifyIcon?.Dispose();
        base.OnExit(e);
    }

    private void ShowMenu()
    {
        // Keeps at most one menu open at a time.
        _menu?.CloseMenu();
        _menu = WithHeadIcon(new TrayMenuWindow(
            FoxDeskAutostart.IsEnabled(),
            _state.KeepIdAndCode,
            _updateEnabled,
            _state.DeviceId,
            _state.Code,
            AppInfo.ShortDisplayVersion,
            () => _ = CheckForUpdatesAsync(),
            () => CreateSupportReport(""),
            ToggleAutostart,
            ToggleKeepIdAndCode,
            Shutdown));
        _menu.ShowNearCursor();
    }

    private async Task CheckForUpdatesAsync()
    {
        // Disables the update action for the whole check; the finally block turns it back on.
        SetUpdateEnabled(false);
        try
        {
            // The feed address comes from the saved state.
            var manager = new UpdateManager(_state.ServerUrl);
            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                WithHeadIcon(new TrayStatusToastWindow(FoxDeskLanguage.T("Tray.UpToDate"), AccentColor)).ShowAboveTaskbar(TimeSpan.FromSeconds(3));
            }
            else if (WithHeadIcon(new UpdatePromptWindow(update.TargetFullRelease.Version.ToString())).ShowDialog() == true)
            {
                await manager.DownloadUpdatesAsync(update);
                // If the user declines the prompt, nothing is downloaded.
                manager.ApplyUpdatesAndRestart(update);
            }
        }
        catch (Exception ex)
        {
            FoxDeskLog.Write("update", $"Update fehlgeschlagen: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            SetUpdateEnabled(true);
        }
    }

    private void SetUpdateEnabled(bool enabled)
    {
        _updateEnabled = enabled;
        _menu?.SetUpdateEnabled(enabled);
    }

    private void CreateSupportReport(string problemDescription)
    {
        try
        {
            // The tray process has no screen session, so its session fields are sent empty or
            // null; only the H.264 encoder status is detected now.
            var path = SupportLogPackage.Create(new SupportLogRuntimeSnapshot(
                _state.ServerUrl,
                _state.DeviceId,
                problemDescription,
                [],
                "",
                "",
                "",
                _startedAt,
                null,
                null,
                MediaFoundationVideo.DescribeH264Status(MediaFoundationVideo.DetectH264Encoder()),
                new CaptureStatsSnapshot()));
            // Reached only after the zip exists; on any failure the error is logged and nothing is
            // marked.
            FoxDeskCrashStore.MarkReportSent();
            FoxDeskLog.Write("support-report", "Bericht erstellt: " + path);
            // Opens Explorer with the new zip selected.
            Process.Start("explorer.exe", $"/select,\"{path}\"");
        }
        catch (Exception ex)
        {
            FoxDeskLog.Write("support-report", $"Bericht fehlgeschlagen: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void ToggleAutostart()
    {
        FoxDeskAutostart.SetEnabled(!FoxDeskAutostart.IsEnabled());
        // Asks again after setting, so the menu shows the resulting state rather than the
        // requested one.
        _menu?.SetAutostartEnabled(FoxDeskAutostart.IsEnabled());
    }

    private void ToggleKeepIdAndCode()
    {
        _state.KeepIdAndCode = !_state.KeepIdAndCode;
        // Copied into a local so the lambda saves the value just chosen.
        var keep = _state.KeepIdAndCode;
        UpdateState(state => state.KeepIdAndCode = keep);
        _menu?.SetKeepIdAndCodeEnabled(keep);
    }

    /// <summary>
    /// Reads the file again before saving, because FoxDeskAutostart writes its choice into the same
    /// state.
    /// </summary>
    private static void UpdateState(Action<AppState> change)
    {
        try
        {
            // If the file can't be read, Load throws, the change is never saved, and the broken
            // file stays as it is.
            var state = AppStateStore.Load();
            change(state);
            AppStateStore.Save(state);
        }
        catch (Exception ex)
        {
            FoxDeskLog.Write("state", $"Zustand nicht gespeichert: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static T WithHeadIcon<T>(T window) where T : Window
    {
        // Returns the same window so construction, icon and Show can be chained.
        FoxDeskTaskbarIcon.ApplyHeadIcon(window);
        return window;
    }

    private static string NewDigits(int count)
    {
        // Each digit is a cryptographic random value from 0 to 9, and leading zeros remain, so a
        // count of 6 can give "048213".
        return string.Concat(Enumerable.Range(0, count).Select(_ => RandomNumberGenerator.GetInt32(10)));
    }
}
