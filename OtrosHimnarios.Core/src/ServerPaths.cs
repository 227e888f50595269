namespace OtrosHimnarios.Core;

/// Remote URL construction. Remote content is hymnal-partitioned: every URL
/// is rooted at the active Hymnal's AppType/Language.
public static class ServerPaths
{
    /// <summary>
    /// The media host, overridable through OTROS_HIMNARIOS_MEDIA_URL; an empty variable counts as
    /// unset and a trailing slash is removed, as for <see cref="DonorService.ApiBase"/>.
    /// </summary>
    public static string MediaBase =>
        Environment.GetEnvironmentVariable("OTROS_HIMNARIOS_MEDIA_URL") is { Length: > 0 } v
            ? v.TrimEnd('/')
            : "https://media-host.example";

    /// <host>/TalrarexApi/AppsResources/<AppType>/<Language>
    public static string Resources(Hymnal hymnal) =>
        $"{MediaBase}/TalrarexApi/AppsResources/{hymnal.AppType}/{hymnal.Language}";

    public static string AudioStreamUrl(Hymnal hymnal, string audioType, Himno him, string quality = "HQ") =>
        AudioDownloadUrl(hymnal, audioType, quality, him);

    public static string AudioDownloadUrl(Hymnal hymnal, string audioType, string quality, Himno him) =>
        $"{Resources(hymnal)}/{audioType}/{quality}/{him.MediaName}{LocalFiles.AudioExtension}";

    public static string SlideUrl(Hymnal hymnal, string quality, Himno him, int slideNumber) =>
        $"{Resources(hymnal)}/{Globals.Alternativos}/{quality}/{him.FullNumero}/{slideNumber:00}.jpg";

    /// <summary>
    /// Notes pages sit under the hymnal, not under a hymn folder, and their name prefix must match
    /// LocalFiles.ImageNames for local files to be found.
    /// </summary>
    public static string NotesPageUrl(Hymnal hymnal, string quality, string page) =>
        $"{Resources(hymnal)}/{Globals.Notas}/{quality}/{hymnal.NotesPagePrefix}{page}.jpg";

    /// All image URLs needed to fully download a slide/notes type for a hymn.
    public static List<string> ImageUrls(Hymnal hymnal, string quality, Himno him, string type)
    {
        var list = new List<string>();
        switch (type)
        {
            case "AlternateImgs":
                for (var i = 1; i <= him.Slides; i++)
                    list.Add(SlideUrl(hymnal, quality, him, i));
                break;
            case "NotesImgs":
                foreach (var p in him.NotesPages)
                    list.Add(NotesPageUrl(hymnal, quality, p));
                break;
        }
        return list;
    }

    /// Re-roots a URL that contains the API path at the content host; other
    /// URLs are returned unchanged.
    public static string ResolveRemote(string url)
    {
        // Null or empty input gives an empty string rather than throwing.
        if (string.IsNullOrEmpty(url)) return "";
        var i = url.IndexOf("/TalrarexApi/", StringComparison.Ordinal);
        if (i < 0) return url;
        // Keeps everything from the first "/TalrarexApi/" on, including query strings, and drops
        // the original scheme and host.
        return MediaBase + url[i..];
    }
}
