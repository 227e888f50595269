/*
 * Checks how LocalFiles maps hymns to paths on disk and decides whether a resource set is
 * complete, and how ServerPaths builds media URLs. Image URLs and local image names come from
 * separate calls and are paired by index, so the first test checks that the two lists agree name
 * for name. Server URLs are compared from the /TalrarexApi/ segment onward, because other tests
 * change the host part.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>Downloads: where each file goes on disk, when a set counts as downloaded, and the server's paths.</summary>
public class DownloadTests
{
    /// <summary>
    /// Keeps the URL from /TalrarexApi/ onward. If the segment is missing, IndexOf gives -1, and a
    /// negative Index throws.
    /// </summary>
    private static string ServerPath(string url) => url[url.IndexOf("/TalrarexApi/", StringComparison.Ordinal)..];

    [Fact]
    public void EachContentImageUrlHasItsLocalName()
    {
        foreach (var hymnal in new[] { Hymnals.Antiguo, Hymnals.AntiguoPt })
        {
            var hymn = new HymnRepository(RepoPaths.Content, hymnal).Find(1)!;
            foreach (var type in new[] { "AlternateImgs", "NotesImgs" })
            {
                // As the downloads page pairs them: URL i is saved as name i.
                var names = LocalFiles.ImageNames(hymnal, hymn, type);
                Assert.Equal(names, ServerPaths.ImageUrls(hymnal, "LQ", hymn, type).Select(u => Path.GetFileNameWithoutExtension(new Uri(u).AbsolutePath)));
            }
        }
        var antiguo = new HymnRepository(RepoPaths.Content, Hymnals.Antiguo).Find(1)!;
        // Antiguo hymn 1's notes pages are named E1 and E2 and it has three alternate slides,
        // which pins the list lengths for the shipped content.
        Assert.Equal(["E1", "E2"], LocalFiles.ImageNames(Hymnals.Antiguo, antiguo, "NotesImgs"));
        Assert.Equal(3, LocalFiles.ImageNames(Hymnals.Antiguo, antiguo, "AlternateImgs").Count);
    }

    [Fact]
    public void FilesLiveUnderTheirHymnalAndTypeAndAPartialSetIsNotDownloaded()
    {
        var settings = Temp.Settings();
        string root = settings.GetStorageRoot("Cantado");
        var files = new LocalFiles(settings);
        var hymn = new Himno { NumeroHimno = "7", Slides = 2, NombreAudio = "siete" };

        // Audio goes under the Cantado storage root, in assets and then a folder that joins the
        // hymnal and the type (antiguoCantado). The file is NombreAudio plus .mp3.
        Assert.Equal(Path.Combine(root, "assets", "antiguoCantado", "siete.mp3"), files.AudioPath(hymn, "Cantado"));
        settings.HymnalId = Hymnals.AntiguoPtId;
        string folder = files.ImageFolder(hymn, "AlternateImgs");
        // Image folders add the hymn number padded to three digits, so 7 becomes 007.
        Assert.Equal(Path.Combine(root, "assets", "antiguoPtAlternateImgs", "007"), folder);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "02.jpg"), "");
        // Only 02.jpg exists while Slides is 2, so the set is not downloaded and ImagePaths lists
        // nothing rather than a partial set.
        Assert.False(files.IsDownloaded(hymn, "AlternateImgs"));
        Assert.Empty(files.ImagePaths(hymn, "AlternateImgs"));
        // A hymn with no Slides or Notes has an empty notes set, and an empty set does not count
        // as downloaded.
        Assert.False(files.IsDownloaded(new Himno { NumeroHimno = "7" }, "NotesImgs"));
        files.Delete(hymn, "AlternateImgs");
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void AStaleTempFileIsCleanedAndAStoredFileDeleted()
    {
        var files = new LocalFiles(Temp.Settings());
        var hymn = new Himno { NumeroHimno = "3" };
        string path = files.AudioPath(hymn, "Instrumental");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Only the .temp file is written here, without the finished file beside it.
        File.WriteAllText(path + ".temp", "");

        // IsDownloaded answers false and, as a side effect, removes the leftover .temp.
        Assert.False(files.IsDownloaded(hymn, "Instrumental"));
        Assert.False(File.Exists(path + ".temp"));
        File.WriteAllText(path, "");
        Assert.Equal(path, files.StoredAudioPath(hymn, "Instrumental"));
        files.Delete(hymn, "Instrumental");
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void ServerPathsFollowTheHymnalAndRemoteUrlsAreRerooted()
    {
        var hymn = new Himno { NumeroHimno = "7" };

        // The stream URL takes no quality argument and comes out as HQ, with the hymnal's code and
        // language (HAA, pt).
        Assert.Equal("/TalrarexApi/AppsResources/HAA/pt/Cantado/HQ/007.mp3", ServerPath(ServerPaths.AudioStreamUrl(Hymnals.AntiguoPt, "Cantado", hymn)));
        // The hymn folder is padded but the slide number is not: slide 12 of hymn 7 is 007/12.jpg.
        Assert.Equal("/TalrarexApi/AppsResources/HAI/es/AlternateImgs/MQ/007/12.jpg", ServerPath(ServerPaths.SlideUrl(Hymnals.Infantil, "MQ", hymn, 12)));
        // Notes pages are flat files named E plus the page string.
        Assert.Equal("/TalrarexApi/AppsResources/HAA/es/NotesImgs/LQ/E3.jpg", ServerPath(ServerPaths.NotesPageUrl(Hymnals.Antiguo, "LQ", "3")));

        // The media host is configurable and other tests change it, so only the moved path is asserted.
        string moved = ServerPaths.ResolveRemote("http://old.example/x/TalrarexApi/a/b.mp3?q=1");
        Assert.DoesNotContain("old.example", moved);
        Assert.Equal("/TalrarexApi/a/b.mp3?q=1", ServerPath(moved));
        // A URL without that segment, and the empty string, come back unchanged.
        Assert.Equal("https://elsewhere.example/b.mp3", ServerPaths.ResolveRemote("https://elsewhere.example/b.mp3"));
        Assert.Equal("", ServerPaths.ResolveRemote(""));
    }
}
