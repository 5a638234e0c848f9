using System.Reflection;

namespace RenriLia;

/// <summary>
/// The program's version as the build stamped it.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// The informational version, including build metadata such as "1.4.0+3f2a1c9".
    /// </summary>
    public static string DisplayVersion { get; } =
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(AppInfo).Assembly.GetName().Version?.ToString()
        ?? "unknown";

    /// <summary>
    /// The version without build metadata, e.g. "1.4.0".
    /// </summary>
    public static string ShortDisplayVersion { get; } = DisplayVersion.Split('+')[0];
}
