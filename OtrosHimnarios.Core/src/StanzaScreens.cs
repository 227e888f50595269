using System.Text.RegularExpressions;

namespace OtrosHimnarios.Core;

/// <summary>
/// How a stanza may be staged (v1.7.0): the author chose the style.
///   "normal"  — the classic look: the stanza is shown whole
///   "adapted" — the stanza is broken in the middle of its long lines so a
///               row holds half a line (~45 characters, the eyes don't have
///               to travel as far) and a screen holds two rows
/// Sync follows the displayed text, so this is only packaging.
/// </summary>
public static class StanzaScreens
{
    public const string Normal = "normal";
    public const string Adapted = "adapted";

    /// <summary>Widest row of text the stage gives a line (v1.7.7): anything
    /// longer is broken in two and the second half becomes its own row, so
    /// nothing is ever cut off on the right.</summary>
    public const int MaxLine = 45;
    /// <summary>Rows a screen of the normal stanza holds.</summary>
    public const int MaxLines = 2;

    private static readonly Regex Label = new(
        @"^\s*(coro|côro|estribillo|chorus|refrain|refrão)\s*:\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private const string After = ",;:.!?";
    private const string Before = "¡¿";

    /// <summary>
    /// Any value other than "normal" counts as adapted.
    /// </summary>
    public static bool IsAdapted(string mode) => mode != Normal;

    /// <summary>Break a line too wide for the screen in two at a natural
    /// point: near the middle when possible, after punctuation or before ¡¿
    /// preferably, otherwise not after a short word (preposition territory).
    /// Each half is re-split until it fits, so a word too long for any cut
    /// survives whole.</summary>
    public static List<string> SplitLong(string line)
    {
        // A line that fits, or has no space to cut at, is returned as the only row. This also ends
        // the recursion, because each half is shorter than its parent.
        if (line.Length <= MaxLine || !line.Contains(' '))
            return new List<string> { line };
        // Fractional, so an odd length has no cut exactly at the middle. For example, a
        // 61-character line gives 30.5, and cuts at 30 and 31 are equally close.
        var middle = line.Length / 2.0;
        var cuts = new List<int>();
        // The first and last characters are never candidates, so neither half starts out empty.
        for (var i = 1; i < line.Length - 1; i++)
            if (line[i] == ' ')
                cuts.Add(i);
        if (cuts.Count == 0)
            return new List<string> { line };
        // Prefer a cut after punctuation near the middle; then any cut that
        // does not strand a short word at the end; then the closest to middle.
        var options = cuts.Where(i => line.Length * 0.25 <= i && i <= line.Length * 0.75
                                  && (After.Contains(line[i - 1]) || Before.Contains(line[i + 1])))
                          .ToList();
        if (options.Count == 0)
            options = cuts.Where(i =>
            {
                // This is the word just before the cut, counted in letters only, so punctuation
                // does not make a short word look long.
                var last = line.Substring(0, i).Split(' ')[^1];
                // No cut strands a short word at the end (a preposition or a
                // lone letter).
                return last.Count(char.IsLetter) > 3;
            }).ToList();
        // If no rule matches, any space will do, so a line with a space is always cut.
        var pool = options.Count > 0 ? options : cuts;
        var best = pool[0];
        foreach (var i in pool)
            if (Math.Abs(i - middle) < Math.Abs(best - middle)
                || (Math.Abs(i - middle) == Math.Abs(best - middle) && i < best)) best = i;
        var head = line[..best].TrimEnd(' ');
        var tail = line[(best + 1)..].TrimStart(' ');
        // Each half is split again until it fits, so one line can yield three or more rows.
        var rows = SplitLong(head);
        rows.AddRange(SplitLong(tail));
        return rows;
    }

    /// <summary>The screens a stanza shows, as groups of at most two rows
    /// (a chorus label goes on top of the first).</summary>
    public static List<List<string>> Screens(string stanza)
    {
        // Blank lines are dropped, so stanza spacing never turns into empty rows.
        var lines = stanza.Split('\n').Select(l => l.Trim())
                          .Where(l => l.Length > 0).ToList();
        string? label = null;
        // Only the first non-blank line is checked for a label, and it is taken out before
        // splitting so it never counts as a row.
        if (lines.Count > 0 && Label.IsMatch(lines[0]))
        {
            label = lines[0];
            lines.RemoveAt(0);
        }
        var screens = new List<List<string>>();
        string? pending = null;
        foreach (var line in lines)
        {
            var rows = SplitLong(line);
            if (rows.Count > 1)
            {
                // A waiting short line is flushed alone, so the rows of a broken line always start
                // a screen of their own.
                if (pending != null)
                {
                    screens.Add(new List<string> { pending });
                    pending = null;
                }
                for (var i = 0; i < rows.Count; i += MaxLines)
                    screens.Add(rows.Skip(i).Take(MaxLines).ToList());
                continue;
            }
            if (pending == null)
            {
                pending = line;
                continue;
            }
            // Two unbroken lines in a row share one screen.
            screens.Add(new List<string> { pending, line });
            pending = null;
        }
        if (pending != null)
            screens.Add(new List<string> { pending });
        if (screens.Count == 0)
            screens.Add(new List<string>());
        if (label != null)
            screens[0].Insert(0, label);
        return screens;
    }

    /// <summary>The words of a text, in reading order, each with where it
    /// starts and how long it is - split on whitespace only.</summary>
    public static List<(int Start, int Length)> Words(string text)
    {
        var words = new List<(int, int)>();
        var i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            if (i >= text.Length) break;
            var start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            words.Add((start, i - start));
        }
        return words;
    }
}
