/*
 * Turns launching at sign-in on or off by writing or deleting a value under the Windows Run key,
 * in the machine or the current-user hive, and mirrors the choice into the app state store. When
 * reading, the stored preference wins; only when it is null or can't be read does IsEnabled check
 * the registry. SetEnabled saves the preference first and then writes the registry. It prefers the
 * machine hive when a machine value already exists or the executable lies under Program Files, and
 * it removes the user value once the machine write succeeds. Registry and store errors are caught
 * and logged rather than thrown.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace RenriLia;

internal static class FoxDeskAutostart
{
    private const string RunValueName = "FoxDesk";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled()
    {
        // A stored false wins even if a Run value still exists. Null, whether from the store or
        // from a failed read, defers to the registry.
        bool? stored = ReadStoredPreference();
        return stored ?? IsRegistryEnabled();
    }

    public static bool IsMachineEnabled()
    {
        // Checks only whether the machine hive holds a matching value, ignoring the stored
        // preference.
        return IsEnabledForRoot(Registry.LocalMachine, "machine");
    }

    public static bool IsExplicitlyDisabled()
    {
        bool? stored = ReadStoredPreference();
        // Null compares unequal to false, so a missing or unreadable preference counts as not
        // disabled.
        return stored == false;
    }

    public static void EnableForCurrentUser()
    {
        // Unlike SetEnabled, these two methods write only the user hive and leave the stored
        // preference and the machine hive untouched.
        SetUserEnabled(true);
    }

    public static void DisableForCurrentUser()
    {
        SetUserEnabled(false);
    }

    public static void ApplyStoredPreferenceOrDefault(bool defaultEnabled)
    {
        // A stored choice overrides defaultEnabled. Either way, SetEnabled saves the value again
        // and rewrites the registry.
        SetEnabled(ReadStoredPreference() ?? defaultEnabled);
    }

    public static void EnableForInstalledScope()
    {
        SetEnabled(true);
    }

    public static void DisableForInstalledScope()
    {
        SetEnabled(false);
    }

    public static void SetEnabled(bool enabled)
    {
        SaveStoredPreference(enabled);
        if (!enabled)
        {
            // Disabling clears both hives. A failed machine delete, for example without elevation,
            // is only logged, and the user value is still removed.
            TrySetMachineEnabled(false);
            SetUserEnabled(false);
            return;
        }

        // Machine scope is tried only when a machine value already exists or the executable is
        // under a Program Files folder. Otherwise, just the user hive is written.
        if (IsMachineEnabled() || IsRunningFromMachineInstall())
        {
            if (TrySetMachineEnabled(true))
            {
                // After a successful machine write, the user value is deleted so that the two Run
                // entries don't both start the app.
                TrySetEnabledForRoot(Registry.CurrentUser, "user", false);
                return;
            }

            FoxDeskLog.Write("autostart", "machine scope unavailable; falling back to current user");
        }

        SetUserEnabled(true);
    }

    private static bool IsRegistryEnabled()
    {
        // A matching value in either hive counts; the user hive is checked first.
        return IsEnabledForRoot(Registry.CurrentUser, "user") || IsEnabledForRoot(Registry.LocalMachine, "machine");
    }

    private static bool? ReadStoredPreference()
    {
        try
        {
            return AppStateStore.Load().AutostartEnabled;
        }
        catch (Exception ex)
        {
            FoxDeskLog.Write("autostart", $"stored preference read failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private static void SaveStoredPreference(bool enabled)
    {
        try
        {
            AppState state = AppStateStore.Load();
            state.AutostartEnabled = enabled;
            AppStateStore.Save(state);
            FoxDeskLog.Write("autostart", $"preference saved: {enabled}");
        }
        catch (Exception ex)
        {
            FoxDeskLog.Write("autostart", $"stored preference save failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static bool IsEnabledForRoot(RegistryKey root, string scope)
    {
        try
        {
            using RegistryKey? key = root.OpenSubKey(RunKeyPath, false);
            string value = key?.GetValue(RunValueName)?.ToString() ?? "";
            // A value counts as enabled only if it contains the expected executable file name,
            // ignoring case. Any other content under this value name reads as off.
            return !string.IsNullOrWhiteSpace(value) && value.Contains("FoxDesk.exe", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            FoxDeskLog.Write("autostart", $"read {scope} failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private static void SetUserEnabled(bool enabled)
    {
        if (!TrySetEnabledForRoot(Registry.CurrentUser, "user", enabled))
        {
            FoxDeskLog.Write("autostart", enabled ? "user enable failed" : "user disable failed");
        }
    }

    private static bool TrySetMachineEnabled(bool enabled)
    {
        return TrySetEnabledForRoot(Registry.LocalMachine, "machine", enabled);
    }

    private static bool TrySetEnabledForRoot(RegistryKey root, string scope, bool enabled)
    {
        try
        {
            using RegistryKey? key = root.CreateSubKey(RunKeyPath, true);
            // CreateSubKey opens the Run key for writing, creating it if needed. A null result is
            // treated as a failed write.
            if (key is null)
            {
                FoxDeskLog.Write("autostart", $"{scope} run key missing");
                return false;
            }

            if (!enabled)
            {
                // Passing false makes deleting an absent value a successful no-op, so disabling
                // twice still returns true.
                key.DeleteValue(RunValueName, false);
                FoxDeskLog.Write("autostart", $"{scope} disabled");
                return true;
            }

            string executablePath = ResolveExecutablePath();
            // Enabling needs an executable file that exists on disk. Otherwise the write is
            // skipped and reported as a failure, which sends SetEnabled to its user-hive fallback.
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                FoxDeskLog.Write("autostart", $"{scope} enable skipped: executable path missing");
                return false;
            }

            // The path is quoted so that spaces survive. For example, C:\Program Files\App\App.exe
            // becomes "C:\Program Files\App\App.exe" --tray --autostart.
            string command = $"\"{executablePath}\" --tray --autostart";
            key.SetValue(RunValueName, command, RegistryValueKind.String);
            FoxDeskLog.Write("autostart", $"{scope} enabled: {command}");
            return true;
        }
        catch (Exception ex)
        {
            FoxDeskLog.Write("autostart", $"write {scope} failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private static bool IsRunningFromMachineInstall()
    {
        string executablePath = ResolveExecutablePath();
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        return StartsWithPath(executablePath, programFiles) || StartsWithPath(executablePath, programFilesX86);
    }

    private static bool StartsWithPath(string path, string prefix)
    {
        // The prefix is made to end in exactly one separator, so C:\Program Files matches
        // C:\Program Files\App\a.exe but not C:\Program Files Extra\a.exe. An empty folder path
        // matches nothing.
        return !string.IsNullOrWhiteSpace(prefix)
            && path.StartsWith($"{prefix.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveExecutablePath()
    {
        // Environment.ProcessPath is preferred, with the process main module as a fallback. Any
        // failure there yields an empty string, which callers treat as an unknown path.
        if (!string.IsNullOrWhiteSpace(Environment.ProcessPath))
        {
            return Environment.ProcessPath;
        }

        try
        {
            using Process process = Process.GetCurrentProcess();
            return process.MainModule?.FileName ?? "";
        }
        catch
        {
            return "";
        }
    }
}
