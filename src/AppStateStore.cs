using System.IO;
using System.Text.Json;

namespace RenriLia;

/// <summary>
/// Reads and writes the AppState file. Load throws when the file exists but can't be read, so
/// callers can tell a broken file from a first start.
/// </summary>
public static class AppStateStore
{
    private static readonly string StatePath = Path.Combine(SharedFoxDeskPaths.RootDir, "state.json");

    public static AppState Load()
    {
        if (!File.Exists(StatePath))
        {
            return new AppState();
        }

        return JsonSerializer.Deserialize<AppState>(File.ReadAllText(StatePath), FoxDeskJson.Options) ?? new AppState();
    }

    public static void Save(AppState state)
    {
        Directory.CreateDirectory(SharedFoxDeskPaths.RootDir);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, FoxDeskJson.Options));
    }
}
