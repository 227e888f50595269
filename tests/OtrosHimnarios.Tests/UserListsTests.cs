/*
 * Tests UserListsStore, which keeps saved lists in AppSettings loaded from a JSON file, next to
 * two built-in lists, favoritos and sing_excercise_txt, whose items are the settings' FavoritesCsv
 * and PlaylistCsv. Reloading the settings from the same file shows what was persisted, and
 * switching HymnalId shows that lists are kept per hymnal.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>The lists page's store: saved lists, the two built-ins over their CSVs, per hymnal.</summary>
public class UserListsTests
{
    /// <summary>
    /// Each call uses a new temp folder, so no two tests share settings.
    /// </summary>
    private static string NewFile() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");

    /// <summary>
    /// The settings are passed out so a test can edit the CSVs or the hymnal directly.
    /// </summary>
    private static UserListsStore Store(out AppSettings settings) =>
        new(settings = AppSettings.Load(NewFile(), "es"));

    [Fact]
    public void SavedListsAreEditedAndPersist()
    {
        string file = NewFile();
        var store = new UserListsStore(AppSettings.Load(file, "es"));
        var a = store.CreateList(" Boda ");
        var b = store.CreateList("Culto");
        store.RenameList(a.Id, "Bodas");
        store.MoveList(1, 0);
        // Trace: items become 1, 2, 3 (the second 2 is not kept), then moving index 2 to 0 gives
        // 3, 1, 2, and removing 1 leaves 3, 2.
        foreach (var n in new[] { "1", "2", "3", "2" }) store.Add(a.Id, n);
        store.MoveItem(a.Id, 2, 0);
        store.Remove(a.Id, "1");

        var again = new UserListsStore(AppSettings.Load(file, "es"));
        // The built-ins come first, then the saved lists in their moved order, with the spaces
        // trimmed from " Boda ".
        Assert.Equal(["favoritos", "sing_excercise_txt", b.Id, a.Id], again.GetAllLists().Select(l => l.Id));
        Assert.Equal(["Culto", "Bodas"], again.GetUserLists().Select(l => l.Name));
        Assert.Equal(["3", "2"], again.GetList(a.Id)!.Items);

        again.DeleteList(a.Id);
        // Deleting a built-in has no effect: three lists remain, the two built-ins and Culto.
        again.DeleteList("favoritos");
        Assert.Null(again.GetList(a.Id));
        Assert.Equal(3, again.GetAllLists().Count);
    }

    [Fact]
    public void BuiltInsReadAndWriteTheViewersCsvs()
    {
        var store = Store(out var settings);
        var hymn = new Himno { NumeroHimno = "7" };
        // The viewer's favourite button and the list must agree both ways.
        settings.FavoritesCsv = HymnRepository.CsvToggle(settings.FavoritesCsv, hymn, out _);
        Assert.True(store.Contains("favoritos", "7"));
        Assert.False(store.IsInAnyListBesidesFavorites("7"));
        store.Add("favoritos", "9");
        Assert.True(HymnRepository.CsvContains(settings.FavoritesCsv, new Himno { NumeroHimno = "9" }));
        store.Remove("favoritos", "7");
        store.Remove("favoritos", "9");
        // Removing the last favourite leaves an empty string.
        Assert.Equal("", settings.FavoritesCsv);

        store.Add("sing_excercise_txt", "7");
        // The playlist CSV wraps its items in commas.
        Assert.Equal(",7,", settings.PlaylistCsv);
        Assert.True(store.IsInAnyListBesidesFavorites("7"));
    }

    [Fact]
    public void ListsOfOneHymnalAreNotAnothers()
    {
        var store = Store(out var settings);
        var list = store.CreateList("Coros");
        store.Add("favoritos", "1");
        // Under another hymnal the saved list and the favourite are hidden; switching back brings
        // them back.
        settings.HymnalId = Hymnals.InfantilId;
        Assert.Empty(store.GetUserLists());
        Assert.Empty(store.GetList("favoritos")!.Items);
        settings.HymnalId = Hymnals.AntiguoId;
        Assert.Equal(list.Id, store.GetUserLists().Single().Id);
    }

    [Fact]
    public void NonDonorMayKeepOneSavedList()
    {
        var store = Store(out _);
        // A non-donor may create a list with none saved, but not with one.
        Assert.True(Donor.CanCreateList(store.GetUserLists().Count, false));
        store.CreateList("Una");
        Assert.False(Donor.CanCreateList(store.GetUserLists().Count, false));
    }

    [Fact]
    public void NameProblems()
    {
        var store = Store(out _);
        var list = store.CreateList("Culto");
        // Names are trimmed; 41 characters is too long; duplicates ignore case and include
        // built-in names; passing a list's own id leaves that list out of the duplicate check.
        Assert.Equal("user_lists_name_empty", store.NameProblem("  ", null));
        Assert.Equal("user_lists_name_too_long", store.NameProblem(new string('x', 41), null));
        Assert.Equal("user_lists_name_duplicate", store.NameProblem(" culto ", null));
        Assert.Equal("user_lists_name_duplicate", store.NameProblem("favoritos", null));
        Assert.Null(store.NameProblem("CULTO", list.Id));
    }
}
