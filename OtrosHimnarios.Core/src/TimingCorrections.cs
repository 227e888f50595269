/*
 * Collects what a timing correction needs about one hymn into a spec, turns the spec and the
 * edited timings into form fields, and posts them to the server's methods endpoint. PostAsync
 * returns null on any failure, and SendAsync and IsClosedAsync map that null and the reply bodies
 * to results through ParseSendAnswer and ParseStateAnswer, each with its own fallback. Seconds and
 * Clock format times for display or transfer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace OtrosHimnarios.Core;

/// <summary>
/// Builds, sends and interprets the timing corrections exchanged with the server.
/// </summary>
public static class TimingCorrections
{
    /// <summary>
    /// Passed as the method query value in PostAsync when a correction is sent.
    /// </summary>
    public const string SendMethod = "enviarCorreccionTiemposEscritorio";

    /// <summary>
    /// Passed as the method query value when asking whether a hymn is closed to corrections.
    /// </summary>
    public const string StateMethod = "estadoCorreccionTiempos";

    /// <summary>
    /// Selects the stored audio file and its quality setting in SpecFor, and the stream URL it
    /// builds.
    /// </summary>
    public const string TimedAudioType = "Cantado";

    /// <summary>
    /// Covers both sending the request and reading the reply body in PostAsync.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <param name="startWord">the index of the listed word where the audio begins</param>
    public static TimingCorrectionSpec SpecFor(HymnRepository repo, LocalFiles files, AppSettings settings, Himno full, int startWord = 0, bool startOnSlides = false, int startSlide = 0)
    {
        Hymnal hymnal = repo.Hymnal;
        string? audio = files.StoredAudioPath(full, TimedAudioType);
        // HQ counts only when a stored file exists; a setting of HQ with no stored file gives
        // useHq false, and both local audio paths end up empty.
        bool useHq = settings.GetQuality(TimedAudioType) == "HQ" && audio != null;
        // A hymn passed without stanzas has them loaded from the repository, and missing shipped
        // times become empty lists.
        return new()
        {
            Hymnal = hymnal.TimingId,
            AppType = hymnal.AppType,
            AppAuth = hymnal.AppAuth,
            Number = full.NumeroHimno,
            Title = full.Titulo,
            Stanzas = [.. (full.Estrofas.Count > 0 ? full.Estrofas : repo.LoadFull(full).Estrofas)],
            ShippedWords = repo.GetShippedTimesText(full) ?? [],
            ShippedSlides = repo.GetShippedTimesSlides(full) ?? [],
            AudioHq = useHq ? audio! : "",
            AudioFallback = useHq ? "" : audio ?? "",
            AudioRemote = ServerPaths.AudioStreamUrl(hymnal, TimedAudioType, full, "HQ"),
            SlideImages = hymnal.HasImages ? files.ImagePaths(full, "AlternateImgs") : [],
            StartWord = startWord,
            StartOnSlides = startOnSlides,
            StartSlide = startSlide,
        };
    }

    /// <summary>
    /// A caller that already holds an encrypted key passes it in; otherwise AppAuth is encrypted on
    /// each call. A null comment becomes empty, and revisado is sent as 1 or 0.
    /// </summary>
    public static List<KeyValuePair<string, string>> Parameters(TimingCorrectionSpec spec, HymnTimings timings, bool isChecked, string comment, string deviceId, string? appKeySecure = null) =>
    [
        new("appKeySecure", appKeySecure ?? SecretBox.EncryptDataToSend(spec.AppAuth)),
        new("appType", spec.AppType),
        new("himnario", spec.Hymnal),
        new("numero", spec.Number),
        new("version", spec.Version),
        new("palabras", timings.WordCount.ToString(CultureInfo.InvariantCulture)),
        new("textoHash", TextHash(spec.Stanzas)),
        new("revisado", isChecked ? "1" : "0"),
        new("cambios", Changes(timings)),
        new("comentario", (comment ?? "").Trim()),
        new("deviceId", deviceId),
        new("appVersion", "1.0.0"),
    ];

    /// <summary>The word and slide corrections as JSON.</summary>
    public static string Changes(HymnTimings timings)
    {
        // Both keys are always written; with no fixes each holds an empty object.
        return TimingFixStore.ToJson(new JsonObject
        {
            ["palabras"] = TimingFixStore.EncodeFixes(timings.WordFixes),
            ["diapositivas"] = TimingFixStore.EncodeFixes(timings.SlideFixes),
        });
    }

    /// <summary>
    /// Stanzas are joined with a blank line and hashed as lowercase hex MD5, so any change to a
    /// stanza or to their order changes the result.
    /// </summary>
    public static string TextHash(IEnumerable<string> stanzas) => TimingFixStore.Md5(string.Join("\n\n", stanzas));

    public static async Task<TimingSendAnswer> SendAsync(TimingCorrectionSpec spec, HymnTimings timings, bool isChecked, string comment, string deviceId, CancellationToken cancellation = default)
    {
        string? body = await PostAsync(SendMethod, Parameters(spec, timings, isChecked, comment, deviceId), cancellation).ConfigureAwait(false);
        // A null body means the request failed, timed out or was cancelled, reported as offline,
        // apart from the error status used for a body that can't be read.
        return body == null ? new("offline", 0, "") : ParseSendAnswer(body);
    }

    /// <summary>
    /// Asks the server whether this hymn is closed to corrections; ``null`` when the answer is unknown.
    /// </summary>
    public static async Task<bool?> IsClosedAsync(TimingCorrectionSpec spec, CancellationToken cancellation = default)
        => ParseStateAnswer(await PostAsync(StateMethod, StateParameters(spec), cancellation).ConfigureAwait(false));

    /// <summary>The body of the state query, with the key encrypted and without text nor device.</summary>
    public static List<KeyValuePair<string, string>> StateParameters(TimingCorrectionSpec spec) =>
    [
        new("appKeySecure", SecretBox.EncryptDataToSend(spec.AppAuth)),
        new("himnario", spec.Hymnal),
        new("numero", spec.Number),
        new("version", spec.Version),
    ];

    static async Task<string?> PostAsync(string method, List<KeyValuePair<string, string>> fields, CancellationToken cancellation)
    {
        // Every exception, caller cancellation included, gives null; a reply with a non-success
        // status still returns its body for the parsers to judge.
        try
        {
            using FormUrlEncodedContent content = new(fields);
            using HttpRequestMessage request = new(HttpMethod.Post, $"{DonorService.ApiBase}/methods/?method={method}")
            {
                Content = content,
            };
            request.Headers.Accept.ParseAdd("application/json");
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The linked source cancels on the caller's token or after 15 seconds, whichever comes
            // first.
            timeout.CancelAfter(Timeout);
            using HttpResponseMessage response = await DownloadService.Http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            // The body is read under the same token, so a slow body counts toward the limit.
            return await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The server's answer to a sent correction: status, id and reason.</summary>
    public static TimingSendAnswer ParseSendAnswer(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json ?? "");
            JsonElement root = doc.RootElement;
            // The status must be a non-empty string; anything else reads as error.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("status", out JsonElement status) || status.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(status.GetString()))
            {
                return new("error", 0, "");
            }
            long id = 0;
            if (root.TryGetProperty("id", out JsonElement idElement) && idElement.ValueKind == JsonValueKind.Number)
            {
                // An id that isn't a whole number within long's range, such as 3.5, leaves id at
                // 0.
                _ = idElement.TryGetInt64(out id);
            }
            return new(status.GetString()!, id, root.TryGetProperty("reason", out JsonElement reason) && reason.ValueKind == JsonValueKind.String ? reason.GetString() ?? "" : "");
        }
        catch (JsonException)
        {
            // Parsing an empty string also lands here, so a null body yields error.
            return new("error", 0, "");
        }
    }

    /// <summary>
    /// Whether the server reports this hymn as closed to corrections. Requires status ``ok`` and a boolean
    /// ``cerrado``; any other answer gives ``null``.
    /// </summary>
    public static bool? ParseStateAnswer(string? json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json ?? "");
            JsonElement root = doc.RootElement;
            // Both conditions must hold: {"status":"ok","cerrado":"true"} gives null because the
            // flag is a string, and {"status":"fail","cerrado":true} gives null too.
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("status", out JsonElement status)
                && status.ValueKind == JsonValueKind.String && status.GetString() == "ok"
                && root.TryGetProperty("cerrado", out JsonElement closed)
                && (closed.ValueKind is JsonValueKind.True or JsonValueKind.False)
                ? closed.GetBoolean()
                : null;
        }
        catch (JsonException)
        {
            // A null body from PostAsync parses as empty text and ends here, so an offline query
            // reads as unknown.
            return null;
        }
    }

    /// <summary>Seconds with three decimals, culture-independent.</summary>
    public static string Seconds(double t) => t.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>Minutes, seconds and hundredths.</summary>
    public static string Clock(double t)
    {
        // Negative times clamp to zero and round to hundredths away from zero: 75.456 becomes
        // 7546, shown as 1:15.46; minutes are never wrapped into hours.
        int hundredths = (int)Math.Round(Math.Max(0, t) * 100, MidpointRounding.AwayFromZero);
        return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}.{2:00}", hundredths / 6000, hundredths / 100 % 60, hundredths % 100);
    }
}
