using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace OtrosHimnarios.Core;

/// <summary>
/// Local store of timing corrections, kept in one JSON file grouped by hymnal and by hymn key
/// (number and text version).
/// </summary>
public sealed class TimingFixStore
{
    public const string FileName = "TimingCorrections.json";

    readonly string _path;
    readonly object _gate = new();
    public bool LastSaveSucceeded { get; private set; } = true;

    JsonObject _all = [];
    DateTime _readStamp = DateTime.MinValue;
    long _readLength = -1;

    public TimingFixStore(string path) => _path = path;

    /// <summary>The stored state of one hymn.</summary>
    public sealed class Entry
    {
        public SortedDictionary<int, TimingFix> Words { get; } = [];

        public SortedDictionary<int, TimingFix> Slides { get; } = [];

        public bool Checked { get; set; }

        /// <summary>Identifier of the correction on the server; 0 when not sent.</summary>
        public long SentId { get; set; }

        /// <summary>When the last correction was sent.</summary>
        public long SentAt { get; set; }

        /// <summary>The <see cref="Fingerprint"/> of the sent fixes.</summary>
        public string SentHash { get; set; } = "";

        /// <summary>
        /// An entry that was sent is kept even without fixes, so its server id survives.
        /// </summary>
        public bool IsEmpty => Words.Count == 0 && Slides.Count == 0 && !Checked && SentId == 0;
    }

    /// <summary>The store file inside a data directory.</summary>
    public static TimingFixStore InFolder(string dataDir) => new(Path.Combine(dataDir, FileName));

    /// <summary>Path of the store file.</summary>
    public string FilePath => _path;

    /// <summary>
    /// Numbers are left-padded to three digits so "7" and "007" share a key, e.g. number "7" with
    /// version "b" gives "007b"; longer numbers are kept as they are.
    /// </summary>
    public static string HymnKey(string number, string version)
    {
        string key = (number ?? "").Trim();
        while (key.Length < 3)
        {
            key = "0" + key;
        }
        return key + version;
    }

    public Entry Load(string hymnal, string hymnKey)
    {
        lock (_gate)
        {
            return Hymnal(hymnal)?[hymnKey] is JsonObject hymn
                ? Decode(hymn)
                : new Entry();
        }
    }

    public void Save(string hymnal, string hymnKey, HymnTimings timings, Entry state)
    {
        // Fixes come from the timings rather than the state; only the flags and send record are
        // copied from the state.
        Entry entry = new()
        {
            Checked = state.Checked,
            SentId = state.SentId,
            SentAt = state.SentAt,
            SentHash = state.SentHash,
        };
        foreach (KeyValuePair<int, TimingFix> pair in timings.WordFixes)
        {
            _ = entry.Words[pair.Key] = pair.Value;
        }
        foreach (KeyValuePair<int, TimingFix> pair in timings.SlideFixes)
        {
            _ = entry.Slides[pair.Key] = pair.Value;
        }
        // Set-aside fixes are stored too, but never replace a live fix with the same ordinal.
        foreach (SetAsideFix item in timings.SetAside)
        {
            _ = (item.Slide ? entry.Slides : entry.Words).TryAdd(item.Number, item.Fix);
        }
        Write(hymnal, hymnKey, entry);
    }

    /// <summary>
    /// Stores the entry of one hymn; an empty entry removes it, and an empty hymnal is removed too.
    /// </summary>
    public void Write(string hymnal, string hymnKey, Entry entry)
    {
        lock (_gate)
        {
            // Rereading first keeps changes another instance wrote since the last read instead of
            // overwriting them.
            Refresh();
            if (_all[hymnal] is not JsonObject table)
            {
                table = [];
                _all[hymnal] = table;
            }
            if (entry.IsEmpty)
            {
                _ = table.Remove(hymnKey);
            }
            else
            {
                table[hymnKey] = Encode(entry);
            }
            // Removing the last hymn also drops its hymnal so empty tables never accumulate in the
            // file.
            if (table.Count == 0)
            {
                _ = _all.Remove(hymnal);
            }
            Persist();
        }
    }

