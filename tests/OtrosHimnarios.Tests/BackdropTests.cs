/*
 * Exercises BackdropModel's per-verse picks with a seeded Random, the veil clamp, and what a
 * non-donor's backdrop settings read back.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>The backdrop behind the verses: picture and colour per verse, the veil, and who may change them.</summary>
public class BackdropTests
{
    [Fact]
    public void AVerseKeepsItsPictureAndColourAndTheFirstVerseKeepsTheTitles()
    {
        // Seed 1 makes the random picks repeatable from run to run.
        var model = new BackdropModel(new Random(1));
        model.SetTitle("Título");
        model.Start(5);

        var title = model.OnVerse("Título", true, true);
        var first = model.OnVerse("uno", true, true);
        var second = model.OnVerse("dos", true, true);
        Assert.Equal(title, first);
        Assert.NotEqual(first.Picture, second.Picture);
        Assert.NotEqual(first.Rgb, second.Rgb);
        Assert.Contains(second.Rgb, BackdropModel.VeilColors);
        // Returning to a verse already seen gives back its earlier backdrop.
        Assert.Equal(first, model.OnVerse("uno", true, true));
        // With per-verse and colours both off, the result equals (0, 0).
        Assert.Equal((0, 0), model.OnVerse("tres", perVerse: false, colors: false));
    }

    [Fact]
    public void TheVeilStepsAndANonDonorsBackdropChoicesWaitUnused()
    {
        // -5 gives 0, 12 gives 10, 13 gives 15, and 200 is capped at 80.
        Assert.Equal([0, 10, 15, 80], new[] { -5, 12, 13, 200 }.Select(BackdropModel.ClampVeil));

        var settings = Temp.Settings();
        settings.BackdropVeil = 42;
        settings.BackdropColors = true;
        settings.BackdropPerVerse = true;
        // The setters store their values, but for a non-donor the properties still read 0 and
        // false; the raw reads below show that 42 was kept as 40.
        Assert.Equal((0, false, false, false), (settings.BackdropVeil, settings.BackdropColors, settings.BackdropDrift, settings.BackdropPerVerse));
        Assert.Equal((40, true), (settings.GetInt("BackdropVeil", -1), settings.GetBool("BackdropColors", false)));
    }
}
