/*
 * Checks the text viewer's parts. StanzaScreens splits a stanza into screens of short lines.
 * StageLayout turns stanzas into units that each carry the index of their first word. UnitAt
 * combines a layout with a KaraokeEngine to pick the unit shown at a given time. Also checks
 * TextFit's search for the largest fitting size and HtmlText's decoding of lyrics and titles.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>The text viewer: a stanza's screens, the stage layout, text fitting and lyric decoding.</summary>
public class TextViewerTests
{
    [Fact]
    public void AdaptedStageLightsTheWordBeingSungInAContentHymn()
    {
        var repo = new HymnRepository(RepoPaths.Content, Hymnals.Antiguo);
        var hymn = repo.LoadFull(1);
        var engine = new KaraokeEngine(hymn.Titulo, hymn.Estrofas, repo.GetTimesText(hymn)!);
        var layout = new StageLayout(hymn.Estrofas, adapted: true);

        // The adapted layout splits stanzas, so there are more units than stanzas.
        Assert.True(layout.Count > hymn.Estrofas.Count);
        for (int w = 0; w < engine.WordCount; w++)
        {
            // As the viewer draws it: the unit on at the word's time, the word's span in its text.
            var unit = layout.Units[layout.UnitAt(engine, engine.TimeOfWord(w))];
            // Words gives each word's start and length in the unit's text; subtracting FirstWord
            // turns the hymn-wide word index into a position within the unit.
            var (start, length) = StanzaScreens.Words(unit.Text)[w - unit.FirstWord];
            var sung = engine.Locate(w)!.Value;
            // The word cut from the unit must equal the word the engine locates in the original
            // stanza, so layout and engine must count words the same way.
            Assert.Equal(hymn.Estrofas[sung.Stanza].Substring(sung.Start, sung.Length), unit.Text.Substring(start, length));
        }
    }

    [Fact]
    public void ScreensPutTheLabelOnTopPairShortLinesAndBreakLongOnes()
    {
        var screens = StanzaScreens.Screens("Coro:\nuno dos\n\ntres cuatro\ncinco\nCastillo fuerte es nuestro Dios, defensa y buen escudo");

        // The long line is cut after the comma rather than at the space nearest its middle.
        Assert.Equal([["Coro:", "uno dos", "tres cuatro"], ["cinco"], ["Castillo fuerte es nuestro Dios,", "defensa y buen escudo"]], screens);
        var word = new string('a', 50);
        // A single word longer than MaxLine is kept whole rather than cut.
        Assert.Equal([word], StanzaScreens.SplitLong(word));
        // Fifteen words are broken into rows of 1 to MaxLine characters.
        Assert.All(StanzaScreens.SplitLong(string.Join(" ", Enumerable.Repeat("palabra", 15))), row => Assert.InRange(row.Length, 1, StanzaScreens.MaxLine));
    }

    [Fact]
    public void LayoutCountsWordsAcrossStanzasAndKeepsToTheSungStanza()
    {
        string[] stanzas = ["uno dos\ntres cuatro\ncinco seis\nsiete", "ocho nueve"];
        var layout = new StageLayout(stanzas, adapted: true);
        var engine = new KaraokeEngine("T", stanzas, [1, 2, 3, 4, 5, 6, 7, 8, 9]);

        // Stanza 0's four lines become two units: words 0-3 and words 4-6. Stanza 1 starts at word
        // 7.
        Assert.Equal([0, 4, 7], layout.Units.Select(u => u.FirstWord));
        // Word 5 is in unit 1; word indices run from 0 to 8, so word 9 has no unit (-1).
        Assert.Equal((1, -1), (layout.UnitOfWord(5), layout.UnitOfWord(9)));
        Assert.Equal(2, layout.FirstUnitOf(5));
        // At 5000 ms word 4 (time 5 s) is lit, and it is in unit 1.
        Assert.Equal(1, layout.UnitAt(engine, 5000));
        // The second stanza is on from 7333 ms while its first word is still to come: its first screen.
        Assert.Equal(2, layout.UnitAt(engine, 7500));
        // Without adapting each stanza is one unit, so the same time gives unit 1, the second
        // stanza.
        Assert.Equal(1, new StageLayout(stanzas, adapted: false).UnitAt(engine, 7500));
    }

    [Fact]
    public void FitReadsOldSavesAndFindsTheLargestFittingSize()
    {
        var settings = Temp.Settings();
        settings.SetString("DefaultTextSize", "70");
        // A saved size of 70 reads as fit on. Setting TextSize turns fit off, and setting TextFit
        // turns it back on.
        Assert.True(settings.TextFit);
        settings.TextSize = 40;
        Assert.False(settings.TextFit);
        settings.TextFit = true;
        Assert.True(settings.TextFit);

        // Between the max and min sizes: when everything fits the result is the max, when nothing
        // fits it is the min, and a max below the min also gives the min.
        Assert.Equal(150, TextFit.LargestFitting(150, 8, _ => true));
        Assert.Equal(8, TextFit.LargestFitting(150, 8, _ => false));
        Assert.Equal(8, TextFit.LargestFitting(5, 8, _ => true));
        // The result lands within 0.1 below the true limit of 23.7, so the search is approximate.
        Assert.InRange(TextFit.LargestFitting(40, 8, p => p <= 23.7), 23.6, 23.7);
        // One size serves every line, and the longest decides it: 3 characters at 10 points is 30.
        Assert.InRange(TextFit.HymnSize(["ab", "a", "abc"], 40, 8, (t, p) => p * t.Length <= 30), 9.9, 10);
        // SlideSize returns the second size when the flag is set, otherwise the first.
        Assert.Equal((30, 50), (TextFit.SlideSize(false, 30, 50), TextFit.SlideSize(true, 30, 50)));
    }

    [Fact]
    public void LyricsAndTitlesAreDecoded()
    {
        // Expected: the text is trimmed at both ends, and br tags in any case become newlines
        // without doubling the newline after them. Other tags are dropped, and known named and
        // numeric entities are decoded (&#x26; to &). A run of spaces shrinks to one, while
        // &bogus;, &#0; and a bare < stay as text.
        Assert.Equal("¡Oh Jesús,& amor!\nCristo\u00A0vive &bogus; &#0; \nfin 1 < 2",
            HtmlText.DecodeStanza("  &iexcl;Oh Jes&#250;s,&#x26;  amor!<br/>\n  <b>Cristo</b>&nbsp;vive &bogus; &#0; <BR >fin 1 < 2  \n"));
        // &amp; is decoded, and the break and the outer spaces go.
        Assert.Equal("Santo & Santo", HtmlText.DecodeTitle("  Santo &amp; Santo<br/> "));
    }
}
