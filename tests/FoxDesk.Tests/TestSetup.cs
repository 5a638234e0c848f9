using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenriLia.Tests;

/// <summary>
/// Points the user's data folder at a fresh temporary folder before any FoxDesk code reads it, so
/// logs, crash files and state stay out of the home folder.
/// </summary>
internal static class TestSetup
{
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "foxdesk-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }
}
