using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>Throwaway folders and settings, so no test reads or writes the user's own.</summary>
internal static class Temp
{
    /// <summary>A new empty folder.</summary>
    public static string Dir() => Directory.CreateTempSubdirectory("otros-tests-").FullName;

    /// <summary>Fresh settings in a new folder that also holds every download, on a computer in this locale.</summary>
    public static AppSettings Settings(string locale = "es")
    {
        string dir = Dir();
        var settings = AppSettings.Load(Path.Combine(dir, "settings.json"), locale);
        foreach (var type in new[] { "Cantado", "Instrumental", "AlternateImgs", "NotesImgs" })
            settings.SetStorageRoot(type, dir);
        return settings;
    }
}
