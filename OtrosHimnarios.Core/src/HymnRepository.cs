using System.Text.Json;
using System.Threading;

namespace OtrosHimnarios.Core;

/// <summary>
/// Loads the whole catalogue once at construction; hymn texts and timings are read from disk on
/// each call, so callers that need them repeatedly should hold the results.
/// </summary>
public sealed class HymnRepository
{
    public string AssetsRoot { get; }
    public Hymnal Hymnal { get; }
    public IReadOnlyList<Himno> Himnos { get; }
    public int Count => Himnos.Count;

    /// <summary>Optional sync-fix store. <c>null</c> keeps vetted copies unrecorded.</summary>
    private readonly TimingFixStore? _timingFixes;

    /// <param name="assetsRoot">Directory holding <c>&lt;hymnal-id&gt;/</c> folders.</param>
    public HymnRepository(string assetsRoot, Hymnal hymnal, TimingFixStore? timingFixes = null)
    {
        AssetsRoot = assetsRoot;
        Hymnal = hymnal;
        _timingFixes = timingFixes;
        // Only image hymnals read nuevo.json; for the rest every hymn's Nuevo ends up as an empty
        // string.
        var nuevo = hymnal.HasImages ? LoadNuevo() : new Dictionary<string, string>();
        Himnos = LoadCatalogue(nuevo);
    }

    /// <summary>Folder holding this hymnal's JSON + times + audio.</summary>
    public string ContentDir => Path.Combine(AssetsRoot, Hymnal.Id);

    /// <summary>The in‑app background images (<c>bk_viewer_default*.jpg</c>) from this hymnal's
    /// carried assets. Empty when not present.</summary>
    public IReadOnlyList<string> BundledBackgrounds()
    {
        // An empty BackgroundsId falls back to this hymnal's own folder, so hymnals can share one
        // set of backgrounds.
        var dir = Path.Combine(AssetsRoot, Hymnal.BackgroundsId.Length > 0 ? Hymnal.BackgroundsId : Hymnal.Id, "backgrounds");
        if (!Directory.Exists(dir)) return [];
        // Ordered by the number after the name; a file without a number goes last.
        return Directory.EnumerateFiles(dir, "bk_viewer_default*.jpg")
            .Select(p => { int n; return (p, int.TryParse(Path.GetFileNameWithoutExtension(p)["bk_viewer_default".Length..], out n) ? n : int.MaxValue); })
            .OrderBy(x => x.Item2).Select(x => x.p).ToList();
    }

    // ---------- loading ----------

