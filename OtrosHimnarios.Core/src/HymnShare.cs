namespace OtrosHimnarios.Core;

/// <summary>
/// How a hymn is shared with someone: a web URL built from the hymnal's own address pattern, and
/// the text that goes with it.
/// </summary>
public static class HymnShare
{
    /// <summary>The hymn's page, or <c>""</c> when the hymnal has no web counterpart — the share
    /// simply omits it then, rather than linking somewhere wrong.</summary>
    public static string Url(Hymnal hymnal, string number)
    {
        if (!hymnal.HasWeb) return "";
        // A blank number stays blank, so the link then ends at the base address.
        var n = number.Trim().TrimStart('0');   // the pattern wants 53, not 053 — 0 stays 0
        // An all-zero number such as "000" is trimmed to nothing, so it is set back to "0".
        if (n.Length == 0 && number.Trim().Length > 0) n = "0";
        return hymnal.WebItemBase + n;
    }

    /// <summary>The share text: title and number, and — where the
    /// hymnal has one — its web address.</summary>
    public static string Text(Himno hymn, Hymnal hymnal)
    {
        // ShareText takes the number as {0} and the title as {1}; a pattern with other
        // placeholders throws FormatException.
        var text = string.Format(hymnal.ShareText, hymn.NumeroHimno, hymn.TituloHimno);
        return hymnal.HasWeb ? text + "\n" + Url(hymnal, hymn.NumeroHimno) : text;
    }
}
