/*
 * Describes the background images the server offers and fetches that list. GetAvailableAsync posts
 * the fields built by Form to getAvailableFondos on DonorService.ApiBase through the shared
 * HttpClient, then hands the text to Parse. Parse accepts a bare array or one wrapped in an
 * object, and it keeps only entries with a name to save. Each Fondo then builds its image and
 * thumbnail URLs from parentUrl plus a relative path. It also builds the file name it is stored
 * under from its scale hint.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace OtrosHimnarios.Core;

/// <summary>
/// One background image as the server lists it (getAvailableFondos).
/// </summary>
public sealed class Fondo
{
    /// <summary>
    /// Parse reads numbers sent as strings too, so "idFondo":"12" still fills this with 12.
    /// </summary>
    [JsonPropertyName("idFondo")] public int IdFondo { get; set; }
    [JsonPropertyName("parentUrl")] public string? ParentUrl { get; set; }
    [JsonPropertyName("imgHQ")] public string? ImgHQ { get; set; }
    [JsonPropertyName("imgLQ")] public string? ImgLQ { get; set; }
    [JsonPropertyName("imgMiniatura")] public string? ImgMiniatura { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("sizeHQ")] public string? SizeHQ { get; set; }
    [JsonPropertyName("sizeLQ")] public string? SizeLQ { get; set; }
    [JsonPropertyName("nameToSave")] public string? NameToSave { get; set; }
    [JsonPropertyName("fondoType")] public string? FondoType { get; set; }
    [JsonPropertyName("scaleType")] public string? ScaleType { get; set; }

    /// <summary>The hint prefixed to the stored name (&quot;null&quot;/&quot;&quot; = none).</summary>
    public string ScaleHint
    {
        get
        {
            // Example: " Fit " gives the hint "Fit", so a nameToSave of "x.jpg" is stored as
            // "Fit-x.jpg".
            var t = ScaleType?.Trim();
            // The literal text "null" in any case counts as no hint, just like a missing or blank
            // value, and leaves the stored name as nameToSave alone.
            return string.IsNullOrEmpty(t) || t.Equals("null", StringComparison.OrdinalIgnoreCase) ? "" : t;
        }
    }

    /// <summary>The file name it is stored and looked up under: "&lt;hint&gt;-&lt;nameToSave&gt;".</summary>
    public string SavedFileName => ScaleHint.Length == 0 ? NameToSave ?? "" : ScaleHint + "-" + NameToSave;

    /// <summary>
    /// Only the exact "HQ" code picks the high-quality path; "LQ", "MQ" or anything else picks the
    /// low-quality one. A null path adds nothing, leaving only the parent URL.
    /// </summary>
    public string RemoteUrl(string quality) =>
        ServerPaths.ResolveRemote((ParentUrl ?? "") + (quality == Globals.QualityHigh ? ImgHQ : ImgLQ));

    public string ThumbnailUrl => ServerPaths.ResolveRemote((ParentUrl ?? "") + ImgMiniatura);
}

/// <summary>getAvailableFondos — background availability, decoded tolerant.</summary>
public static class FondosApi
{
    /// <summary>
    /// Network errors and non-success statuses propagate to the caller as exceptions. Only this
    /// call's cancellation token and the shared client's timeout bound it.
    /// </summary>
    public static async Task<List<Fondo>> GetAvailableAsync(string fondoType, Hymnal hymnal,
        IEnumerable<string> storedNames, CancellationToken cancellation = default)
    {
        // fondosStored: the names already on this device (separated by ~).
        using var form = new FormUrlEncodedContent(Form(fondoType, hymnal, storedNames));
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            DonorService.ApiBase + "/methods/?method=getAvailableFondos") { Content = form };

        // Ask for a JSON answer.
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await DownloadService.Http.SendAsync(request, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Malformed JSON does not throw here; Parse turns it into an empty list.
        return Parse(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
    }

    /// <summary>
    /// Stored names are joined with "~", so ["a.jpg", "b.jpg"] becomes "a.jpg~b.jpg", and none
    /// becomes an empty field.
    /// </summary>
    public static Dictionary<string, string> Form(string fondoType, Hymnal hymnal, IEnumerable<string> storedNames) =>
        new()
        {
            ["fondosStored"] = string.Join("~", storedNames), ["fondoType"] = fondoType,
            ["appType"] = hymnal.AppType, ["appKeySecure"] = SecretBox.EncryptDataToSend(hymnal.AppAuth),
            ["lang"] = hymnal.Language,
        };

    public static List<Fondo> Parse(string json)
    {
        var list = new List<Fondo>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The wrapper keys are tried in the order data, fondos, result, and the first one
            // holding an array wins.
            if (root.ValueKind == JsonValueKind.Object)
                foreach (var key in new[] { "data", "fondos", "result" })
                    if (root.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                    {
                        root = arr;
                        break;
                    }

            // Anything else, such as a string or an object with no array under those keys, yields
            // an empty list.
            if (root.ValueKind != JsonValueKind.Array)
                return list;
            foreach (var el in root.EnumerateArray())
            {
                // A JsonException from one element ends the loop, and the entries already added
                // are still returned.
                var f = JsonSerializer.Deserialize<Fondo>(el.GetRawText(),
                    new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowReadingFromString });
                // Entries without nameToSave are dropped, since their saved file name would be
                // empty.
                if (f != null && !string.IsNullOrEmpty(f.NameToSave))
                    list.Add(f);
            }
        }
        catch (JsonException)
        {
        }

        return list;
    }
}
