/*
 * Checks HymnShare: the share text names the hymn in the hymnal's language and adds the hymn's
 * page only when the hymnal has a site, and the link drops the number's leading zeros.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>Sharing a hymn: its text, and its page where the hymnal has a site.</summary>
public class ShareTests
{
    [Fact]
    public void AHymnalWithoutASiteSharesTheTextAlone()
    {
        var hymn = new HymnRepository(RepoPaths.Content, Hymnals.AntiguoPt).Find(1)!;

        // AntiguoPt has no site, so Url is empty and the text carries no link line.
        Assert.Equal("", HymnShare.Url(Hymnals.AntiguoPt, hymn.NumeroHimno));
        Assert.Equal($"Hino 1, {hymn.TituloHimno}, de Antigos Hinos para Adventistas", HymnShare.Text(hymn, Hymnals.AntiguoPt));
    }

    [Fact]
    public void TheLinkDropsLeadingZerosButKeepsAZero()
    {
        var hymn = new Himno { NumeroHimno = "053", TituloHimno = "Santo" };
        string page = Hymnals.Antiguo.WebItemBase;

        Assert.Equal($"Himno 053, Santo, del Antiguo Himnario Adventista\n{page}53", HymnShare.Text(hymn, Hymnals.Antiguo));
        // The number is trimmed, and a number made only of zeros becomes a single 0.
        Assert.Equal(page + "0", HymnShare.Url(Hymnals.Antiguo, " 000 "));
    }
}
