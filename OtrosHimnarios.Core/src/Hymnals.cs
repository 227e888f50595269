using System.Collections.Generic;
using System.Linq;

namespace OtrosHimnarios.Core;

/// <summary>
/// One himnario's identity — which host its index and resources live on, how its section names
/// are written, what its Share sheet says. A section is a unit of the <em>book</em>; these are
/// units of the <em>app</em>.
/// </summary>
public sealed class Hymnal
{
    /// <summary>The in-app name for this himno — the switcher's id, the pick store's key. Equals <see cref="Slot"/> for every himno but the Portuguese Antiguo, where it's qualified (<c>antiguoPt</c>) while the slot stays the Antiguo's.</summary>
    public required string Id { get; init; }

    /// <summary>
    /// The server-side name: the himno's storage spot, and what the switcher's shortcuts
    /// number. The Portuguese Antiguo shares the Antiguo's.
    /// </summary>
    public required string Slot { get; init; }

    /// <summary>
    /// "es" or "pt".
    /// </summary>
    public required string Language { get; init; }

    /// <summary>
    /// The full title of the book.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// The short label for tight spaces.
    /// </summary>
    public required string ShortName { get; init; }

    /// <summary>
    /// "HAA", "HAI" or "CAA" — which hosted name index the app asks for the title/section map;
    /// the two Antiguos share one.
    /// </summary>
    public required string AppType { get; init; }

    /// <summary>
    /// The token every services document sends to prove it came from the app — shared by the
    /// two Antiguos.
    /// </summary>
    public required string AppAuth { get; init; }

    /// <summary>
    /// The index's file name under the build.
    /// </summary>
    public required string IndexFile { get; init; }

    /// <summary>The catalog's count — for the index footer.</summary>
    public required int ExpectedCount { get; init; }

    /// <summary>The himno's noun — "Himno", "Hino" or "Corito" — for headers and empty states.</summary>
    public required string ItemWord { get; init; }

    /// <summary>The Share sheet's text: <c>{0}</c> the number, <c>{1}</c> the title.</summary>
    public required string ShareText { get; init; }

    /// <summary>
    /// The public site's item URL <em>without the number</em>, or "" when there's no site to
    /// open.
    /// </summary>
    public string WebItemBase { get; init; } = "";

    /// <summary>The site's root, for the footer link — "" without a site, same as the item base.</summary>
    public string WebSite { get; init; } = "";

    /// <summary>
    /// A book without a site leaves WebItemBase empty, and that is what turns off the web link.
    /// </summary>
    public bool HasWeb => WebItemBase.Length > 0;

    /// <summary>The timing id the screens use: the himno's type plus its language ("HAA-es").</summary>
    public string TimingId => AppType + "-" + Language;

    /// <summary>
    /// Compares the exact string "pt". A tag like "pt-BR" stored here would not count as
    /// Portuguese.
    /// </summary>
    public bool IsPortuguese => Language == "pt";

    /// <summary>
    /// Whether this himno ships the two image types alongside its audio.
    /// </summary>
    public bool HasImages { get; init; } = false;

    /// <summary>
    /// Defaults to sung audio only. Books with more audio types list them all.
    /// </summary>
    public IReadOnlyList<string> AudioTypes { get; init; } = new[] { "Cantado" };

    /// <summary>
    /// How this himno's index arrives — see <see cref="HymnalIndexKind"/>.
    /// </summary>
    public HymnalIndexKind IndexKind { get; init; }

    /// <summary>
    /// The prefix a Notes page reference carries in this himno's HTML — "E" for the Antiguo;
    /// "" where the HTML carries its own.
    /// </summary>
    public string NotesPagePrefix { get; init; } = "";

    /// <summary>The per-himno zip sets this himno installs.</summary>
    public string BackgroundsId { get; init; } = "";

    /// <summary>
    /// The download size per type and quality — the server never states one, so the screens
    /// show the bundle's own sizes.
    /// </summary>
    public IReadOnlyDictionary<(string type, string quality), string> Sizes { get; init; } =
        new Dictionary<(string, string), string>();

    /// <summary>
    /// Looks in ResourceTypes, so the two image types count only when HasImages is true.
    /// </summary>
    public bool HasType(string type) => ResourceTypes.Contains(type);

    /// <summary>Qualities this himno ships for the type — LQ, MQ and HQ for every type it has, none otherwise.</summary>
    public IReadOnlyList<string> QualitiesFor(string type) =>
        HasType(type) ? new[] { "LQ", "MQ", "HQ" } : System.Array.Empty<string>();