    private Dictionary<string, string> LoadNuevo()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var path = Path.Combine(ContentDir, "nuevo.json");
        if (!File.Exists(path)) return result;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        foreach (var p in doc.RootElement.EnumerateObject())
        {
            // Non-string values keep their raw JSON text, so a number or object still yields a
            // non-empty entry.
            var v = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
            // Empty strings are dropped, which makes a missing entry and an empty one look the
            // same to callers.
            if (!string.IsNullOrEmpty(v)) result[p.Name] = v!;
        }
        return result;
    }

    private List<Himno> LoadCatalogue(Dictionary<string, string> nuevo)
    {
        var path = Path.Combine(ContentDir, Hymnal.IndexFile);
        // Trailing commas are accepted because catalogue files may carry them; any other malformed
        // JSON throws out of the constructor.
        using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowTrailingCommas = true });
        var result = new List<Himno>();
        foreach (var element in doc.RootElement.EnumerateArray())
        {
            var himno = ReadHimno(element);
            // Lookup is by NumeroHimno with ordinal comparison, so "053" and "53" are different
            // keys.
            himno.Nuevo = nuevo.GetValueOrDefault(himno.NumeroHimno, "");
            result.Add(himno);
        }
        return result;
    }

    private static Himno ReadHimno(JsonElement element)
    {
        var himno = new Himno
        {
            TituloHimno = HtmlText.DecodeTitle(ReadString(element, "tituloHimno") ?? ReadString(element, "titulo") ?? "NA"),
            NumeroHimno = ReadString(element, "numeroHimno") ?? ReadString(element, "numero") ?? "NA",
            Notes = ReadString(element, "notes") ?? "",
            NombreAudio = ReadString(element, "nombreAudio") ?? "",
            Categoria = ReadString(element, "categoria") ?? "",
        };
        var slides = ReadString(element, "slides");
        // A missing or non-numeric slide count becomes 0 rather than failing the whole entry.
        himno.Slides = int.TryParse(slides, out var s) ? s : 0;
        if (element.TryGetProperty("estrofas", out var estrofas) && estrofas.ValueKind == JsonValueKind.Array)
            foreach (var e in estrofas.EnumerateArray())
                himno.Estrofas.Add(HtmlText.DecodeStanza(e.GetString()));
        return himno;
    }

    /// <summary>Reads a property as display text. Catalogues may store numbers like
    /// <c>"numero": 1</c> as a JSON number rather than a string; a plain
    /// <c>GetString()</c> would throw an <c>InvalidOperationException</c> that
    /// <c>TryParse</c> in <c>ReadHimno</c> does not catch.</summary>
    private static string? ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value)) return null;
        // Booleans, arrays and objects also come back as raw JSON text rather than null.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.Null => null,
            _ => value.GetRawText(),
        };
    }

    /// <summary>Catalogue entry at a 1‑based position, or <c>null</c>.</summary>
    public Himno? Find(int number) =>
        number >= 1 && number <= Himnos.Count ? Himnos[number - 1] : null;

    /// <summary>The full entry for one hymn (slides + estrofas).</summary>
    public Himno LoadFull(Himno catalogueEntry)
    {
        // The per-hymn file is named after NumeroHimno exactly as written, including any leading
        // zeros.
        var path = Path.Combine(ContentDir, $"{catalogueEntry.NumeroHimno}.json");
        using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowTrailingCommas = true });
        var himno = new Himno();
        // Only the last property of the root object survives; each iteration replaces the previous
        // result.
        foreach (var element in doc.RootElement.EnumerateObject()) himno = ReadHimno(element.Value);
        himno.NumeroHimno = catalogueEntry.NumeroHimno;
        // Slides, Notes and Nuevo always come from the catalogue; audio, category and title only
        // fill in when the full file lacks them.
        himno.Slides = catalogueEntry.Slides;
        himno.Notes = catalogueEntry.Notes;
        himno.Nuevo = catalogueEntry.Nuevo;
        if (himno.NombreAudio.Length == 0) himno.NombreAudio = catalogueEntry.NombreAudio;
        if (himno.Categoria.Length == 0) himno.Categoria = catalogueEntry.Categoria;
        if (himno.TituloHimno is "NA" or "") himno.TituloHimno = catalogueEntry.TituloHimno;
        return himno;
    }

    /// <summary>Convenience: load by 1‑based position.</summary>
    public Himno LoadFull(int number) =>
        LoadFull(Find(number) ?? throw new ArgumentOutOfRangeException(nameof(number), number, "No such hymn"));

    // ---------- sync ----------

    /// <summary>Where this hymn's digitized text times would live.</summary>
    private string TimesPath(Himno him) => Path.Combine(ContentDir, "times", $"{him.NumeroHimno}.json");

    /// <summary>Whether this hymn has a timing file, so its words can be followed.</summary>
    public bool HasTextTimes(Himno him) => File.Exists(TimesPath(him));

    /// <summary>Per‑word start positions (s), or <c>null</c> when words can't be followed.
    /// A learner's corrections are applied only when they still line up with the
    /// text — a catalogue update that changes the words drops the stale corrections for this hymn.</summary>
    public List<double>? GetTimesText(Himno him)
    {
        var shipped = GetShippedTimesText(him);
        // Corrections are only looked for when shipped word times exist, so a hymn without a
        // timing file stays null.
        return shipped != null && (Corrected(him, true, shipped) is { } fixedTimes) ? fixedTimes : shipped;
    }

    /// <summary>Per‑slide start positions (s) — the recorded timing, corrected by any
    /// local fix. Image hymnals only.</summary>
    public List<double>? GetTimesSlides(Himno him)
    {
        var shipped = GetShippedTimesSlides(him);
        // An empty slide list, as every text-only hymnal returns, skips the correction lookup.
        return shipped != null && shipped.Count > 0 && (Corrected(him, false, shipped) is { } fixedTimes)
            ? fixedTimes : shipped;
    }

    /// <summary>The shipped per‑word start positions, without the learner's corrections.</summary>
    public List<double>? GetShippedTimesText(Himno him) => ReadTimes(him, "time-text");

    /// <summary>The shipped per‑slide start positions, without any learner correction.</summary>
    public List<double>? GetShippedTimesSlides(Himno him) =>
        Hymnal.HasImages ? ReadTimes(him, "time-slides") : new List<double>();

    /// <summary>Shipped timing overlaid with the learner's local corrections — <c>null</c> when there
    /// are none, or when the words no longer line up with the shipped text (a catalogue update that
    /// changed the words), in which case the stale corrections are not applied.</summary>
    private List<double>? Corrected(Himno him, bool words, List<double> shipped)
    {
        if (_timingFixes is null) return null;
        try
        {
            var key = TimingFixStore.HymnKey(him.NumeroHimno, "");
            // The cheap existence check comes before LoadFull so hymns without records never read
            // their text file.
            if (!_timingFixes.HasRecords(Hymnal.TimingId, key)) return null;   // nothing recorded → the common path stays free
            var estrofas = LoadFull(him).Estrofas;
            // The side being corrected passes its shipped list through; the other side is read
            // again so the store sees both timings.
            var t = _timingFixes.Timings(Hymnal.TimingId, key,
                HymnTimings.WordsOf(estrofas),
                !words ? GetShippedTimesText(him) ?? [] : shipped,
                words ? GetShippedTimesSlides(him) ?? [] : shipped);
            return t == null ? null : (words ? t.WordTimes : t.SlideTimes).ToList();
        }
        catch (Exception) { return null; }   // any failure falls back to the shipped timing
    }

    private List<double>? ReadTimes(Himno him, string key)
    {
        var path = TimesPath(him);
        if (!File.Exists(path)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // A timing file without this key gives an empty list, which is distinct from null for a
        // missing file.
        if (!doc.RootElement.TryGetProperty(key, out var arr)) return [];
        var times = new List<double>();
        if (arr.ValueKind == JsonValueKind.Array)
        {
            // GetRawText keeps the number's JSON text so RoundTime parses it as decimal without
            // double drift.
            foreach (var el in arr.EnumerateArray()) times.Add(RoundTime(el.GetRawText()));
            return times;
        }
        // Older data: a comma‑separated text string.
        var text = (arr.GetString() ?? "").Replace("[", "").Replace("]", "");
        foreach (var token in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (double.TryParse(token, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out _))
                times.Add(RoundTime(token));
        return times;
    }

    /// <summary>
    /// Decimal is tried first so midpoints round exactly, e.g. "2.0005" becomes 2.001; values
    /// outside decimal's range fall back to double.
    /// </summary>
    public static double RoundTime(string token) =>
        // Data files are written with a '.' decimal point; a comma locale must not reinterpret them.
        decimal.TryParse(token, System.Globalization.NumberStyles.Float,
                         System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? (double)Math.Round(d, 3, MidpointRounding.AwayFromZero)
            : HymnTimings.Round(double.Parse(token, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture));

    // ---------- searching ----------

    public List<Himno> LiveSearch(string textSearch)
    {
        var needle = TextUtil.PrepareStringForSearch(textSearch);
        var result = new List<Himno>();
        foreach (var h in Himnos)
            if (TextUtil.PrepareStringForSearch(h.Titulo).Contains(needle, StringComparison.Ordinal)) result.Add(h);
        return result;
    }

    public List<Himno> AlphabeticSearch(string textSearch)
    {
        var needle = TextUtil.PrepareStringForSearch(textSearch);
        var result = new List<Himno>();
        foreach (var h in Himnos)
            if (TextUtil.PrepareStringForSearch(h.TituloHimno).StartsWith(needle, StringComparison.Ordinal)) result.Add(h);
        return result;
    }

    /// <summary>"H1-5" → hymns numbered 1..5. Returns in catalogue order, which is the
    /// same thing — the numbering is sequential.</summary>
    public List<Himno> GetRange(string range)
    {
        var result = new List<Himno>();
        var r = TextUtil.ParseRange(range, Himnos.Count);
        if (r is not null)
            for (int n = r.Value.start; n <= r.Value.end; n++) result.Add(Himnos[n - 1]);
        return result;
    }

    public List<Himno> ByNumbers(IEnumerable<int> numbers)
    {
        var result = new List<Himno>();
        foreach (var n in numbers)
        {
            var h = Find(n);
            if (h is not null) result.Add(h);
        }
        return result;
    }

    public List<string> Categories()
    {
        var list = new List<string>();
        foreach (var h in Himnos)
            if (h.Categoria.Length > 0 && !list.Contains(h.Categoria)) list.Add(h.Categoria);
        return list;
    }

    public List<Himno> ByCategory(string category) => Himnos.Where(h => h.Categoria == category).ToList();

    /// <summary>Hymns whose number appears in a comma‑separated list (favourites, history, playlists).</summary>
    public List<Himno> ByCsv(string? csv)
    {
        var list = new List<Himno>();
        if (string.IsNullOrEmpty(csv)) return list;
        // Numbers are matched as exact strings, and results follow catalogue order rather than
        // list order.
        var wanted = new HashSet<string>(csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        foreach (var h in Himnos)
            if (wanted.Contains(h.NumeroHimno)) list.Add(h);
        return list;
    }

    /// <summary>Full‑text search over every hymn's complete vertical text. Loads each hymn from disk,
    /// so run it away from the UI thread and pass a token — it checks for cancellation as it goes.</summary>
    public IEnumerable<Himno> DeepSearch(string textSearch, CancellationToken cancellation = default)
    {
        var needle = TextUtil.PrepareStringForSearch(textSearch);
        if (needle.Length == 0) yield break;
        foreach (var summary in Himnos)
        {
            // Checked before each file read, so cancellation throws when the caller next
            // enumerates.
            cancellation.ThrowIfCancellationRequested();
            Himno full;
            // A hymn whose file is missing or broken is skipped rather than ending the search.
            try { full = LoadFull(summary); } catch (Exception) { continue; }
            if (TextUtil.PrepareStringForSearch(full.FullVerticalHymn).Contains(needle, StringComparison.Ordinal))
                yield return summary;
        }
    }

    // ---------- playlists (comma‑separated numbers) ----------

    public static bool CsvContains(string? csv, Himno him) =>
        !string.IsNullOrEmpty(csv) && csv.Contains("," + him.NumeroHimno + ",", StringComparison.Ordinal);

    /// <summary>Toggles the hymn in a comma‑separated number list; <paramref name="nowPresent"/>
    /// tells which it did.</summary>
    public static string CsvToggle(string? csv, Himno him, out bool nowPresent)
    {
        csv ??= "";
        var token = "," + him.NumeroHimno + ",";
        if (csv.Contains(token, StringComparison.Ordinal))
        {
            nowPresent = false;
            var rest = csv.Replace(token, ",");
            // Removing the only entry leaves "," which is reduced to an empty list.
            return rest == "," ? "" : rest;
        }
        nowPresent = true;
        // An empty list becomes ",n,"; otherwise the existing trailing comma is reused, so lists
        // without one would join badly.
        return csv.Length == 0 ? token : csv + him.NumeroHimno + ",";
    }
}
