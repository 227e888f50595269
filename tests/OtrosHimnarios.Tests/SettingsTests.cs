/*
 * Checks AppSettings. Values set through its properties persist to a JSON file. Favourites,
 * colours and the default type are kept per hymnal and swap when HymnalId changes. Load copes with
 * hand-edited or unreadable files, and the locale passed to Load fixes the Antiguo language only
 * on first read. Also checks the fallbacks of the Strings lookup.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>Settings kept in their file, per hymnal where they belong; and the strings' languages.</summary>
public class SettingsTests
{
    private static string NewFile() => Path.Combine(Temp.Dir(), "settings.json");

    [Fact]
    public void ValuesSurviveAReloadAndPerHymnalValuesStayWithTheirHymnal()
    {
        string file = NewFile();
        var settings = AppSettings.Load(file, "es");
        settings.HymnalId = Hymnals.InfantilId;
        settings.FavoritesCsv = ",2,";
        settings.TextColor = 0xFF112233;
        settings.DefaultHimnarioType = "NotesImgs";
        // Infantil does not keep NotesImgs as asked; it reads back as MickeCastImgs.
        Assert.Equal("MickeCastImgs", settings.DefaultHimnarioType);
        settings.TextSize = 200;
        settings.HymnalId = Hymnals.AntiguoPtId;
        // Favourites are per hymnal, so the Portuguese Antiguo starts empty.
        Assert.Equal("", settings.FavoritesCsv);
        settings.FavoritesCsv = ",1,";
        settings.DefaultHimnarioType = "NotesImgs";

        var again = AppSettings.Load(file, "es");
        // After the reload, the Portuguese edition keeps SwitcherId antiguo and AntiguoLanguage
        // pt, and the TextSize of 200 reads as 150.
        Assert.Equal((Hymnals.AntiguoPt, "antiguo", "pt"), (again.Hymnal, again.SwitcherId, again.AntiguoLanguage));
        Assert.Equal((",1,", "NotesImgs", 150), (again.FavoritesCsv, again.DefaultHimnarioType, again.TextSize));
        again.HymnalId = "no-such-hymnal";
        // An unknown id leaves the selected hymnal as it was.
        Assert.Equal(Hymnals.AntiguoPt, again.Hymnal);
        again.HymnalId = Hymnals.InfantilId;
        Assert.Equal((",2,", 0xFF112233u), (again.FavoritesCsv, again.TextColor));
        again.HymnalId = Hymnals.AntiguoId;
        // Choosing the Spanish Antiguo sets the language back to es, and that edition has its own
        // empty favourites.
        Assert.Equal(("es", ""), (again.AntiguoLanguage, again.FavoritesCsv));
    }

    [Fact]
    public void TheAntiguoLanguageIsFixedFromTheComputersLocaleOnFirstRead()
    {
        string file = NewFile();
        // On a fresh file pt_BR selects the Portuguese Antiguo; the later es-ES load keeps pt
        // because the language is already stored.
        Assert.Equal(Hymnals.AntiguoPt, AppSettings.Load(file, "pt_BR").Hymnal);
        Assert.Equal("pt", AppSettings.Load(file, "es-ES").AntiguoLanguage);
    }

    [Fact]
    public void HandEditedAndUnreadableFilesAreReadSafely()
    {
        string file = NewFile();
        // A colour may be a signed number or a numeric string: -256 and 4294967040 both read as
        // 0xFFFFFF00. A size of 5 reads as 20.
        File.WriteAllText(file, """{"AntiguoLanguage": "es", "antiguoDefaultTextColor": -256, "antiguoDefaultKareokeColor": "4294967040", "DefaultTextSize": 5}""");
        var settings = AppSettings.Load(file);
        Assert.Equal((0xFFFFFF00u, 0xFFFFFF00u, 20), (settings.TextColor, settings.KaraokeColor, settings.TextSize));

        foreach (var broken in new[] { "{ not json", "[1, 2]" })
        {
            File.WriteAllText(file, broken);
            settings = AppSettings.Load(file, "es");
            // Malformed JSON and a root that is not an object both load as empty settings, and the
            // next write leaves a file that reloads.
            Assert.Null(settings.GetStringOrNull("DefaultTextSize"));
            settings.TextSize = 30;
            Assert.Equal(30, AppSettings.Load(file, "es").TextSize);
        }
    }

    [Fact]
    public void StringsFallBackToSpanishAndThenToTheKey()
    {
        // en has no entry for this key here, so the Spanish text is returned.
        Assert.Equal(("Português", "Portugués"), (Strings.T("lenguaje_portugues", "pt"), Strings.T("lenguaje_portugues", "en")));
        Assert.Equal("no_such_key", Strings.T("no_such_key", "pt"));
    }
}
