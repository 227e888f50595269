namespace OtrosHimnarios.Core;

/// Pure-logic engine for karaoke presentation and export. Times arrive in
/// seconds and are scaled ×1000 once at construction.
public sealed class KaraokeEngine
{
    private readonly List<double> _timesMs;

    public string Titulo { get; }
    public IReadOnlyList<string> Estrofas { get; }
    public IReadOnlyList<double> TimesMs => _timesMs; // ms, scaled 1000, in word order
    public int WordCount => _words.Count;

    /// Last time in ms, or 0 without times.
    public double TotalMs => _timesMs.Count > 0 ? _timesMs[^1] : 0;

    public double FirstWordMs => _timesMs.Count > 0 ? _timesMs[0] : 0;

    public bool IsConsistent => _timesMs.Count == _words.Count && _words.Count > 0;

    private readonly List<WordPosition> _words = new();
    private readonly List<int> _stanzaFirstWord = new(); // first flat word index of each stanza
    private readonly List<double> _stanzaSwitchMs = new(); // when each stanza (2nd onward) becomes active

    public KaraokeEngine(string titulo, IReadOnlyList<string> estrofas, IReadOnlyList<double> timesSeconds)
    {
        Titulo = titulo;
        Estrofas = estrofas;
        // Times are not sorted or checked here; WordIndexAt and StanzaAt assume they rise in word
        // order.
        _timesMs = timesSeconds.Select(t => t * 1000).ToList(); // scale once
        // Character offset of each stanza's text inside the concatenated karaoke text:
        // title + "\n\n", then each stanza + "\n\n".
        var runningOffset = titulo.Length + 2;

        // Each stanza adds its length plus 2 for the "\n\n" after it, so with a 5-char title and
        // stanzas of 10 and 8 chars the offsets are 7 and 19.
        for (var i = 0; i < estrofas.Count; runningOffset += estrofas[i].Length + 2, i++)
        {
            _stanzaFirstWord.Add(_words.Count);
            _stanzaOffsetInFullText.Add(runningOffset);
            var s = estrofas[i];
            // Words are maximal runs of non-whitespace; w restarts at 0 in each stanza, and a
            // stanza of only whitespace adds no words.
            for (int start = 0, w = 0; start < s.Length;)
            {
                while (start < s.Length && char.IsWhiteSpace(s[start])) start++;
                if (start >= s.Length) break;
                var end = start;
                while (end < s.Length && !char.IsWhiteSpace(s[end])) end++;
                _words.Add(new WordPosition(i, w++, start, end - start));
                start = end;
            }
        }

        // Stanza 0 gets no switch time, so _stanzaSwitchMs[k] belongs to stanza k+1 and stays in
        // stanza order.
        for (var s = 1; s < estrofas.Count; s++)
        {
            var first = _stanzaFirstWord[s];
            var lastOfPrev = first - 1;
            if (first < _timesMs.Count && lastOfPrev >= 0 && lastOfPrev < _timesMs.Count)
            {
                var t0 = _timesMs[lastOfPrev];
                var t1 = _timesMs[first];
                // The switch falls a third of the way through the gap between stanzas, so 9000 and
                // 12000 ms switch at 10000 ms.
                _stanzaSwitchMs.Add(t0 + (t1 - t0) / 3.0);
            }
            else if (first < _timesMs.Count)
                _stanzaSwitchMs.Add(_timesMs[first]);
            else
                _stanzaSwitchMs.Add(double.MaxValue);
        }
    }

    /// Splits a text into its words on any whitespace.
    public static List<string> WordsOf(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();

    /// The spoken word index at this moment, or -1 before the first.
    public int WordIndexAt(double elapsedMs)
    {
        // Binary search for the count of times at or before elapsedMs; equal times count as
        // reached.
        var lo = 0; // upper bound: first TimesMs[i] > elapsedMs
        var hi = _timesMs.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (_timesMs[mid] <= elapsedMs) lo = mid + 1;
            else hi = mid;
        }

        // lo - 1 is -1 before the first time, and the clamp keeps the index inside _words when
        // there are more times than words.
        return Math.Min(lo - 1, _words.Count - 1);
    }

