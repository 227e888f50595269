using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace OtrosHimnarios.Core;

/// <summary>
/// User settings, one JSON document on every platform. Lives in
/// %LOCALAPPDATA%\OtrosHimnariosAdventistas\settings.json on Windows and the equivalent
/// per-user directory elsewhere.
/// </summary>
public sealed class AppSettings
{
    private static readonly object Gate = new();
    private static AppSettings? _instance;

    private readonly Dictionary<string, string> _values;
    private readonly string _filePath;
    private readonly string? _computerLocale;

    /// <summary>The singleton reads the settings once, on first use, so the
    /// shown value and the stored value cannot drift apart in the same session.</summary>
    public static AppSettings Instance
    {
        get { lock (Gate) return _instance ??= Load(DefaultFilePath); }
    }

    /// <summary>Replaces the process-wide instance.</summary>
    public static void UseInstance(AppSettings settings)
    {
        lock (Gate) _instance = settings;
    }

    /// <summary>Overridable with OTROS_HIMNARIOS_USER_DATA.</summary>
    public static string DefaultDataDir =>
        Environment.GetEnvironmentVariable("OTROS_HIMNARIOS_USER_DATA") is { Length: > 0 } env
            ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OtrosHimnariosAdventistas");

    public static string DefaultFilePath => Path.Combine(DefaultDataDir, "settings.json");

    private AppSettings(string filePath, Dictionary<string, string> values, string? computerLocale)
    {
        _filePath = filePath;
        _values = values;
        _computerLocale = computerLocale;
    }

    /// <summary>The computer's language code; OTROS_HIMNARIOS_LOCALE overrides it.</summary>
    public static string ComputerLocale() =>
        Environment.GetEnvironmentVariable("OTROS_HIMNARIOS_LOCALE") is { Length: > 0 } forced
            ? forced
            : CultureInfo.CurrentUICulture.Name;

    /// <summary>An explicit locale takes the place of the computer's.</summary>
    public static AppSettings Load(string filePath, string? computerLocale = null)
    {
        // Keys compare ordinally, so "ThemeMode" and "thememode" are two different settings.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(filePath))
            {
                // Only a top-level object is read. A root that is an array or a scalar throws here
                // and lands in the catch, so the settings start empty.
                using var doc = JsonDocument.Parse(File.ReadAllText(filePath));
                foreach (var prop in doc.RootElement.EnumerateObject())
                    values[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                        ? (prop.Value.GetString() ?? "")
                        : prop.Value.GetRawText();
            }
        }
        catch (Exception)
        {
            // An unreadable file is not fatal: start from empty rather than crash on launch.
            values.Clear();
        }
        // A locale passed in is kept for AntiguoLanguage's fallback. Null defers to
        // ComputerLocale() each time that fallback is needed.
        return new AppSettings(filePath, values, computerLocale);
    }

