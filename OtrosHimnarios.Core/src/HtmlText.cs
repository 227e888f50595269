using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace OtrosHimnarios.Core;

/// <summary>
/// Turns lyrics out of the index's HTML-ish markup into plain text — <c>&lt;br/&gt;</c> into
/// newlines, the named and numeric entities the index actually uses into their characters,
/// everything else dropped. The small vocabulary the index is known to use gets decoded by
/// hand; an entity not on the list stays as typed.
/// </summary>
public static class HtmlText
{
    // The entities the indexes actually use — accents first, since that's what a himnario's
    // Spanish (and Portuguese) text is overwhelmingly made of.
    private static readonly Dictionary<string, string> Named = new(System.StringComparer.Ordinal)
    {
        ["aacute"] = "á", ["eacute"] = "é", ["iacute"] = "í", ["oacute"] = "ó", ["uacute"] = "ú",
        ["Aacute"] = "Á", ["Eacute"] = "É", ["Iacute"] = "Í", ["Oacute"] = "Ó", ["Uacute"] = "Ú",
        ["agrave"] = "à", ["egrave"] = "è", ["igrave"] = "ì", ["ograve"] = "ò", ["ugrave"] = "ù",
        ["Agrave"] = "À", ["Egrave"] = "È", ["Igrave"] = "Ì", ["Ograve"] = "Ò", ["Ugrave"] = "Ù",
        ["acirc"] = "â", ["ecirc"] = "ê", ["icirc"] = "î", ["ocirc"] = "ô", ["ucirc"] = "û",
        ["atilde"] = "ã", ["otilde"] = "õ", ["Atilde"] = "Ã", ["Otilde"] = "Õ",
        ["ccedil"] = "ç", ["Ccedil"] = "Ç", ["ntilde"] = "ñ", ["Ntilde"] = "Ñ",
        ["uuml"] = "ü", ["Uuml"] = "Ü", ["iuml"] = "ï", ["euml"] = "ë",
        ["iexcl"] = "¡", ["iquest"] = "¿",
        ["ldquo"] = "“", ["rdquo"] = "”", ["lsquo"] = "‘", ["rsquo"] = "’",
        ["laquo"] = "«", ["raquo"] = "»", ["hellip"] = "…", ["deg"] = "°",
        ["ndash"] = "–", ["mdash"] = "—", ["ordm"] = "º", ["ordf"] = "ª", ["middot"] = "·",
        ["copy"] = "©", ["nbsp"] = "\u00A0",
        ["amp"] = "&", ["lt"] = "<", ["gt"] = ">", ["quot"] = "\"", ["apos"] = "'",
    };

    /// <remarks>
    /// One pass, left to right. A break becomes a newline wherever it sits; anything else that
    /// opens with <c>&lt;</c> is dropped through to its <c>&gt;</c>; an entity is decoded; and
    /// each run of whitespace collapses to a single space, dropped at the start and after a newline.
    /// </remarks>
    public static string Decode(string html)
    {
        // Null and empty both give "", so callers never get null back.
        if (string.IsNullOrEmpty(html)) return "";
        var sb = new StringBuilder(html.Length);
        int i = 0;
        while (i < html.Length)
        {
            char c = html[i];
            if (c == '<')
            {
                // A '<' with no later '>' is not a tag. It falls through and is kept as a literal
                // character.
                int end = html.IndexOf('>', i + 1);
                if (end > i)
                {
                    // Tags other than a break are removed without leaving a space, so "a<b>c"
                    // comes out as "ac".
                    if (IsBreak(html.AsSpan(i + 1, end - i - 1))) sb.Append('\n');
                    // Skips past the closing '>'. Attributes and any text inside the tag never
                    // reach the output.
                    i = end + 1;
                    continue;
                }
            }
            else if (c == '&' && TryEntity(html, i, out var decoded, out int length))
            {
                // Decoded text is appended as is and never collapsed, so "&nbsp;" stays a no-break
                // space and "&#10;" becomes a real newline.
                sb.Append(decoded);
                i += length;
                continue;
            }

            // Whitespace only collapses when it comes from the source text. A space is written
            // only after visible text, so leading whitespace and whitespace right after a break
            // disappear.
            if (c is ' ' or '\t' or '\n' or '\r' or '\f')
            {
                // A space that comes before a break is kept: "a <br/>b" gives "a \nb".
                // DecodeStanza trims only the end, so that space stays inside the text.
                if (sb.Length > 0 && sb[^1] is not ' ' and not '\n') sb.Append(' ');
                i++;
                continue;
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// A stanza as callers want it: the same decoding, with trailing spaces and newlines
    /// stripped off.
    /// </summary>
    public static string DecodeStanza(string html) => Decode(html).TrimEnd(' ', '\n');

    /// <summary>A title as callers want it: the same decoding, with the surrounding spaces off.</summary>
    public static string DecodeTitle(string html) => Decode(html).Trim(' ', '\n');

    /// <summary><c>br</c>, <c>&lt;br/&gt;</c> or <c>&lt;br /&gt;</c>.</summary>
    private static bool IsBreak(ReadOnlySpan<char> inside) =>
        inside.Trim().TrimEnd('/').Trim().Equals("br", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An entity starting at <paramref name="at"/> (which is a <c>&amp;</c>): a named or
    /// numeric (<c>#38</c>, <c>#x26</c>) one, decoded, or <c>false</c> when what's there
    /// isn't an entity at all — length and all, so the caller keeps the characters as they were.
    /// </summary>
    private static bool TryEntity(string text, int at, out string decoded, out int length)
    {
        decoded = "";
        length = 0;
        // The search starts after the '&'. The first ';' decides the name, even if another '&'
        // comes before it.
        int semi = text.IndexOf(';', at + 1);
        // The name can be at most 11 characters. For "&middot;" at 0, the ';' is at 7, which
        // passes.
        if (semi < 0 || semi - at > 12) return false; // entities aren't long; a `;` miles away is a coincidence

        string name = text.Substring(at + 1, semi - at - 1);
        // "&;" is not an entity.
        if (name.Length == 0) return false;

        if (name[0] == '#')
        {
            int scalar = 0;
            // "&#x26;" reads as hex 0x26 and "&#38;" as decimal 38; both give '&'. "&#;" and
            // "&#x;" fail to parse and are kept as typed.
            bool hex = name.Length > 1 && name[1] is 'X' or 'x';
            bool parsed = hex
                ? int.TryParse(name.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out scalar)
                : name.Length > 1 && int.TryParse(name.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out scalar);
            // Zero, values past U+10FFFF and lone surrogates are rejected here because
            // ConvertFromUtf32 would throw on them. An overflowing number is also rejected, since
            // TryParse fails on it.
            if (!parsed || scalar <= 0 || scalar > 0x10FFFF || scalar is >= 0xD800 and <= 0xDFFF) return false;
            decoded = char.ConvertFromUtf32(scalar);
        }
        else if (!Named.TryGetValue(name, out decoded))
        {
            return false;
        }

        // Covers the '&' through the ';'. "&amp;" at 0 with ';' at 4 gives 5.
        length = semi - at + 1;
        return true;
    }
}
