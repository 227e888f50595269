using System.IO;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// Wiring for the app: the asset root, settings, local files, the timing-fix store, the shared
/// repository, and the hymnal the app is showing.
/// </summary>
public static class AppServices
{
    private static HymnRepository? _repository;
    /// <summary>
    /// A non-empty OTROS_HIMNARIOS_ASSETS overrides the bundled Assets folder; an empty value is
    /// treated as unset.
    /// </summary>
    public static string AssetsRoot { get; } =
        Environment.GetEnvironmentVariable("OTROS_HIMNARIOS_ASSETS")
            is { Length: > 0 } assets
            ? assets
            : Path.Combine(AppContext.BaseDirectory, "Assets");

    public static AppSettings Settings => AppSettings.Instance;
    public static LocalFiles Files { get; } = new(AppSettings.Instance);
    public static TimingFixStore TimingFixes { get; } =
        TimingFixStore.InFolder(AppSettings.DefaultDataDir);

    /// <summary>
    /// Built on first use; ReloadRepository replaces it when the hymnal changes.
    /// </summary>
    public static HymnRepository Repository =>
        _repository ??= new HymnRepository(AssetsRoot, Settings.Hymnal, TimingFixes);

    /// <summary>The hymnal the app is showing right now.</summary>
    public static Hymnal Hymnal => Settings.Hymnal;

    public static IReadOnlyList<Hymnal> Switcher => Hymnals.Switcher(Settings.AntiguoLanguage);

    public static event Action? HymnalChanged;

    /// <summary>Keeps UI strings in the hymnal's language.</summary>
    public static void ApplyLanguage() => Strings.Language = Settings.Hymnal.Language;

    public static void ReloadRepository() =>
        _repository = new HymnRepository(AssetsRoot, Settings.Hymnal, TimingFixes);

    /// <returns>True if the hymnal actually changed.</returns>
    public static bool SwitchHymnal(Hymnal hymnal)
    {
        // Returns early only when both the saved setting and the loaded repository already match,
        // so a stale repository still gets reloaded.
        if (hymnal.Id == Settings.HymnalId && _repository?.Hymnal.Id == hymnal.Id) return false;
        Settings.HymnalId = hymnal.Id;
        ReloadRepository();
        ApplyLanguage();
        ThemeManager.ApplyHymnal(hymnal);
        HymnalChanged?.Invoke();
        return true;
    }

    /// <summary>Bundled backgrounds plus extras from the local folder whose file is still on disk.</summary>
    public static List<string> ViewerBackgroundPool()
    {
        // Bundled pictures come first in repository order, then local extras sorted by path; an
        // error reading the folder leaves only the bundled ones.
        var pool = new List<string>(Repository.BundledBackgrounds().Where(File.Exists));
        try
        {
            var folder = Files.ViewerBackgroundsFolder;
            if (Directory.Exists(folder))
                pool.AddRange(Directory.EnumerateFiles(folder).Where(IsPicture).OrderBy(f => f));
        }
        catch { }
        return pool;
    }

    public static bool IsPicture(string path)
    {
        // Lower-cased so ".JPG" and ".jpg" match alike.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".webp";
    }
}
