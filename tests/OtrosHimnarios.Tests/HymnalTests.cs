/*
 * Checks the Hymnals catalogue: the switcher list built from the Antiguo language, Resolve's
 * fallback for unknown ids, the mapping from locale to language, and the resource types and
 * qualities each hymnal declares.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>The hymnal switcher: which hymnals it offers, in which language, and what each carries.</summary>
public class HymnalTests
{
    [Fact]
    public void SwitcherOffersTheAntiguoInTheComputersLanguage()
    {
        var settings = Temp.Settings("pt-PT");
        var switcher = Hymnals.Switcher(settings.AntiguoLanguage);

        // With a pt-PT locale the Antiguo slot holds the Portuguese edition, and shortcuts are the
        // 1-based positions.
        Assert.Equal([Hymnals.AntiguoPt, Hymnals.Infantil, Hymnals.Coritos], switcher);
        Assert.Equal([1, 2, 3], switcher.Select(h => h.Shortcut));
        settings.HymnalId = switcher[2].Id;
        Assert.Same(Hymnals.Coritos, settings.Hymnal);
    }

    [Fact]
    public void ResolveLocalesAndResourceTypes()
    {
        // An unknown id resolves to the Spanish Antiguo.
        Assert.Same(Hymnals.Antiguo, Hymnals.Resolve("other", "es"));
        Assert.Same(Hymnals.Infantil, Hymnals.Resolve(Hymnals.InfantilId, "pt"));
        // ' PT_br ' maps to pt despite the spaces, case and underscore, while the word portuguese
        // and null both map to es.
        Assert.Equal(("pt", "es", "es"), (Hymnals.LanguageForLocale(" PT_br "), Hymnals.LanguageForLocale("portuguese"), Hymnals.LanguageForLocale(null)));
        Assert.Equal(["Cantado", "Instrumental", "AlternateImgs", "NotesImgs"], Hymnals.Antiguo.ResourceTypes);
        Assert.Equal(["Cantado"], Hymnals.Infantil.ResourceTypes);
        Assert.Empty(Hymnals.Coritos.QualitiesFor("NotesImgs"));
    }
}
