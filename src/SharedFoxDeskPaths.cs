using System.IO;

namespace RenriLia;

/// <summary>
/// FoxDesk's folder under the user's local application data, with the logs folder inside it.
/// </summary>
public static class SharedFoxDeskPaths
{
    public static readonly string RootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FoxDesk");

    public static readonly string LogsDir = Path.Combine(RootDir, "logs");

    public static void EnsureLogsDirectory()
    {
        Directory.CreateDirectory(LogsDir);
    }
}
