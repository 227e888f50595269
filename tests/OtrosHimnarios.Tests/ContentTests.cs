/*
 * Loads every shipped hymnal through HymnRepository over RepoPaths.Content and checks catalogue
 * numbering, one fully decoded hymn, each ThemeIndex entry kind, and the shipped timing files.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>The content folder the program ships, read through the Core as the app reads it.</summary>
public class ContentTests
{
    private static HymnRepository Repo(Hymnal hymnal) => new(RepoPaths.Content, hymnal);

    [Fact]
    public void EveryHymnalLoadsInOrderWithAFullHymnDecoded()
    {
        foreach (var hymnal in Hymnals.All)
        {
            var repo = Repo(hymnal);
            // Find(n) is positional, so the catalogue must be numbered 1..N in order.
            Assert.Equal(Enumerable.Range(1, repo.Count), repo.Himnos.Select(h => h.Number));
            var full = repo.LoadFull(1);
            Assert.Equal(repo.Find(1)!.TituloHimno, full.TituloHimno);
            // No decoded verse may contain '<' or '&', and at least one must be a chorus starting
            // with a "Coro:" line.
            Assert.All(full.Estrofas, s => Assert.DoesNotMatch("[<&]", s));
            Assert.Contains(full.Estrofas, s => s.StartsWith("Coro:\n", StringComparison.Ordinal));
        }
        Assert.StartsWith("La luz de la mañana\ndespierta", Repo(Hymnals.Antiguo).LoadFull(1).Estrofas[0]);
        Assert.Equal("12", Repo(Hymnals.Antiguo).Find(1)!.Nuevo);
    }

    /// <summary>
    /// Each case gives the hymnal id, the expected number of index groups, a group and entry
    /// position, and the hymn numbers that entry resolves to, comma-joined; for example antiguo's
    /// group 1, entry 11 is the letter "L" and resolves to hymn 1 alone.
    /// </summary>
    [Theory]
    [InlineData("antiguo", 4, 0, 0, "1,2,3,4")]   // All
    [InlineData("antiguo", 4, 1, 11, "1")]        // Letter "L"
    [InlineData("antiguo", 4, 3, 0, "2,4")]       // List (a theme)
    [InlineData("antiguoPt", 5, 3, 0, "3")]       // Range: the single-hymn section
    [InlineData("coritos", 3, 2, 1, "2,4")]       // Category "Oración"
    [InlineData("infantil", 2, 0, 1, "1,2,3")]    // Range "1 - 3", and no extra index
    public void IndexBuildsAndResolvesEachEntryKind(string id, int groups, int group, int entry, string numbers)
    {
        var repo = Repo(Hymnals.ById(id));
        var index = ThemeIndex.Build(repo);
        Assert.Equal(groups, index.Count);
        Assert.Equal(numbers, string.Join(",", ThemeIndex.Resolve(repo, index[group].Entries[entry]).Select(h => h.NumeroHimno)));
    }

    [Fact]
    public void ShippedTimingsFitTheirWordsAndSlides()
    {
        var timed = 0;
        foreach (var hymnal in Hymnals.All)
        {
            var repo = Repo(hymnal);
            // HasTextTimes filters the catalogue down to the hymns that ship word timings.
            foreach (var him in repo.Himnos.Where(repo.HasTextTimes))
            {
                var full = repo.LoadFull(him);
                var words = repo.GetTimesText(him)!;
                var slides = repo.GetTimesSlides(him)!;
                // The karaoke engine must accept the title, verses and word times together; the
                // message names the hymnal and hymn that fail.
                Assert.True(new KaraokeEngine(full.TituloHimno, full.Estrofas, words).IsConsistent, $"{hymnal} {him}");
                // Validate returns null when the word count and both timing lists agree.
                Assert.Null(HymnTimings.Validate(HymnTimings.WordsOf(full.Estrofas).Count, words, slides));
                // Hymnals with images need one slide time fewer than the hymn's slides; the others
                // ship none.
                Assert.Equal(hymnal.HasImages ? him.Slides - 1 : 0, slides.Count);
                timed++;
            }
        }
        // Exactly five hymns ship timings across all hymnals, so adding or dropping one changes
        // this count.
        Assert.Equal(5, timed);
    }
}