    /// <summary>The download size for the quality button: the measured table entry, "" for a pair the server doesn't catalog.</summary>
    public string DownloadSize(string type, string quality) =>
        Sizes.GetValueOrDefault((type, quality), "");

    /// <summary>The audio types, plus the two image types when this himno has images.</summary>
    public IReadOnlyList<string> ResourceTypes => HasImages
        ? AudioTypes.Concat(new[] { "AlternateImgs", "NotesImgs" }).ToList()
        : AudioTypes;

    /// <summary>The switcher's place for this himno's slot, from 1 (both Antiguos are 1); 0 when the slot isn't on the switcher.</summary>
    public int Shortcut => Hymnals.SwitcherIds.ToList().IndexOf(Slot) + 1;

    /// <summary>
    /// Returns the Id, so logs and bindings show "antiguoPt" instead of its slot.
    /// </summary>
    public override string ToString() => Id;
}

/// <summary>
/// The fixed catalogue of books, together with the switcher's rules.
/// </summary>
public static class Hymnals
{
    /// <summary>The switcher's and the pick store's keys.</summary>
    public const string AntiguoId = "antiguo";
    /// <summary>
    /// This is a pick-store key only. It is never listed in SwitcherIds.
    /// </summary>
    public const string AntiguoPtId = "antiguoPt";
    public const string InfantilId = "infantil";
    public const string CoritosId = "coritos";

    /// <summary>
    /// Each row expands into three qualities. ("Cantado", "89 MB", "111 MB", "192 MB") fills
    /// (Cantado, LQ), (Cantado, MQ) and (Cantado, HQ).
    /// </summary>
    private static Dictionary<(string type, string quality), string> SizeTable(
        params (string type, string lq, string mq, string hq)[] rows)
    {
        var table = new Dictionary<(string, string), string>();
        foreach (var (type, lq, mq, hq) in rows)
        {
            // If a type appears in two rows, the later row overwrites the earlier one.
            table[(type, "LQ")] = lq;
            table[(type, "MQ")] = mq;
            table[(type, "HQ")] = hq;
        }
        return table;
    }

    /// <summary>
    /// This must stay declared before AntiguoPt. Static fields initialize in text order, and
    /// AntiguoPt reads Antiguo.AppAuth, which would be null if Antiguo had not been set yet.
    /// </summary>
    public static readonly Hymnal Antiguo = new()
    {
        Id = AntiguoId,
        Slot = AntiguoId,
        Language = "es",
        Name = "Antiguo Himnario Adventista",
        ShortName = "Antiguo",
        AppType = "HAA",
        AppAuth = "YOUR_ANTIGUO_APP_AUTH",
        IndexFile = "HimnosTitulosFull.json",
        ExpectedCount = 527,
        ItemWord = "Himno",
        WebSite = "https://antiguo.example",
        WebItemBase = "https://antiguo.example/himno/",
        ShareText = "Himno {0}, {1}, del Antiguo Himnario Adventista",
        HasImages = true,
        AudioTypes = new[] { "Cantado", "Instrumental" },
        IndexKind = HymnalIndexKind.Themes,
        NotesPagePrefix = "E",
        BackgroundsId = AntiguoId,
        Sizes = SizeTable(
            ("Cantado", "505 MB", "708 MB", "1.17 GB"),
            ("Instrumental", "506 MB", "721 MB", "1.10 GB"),
            ("AlternateImgs", "214 MB", "385 MB", "418 MB"),
            ("NotesImgs", "86 MB", "137 MB", "240 MB")),
    };

    /// <summary>The Antiguo in Portuguese: its own language, name and wording, sharing the Antiguo's slot, auth and backgrounds.</summary>
    public static readonly Hymnal AntiguoPt = new()
    {
        Id = AntiguoPtId,
        Slot = AntiguoId,
        Language = "pt",
        Name = "Antigos Hinos para Adventistas",
        ShortName = "Antigos Hinos",
        AppType = "HAA",
        AppAuth = Antiguo.AppAuth,
        IndexFile = "HimnosTitulosFull.json",
        ExpectedCount = 610,
        ItemWord = "Hino",
        ShareText = "Hino {0}, {1}, de Antigos Hinos para Adventistas",
        HasImages = true,
        AudioTypes = new[] { "Cantado" },
        IndexKind = HymnalIndexKind.Sections,
        NotesPagePrefix = "", // the HTML carries its own
        BackgroundsId = AntiguoId,
        Sizes = SizeTable(
            ("Cantado", "400 MB", "800 MB", "1.8 GB"),
            ("AlternateImgs", "372 MB", "749 MB", "921 MB"),
            ("NotesImgs", "37 MB", "56 MB", "159 MB")),
    };

