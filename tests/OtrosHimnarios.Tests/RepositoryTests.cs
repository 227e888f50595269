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
        Assert.Equal("Sol de la tarde", repo.Find(2)!.TituloHimno);
        Assert.Equal(["2", "3"], repo.GetRange("2-3").Select(h => h.NumeroHimno));
        Assert.Equal(["1"], repo.LiveSearch("cancion").Select(h => h.NumeroHimno));
    }
}