    /// <returns>Hymn keys stored for the hymnal, in ordinal order.</returns>
    public List<string> Hymns(string hymnal)
    {
        lock (_gate)
        {
            return Hymnal(hymnal) is { } table
                ? [.. table.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal)]
                : [];
        }
    }

    /// <returns>
    /// The hymn's timings with its stored fixes, or ``null`` when there are none or the shipped
    /// timings don't fit the words.
    /// </returns>
    public HymnTimings? Timings(string hymnal, string hymnKey, IReadOnlyList<string> words, IReadOnlyList<double> shippedWords, IReadOnlyList<double> shippedSlides)
    {
        Entry entry = Load(hymnal, hymnKey);
        // Stored fixes are dropped when the shipped timings no longer fit the words, since their
        // ordinals would point at the wrong words.
        return entry.Words.Count == 0 && entry.Slides.Count == 0
            || !HymnTimings.Fits(words, shippedWords)
            ? null
            : new HymnTimings(words, shippedWords, shippedSlides, entry.Words, entry.Slides);
    }

    public bool HasRecords(string hymnal, string hymnKey)
    {
        Entry entry = Load(hymnal, hymnKey);
        return entry.Words.Count > 0 || entry.Slides.Count > 0;
    }

    JsonObject? Hymnal(string hymnal)
    {
        Refresh();
        return _all[hymnal] as JsonObject;
    }

    /// <summary>Rereads the file when it changed, since other instances can write to it.</summary>
    void Refresh()
    {
        try
        {
            FileInfo info = new(_path);
            if (!info.Exists)
            {
                // -2 marks a missing file so the cache is cleared once and not on every call.
                if (_readLength != -2)
                {
                    _all = [];
                    _readLength = -2; // marks a missing file
                    _readStamp = DateTime.MinValue;
                }
                return;
            }
            // The file is reread only when its write time or length changed since the last read or
            // write.
            if (info.LastWriteTimeUtc == _readStamp && info.Length == _readLength)
            {
                return;
            }
            _all = JsonNode.Parse(File.ReadAllText(_path)) is JsonObject table
                ? table
                : [];
            _readStamp = info.LastWriteTimeUtc;
            _readLength = info.Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file that can't be read just now, held by another program say, keeps the table
            // last read, so the next write doesn't drop the other hymns.
        }
        catch (Exception)
        {
            // An invalid file reads as empty; the next write then replaces it with only the new
            // content.
            _all = [];
        }
    }

    void Persist()
    {
        try
        {
            string? folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder))
            {
                _ = Directory.CreateDirectory(folder);
            }
            // Writing to a side file and moving it over the store means a failed write leaves the
            // previous file whole.
            string temp = _path + ".temp";
            File.WriteAllText(temp, _all.ToJsonString(WriteOptions), new UTF8Encoding(false));
            File.Move(temp, _path, overwrite: true);
            FileInfo info = new(_path);
            // Recording the new stamp and length stops the next Refresh from rereading what this
            // instance just wrote.
            _readStamp = info.LastWriteTimeUtc;
            _readLength = info.Length;
            LastSaveSucceeded = true;
        }
        catch (Exception)
        {
            // Failures are not thrown; callers check LastSaveSucceeded, and the in-memory table
            // keeps the change.
            LastSaveSucceeded = false;
        }
    }

    static readonly JsonSerializerOptions WriteOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    public static JsonObject Encode(Entry entry)
    {
        JsonObject hymn = [];
        if (entry.Words.Count > 0)
        {
            hymn["words"] = EncodeFixes(entry.Words);
        }
        if (entry.Slides.Count > 0)
        {
            hymn["slides"] = EncodeFixes(entry.Slides);
        }
        if (entry.Checked)
        {
            hymn["checked"] = true;
        }
        if (entry.SentId != 0)
        {
            // The send record is written only when an id exists, matching IsEmpty's treatment of
            // SentId 0.
            hymn["sent"] = new JsonObject { ["id"] = entry.SentId, ["at"] = entry.SentAt, ["hash"] = entry.SentHash };
        }
        return hymn;
    }

    /// <summary>
    /// The fixes as a JSON object keyed by ordinal, in ordinal order, each with ``w`` (when known),
    /// ``was``, ``t`` and ``by`` (when known).
    /// </summary>
    public static JsonObject EncodeFixes(IReadOnlyDictionary<int, TimingFix> fixes)
    {
        JsonObject result = [];
        foreach (KeyValuePair<int, TimingFix> pair in fixes.OrderBy(e => e.Key))
        {
            (int number, TimingFix fix) = pair;
            JsonObject one = [];
            if (fix.Word != null)
            {
                one["w"] = fix.Word;
            }
            one["was"] = fix.Was;
            one["t"] = fix.T;
            if (fix.By != null)
            {
                one["by"] = fix.By;
            }
            result[number.ToString(CultureInfo.InvariantCulture)] = one;
        }
        return result;
    }

    public static string ToJson(JsonNode node) => node.ToJsonString(WriteOptions);

    /// <summary>Reads the stored entry of one hymn.</summary>
    public static Entry Decode(JsonObject hymn)
    {
        Entry entry = new();
        DecodeFixes(hymn["words"] as JsonObject, entry.Words, words: true);
        DecodeFixes(hymn["slides"] as JsonObject, entry.Slides, words: false);
        // Only a JSON true marks the entry checked; a missing or non-boolean value reads as
        // unchecked.
        entry.Checked = hymn["checked"] is JsonValue check && check.TryGetValue(out bool isChecked) && isChecked;
        if (hymn["sent"] is JsonObject sent)
        {
            entry.SentId = Long(sent["id"]);
            entry.SentAt = Long(sent["at"]);
            entry.SentHash = sent["hash"] is JsonValue hash && hash.TryGetValue(out string? text) ? text : "";
        }
        return entry;
    }

    /// <summary>A whole number, also when stored as a floating-point value; 0 otherwise.</summary>
    static long Long(JsonNode? node)
    {
        if (node is JsonValue value)
        {
            if (value.TryGetValue(out long exact))
            {
                return exact;
            }
            if (value.TryGetValue(out double approx) && double.IsFinite(approx))
            {
                // A floating-point id or time is truncated toward zero, e.g. 1712.9 reads as 1712.
                return (long)approx;
            }
        }
        return 0;
    }

    /// <summary>Reads the fixes; one that can't be read is skipped without affecting the rest.</summary>
    static void DecodeFixes(JsonObject? fixes, IDictionary<int, TimingFix> into, bool words)
    {
        if (fixes == null)
        {
            return;
        }
        foreach (KeyValuePair<string, JsonNode?> pair in fixes)
        {
            (string key, JsonNode? node) = pair;
            // A fix needs an integer key and numeric "was" and "t"; anything else is skipped and
            // the other fixes still load.
            if (node is JsonObject one
                && int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                && TryDouble(one["was"], out double was) && TryDouble(one["t"], out double t))
            {
                // The word text is kept only for word fixes; slide fixes always get a null word.
                string? word = words && one["w"] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
                string? by = one["by"] is JsonValue author && author.TryGetValue(out string? name) ? name : null;
                into[number] = new TimingFix(word, was, t, by);
            }
        }
    }

    static bool TryDouble(JsonNode? node, out double value)
    {
        value = 0;
        // Checking the kind first stops numeric strings such as "1.5" from being read as numbers.
        return node is JsonValue term && term.GetValueKind() == JsonValueKind.Number && term.TryGetValue(out value);
    }

    /// <summary>
    /// A hash of the fixes and the checked flag, to tell whether they changed since they were sent.
    /// </summary>
    public static string Fingerprint(IReadOnlyDictionary<int, TimingFix> words, IReadOnlyDictionary<int, TimingFix> slides, bool isChecked) =>
        Md5(ToJson(EncodeFixes(words)) + "|" + ToJson(EncodeFixes(slides)) + "|" + (isChecked ? "true" : "false"));

    public static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
