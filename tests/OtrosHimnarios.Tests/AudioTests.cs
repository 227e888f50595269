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
        Assert.EndsWith("/Cantado/MQ/007.mp3", track.Source);
        Assert.EndsWith("/Cantado/HQ/007.mp3", track.FallbackUrl);
        Directory.CreateDirectory(Path.GetDirectoryName(track.ExpectedLocalPath)!);
        File.WriteAllText(track.ExpectedLocalPath, "mp3");
        Assert.Equal(track.ExpectedLocalPath, AudioTrack.For(Seven, "Cantado", files).Source);
    }

    [Fact]
    public void StoredQualityIsCappedForANonDonorAndADonorStreamsHq()
    {
        var settings = Temp.Settings();
        Assert.Equal("MQ", settings.GetQuality("Instrumental"));
        settings.SetQuality("Cantado", "HQ");
        settings.SetQuality("NotesImgs", "HQ");
        Assert.Equal(("MQ", "HQ"), (settings.GetQuality("Cantado"), settings.GetQuality("NotesImgs")));
        Assert.Equal("LQ", Donor.EffectiveQuality("Cantado", "LQ", false));
        Assert.Null(Donor.StreamAudioQuality("NotesImgs", false));

        // A donation on record (as a checked PIN leaves it) lifts the cap the stored HQ waited behind.
        settings.DonorState = settings.DonorState with { UntilMs = Donor.NowMs() + 60_000 };
        Assert.Equal("HQ", settings.GetQuality("Cantado"));
        var track = AudioTrack.For(Seven, "Instrumental", new LocalFiles(settings));
        Assert.EndsWith("/Instrumental/HQ/007.mp3", track.RemoteUrl);
        Assert.Null(track.FallbackUrl);
    }
}