    /// <summary>Best-effort durable write - a setting that does not persist reverts as a
    /// visible bug instead of crashing mid-show.</summary>
    private void Save()
    {
        try
        {
            string? dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Every value is written back as a JSON string. A number or bool that Load read as raw
            // text is therefore saved quoted, and the typed getters parse it the same way either
            // way.
            string json = JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true });
            // The whole file is rewritten on each change, so every setter costs one full write of
            // all settings.
            File.WriteAllText(_filePath, json);
        }
        catch (Exception)
        {
        }
    }

    public string GetString(string key, string defaultValue) =>
        _values.TryGetValue(key, out string? v) ? v : defaultValue;

    public string? GetStringOrNull(string key) => _values.TryGetValue(key, out string? v) ? v : null;

    public void SetString(string key, string value)
    {
        // Setting an unchanged value skips the disk write. The typed setters rely on this, so they
        // can be called freely.
        if (_values.TryGetValue(key, out string? prior) && prior == value) return;
        _values[key] = value;
        Save();
    }

    public void Remove(string key)
    {
        if (_values.Remove(key)) Save();
    }

    public int GetInt(string key, int defaultValue) =>
        _values.TryGetValue(key, out string? v)
        && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? parsed : defaultValue;

    public void SetInt(string key, int value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));

    public bool GetBool(string key, bool defaultValue) =>
        _values.TryGetValue(key, out string? v) && bool.TryParse(v, out bool parsed) ? parsed : defaultValue;

    public void SetBool(string key, bool value) => SetString(key, value ? "true" : "false");

    /// <summary>The switcher's answer. A value that is not a switcher id falls back to
    /// antiguo rather than picking a hymnal.</summary>
    public string SwitcherId
    {
        // A stored id that Hymnals no longer accepts is not rewritten here, only hidden behind
        // "antiguo" on read.
        get => GetString("CurrentHymnal", "antiguo") is string id && Hymnals.IsSwitcherId(id)
            ? id : "antiguo";
        set => SetString("CurrentHymnal", Hymnals.IsSwitcherId(value) ? value : "antiguo");
    }

    /// <summary>The language followed while the hymnal is Antiguo. One chosen language for
    /// the whole Antiguo stack.</summary>
    public string AntiguoLanguage
    {
        get
        {
            string? stored = GetStringOrNull("AntiguoLanguage");
            if (stored == "es" || stored == "pt") return stored;
            // A getter with a side effect: the first read fixes the language from the computer's
            // locale and saves it, so later locale changes no longer move it.
            string fallback = Hymnals.LanguageForLocale(_computerLocale ?? ComputerLocale());
            SetString("AntiguoLanguage", fallback);
            return fallback;
        }
        set => SetString("AntiguoLanguage", value == "pt" ? "pt" : "es");
    }

    /// <summary>The one routing decision the rest of the code reads: choosing a known Antiguo
    /// hymnal also decides the language, choosing any other hymnal just selects its slot.</summary>
    public string HymnalId
    {
        get => Hymnal.Id;
        set
        {
            Hymnal target = Hymnals.ById(value);
            // The slot is stored before the language. Hymnal then resolves the Antiguo slot with
            // the new AntiguoLanguage once both are set.
            SwitcherId = target.Slot;
            // An unknown id still moves the switcher to whatever slot ById gave, but leaves the
            // language untouched.
            if (target.Slot == "antiguo" && Hymnals.IsKnown(value))
                AntiguoLanguage = target.Language;
        }
    }

    public Hymnal Hymnal
    {
        get
        {
            string slot = SwitcherId;
            // Only the Antiguo slot consults the language. Other slots resolve with null, so
            // changing AntiguoLanguage does not affect them.
            return slot != "antiguo"
                ? Hymnals.Resolve(slot, null)
                : Hymnals.Resolve(slot, AntiguoLanguage);
        }
    }

    /// <summary>
    /// Prefixes a key with the current hymnal id, e.g. "UserLists" becomes
    /// "&lt;HymnalId&gt;UserLists". Each hymnal keeps its own lists, colours and modes, and
    /// switching hymnals switches all of them.
    /// </summary>
    private string HymnalKey(string key) => HymnalId + key;

    public string UserListsJson { get => GetString(HymnalKey("UserLists"), ""); set => SetString(HymnalKey("UserLists"), value); }
    public string FavoritesCsv { get => GetString(HymnalKey("FavoritesCSV"), ""); set => SetString(HymnalKey("FavoritesCSV"), value); }
    public string PlaylistCsv { get => GetString(HymnalKey("PlayList"), ""); set => SetString(HymnalKey("PlayList"), value); }

    public string DefaultAudioType
    {
        // A stored Instrumental for a hymnal with no instrumentals falls back to Cantado,
        // never to a type that has no files behind it.
        get => GetStringOrNull(HymnalKey("DefaultAudioType")) == "Instrumental"
               && Hymnal.HasType("Instrumental")
            ? "Instrumental" : "Cantado";
        // The raw value is stored unvalidated. The getter's fallback is what keeps an unusable
        // type from reaching playback.
        set => SetString(HymnalKey("DefaultAudioType"), value);
    }

    public string DefaultPlayMode
    {
        // A stored value that is not one of the real modes falls back to Single.
        get => GetString(HymnalKey("DefaultPlayMode"), "Single")
               is "Single" or "Random" or "Sequential"
            ? GetString(HymnalKey("DefaultPlayMode"), "Single")
            : "Single";
        set => SetString(HymnalKey("DefaultPlayMode"), value);
    }

    /// <summary>Whether audio is downloaded in the background as it plays, so each file
    /// plays again from disk.</summary>
    public bool DownloadAudioOnPlay
    {
        get => GetBool("DownloadOnPlay", true);
        set => SetBool("DownloadOnPlay", value);
    }

    /// <summary>The chosen quality, clamped to what the device may use.</summary>
    /// <param name="type">"Cantado" or "Instrumental"</param>
    public string GetQuality(string type)
    {
        string? raw = GetStringOrNull(HymnalKey(Globals.QualityPrefFor(type)));
        if (raw != "LQ" && raw != "MQ" && raw != "HQ")
            raw = IsDonor ? "HQ" : "MQ"; // first run: the standard quality
        // What is stored may be higher than what is returned. EffectiveQuality has the last word,
        // as SetQuality's summary allows.
        return Donor.EffectiveQuality(type, raw, IsDonor);
    }

    /// <summary>Stores what was chosen, even when the device may not use it yet.</summary>
    public void SetQuality(string type, string quality) =>
        SetString(HymnalKey(Globals.QualityPrefFor(type)), quality);

    /// <summary>Where downloaded audio is stored. Unset means
    /// <see cref="DefaultDataDir"/>, computed on use so the settings file stays portable - a
    /// drive letter must not be welded into it.</summary>
    /// <param name="type">"Cantado" or "Instrumental"</param>
    public string GetStorageRoot(string type)
    {
        // The storage keys are not prefixed with L, so every hymnal shares the same storage root
        // per audio type.
        string raw = GetString(Globals.StoragePrefFor(type), "");
        return string.IsNullOrWhiteSpace(raw) ? DefaultDataDir : raw;
    }

    public void SetStorageRoot(string type, string root) =>
        SetString(Globals.StoragePrefFor(type), root ?? "");

    /// <summary>"System", "Light" or "Dark".</summary>
    public string ThemeMode
    {
        get
        {
            string v = GetString("ThemeMode", "System");
            return v is "Light" or "Dark" ? v : "System";
        }
        set => SetString("ThemeMode", value);
    }

    /// <summary>The first-launch hint.</summary>
    public bool IsFirstTime
    {
        get => GetBool("FirstTime4", true);
        set => SetBool("FirstTime4", value);
    }

    /// <summary>
    /// Clamped on both read and write, so a hand-edited file outside 20..150 still shows a value in
    /// range, e.g. 200 reads as 150.
    /// </summary>
    public int TextSize { get => Math.Clamp(GetInt("DefaultTextSize", Globals.DefaultTextSize), Globals.MinTextSize, Globals.MaxTextSize); set => SetInt("DefaultTextSize", Math.Clamp(value, Globals.MinTextSize, Globals.MaxTextSize)); }

    /// <summary>Derived from the saved fit flag and, where that is missing, the saved text size.</summary>
    public bool TextFit
    {
        get
        {
            // Read as raw strings, not through GetBool/GetInt, so a missing or unparsable value
            // reaches FromSaved as null instead of a default.
            bool? savedFit = bool.TryParse(GetStringOrNull("TextFit"), out bool fit) ? fit : null;
            string? sizeText = GetStringOrNull("DefaultTextSize");
            int? savedSize = sizeText != null
                && int.TryParse(sizeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int size)
                ? size : null;
            return OtrosHimnarios.Core.TextFit.FromSaved(savedFit, savedSize);
        }
        set => SetBool("TextFit", value);
    }

    public bool ActiveTextShadow { get => GetBool("ActiveShadow", true); set => SetBool("ActiveShadow", value); }
    public bool AutomaticSlideOn { get => GetBool("ActiveAutomaticSlide", true); set => SetBool("ActiveAutomaticSlide", value); }
    public bool KaraokeOn { get => GetBool("ActiveKareoke", true); set => SetBool("ActiveKareoke", value); }

    public uint KaraokeColor { get => GetColor(HymnalKey("DefaultKareokeColor"), 0xFFFFFF00u); set => SetColor(HymnalKey("DefaultKareokeColor"), value); }
    public uint TextColor { get => GetColor(HymnalKey("DefaultTextColor"), 0xFFFFFFFFu); set => SetColor(HymnalKey("DefaultTextColor"), value); }
    public uint BackgroundColor { get => GetColor(HymnalKey("DefaultBackgroundColor"), 0xFF000000u); set => SetColor(HymnalKey("DefaultBackgroundColor"), value); }
    public uint BorderColor { get => GetColor(HymnalKey("DefaultBorderColor"), 0xFF000000u); set => SetColor(HymnalKey("DefaultBorderColor"), value); }

    /// <summary>Colors are stored as ARGB numbers; a signed value is read as its unsigned bits.</summary>
    private uint GetColor(string key, uint defaultValue)
    {
        string? raw = GetStringOrNull(key);
        // Values written by SetColor are unsigned, e.g. 0xFFFFFF00 is stored as 4294967040.
        if (raw is not null && uint.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint nativeFormat))
            return nativeFormat;
        // A negative number is taken as the same 32 bits, e.g. -256 becomes 0xFFFFFF00. A null or
        // unparsable value gives the default.
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int signedArgb)
            ? unchecked((uint)signedArgb) : defaultValue;
    }

    private void SetColor(string key, uint value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>The hymn view opened by default. An unknown value, or a hymnal without
    /// images, opens on the default images view.</summary>
    public string DefaultHimnarioType
    {
        get
        {
            string value = GetString(HymnalKey("DefaultHimnoType"), "MickeCastImgs");
            if (value is not ("MickeCastImgs" or "AlternateImgs" or "NotesImgs"))
                value = "MickeCastImgs";
            // The stored choice is kept even when it is overridden, so it returns once a hymnal
            // with images is selected.
            return Hymnal.HasImages ? value : "MickeCastImgs";
        }
        set => SetString(HymnalKey("DefaultHimnoType"), value);
    }

    public string DefaultAnimation { get => GetString(HymnalKey("AnimationType"), "SlideAnimationType"); set => SetString(HymnalKey("AnimationType"), value); }
    public string DefaultReadMode { get => GetString("DefaultReadMode", "Horizontal") == "Vertical" ? "Vertical" : "Horizontal"; set => SetString("DefaultReadMode", value); }

    public string DefaultTextSlideMode { get => GetString("DefaultTextSlideMode", "Horizontal") == "Vertical" ? "Vertical" : "Horizontal"; set => SetString("DefaultTextSlideMode", value); }

    /// <summary>The stanza screen layout. Anything that is not adapted saves as normal.</summary>
    public string StanzaMode
    {
        get => StanzaScreens.IsAdapted(GetStringOrNull("StanzaMode")) ? "adapted" : "normal";
        set => SetString("StanzaMode", StanzaScreens.IsAdapted(value) ? "adapted" : "normal");
    }

    /// <summary>Image unless Color was chosen.</summary>
    public string DefaultBackgroundType { get => GetString("FondoType", "Image") == "Color" ? "Color" : "Image"; set => SetString("FondoType", value); }

    /// <summary>Stable per install: never regenerated once saved.</summary>
    public string DonorDesktopId
    {
        get
        {
            string id = GetString("DesktopDonorId", "");
            // Generated and saved on first read only. An empty stored string counts as unset and
            // gets a new id.
            if (id.Length == 0) { id = Guid.NewGuid().ToString(); SetString("DesktopDonorId", id); }
            return id;
        }
    }

    private long GetLong(string key) =>
        long.TryParse(GetString(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0;

    public DonorState DonorState
    {
        get => new(DonorDesktopId, GetString("DesktopDonorPin", ""), GetLong("DesktopDonorUntil"), GetLong("DesktopDonorLastCheck"));
        set
        {
            SetString("DesktopDonorPin", value.Pin);
            // The id is not written back. It lives under its own key and DonorDesktopId owns it.
            SetString("DesktopDonorUntil", value.UntilMs.ToString(CultureInfo.InvariantCulture));
            SetString("DesktopDonorLastCheck", value.LastCheckMs.ToString(CultureInfo.InvariantCulture));
        }
    }

    public bool IsDonor => Donor.IsDonor(DonorState, Donor.NowMs());

    public int BackdropVeil
    {
        // A non-supporter always sees 0, but the stored level survives and applies again once
        // IsDonor is true.
        get => IsDonor ? BackdropModel.ClampVeil(GetInt("BackdropVeil", 0)) : 0;
        set => SetInt("BackdropVeil", BackdropModel.ClampVeil(value));
    }

    public bool BackdropColors
    {
        // The stored choice is kept for non-supporters; only the effective value is forced off.
        get => IsDonor && GetBool("BackdropColors", false);
        set => SetBool("BackdropColors", value);
    }

    public bool BackdropDrift
    {
        get => IsDonor && GetBool("BackdropDrift", true);
        set => SetBool("BackdropDrift", value);
    }

    /// <summary>The projector everything verse-like goes to; empty is the window itself.</summary>
    public string ProjectorScreen
    {
        get => GetString("ProjectorScreen", "");
        set => SetString("ProjectorScreen", value);
    }

    /// <summary>One picture per screen, by design - each screen is a different place in the
    /// story - while a repeat of the same words keeps its picture.</summary>
    public bool BackdropPerVerse
    {
        get => IsDonor && GetBool("BackdropPerVerse", true);
        set => SetBool("BackdropPerVerse", value);
    }

    /// <summary>Easy mode: dark text on white with a blue karaoke highlight, no backdrop picture.</summary>
    public void ApplyEasyMode()
    {
        // Each assignment saves the file separately, so this mode costs up to seven writes.
        // BorderColor and TextFit are left as they were.
        TextColor = 0xFF565353u;
        BackgroundColor = 0xFFFFFFFFu;
        DefaultBackgroundType = "Color";
        KaraokeColor = 0xFF0000FFu;
        ActiveTextShadow = false;
        TextSize = Globals.EasyTextSize;
        DefaultReadMode = "Vertical";
    }

    /// <summary>Immersive mode: white text over the picture backdrop.</summary>
    public void ApplyImmersiveMode()
    {
        TextColor = 0xFFFFFFFFu;
        DefaultBackgroundType = "Image";
        KaraokeColor = 0xFFFFFF00u;
        BorderColor = 0xFF000000u;
        ActiveTextShadow = true;
        TextSize = Globals.ImmersiveTextSize;
        TextFit = true;
        DefaultReadMode = "Horizontal";
    }
}