    /// <summary>
    /// IndexKind is left at the enum's default value. HasImages is false, so ResourceTypes here is
    /// just "Cantado".
    /// </summary>
    public static readonly Hymnal Infantil = new()
    {
        Id = InfantilId,
        Slot = InfantilId,
        Language = "es",
        Name = "Himnario Infantil Adventista",
        ShortName = "Infantil",
        AppType = "HAI",
        AppAuth = "YOUR_INFANTIL_APP_AUTH",
        IndexFile = "CantosTitulosFull.json",
        ExpectedCount = 150,
        ItemWord = "Himno",
        WebSite = "https://infantil.example",
        WebItemBase = "https://infantil.example/himno/",
        ShareText = "Himno {0}, {1}, del Himnario Infantil Adventista",
        BackgroundsId = InfantilId,
        Sizes = SizeTable(
            ("Cantado", "89 MB", "111 MB", "192 MB")),
    };

    /// <summary>
    /// The Coritos have no image types. DownloadSize returns "" for anything other than Cantado.
    /// </summary>
    public static readonly Hymnal Coritos = new()
    {
        Id = CoritosId,
        Slot = CoritosId,
        Language = "es",
        Name = "Coritos Adventistas",
        ShortName = "Coritos",
        AppType = "CAA",
        AppAuth = "YOUR_CORITOS_APP_AUTH",
        IndexFile = "CantosTitulosFull.json",
        ExpectedCount = 410,
        ItemWord = "Corito",
        WebSite = "https://coritos.example",
        WebItemBase = "https://coritos.example/corito/",
        ShareText = "Corito {0}, {1}, de Coritos Adventistas",
        IndexKind = HymnalIndexKind.Categories,
        BackgroundsId = CoritosId,
        Sizes = SizeTable(("Cantado", "159 MB", "316 MB", "918 MB")),
    };

    /// <summary>
    /// This must come after the four books. Declared earlier, it would capture nulls, and so would
    /// ById, IsKnown and Switcher.
    /// </summary>
    public static readonly IReadOnlyList<Hymnal> All = [Antiguo, AntiguoPt, Infantil, Coritos];

    /// <summary>The switcher's ids and order — one per book, the Antiguo once for both its languages.</summary>
    public static readonly IReadOnlyList<string> SwitcherIds = [AntiguoId, InfantilId, CoritosId];

    /// <summary>The himno with this id; the Antiguo when it's unknown.</summary>
    public static Hymnal ById(string id) => All.FirstOrDefault(h => h.Id == id) ?? Antiguo;

    /// <summary>
    /// Checks the in-app Id, not the slot. "antiguoPt" is known, but it is not a switcher id.
    /// </summary>
    public static bool IsKnown(string id) => All.Any(h => h.Id == id);

    /// <summary>
    /// This is false for "antiguoPt". Both Antiguos reach the switcher through the single "antiguo"
    /// entry.
    /// </summary>
    public static bool IsSwitcherId(string id) => SwitcherIds.Contains(id);

    /// <summary>
    /// The himno for a pick made on the switcher: anything but the Infantil and the Coritos is
    /// the Antiguo, in its Spanish or Portuguese face by the given language.
    /// </summary>
    public static Hymnal Resolve(string switcherId, string antiguoLanguage) => switcherId switch
    {
        InfantilId => Infantil,
        CoritosId => Coritos,
        _ => antiguoLanguage == "pt" ? AntiguoPt : Antiguo,
    };

    /// <summary>The switcher's himnos in order, the Antiguo in the given language.</summary>
    public static IReadOnlyList<Hymnal> Switcher(string antiguoLanguage) =>
        SwitcherIds.Select(id => Resolve(id, antiguoLanguage)).ToList();

    /// <summary>
    /// Portuguese for a "pt" locale (<c>pt</c>, <c>pt-*</c>, <c>pt_*</c>); Spanish for anything else.
    /// </summary>
    public static string LanguageForLocale(string? locale)
    {
        // null becomes "", and "" falls through to Spanish. "  PT_br " gives "pt". "portuguese"
        // gives "es" because it neither equals "pt" nor starts with "pt-" or "pt_".
        var lower = (locale ?? "").Trim().ToLowerInvariant();
        return lower == "pt" || lower.StartsWith("pt-", System.StringComparison.Ordinal)
                               || lower.StartsWith("pt_", System.StringComparison.Ordinal)
            ? "pt"
            : "es";
    }

    /// <summary>
    /// The token for the neutral website address: the Antiguo's.
    /// </summary>
    public static string NeutralAppAuth => Antiguo.AppAuth;
}
