// A stand-in for the API and media servers, which cannot be had here: not the real service. It
// answers from the files of its data folder; the donation service is not rebuilt.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

namespace OtrosHimnarios.HymnServer;

/// <summary>
/// The API methods the program calls (POST /methods/?method=…) and the media files
/// (GET /TalrarexApi/AppsResources/…), over one data folder laid out as the media URLs are:
/// &lt;AppType&gt;/&lt;Language&gt;/&lt;type&gt;/&lt;quality&gt;/…, plus fondos/ (backgrounds),
/// closed.txt (hymns closed to corrections, "&lt;himnario&gt; &lt;numero&gt;&lt;version&gt;" a line)
/// and corrections/ (what was sent).
/// </summary>
public sealed class StandInServer : IDisposable
{
    private const string MediaRoot = "/TalrarexApi/AppsResources/";

    private readonly HttpListener _listener = new();
    private readonly string _data;

    /// <summary>Serializes stored corrections, so each gets its own id.</summary>
    private readonly object _gate = new();

    /// <summary>Starts serving at <paramref name="prefix"/> (e.g. "http://127.0.0.1:5099/").</summary>
    public StandInServer(string prefix, string dataFolder)
    {
        _data = Path.GetFullPath(dataFolder);
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task LoopAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // closed
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        try
        {
            if (context.Request.HttpMethod == "POST") Answer(context);
            else if (context.Request.HttpMethod == "GET") Serve(context);
            else context.Response.StatusCode = 405;
        }
        catch (Exception)
        {
            context.Response.StatusCode = 500;
        }
        finally
        {
            context.Response.Close();
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var form = HttpUtility.ParseQueryString(reader.ReadToEnd());
        if (form["appKeySecure"] == null)
        {
            context.Response.StatusCode = 403;
            return;
        }
        string? json = request.Url!.AbsolutePath != "/methods/" ? null : request.QueryString["method"] switch
        {
            // Always unpaid: no PIN makes a donor here.
            "redeemDesktopPin" => Json(new { status = "invalidPin" }),
            "getAvailableFondos" => Fondos(request.Url.GetLeftPart(UriPartial.Authority), form),
            "enviarCorreccionTiemposEscritorio" => Store(form),
            "estadoCorreccionTiempos" => Json(new { status = "ok", cerrado = IsClosed(form) }),
            _ => null,
        };
        if (json == null) context.Response.StatusCode = 404;
        else Write(context.Response, "application/json", Encoding.UTF8.GetBytes(json));
    }

    /// <summary>The pictures of fondos/ not named in fondosStored, served back from here.</summary>
    private string Fondos(string self, NameValueCollection form)
    {
        var stored = (form["fondosStored"] ?? "").Split('~');
        var folder = Path.Combine(_data, "fondos");
        var names = Directory.Exists(folder)
            ? Directory.GetFiles(folder).Select(f => Path.GetFileName(f)).Order(StringComparer.Ordinal).ToList()
            : [];
        // The id is the picture's place among all of them, so it stays the same whatever is stored.
        return Json(names.Select((name, i) => (name, i)).Where(p => !stored.Contains(p.name)).Select(p => new
        {
            idFondo = p.i + 1,
            fondoType = form["fondoType"],
            nameToSave = p.name,
            scaleType = "",
            parentUrl = self + MediaRoot + "fondos/",
            imgHQ = Uri.EscapeDataString(p.name),
            imgLQ = Uri.EscapeDataString(p.name),
            imgMiniatura = Uri.EscapeDataString(p.name),
        }));
    }

    /// <summary>Keeps a sent correction as corrections/&lt;id&gt;.json unless its hymn is closed.</summary>
    private string Store(NameValueCollection form)
    {
        if (IsClosed(form)) return Json(new { status = "closed" });
        lock (_gate)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_data, "corrections")).FullName;
            var id = Directory.GetFiles(folder, "*.json").Length + 1;
            File.WriteAllText(Path.Combine(folder, $"{id}.json"),
                Json(form.AllKeys.OfType<string>().ToDictionary(k => k, k => form[k])));
            return Json(new { status = "ok", id });
        }
    }

    private bool IsClosed(NameValueCollection form)
    {
        var path = Path.Combine(_data, "closed.txt");
        var hymn = $"{form["himnario"]} {form["numero"]}{form["version"]}";
        return File.Exists(path) && File.ReadLines(path).Any(line => line.Trim() == hymn);
    }

    private void Serve(HttpListenerContext context)
    {
        var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
        var file = path.StartsWith(MediaRoot, StringComparison.Ordinal)
            ? Path.GetFullPath(Path.Combine(_data, path[MediaRoot.Length..]))
            : "";
        // Only files inside the data folder are served.
        if (!file.StartsWith(_data + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        {
            context.Response.StatusCode = 404;
            return;
        }
        var type = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".mp3" => "audio/mpeg",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            _ => "application/octet-stream",
        };
        Write(context.Response, type, File.ReadAllBytes(file));
    }

    private static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>Sends the whole body with its Content-Length.</summary>
    private static void Write(HttpListenerResponse response, string type, byte[] body)
    {
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
}
