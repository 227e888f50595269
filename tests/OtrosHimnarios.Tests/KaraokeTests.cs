/*
 * Checks KaraokeEngine, which maps a time to the lit word and the current stanza, and
 * SlideTimingEngine, which maps a time to an image page. The time tables are in seconds and read
 * back in milliseconds: in the table 1,2,5,8, word 1 starts at 2000 ms.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>Karaoke and auto-slide: the word lit and the slide shown at a time.</summary>
public class KaraokeTests
{
    [Fact]
    public void ContentHymnsChorusLabelIsTimedButNotLitAndItsSlidesFollow()
    {
        var repo = new HymnRepository(RepoPaths.Content, Hymnals.Antiguo);
        var hymn = repo.LoadFull(1);
        var engine = new KaraokeEngine(hymn.Titulo, hymn.Estrofas, repo.GetTimesText(hymn)!);
        int chorus = hymn.Estrofas.FindIndex(s => s.StartsWith("Coro:"));
        int label = engine.FirstWordOfStanza(chorus);

        Assert.Equal(label, engine.WordIndexAt(engine.TimeOfWord(label)));
        Assert.Equal(chorus, engine.StanzaAt(engine.TimeOfWord(label)));
        // The chorus's first word is its Coro: label, which has a time and a stanza but counts as
        // an unsung label; the word after it does not.
        Assert.True(engine.IsUnsungLabel(engine.Locate(label)!.Value));
        Assert.False(engine.IsUnsungLabel(engine.Locate(label + 1)!.Value));

        // As the image viewer joins it: the chorus slide comes up two seconds before the chorus.
        var slides = new SlideTimingEngine(repo.GetTimesSlides(hymn)!, Math.Max(1, hymn.Slides));
        // Page 1 shows two seconds before the label's time, and the last page holds at the very
        // end.
        Assert.Equal(1, slides.PageAt(engine.TimeOfWord(label) - 2000));
        Assert.Equal(hymn.Slides - 1, slides.PageAt(engine.TotalMs));
    }

    [Fact]
    public void WordsAreLitOnTheirTimeAndTheStanzaTurnsAThirdIntoTheGap()
    {
        var engine = new KaraokeEngine("T", ["uno dos", "Coro:\ntres"], [1, 2, 5, 8]);

        Assert.True(engine.IsConsistent);
        // Word 0 starts at 1000 ms, so 999 ms lights none (-1), and any time past the end stays on
        // the last word (3).
        Assert.Equal((-1, 1, 3), (engine.WordIndexAt(999), engine.WordIndexAt(2000), engine.WordIndexAt(1e9)));
        // Stanza 1 starts a third of the way into the gap between word 1 (2000 ms) and word 2
        // (5000 ms): 2000 + 3000 / 3 = 3000 ms.
        Assert.Equal((0, 1), (engine.StanzaAt(2999), engine.StanzaAt(3000)));
        // Word 3 is tres in stanza 1; it starts at character 6, after Coro: and the newline, and
        // is 4 characters long.
        Assert.Equal(new WordPosition(1, 1, 6, 4), engine.Locate(3));
        // A single time for two words makes the engine inconsistent.
        Assert.False(new KaraokeEngine("T", ["uno dos"], [1]).IsConsistent);
    }

    [Fact]
    public void SlidesChangeOnTheirTimesTheFirstTwoSecondsEarly()
    {
        var slides = new SlideTimingEngine([5, 9, 12], 3);

        // Only the change to page 1 is early: the 5 s time shows page 1 from 3000 ms. Page 2
        // starts at exactly 9000 ms, and later times stay on the last of the 3 pages.
        Assert.Equal((0, 1, 1, 2, 2), (slides.PageAt(2999), slides.PageAt(3000), slides.PageAt(8999), slides.PageAt(9000), slides.PageAt(20000)));
        Assert.Equal((3000, 9000), (slides.TimeOfPage(1), slides.TimeOfPage(2)));
        // With a single time there is none for page 1, which reads as 0, and a one-page engine
        // stays on page 0 at 6000 ms.
        Assert.Equal(0, new SlideTimingEngine([1], 3).TimeOfPage(1));
        Assert.Equal(0, new SlideTimingEngine([5], 1).PageAt(6000));
    }
}
