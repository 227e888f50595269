using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace OtrosHimnarios.Core;

/// <summary>
/// Donor membership: a PIN redeemed against the server marks this installation a *desktop* donor,
/// lifting the free audio quality ceiling and the per-folder user list limit. Every value is
/// cached locally so the app works offline between checks.
/// Pure rules only (deterministic); the network call is <see cref="DonorService"/>.
/// </summary>
public static class Donor
{
    /// <summary>Explicit donor check cadence.</summary>
    public static readonly TimeSpan Recheck = TimeSpan.FromDays(1);

    /// <summary>User lists a non-donor may keep per hymnal folder.</summary>
    public const int FreeUserLists = 1;

    /// <summary>The credit line.</summary>
    public const string CreditText = "Otros Himnarios Adventistas · hymnbook.example";

    /// <summary>The stream quality donors get.</summary>
    public const string NotesStreamQuality = "HQ";

    /// <summary>
    /// Orders the quality codes so they can be compared; a quality not listed here ranks as LQ (0)
    /// when checked against a ceiling.
    /// </summary>
    private static readonly Dictionary<string, int> Rank = new()
    {
        [Globals.QualityLow] = 0,
        [Globals.QualityMedium] = 1,
        [Globals.QualityHigh] = 2,
    };

    /// <summary>
    /// Current time in Unix milliseconds, the unit used by every instant in DonorState and by the
    /// expiry checks.
    /// </summary>
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Canonical PIN: uppercased, letters and digits only.</summary>
    public static string NormalizePin(string? text) => new((text ?? "")
        .ToUpperInvariant().Where(c => (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9')).ToArray());

    /// <summary>The display form: a dash after the first four characters.</summary>
    public static string FormatPin(string? text)
    {
        // Normalizing first means the dash position counts only letters and digits, so "ab c-12
        // 34" becomes "ABC1-234".
        var s = NormalizePin(text);
        // Four characters or fewer get no dash; longer PINs are split once, after the fourth
        // character.
        return s.Length <= 4 ? s : s[..4] + "-" + s[4..];
    }

    /// <summary>
    /// A donor's expiry instant in milliseconds: the server writes *server-local* time
    /// ("yyyy-MM-dd HH:mm:ss"; 0 when unparseable) at a fixed UTC-6.
    /// </summary>
    public static long ParseExpDate(string? text)
    {
        // The format is exact and culture-invariant; any other shape, or null or blank text,
        // returns 0, which callers read as "no expiry".
        if (!DateTime.TryParseExact((text ?? "").Trim(), "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var naive))
            return 0;
        // Treats the naive time as UTC-6 and shifts it to true UTC: "2024-01-01 18:00:00" becomes
        // 2024-01-02 00:00 UTC.
        var utc = DateTime.SpecifyKind(naive, DateTimeKind.Utc).AddHours(6);
        return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
    }

    /// <summary>Whether a donor proof is still at face value.</summary>
    public static bool IsDonor(DonorState state, long nowMs) => state.UntilMs > nowMs;

    /// <summary>The proof as the server's own clock reads it (for the terms screens).</summary>
    public static DateTime ServerDate(long untilMs) =>
        DateTimeOffset.FromUnixTimeMilliseconds(untilMs)
            .UtcDateTime
            .AddHours(-6);

    /// <summary>
    /// Fold a server answer into the state: "ok" carries the proof, "inactive" clears it but keeps
    /// the PIN, "invalidPin" and "limit" clear both, while "invalid" and anything else keep the
    /// current state.
    /// </summary>
    public static (DonorState State, DonorStatus Status) ApplyAnswer(
        DonorState state, string? pin, string? answerJson)
    {
        // Both stay empty when the answer is null, blank, not JSON, not an object, or lacks string
        // fields; that path ends up in the Offline result.
        var status = "";
        var expDate = "";
        if (!string.IsNullOrWhiteSpace(answerJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(answerJson!);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String)
                        status = s.GetString() ?? "";
                    if (doc.RootElement.TryGetProperty("expDate", out var e) && e.ValueKind == JsonValueKind.String)
                        expDate = e.GetString() ?? "";
                }
            }
            catch (JsonException)
            {
            }
        }

        // Status strings are matched case-sensitively; any value not listed here falls through to
        // Offline with the state unchanged.
        switch (status)
        {
            case "ok":
            {
                // An "ok" answer whose expDate does not parse is not trusted; it breaks out and is
                // reported as Offline with the old state kept.
                var expiry = ParseExpDate(expDate);
                if (expiry != 0)
                    return (state with { Pin = NormalizePin(pin), UntilMs = expiry }, DonorStatus.Ok);
                break;
            }
            case "inactive":
                // The PIN is kept so a later recheck can retry it, but the donor proof is dropped.
                return (state with { Pin = NormalizePin(pin), UntilMs = 0 }, DonorStatus.Inactive);
            case "invalidPin":
                return (state with { Pin = "", UntilMs = 0 }, DonorStatus.InvalidPin);
            case "limit":
                return (state with { Pin = "", UntilMs = 0 }, DonorStatus.Limit);
            case "invalid":
                return (state, DonorStatus.Invalid);
        }
        // Reached by null, malformed or unknown answers and by "ok" without a usable date; the
        // caller keeps its previous last-check time in this case.
        return (state, DonorStatus.Offline);
    }

    /// <summary>Whether an explicit check is due.</summary>
    public static bool CheckDue(long lastCheckMs, long nowMs) =>
        lastCheckMs <= 0 || nowMs - lastCheckMs >= Recheck.TotalMilliseconds;

    /// <summary>
    /// May a new user list exist in this folder? <paramref name="userListCount"/> counts
    /// the user lists already there.
    /// </summary>
    public static bool CanCreateList(int userListCount, bool active) =>
        active || userListCount < FreeUserLists;

    /// <summary>
    /// The quality ceiling for non-donors per audio type: Cantado and Instrumental are free
    /// up to MQ. Null = no ceiling.
    /// </summary>
    public static string? FreeCeiling(string type) => type switch
    {
        Globals.Cantado or Globals.Instrumental => Globals.QualityMedium,
        _ => null,
    };

    /// <summary>Would this quality pass for this type right now?</summary>
    public static bool QualityAllowed(string type, string quality, bool active)
    {
        // A null ceiling means this type has no free limit, so any quality passes.
        var ceiling = FreeCeiling(type);
        // The indexer on Rank is safe because FreeCeiling only returns QualityMedium, which is a
        // key; the quality itself uses a default of 0.
        return active || ceiling == null || (Rank.GetValueOrDefault(quality, 0) <= Rank[ceiling]);
    }

    /// <summary>The quality capped at the ceiling when it would not pass.</summary>
    public static string EffectiveQuality(string type, string quality, bool active) =>
        QualityAllowed(type, quality, active) ? quality : FreeCeiling(type)!;

    /// <summary>Quality for an audio stream: donors get the notes tier, others the free ceiling.</summary>
    public static string? StreamAudioQuality(string type, bool active) =>
        active ? NotesStreamQuality : FreeCeiling(type);
}
