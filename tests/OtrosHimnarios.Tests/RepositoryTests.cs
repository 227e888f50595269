/*
 * Checks HymnRepository, which reads a hymnal's index file and each hymn's JSON from a folder
 * named after the hymnal's id, along with TextUtil's search normalising and range parsing. Small
 * catalogues are written to temp folders; other tests read the shipped content. LiveSearch matches
 * numbers and text in titles, AlphabeticSearch only title starts, and DeepSearch the lyrics loaded
 * for each hymn. Favourites are comma-bracketed lists of numbers.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>The main screen's list: a catalogue read from disk, searched and ranged.</summary>
public class RepositoryTests
{
    [Fact]
    public void CatalogueWrittenToDiskLoadsAndRanges()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        string dir = Directory.CreateDirectory(Path.Combine(root, Hymnals.Infantil.Id)).FullName;
        File.WriteAllText(Path.Combine(dir, Hymnals.Infantil.IndexFile),
            """[{"numero": 1, "titulo": "Canción del alba"}, {"numero": 2, "titulo": "Sol de la tarde"}, {"numero": 3, "titulo": "Noche"}]""");

        var repo = new HymnRepository(root, Hymnals.Infantil);

        Assert.Equal(3, repo.Count);
        // Numbers are JSON numbers in the index but come back as the NumeroHimno string.
        Assert.Equal("Sol de la tarde", repo.Find(2)!.TituloHimno);
        // Both ends of the parsed range are included.
        Assert.Equal(["2", "3"], repo.GetRange("2-3").Select(h => h.NumeroHimno));
        // 'cancion' finds Canción because accents and case are removed before comparing.
        Assert.Equal(["1"], repo.LiveSearch("cancion").Select(h => h.NumeroHimno));
    }

    [Fact]
    public void MainScreenFindsContentHymnsByTitleAndLyricsAndKeepsFavourites()
    {
        var repo = new HymnRepository(RepoPaths.Content, Hymnals.Antiguo);
        var settings = Temp.Settings();
        var river = repo.Find(2)!;

        Assert.Equal([river], repo.LiveSearch("RIO"));
        // naufragar appears in hymn 3's lyrics, not in a title, so only DeepSearch finds it.
        Assert.Equal([repo.Find(3)], repo.DeepSearch("naufragar").ToList());
        // CsvToggle returns the new list, and added reports whether the hymn went in or came out.
        settings.FavoritesCsv = HymnRepository.CsvToggle(settings.FavoritesCsv, river, out bool added);
        Assert.True(added && HymnRepository.CsvContains(settings.FavoritesCsv, river));
        Assert.Equal([river], repo.ByCsv(settings.FavoritesCsv));
    }

    [Fact]
    public void SearchIgnoresAccentsCaseAndPunctuationAndMatchesTitleStarts()
    {
        var repo = Catalogue();

        // Normalising drops punctuation and spaces, lower-cases, and strips diacritics, ñ
        // included.
        Assert.Equal("nandu1cancion", TextUtil.PrepareStringForSearch("¡Ñandú 1, CANCIÓN!"));
        Assert.Equal(["2"], repo.AlphabeticSearch("sol").Select(h => h.NumeroHimno));
        // tarde is inside a title but not at its start.
        Assert.Empty(repo.AlphabeticSearch("tarde"));
        // '3' matches hymn 3 by its number and hymn 2 because its title ends in 3.
        Assert.Equal(["2", "3"], repo.LiveSearch("3").Select(h => h.NumeroHimno));
    }

    [Fact]
    public void DeepSearchSkipsAMissingHymnAndStopsWhenCancelled()
    {
        var repo = Catalogue();

        // Hymn 1 has no lyrics file and is skipped instead of failing the search.
        Assert.Equal(["3"], repo.DeepSearch("ESTRELLAS").Select(h => h.NumeroHimno));
        // A query that normalises to nothing returns no hymns.
        Assert.Empty(repo.DeepSearch(" ¡! "));
        // ToList sits inside the lambda, so the enumeration runs under Assert.Throws.
        Assert.Throws<OperationCanceledException>(() => repo.DeepSearch("estrellas", new CancellationToken(true)).ToList());
    }

    [Fact]
    public void RangesAreOrderedAndClampedToTheCatalogue()
    {
        // Ends given in reverse are put in order.
        Assert.Equal((5, 20), TextUtil.ParseRange("20 - 5", 30));
        // A start below 1 is raised to 1, an end past the count is lowered to it, and a single
        // number gives a one-hymn range.
        Assert.Equal((1, 3), TextUtil.ParseRange("0-3", 10));
        Assert.Equal((4, 10), TextUtil.ParseRange("4-99", 10));
        Assert.Equal((7, 7), TextUtil.ParseRange("7", 10));
        // A range lying wholly past the count, one starting with a minus, or one that is not
        // numeric gives null.
        Assert.Null(TextUtil.ParseRange("11-12", 10));
        Assert.Null(TextUtil.ParseRange("-3-5", 10));
        Assert.Null(TextUtil.ParseRange("a-b", 10));
    }

    [Fact]
    public void NumberListsToggleWholeNumbersAndReadInCatalogueOrder()
    {
        Himno one = new() { NumeroHimno = "1" }, twelve = new() { NumeroHimno = "12" };
        string csv = HymnRepository.CsvToggle(null, twelve, out _);

        // Entries are matched whole, so 1 is not found inside 12.
        Assert.False(HymnRepository.CsvContains(csv, one));
        csv = HymnRepository.CsvToggle(csv, one, out bool added);
        // New numbers are appended, and every entry has a comma on each side.
        Assert.Equal((",12,1,", true), (csv, added));
        csv = HymnRepository.CsvToggle(csv, twelve, out added);
        Assert.Equal((",1,", false), (csv, added));
        // Removing the last entry leaves an empty string, not a lone comma.
        Assert.Equal("", HymnRepository.CsvToggle(csv, one, out _));
        // Entries are trimmed and blanks and non-numbers skipped, and hymns come back in catalogue
        // order, not list order.
        Assert.Equal(["1", "3"], Catalogue().ByCsv(" 3 ,1,,x").Select(h => h.NumeroHimno));
    }

    /// <summary>Three songs; the first has lost its lyrics file.</summary>
    private static HymnRepository Catalogue()
    {
        string root = Temp.Dir();
        string dir = Directory.CreateDirectory(Path.Combine(root, Hymnals.Infantil.Id)).FullName;
        // Hymn 2's title ends in 3, so a number search also hits a title.
        File.WriteAllText(Path.Combine(dir, Hymnals.Infantil.IndexFile),
            """[{"numero": 1, "titulo": "Canción del alba"}, {"numero": 2, "titulo": "Sol de la tarde 3"}, {"numero": 3, "titulo": "Noche"}]""");
        File.WriteAllText(Path.Combine(dir, "2.json"), """{"himno": {"estrofas": ["El sol se va"]}}""");
        File.WriteAllText(Path.Combine(dir, "3.json"), """{"himno": {"estrofas": ["Brillan las estrellas"]}}""");
        return new HymnRepository(root, Hymnals.Infantil);
    }
}
