using System.Text.Json;

namespace OtrosHimnarios.Core;

// One row of the index browser: a label plus how to resolve it to hymns.
public sealed record IndexEntry(string Label, string Range, IndexEntryKind Kind,
    IReadOnlyList<int>? Numbers = null);

public sealed record IndexGroup(string Header, IReadOnlyList<IndexEntry> Entries);

public static class ThemeIndex {
    // A hymnal's group tree: its numeral group, its letter group, then whatever its own
    // index kind carries (themes groups, section ranges, or categories). Ordering matters —
    // the AppBar's group radio set indexes straight into this array.
    public static IReadOnlyList<IndexGroup> Build(HymnRepository repo) {
        // The numeral group must stay first and the letter group second because the group radio
        // set indexes into this list by position.
        var groups = new List<IndexGroup> {
            new(Strings.T("numeric_menu_txt"), NumericEntries(repo.Count)),
            new(Strings.T("alphabetic_menu_txt"), AlphabeticEntries()),
        };
        // An index kind with no case here leaves only the numeral and letter groups.
        switch (repo.Hymnal.IndexKind) {
        case HymnalIndexKind.Themes:
            groups.AddRange(LoadThemes(Path.Combine(repo.ContentDir, "themes.json")));
            break;
        case HymnalIndexKind.Sections:
            // A section index is authoritative — ranges that don't tile the hymnal leave hymns
            // unreachable from the browser.
            groups.AddRange(LoadSections(Path.Combine(repo.ContentDir, "sections.json")));
            break;
        case HymnalIndexKind.Categories:
            // "Categorías" radio: one group holding a row per category.
            groups.Add(new IndexGroup(Strings.T("categorias_menu_txt"),
                repo.Categories().Select(c =>
                    new IndexEntry(c, "", IndexEntryKind.Category)).ToList()));
            break;
        }
        return groups;
    }

    // sections.json is ordered {name, range}, each range "A - B" (or "S" for single-hymn
    // entries like Membresía). Missing file just yields no section group.
    public static List<IndexGroup> LoadSections(string path) {
        var result = new List<IndexGroup>();
        if (!File.Exists(path)) return result;
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
        foreach (JsonElement sec in doc.RootElement.EnumerateArray()) {
            string range = sec.GetProperty("range").GetString() ?? "";
            // The range string is both label and lookup, so a malformed range still appears as a
            // row and is handled by GetRange when chosen.
            var entry = new IndexEntry(range, range, IndexEntryKind.Range);
            result.Add(new IndexGroup(sec.GetProperty("name").GetString() ?? "", [entry]));
        }
        return result;
    }

    public static List<IndexEntry> NumericEntries(int count) {
        var entries = new List<IndexEntry> {
            new(Strings.T("todos_label"), "1 - " + count, IndexEntryKind.All),
        };
        // Blocks of 50, the last cut short at count: count 120 gives "1 - 50", "51 - 100", "101 -
        // 120".
        for (int start = 1; start <= count; start += 50) {
            string range = start + " - " + Math.Min(start + 49, count);
            entries.Add(new IndexEntry(range, range, IndexEntryKind.Range));
        }
        return entries;
    }

    private static List<IndexEntry> AlphabeticEntries() {
        var entries = new List<IndexEntry>();
        // Only A-Z rows are built; accented initials are expected to resolve through the
        // repository's alphabetic search.
        for (char c = 'A'; c <= 'Z'; c++) {
            entries.Add(new IndexEntry(c.ToString(), c.ToString(), IndexEntryKind.Letter));
        }
        return entries;
    }

    // themes.json is [{ group, themes: [{name, hymns}] }]. Missing file just yields no groups.
    public static List<IndexGroup> LoadThemes(string path) {
        var result = new List<IndexGroup>();
        if (!File.Exists(path)) return result;
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
        foreach (JsonElement grp in doc.RootElement.EnumerateArray()) {
            var entries = new List<IndexEntry>();
            foreach (JsonElement th in grp.GetProperty("themes").EnumerateArray()) {
                // Theme hymns are stored as explicit numbers, not a range, so Range stays empty
                // and Resolve goes through ByNumbers.
                var numbers = th.GetProperty("hymns").EnumerateArray().Select(n => n.GetInt32()).ToList();
                entries.Add(new IndexEntry(th.GetProperty("name").GetString() ?? "", "",
                    IndexEntryKind.List, numbers));
            }
            result.Add(new IndexGroup(grp.GetProperty("group").GetString() ?? "", entries));
        }
        return result;
    }

    public static List<Himno> Resolve(HymnRepository repo, IndexEntry entry) => entry.Kind switch {
        IndexEntryKind.All => repo.Himnos.ToList(),
        IndexEntryKind.Letter => repo.AlphabeticSearch(entry.Label),
        IndexEntryKind.List => repo.ByNumbers(entry.Numbers ?? []),
        IndexEntryKind.Category => repo.ByCategory(entry.Label),
        _ => repo.GetRange(entry.Range),
    };
}