    public WordPosition? Locate(int wordIndex) =>
        wordIndex < 0 || wordIndex >= _words.Count ? null : _words[wordIndex];

    public double TimeOfWord(int wordIndex) =>
        _timesMs.Count == 0 ? 0 : _timesMs[Math.Clamp(wordIndex, 0, _timesMs.Count - 1)];

    /// The stanza to display at this moment, clamped between 0 and the last stanza.
    public int StanzaAt(double elapsedMs)
    {
        var switches = 0;
        foreach (var ms in _stanzaSwitchMs)
        {
            // Written as !(>=) so that a NaN elapsedMs stops at zero switches.
            if (!(elapsedMs >= ms)) break;
            switches++;
        }
        // With no stanzas this returns 0, which is not a valid stanza index.
        return Math.Min(switches, Math.Max(0, Estrofas.Count - 1));
    }

    public int FirstWordOfStanza(int stanza) =>
        stanza < 0 || stanza >= _stanzaFirstWord.Count ? 0 : _stanzaFirstWord[stanza];

    /// Character offset of the word inside the concatenated karaoke full text.
    public int OffsetInFullText(WordPosition word) => _stanzaOffsetInFullText[word.Stanza] + word.Start;
    private readonly List<int> _stanzaOffsetInFullText = new();

    public bool IsUnsungLabel(WordPosition word)
    {
        var s = Estrofas[word.Stanza].Substring(word.Start, word.Length);
        // Exact, case-sensitive match on the whole word, so "coro:" or "Coro" are not labels.
        return s == "Coro:" || s == "Côro:"; // lyrics labels, never sung
    }
}

/// Slide-timing engine. Slide times arrive in seconds; scaled ×1000 once at
/// construction. The first page is shown 2 s before the first time
/// (max(0, firstMs − 2000)).
public sealed class SlideTimingEngine
{
    private readonly List<double> _timesMs;

    public int PageCount { get; }

    public SlideTimingEngine(IReadOnlyList<double> timesSeconds, int pageCount)
    {
        _timesMs = timesSeconds.Select(t => t * 1000).ToList(); // seconds, scaled once
        PageCount = pageCount;
    }

    public bool HasTimes => _timesMs.Count > 0;

    public double TotalMs => _timesMs.Count > 0 ? _timesMs[^1] : 0;

    public double FirstMs => _timesMs.Count > 0 ? _timesMs[0] : 0;

    /// Current visible page: 0 = cover; page i>=1 after the matching time.
    public int PageAt(double elapsedMs)
    {
        if (_timesMs.Count == 0 || PageCount <= 1) return 0;
        // Cover until the first time minus 2 s; then page 1 until the second time.
        var page = 0;
        // Page 1 shows 2000 ms early: with a first time of 5000 ms it appears at 3000 ms.
        if (elapsedMs >= _timesMs[0] - 2000)
        {
            page = 1;
            for (var i = 1; i < _timesMs.Count; i++)
            {
                // Pages after 1 show at their own time with no lead; page i+1 follows time i.
                if (!(elapsedMs >= _timesMs[i])) break;
                page = i + 1;
            }
        }

        // Extra times beyond the pages keep the last page; PageCount of 1 or less always gives the
        // cover.
        return Math.Min(page, PageCount - 1);
    }

    /// Time at which a given page is first shown (page 1 = first time minus 2 s).
    public double TimeOfPage(int page)
    {
        if (page <= 0 || _timesMs.Count == 0) return 0;
        if (page == 1) return Math.Max(0, _timesMs[0] - 2000);
        // Mirrors PageAt, where page p (p >= 2) starts at time p-1; pages past the last time reuse
        // it.
        return _timesMs[Math.Clamp(page - 1, 0, _timesMs.Count - 1)];
    }
}
