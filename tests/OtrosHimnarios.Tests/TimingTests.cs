/*
 * Tests the timing-correction core. A HymnTimings is built from four fixed words with shipped word
 * and slide times, then its words and slides are moved, set and reverted, and each MoveResult is
 * checked for its code, the time reached and the neighbour that held it. Other tests check that
 * stored fixes which no longer fit are set aside, that TimingFixStore keeps fixes and send marks
 * in a file, and that TimingCorrections builds send parameters and reads server answers. Moved and
 * Held flatten a MoveResult so that one assertion covers the whole result.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>Timing corrections: moving times within their neighbours, storing the fixes, sending them.</summary>
public class TimingTests
{
    /// <summary>
    /// Every Timings instance uses these words; their texts show up as neighbour names in the Held
    /// strings.
    /// </summary>
    private static readonly string[] Words = ["uno", "dos", "tres", "cuatro"];
    private static readonly Dictionary<int, TimingFix> None = [];

    /// <summary>
    /// Word times default to 1, 2, 3, 4 (word n at n seconds), so each limit below is easy to
    /// trace; slides[0] is slide 2.
    /// </summary>
    private static HymnTimings Timings(double[] slides, double[]? words = null) =>
        new(Words, words ?? [1, 2, 3, 4], slides, None, None);

    [Fact]
    public void ASavedCorrectionIsPlayedByTheViewer()
    {
        var settings = Temp.Settings();
        var store = TimingFixStore.InFolder(Temp.Dir());
        var repo = new HymnRepository(RepoPaths.Content, Hymnals.Antiguo, store);
        var hymn = repo.Find(1)!;
        var spec = TimingCorrections.SpecFor(repo, new LocalFiles(settings), settings, hymn);
        var entry = store.Load(spec.Hymnal, spec.HymnKey);
        // The timings are rebuilt from the shipped times plus the fixes the store already holds
        // for this hymn.
        var timings = new HymnTimings(spec.Words, spec.ShippedWords, spec.ShippedSlides, entry.Words, entry.Slides);

        // Word 2 goes from 2 to 2.25; its neighbours at 1 and 3 leave room.
        Assert.True(timings.MoveWord(2, 0.25).Moved);
        store.Save(spec.Hymnal, spec.HymnKey, timings, entry);

        // After the save the repository serves the corrected times, while the shipped text is left
        // as it was.
        Assert.Equal(timings.WordTimes, repo.GetTimesText(hymn));
        Assert.Equal(spec.ShippedWords, repo.GetShippedTimesText(hymn));
    }

    [Fact]
    public void AWordIsHeldByItsNeighboursAndGoesBackToItsShippedTime()
    {
        var t = Timings([3.5]);

        // Word 2 moves from 2 to 2.5, and its fix keeps the shipped 2 as Was.
        Assert.Equal((MoveCode.Moved, 2.5), Moved(t.MoveWord(2, 0.5)));
        Assert.Equal(2, t.WordFix(2).Was);
        // Adding 5 to 2.5 would pass word 3 at 3, so word 2 is held 0.01 before it, at 2.99.
        Assert.Equal("HeldBeforeWord 2.99 tres 3 3", Held(t.MoveWord(2, 5)));
        Assert.Equal("AfterNeighbour 1.01 uno 1 1", Held(t.SetWord(2, 0)));
        // The first word cannot go below 0 and has no neighbour.
        Assert.Equal("FirstWord 0 - 0 0", Held(t.SetWord(1, -1)));
        // At 3.2, word 4 would fall before the last slide at 3.5, so it is held at that slide's
        // time.
        Assert.Equal("HeldAtLastSlide 3.5 - 2 3.5", Held(t.SetWord(4, 3.2)));
        Assert.Equal((MoveCode.BackToShipped, 2), Moved(t.RevertWord(2)));
        Assert.Null(t.WordFix(2));
        // Once word 2 is back at its shipped time with no fix, a further revert changes nothing
        // and reports no move.
        Assert.Equal((MoveCode.Unchanged, false), (t.RevertWord(2).Code, t.RevertWord(2).Moved));
    }

    [Fact]
    public void ASlideIsHeldBySlidesAndTheLastWord()
    {
        var t = Timings([1.5, 2.5]);

        // Slide 2 pushed below zero is reported with the FirstWord code at time 0.
        Assert.Equal("FirstWord 0 - 0 0", Held(t.SetSlide(2, -1)));
        // Slide 2 at 9 is held 0.01 before slide 3 at 2.5; slide 3 at 9 is held at the last word,
        // cuatro at 4.
        Assert.Equal("HeldBeforeSlide 2.49 - 3 2.5", Held(t.SetSlide(2, 9)));
        Assert.Equal("HeldAtLastWord 4 cuatro 4 4", Held(t.SetSlide(3, 9)));
        // Slide 3 at 0 is held 0.01 after slide 2, which now sits at 2.49, so slide 3 lands on
        // 2.5.
        Assert.Equal("HeldAfterSlide 2.5 - 2 2.49", Held(t.SetSlide(3, 0)));
        Assert.Equal((MoveCode.BackToShipped, 1.5), Moved(t.RevertSlide(2)));
        // Slide 3 ended at 2.5, its shipped time, so once slide 2 is reverted no fixes remain.
        Assert.Equal([1.5, 2.5], t.SlideTimes);
        Assert.False(t.HasFixes);
    }

    [Fact]
    public void AMoveIsRefusedWithoutRoomOrWhenTheTimingWouldBeInvalid()
    {
        // The gaps next to word 2 are under the 0.01 margin, so the move is refused with NoRoom
        // and names word 3.
        var crowded = Timings([], [1, 1.005, 1.01, 2]).MoveWord(2, 0.001);
        Assert.Equal((MoveCode.NoRoom, false, "tres", 3), (crowded.Code, crowded.Moved, crowded.Neighbour, crowded.NeighbourNumber));

        // Shipped with its last slide after the last word: nothing can be moved until that is mended.
        var t = Timings([5]);
        var refused = t.MoveWord(2, 0.1);
        Assert.Equal((MoveCode.Invalid, true), (refused.Code, refused.Refused));
        Assert.Equal(new TimingProblem(TimingProblemCode.LastSlideAfterLastWord, 2), refused.Problem);
        // A refused move leaves the word at its shipped time.
        Assert.Equal(2, t.WordTime(2));
    }

    [Fact]
    public void StoredFixesOutOfRangeOrOrderAreSetAsideAndTheRestApply()
    {
        // Fix 1 repeats its shipped time, fix 2 is valid, fix 3 at 5 would pass word 4 at 4, and
        // word 9 does not exist.
        var stored = new Dictionary<int, TimingFix> { [1] = new("uno", 1, 1), [2] = new("dos", 2, 2.2), [3] = new("tres", 3, 5), [9] = new("x", 9, 9) };
        var t = new HymnTimings(Words, [1, 2, 3, 4], [], stored, None);

        // Only word 2's fix is counted as taken in; fix 1 changes nothing.
        Assert.Equal(1, t.TakenIn);
        Assert.Equal([1, 2.2, 3, 4], t.WordTimes);
        Assert.Equal([(3, SetAsideReason.OutOfOrder), (9, SetAsideReason.OutOfRange)], t.SetAside.Select(s => (s.Number, s.Reason)).OrderBy(s => s));
    }

    [Fact]
    public void TheStoreKeepsFixesAndMarksAndSetsAsideAFixWhoseWordChanged()
    {
        string file = Path.Combine(Temp.Dir(), TimingFixStore.FileName);
        var store = new TimingFixStore(file);
        var t = Timings([2.5]);
        t.MoveWord(2, 0.3);
        t.MoveSlide(2, 0.2);
        store.Save("HAA-es", "001", t, new TimingFixStore.Entry { Checked = true, SentId = 7, SentAt = 99, SentHash = "h" });

        var entry = new TimingFixStore(file).Load("HAA-es", "001");
        Assert.Equal((true, 7L, 99L, "h"), (entry.Checked, entry.SentId, entry.SentAt, entry.SentHash));
        // 2 + 0.3 = 2.3 for word 2 and 2.5 + 0.2 = 2.7 for slide 2.
        Assert.Equal((2.3, 2.7), (entry.Words[2].T, entry.Slides[2].T));
        // Word 2's text is now DOS, so its fix is set aside and the word keeps its shipped 2,
        // while the slide fix still applies.
        var changed = new TimingFixStore(file).Timings("HAA-es", "001", ["uno", "DOS", "tres", "cuatro"], [1, 2, 3, 4], [2.5])!;
        var aside = Assert.Single(changed.SetAside);
        Assert.Equal((2, SetAsideReason.TextChanged), (aside.Number, aside.Reason));
        Assert.Equal((2, 2.7), (changed.WordTime(2), changed.SlideTime(2)));

        // Writing an empty entry removes the hymn from the hymnal's list.
        store.Write("HAA-es", "001", new TimingFixStore.Entry());
        Assert.Empty(new TimingFixStore(file).Hymns("HAA-es"));

        // A file held by another program while it changes keeps what was read before, so a save
        // then drops no other hymn.
        store.Save("HAA-es", "002", t, new TimingFixStore.Entry());
        // The later write time, together with the exclusive stream below, is the changed and
        // locked file that the save at 114 must cope with.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            store.Save("HAA-es", "003", t, new TimingFixStore.Entry());
        Assert.Equal(["002", "003"], new TimingFixStore(file).Hymns("HAA-es"));
    }

    [Fact]
    public void CorrectionsAreSentAsParametersAndTheAnswersRead()
    {
        var t = Timings([2.5]);
        t.MoveWord(2, 0.5);
        var spec = new TimingCorrectionSpec { Hymnal = "HAA-es", AppType = "HAA", Number = "1", Stanzas = ["uno dos", "tres cuatro"] };
        // true is sent as revisado "1", the comment is trimmed, and palabras carries the word
        // count, 4.
        var p = TimingCorrections.Parameters(spec, t, true, "  bien  ", "device", "key").ToDictionary(f => f.Key, f => f.Value);

        Assert.Equal(("key", "4", "1", "bien", "device"), (p["appKeySecure"], p["palabras"], p["revisado"], p["comentario"], p["deviceId"]));
        // The changes hold only the moved word, with its text, shipped time and new time; the
        // slide map is empty.
        Assert.Equal("""{"palabras":{"2":{"w":"dos","was":2,"t":2.5}},"diapositivas":{}}""", p["cambios"]);
        Assert.Equal(new TimingSendAnswer("ok", 12, "dup"), TimingCorrections.ParseSendAnswer("""{"status":"ok","id":12,"reason":"dup"}"""));
        // A non-integer id reads as 0, and a missing status or text that is not JSON reads as
        // error with id 0.
        Assert.Equal(new TimingSendAnswer("saved", 0), TimingCorrections.ParseSendAnswer("""{"status":"saved","id":1.5}"""));
        Assert.Equal(new TimingSendAnswer("error", 0), TimingCorrections.ParseSendAnswer("""{"id":12}"""));
        Assert.Equal(new TimingSendAnswer("error", 0), TimingCorrections.ParseSendAnswer("<html>"));
        Assert.True(TimingCorrections.ParseStateAnswer("""{"status":"ok","cerrado":true}"""));
        // cerrado counts only as a JSON boolean under status ok; anything else, or no text, gives
        // null.
        Assert.Null(TimingCorrections.ParseStateAnswer("""{"status":"ok","cerrado":"true"}"""));
        Assert.Null(TimingCorrections.ParseStateAnswer("""{"status":"error","cerrado":false}"""));
        Assert.Null(TimingCorrections.ParseStateAnswer(null));
    }

    private static (MoveCode, double) Moved(MoveResult r)
    {
        Assert.True(r.Moved);
        return (r.Code, r.Time);
    }

    /// <summary>A held move: code, time reached, and the neighbour held to ("-" for none), its number and time.</summary>
    private static string Held(MoveResult r)
    {
        Assert.True(r.Moved && r.Held);
        // Invariant formatting keeps 2.99 written with a dot whatever the test machine's culture.
        return FormattableString.Invariant($"{r.Code} {r.Time} {r.Neighbour ?? "-"} {r.NeighbourNumber} {r.NeighbourTime}");
    }
}
