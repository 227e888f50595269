/*
 * Checks how AudioTrack picks where a hymn's audio comes from and how stored qualities and donor
 * status shape that choice: a non-donor streams MQ with an HQ fallback until the file is stored
 * locally, and a redeemed PIN brings HQ with no fallback.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>Audio: where a hymn's track plays from, and at which quality.</summary>
public class AudioTests
{
    private static readonly Himno Seven = new() { NumeroHimno = "7", TituloHimno = "Siete" };

    [Fact]
    public void TrackStreamsAtTheFreeQualityUntilItsFileIsStored()
    {
        var files = new LocalFiles(Temp.Settings());
        var track = AudioTrack.For(Seven, "Cantado", files);

        Assert.False(track.IsLocal);
        // Hymn "7" maps to the zero-padded file 007.mp3, streamed at MQ, with the HQ URL kept as
        // the fallback.
        Assert.EndsWith("/Cantado/MQ/007.mp3", track.Source);
        Assert.EndsWith("/Cantado/HQ/007.mp3", track.FallbackUrl);
        // Once a file exists at the expected path, a newly built track's Source is that path
        // instead of a URL.
        Directory.CreateDirectory(Path.GetDirectoryName(track.ExpectedLocalPath)!);
        File.WriteAllText(track.ExpectedLocalPath, "mp3");
        Assert.Equal(track.ExpectedLocalPath, AudioTrack.For(Seven, "Cantado", files).Source);
    }

    [Fact]
    public async Task StoredQualityIsCappedForANonDonorAndADonorStreamsHq()
    {
        var settings = Temp.Settings();
        Assert.Equal("MQ", settings.GetQuality("Instrumental"));
        // Both are stored as HQ, yet Cantado reads back MQ for a non-donor while NotesImgs keeps
        // HQ.
        settings.SetQuality("Cantado", "HQ");
        settings.SetQuality("NotesImgs", "HQ");
        Assert.Equal(("MQ", "HQ"), (settings.GetQuality("Cantado"), settings.GetQuality("NotesImgs")));
        Assert.Equal("LQ", Donor.EffectiveQuality("Cantado", "LQ", false));
        Assert.Null(Donor.StreamAudioQuality("NotesImgs", false));

        // A PIN that the test's own answer confirms lifts the cap the stored HQ waited behind.
        string until = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd HH:mm:ss");
        // The answer ignores all three arguments and reports an expiry 30 days ahead, in the
        // format the redeem call reads.
        await DonorService.RedeemAsync(settings, "abcd-1234", (_, _, _) => Task.FromResult<string?>($$"""{"status":"ok","expDate":"{{until}}"}"""));
        Assert.Equal("HQ", settings.GetQuality("Cantado"));
        var track = AudioTrack.For(Seven, "Instrumental", new LocalFiles(settings));
        // A donor's track points at the HQ file and has no fallback.
        Assert.EndsWith("/Instrumental/HQ/007.mp3", track.RemoteUrl);
        Assert.Null(track.FallbackUrl);
    }
}
