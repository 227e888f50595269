namespace OtrosHimnarios.Core;

/// Local file management: folder layout and download completeness checks.
/// Content folders are derived from the active Hymnal so every hymn type
/// keeps separate content.
public sealed class LocalFiles
{
    public const string DownloadDir = "assets";
    public const string AudioExtension = ".mp3";

    private readonly AppSettings _settings;

    public Hymnal Hymnal => _settings.Hymnal;

    public LocalFiles(AppSettings settings) => _settings = settings;

    /// "<root>/assets/<HymnalId><type>"
    public string TypeFolder(string type) =>
        Path.Combine(_settings.GetStorageRoot(type), DownloadDir, Hymnal.Id + type);

    public string AudioPath(Himno him, string audioType) =>
        Path.Combine(TypeFolder(audioType), $"{him.MediaName}{AudioExtension}");

    public string StreamQuality(string audioType) => Donor.StreamAudioQuality(audioType, _settings.IsDonor);

    /// Local audio file path if it exists, otherwise null.
    public string? StoredAudioPath(Himno him, string audioType)
    {
        var path = AudioPath(him, audioType);
        return CheckFile(path) ? path : null;
    }

    private static bool CheckFile(string path)
    {
        // The temp file is only removed when the final file is missing, so an existing download is
        // never touched.
        if (File.Exists(path)) return true;

        // A ".temp" file means an interrupted download; clean it up.
        try
        {
            var temp = path + ".temp";
            if (File.Exists(temp)) File.Delete(temp);
        }
        catch (Exception)
        {
            // Temp cleanup is best-effort.
        }

        return false;
    }

    /// .../<root>/assets/<HymnalId><type>/<hymnNumber>/
    public string ImageFolder(Himno him, string type) => Path.Combine(TypeFolder(type), him.FullNumero);

    /// Screen-viewer background images live in a dedicated folder under the
    /// configured storage root.
    public string ViewerBackgroundsFolder =>
        Path.Combine(_settings.GetStorageRoot("Cantado"), DownloadDir, "FondosVisor");

    /// Screen-viewer background images use one shared folder, whatever the type.
    public string BackgroundsFolder(string fondoType) => ViewerBackgroundsFolder;

    public List<string> ImagePaths(Himno him, string type)
    {
        var folder = ImageFolder(him, type);
        var names = ImageNames(Hymnal, him, type);
        var paths = new List<string>();
        foreach (var name in names)
        {
            var p = Path.Combine(folder, name + ".jpg");
            // One missing image makes the whole set count as absent, and nothing partial is
            // returned.
            if (!CheckFile(p)) return new List<string>(); // partial
            paths.Add(p);
        }

        return paths;
    }

    /// Image file names (without extension) that should exist for a type.
    public static List<string> ImageNames(Hymnal hymnal, Himno him, string type)
    {
        var names = new List<string>();
        switch (type)
        {
            case "AlternateImgs":
                for (var i = 1; i <= him.Slides; i++)
                    names.Add(i.ToString("00"));
                break;
            case "NotesImgs":
                names.AddRange(him.NotesPages.Select(p => hymnal.NotesPagePrefix + p));
                break;
        }

        return names;
    }

    public bool IsDownloaded(Himno him, string type)
    {
        switch (type)
        {
            case "Cantado":
            case "Instrumental":
                return StoredAudioPath(him, type) != null;
            case "AlternateImgs":
            case "NotesImgs":
                var names = ImageNames(Hymnal, him, type);
                // Needs at least one expected name, so a hymn without slides or notes pages is
                // never downloaded.
                return names.Count > 0 && ImagePaths(him, type).Count == names.Count;
            default:
                return false;
        }
    }

    public void Delete(Himno him, string type)
    {
        try
        {
            switch (type)
            {
                case "Cantado":
                case "Instrumental":
                    var audio = AudioPath(him, type);
                    if (File.Exists(audio)) File.Delete(audio);
                    break;
                case "AlternateImgs":
                case "NotesImgs":
                    var folder = ImageFolder(him, type);
                    // Removes the whole hymn folder recursively, including any files not in
                    // ImageNames.
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    break;
            }
        }
        catch (Exception)
        {
            // best effort, ignore errors deleting
        }
    }
}
