namespace OtrosHimnarios.Core;

/// <summary>
/// What the stage presents - a piece of a stanza, and which one. Classic
/// presentations *are* the stanzas; adapted ones are pieces.
/// </summary>
public sealed record StageUnit(
    int Stanza,           // the stanza this piece belongs to
    int Part,             // which piece, counting from 0
    int Parts,            // how many pieces that stanza has
    string Text,          // the lines to show
    int FirstWord,        // the index of the piece's first word
    int WordCount);       // how many words it shows

/// <summary>
/// What the stage presents, and when (v1.7.7).
///
/// A StageLayout holds the presentations exactly as the stage runs them -
/// one unit per presentation, with the word positions each one covers.
/// The stage shows units from here; sync asks the layout which one is on,
/// never the stanza.
/// </summary>
public sealed class StageLayout
{
    private readonly List<StageUnit> _units = new();
    private readonly List<int> _stanzaFirstUnit = new();  // stanza -> first unit
    private readonly List<int> _wordUnit = new();         // word  -> unit

    public StageLayout(IReadOnlyList<string> estrofas, bool adapted)
    {
        Adapted = adapted;
        // This is a running word index across all stanzas. A unit's FirstWord is global, not
        // relative to its stanza.
        var word = 0;
        for (var s = 0; s < estrofas.Count; s++)
        {
            var whole = estrofas[s];
            var screens = new List<string> { whole };
            if (adapted)
            {
                // A stanza whose adapted form would lose or invent a word is
                // shown whole: never desynchronise sync from a layout it
                // cannot reproduce.
                var alt = StanzaScreens.Screens(whole)
                    .Select(lines => string.Join("\n", lines)).ToList();
                // Only the word counts are compared, because every unit's word range is derived
                // from counts alone.
                if (StanzaScreens.Words(string.Join("\n", alt)).Count
                    == StanzaScreens.Words(whole).Count)
                    screens = alt;
            }
            // This records the index before adding, so it points at the stanza's first unit.
            _stanzaFirstUnit.Add(_units.Count);
            for (var i = 0; i < screens.Count; i++)
            {
                var n = StanzaScreens.Words(screens[i]).Count;
                var u = _units.Count;
                _units.Add(new StageUnit(s, i, screens.Count, screens[i], word, n));
                // One entry per word, so the list's length equals the total word count, and
                // UnitOfWord rejects anything past it.
                for (var k = 0; k < n; k++) _wordUnit.Add(u);
                word += n;
            }
        }
    }

    public bool Adapted { get; }
    public IReadOnlyList<StageUnit> Units => _units;
    public int Count => _units.Count;
    public IEnumerable<string> Texts => _units.Select(u => u.Text);

    /// <summary>The stanza a unit belongs to - the only place a unit is
    /// ever read back into terms the rest of the engine understands.</summary>
    public int StanzaOf(int unit) =>
        unit >= 0 && unit < _units.Count ? _units[unit].Stanza : -1;

    /// <summary>The stanza's first unit; a stanza past the end falls to the
    /// last stanza's first unit.</summary>
    public int FirstUnitOf(int stanza) =>
        stanza >= 0 && _stanzaFirstUnit.Count > 0
            ? _stanzaFirstUnit[Math.Min(stanza, _stanzaFirstUnit.Count - 1)] : -1;

    /// <summary>The unit a stanza word sits on.</summary>
    public int UnitOfWord(int word) =>
        word >= 0 && word < _wordUnit.Count ? _wordUnit[word] : -1;

    /// <summary>The unit to show at an elapsed time (v1.7.7). A classic
    /// layout is the engine's stanza, unchanged. An adapted one holds the
    /// unit that owns the word being sung; when that word does not lie in
    /// the current stanza, the stanza's first unit is shown.</summary>
    public int UnitAt(KaraokeEngine engine, double elapsedMs)
    {
        var stanza = engine.StanzaAt(elapsedMs);
        // A classic layout has exactly one unit per stanza, so the stanza index doubles as the
        // unit index.
        if (!Adapted) return stanza;
        var word = engine.WordIndexAt(elapsedMs);
        // A word located in another stanza falls back to the first unit rather than jumping
        // screens.
        if (engine.Locate(word) is { } p && p.Stanza == stanza)
            return UnitOfWord(word);
        // Returns -1 for a negative stanza or an empty layout, and clamps a stanza past the end to
        // the last stanza.
        return FirstUnitOf(stanza);
    }
}
