/*
 * Runs LocalFiles, DownloadService, FondosApi, TimingCorrections and DonorService against a
 * StandInServer on a loopback port, serving a temporary copy of the repository's sample data. Each
 * instance copies the data, starts the server, points the API and media environment variables at
 * it, and roots every Antiguo download in a temp home. Dispose stops the server, restores the
 * earlier variable values and deletes both folders. The Network collection runs these tests one at
 * a time, since environment variables are shared by the whole process.
 */
using System.Net;
using System.Net.Sockets;
using OtrosHimnarios.Core;
using OtrosHimnarios.HymnServer;

namespace OtrosHimnarios.Tests;

/// <summary>
/// Downloads, backgrounds, timing corrections and the donor PIN against the stand-in servers,
/// started on a free loopback port over a copy of their sample data.
/// </summary>
[Collection("Network")]
public sealed class StandInServerTests : IDisposable
{
    /// <summary>
    /// The values from before the tests are kept so Dispose can put them back; setting null removes
    /// a variable.
    /// </summary>
    private readonly string? _api = Environment.GetEnvironmentVariable("OTROS_HIMNARIOS_API_URL");
    private readonly string? _media = Environment.GetEnvironmentVariable("OTROS_HIMNARIOS_MEDIA_URL");
    private readonly string _data = Directory.CreateTempSubdirectory().FullName;
    private readonly string _home = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Field initialisers run before the constructor body, so the port is picked once for each test
    /// instance.
    /// </summary>
    private readonly string _url = $"http://127.0.0.1:{FreePort()}/";
    private readonly StandInServer _server;
    private readonly AppSettings _settings;
    private readonly LocalFiles _files;
    /// <summary>
    /// Slides and Notes decide which URLs and names ImageUrls and ImageNames produce, and so what a
    /// complete set is.
    /// </summary>
    private readonly Himno _hymn1 = new() { NumeroHimno = "1", Slides = 3, Notes = "1~2" };

    public StandInServerTests()
    {
        // The server works on the copy in _data, which Dispose deletes.
        var sample = Path.Combine(RepoPaths.Root, "stubs", "HymnServer", "data");
        foreach (var file in Directory.EnumerateFiles(sample, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(_data, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        _server = new StandInServer(_url, _data);
        // The API and media variables both point at the one server, so downloads and API calls go
        // to it.
        Environment.SetEnvironmentVariable("OTROS_HIMNARIOS_API_URL", _url);
        Environment.SetEnvironmentVariable("OTROS_HIMNARIOS_MEDIA_URL", _url);
        _settings = AppSettings.Load(Path.Combine(_home, "settings.json"), "es");
        // Every Antiguo resource type is stored under _home, so downloads land there and are
        // removed with it.
        foreach (var type in Hymnals.Antiguo.ResourceTypes) _settings.SetStorageRoot(type, _home);
        _files = new LocalFiles(_settings);
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable("OTROS_HIMNARIOS_API_URL", _api);
        Environment.SetEnvironmentVariable("OTROS_HIMNARIOS_MEDIA_URL", _media);
        Directory.Delete(_data, true);
        Directory.Delete(_home, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port; the using closes the listener on return,
        // leaving only the number.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    [Fact]
    public async Task AudioDownloadsIntoPlaceAndAMissingFileLeavesNothing()
    {
        var quality = _settings.GetQuality("Cantado");
        await DownloadService.DownloadFileAsync(
            ServerPaths.AudioDownloadUrl(_settings.Hymnal, "Cantado", quality, _hymn1), _files.AudioPath(_hymn1, "Cantado"));
        Assert.True(_files.IsDownloaded(_hymn1, "Cantado"));

        var missing = new Himno { NumeroHimno = "3" };
        var path = _files.AudioPath(missing, "Instrumental");
        // A hymn missing from the sample data throws HttpRequestException, and neither the file
        // nor its .temp is left behind.
        await Assert.ThrowsAsync<HttpRequestException>(() => DownloadService.DownloadFileAsync(
            ServerPaths.AudioDownloadUrl(_settings.Hymnal, "Instrumental", quality, missing), path));
        Assert.False(File.Exists(path) || File.Exists(path + ".temp"));
    }

    [Fact]
    public async Task SlidesAndNotesPagesMakeCompleteImageSets()
    {
        foreach (var type in new[] { "AlternateImgs", "NotesImgs" })
        {
            var urls = ServerPaths.ImageUrls(_settings.Hymnal, _settings.GetQuality(type), _hymn1, type);
            var names = LocalFiles.ImageNames(_settings.Hymnal, _hymn1, type);
            for (var i = 0; i < urls.Count; i++)
                await DownloadService.DownloadFileAsync(urls[i], Path.Combine(_files.ImageFolder(_hymn1, type), names[i] + ".jpg"));
            Assert.True(_files.IsDownloaded(_hymn1, type));
        }
    }

    [Fact]
    public async Task BackgroundsNotStoredAreListedAndLandUnderTheirSavedName()
    {
        // The already stored name is passed in, so exactly one background is listed as available.
        var fondo = Assert.Single(await FondosApi.GetAvailableAsync(Globals.ViewerFondo, _settings.Hymnal, ["campo.jpg"]));
        var path = Path.Combine(_files.BackgroundsFolder(Globals.ViewerFondo), fondo.SavedFileName);
        await DownloadService.DownloadFileAsync(fondo.RemoteUrl(Globals.QualityHigh), path);
        // The file saved under SavedFileName has the same bytes as the sample mar.jpg.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_data, "fondos", "mar.jpg")), File.ReadAllBytes(path));
    }

    [Fact]
    public async Task CorrectionsAreTakenUntilTheHymnIsClosed()
    {
        var timings = new HymnTimings(["Santo", "santo"], [1, 2], [], new Dictionary<int, TimingFix>(), new Dictionary<int, TimingFix>());
        TimingCorrectionSpec Spec(string number) => new()
        {
            Hymnal = Hymnals.Antiguo.TimingId, AppType = "HAA", AppAuth = Hymnals.Antiguo.AppAuth, Number = number, Stanzas = ["Santo santo"],
        };

        // Hymn 1 accepts the correction and is not closed; hymn 2 answers closed, and
        // IsClosedAsync agrees.
        Assert.Equal(new TimingSendAnswer("ok", 1), await TimingCorrections.SendAsync(Spec("1"), timings, true, "", "device"));
        Assert.False(await TimingCorrections.IsClosedAsync(Spec("1")));
        Assert.Equal("closed", (await TimingCorrections.SendAsync(Spec("2"), timings, true, "", "device")).Status);
        Assert.True(await TimingCorrections.IsClosedAsync(Spec("2")));
    }

    [Fact]
    public async Task APinCheckMakesNoDonorAndNoServerKeepsTheState()
    {
        // Starts from a stored PIN with expiry 1000 and last check 2000.
        _settings.DonorState = new DonorState(null, "ABCD1234", 1000, 2000);
        // A fresh port where nothing listens, so the request fails.
        Environment.SetEnvironmentVariable("OTROS_HIMNARIOS_API_URL", $"http://127.0.0.1:{FreePort()}");
        // An unreachable server gives Offline and leaves the PIN, expiry and last check as they
        // were.
        Assert.Equal(DonorStatus.Offline, await DonorService.RedeemAsync(_settings, "abcd-1234"));
        var kept = _settings.DonorState;
        Assert.Equal(("ABCD1234", 1000L, 2000L), (kept.Pin, kept.UntilMs, kept.LastCheckMs));

        Environment.SetEnvironmentVariable("OTROS_HIMNARIOS_API_URL", _url);
        // The server answers InvalidPin, which clears the PIN and leaves no donor, yet the check
        // is recorded, so no recheck is due yet.
        Assert.Equal(DonorStatus.InvalidPin, await DonorService.RedeemAsync(_settings, "abcd-1234"));
        Assert.False(_settings.IsDonor);
        Assert.Equal("", _settings.DonorState.Pin);
        Assert.False(Donor.CheckDue(_settings.DonorState.LastCheckMs, Donor.NowMs()));
    }
}
