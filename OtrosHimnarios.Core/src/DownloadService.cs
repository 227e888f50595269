/*
 * Streams hymnal archive downloads to disk and checks whether the site answers, both through one
 * shared HttpClient that DonorService and FondosApi also send through. DownloadFileAsync writes
 * the body in 64 KB chunks into a ".temp" file beside the target, reporting progress, then swaps
 * it into place. On any failure, cancellation included, it removes that partial file and rethrows.
 * IsOnlineAsync only reports whether a HEAD request got any answer within three seconds.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace OtrosHimnarios.Core;

/// <summary>
/// Downloading the hymnal archives.
/// Stream, never buffer.
/// </summary>
public static class DownloadService
{
    /// <summary>
    /// Created once when the type is first used and shared by every request in the program; the
    /// five-minute pooled connection lifetime makes this long-lived client reopen connections, so
    /// DNS changes are picked up.
    /// </summary>
    public static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var clientCreated = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AllowAutoRedirect = true,
        })
        {
            // This client-wide limit applies to every caller; the shorter bounds come from the
            // callers' own cancellation tokens (ten seconds in DonorService, three in
            // IsOnlineAsync).
            Timeout = TimeSpan.FromMinutes(10),
        };
        clientCreated.DefaultRequestHeaders.UserAgent.Add(
            new System.Net.Http.Headers.ProductInfoHeaderValue("OtrosHimnariosAdventistasWindows", "1.0.0"));
        return clientCreated;
    }

    /// <summary>
    /// Downloads to a temp file, moves into place on success, deletes the partial on failure.
    /// Progress is reported 0..1, or -1 when the server does not say how big it is.
    /// </summary>
    public static async Task DownloadFileAsync(
        string url,
        string destinationPath,
        IProgress<double>? progress = null,
        CancellationToken cancellation = default)
    {
        // GetDirectoryName gives an empty or null result for a bare file name, so no folder is
        // created then.
        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // The temp file sits in the same folder, so "a.himnos" is written as "a.himnos.temp" and
        // the final move is a rename.
        var temp = destinationPath + ".temp";
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // below rather than buffered in memory.
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? -1;
            await using (var input = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false))
            await using (var output = new FileStream(
                temp,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 65536,
                useAsync: true))
            {
                var buffer = new byte[65536];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
                    done += read;
                    // With a Content-Length of 200000, the first full 65536-byte read reports
                    // 0.32768; with no length, every chunk reports -1.
                    progress?.Report(total > 0 ? (double)done / total : -1);
                }
            }

            // The stream has closed the file before the move.
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);
            // File.Move without overwrite throws if the target exists, hence the delete just
            // before it.
            File.Move(temp, destinationPath);
            // A final 1.0 is sent even when the size was unknown, so listeners always see
            // completion on success.
            progress?.Report(1.0);
        }
        catch
        {
            try
            {
                // Cleanup errors are swallowed so that the rethrow below carries the original
                // failure, not the delete's.
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch (Exception)
            {
            }

            throw;
        }
    }

    /// <summary>Connectivity check: a HEAD on the site, bounded at three seconds.</summary>
    public static async Task<bool> IsOnlineAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var request = new HttpRequestMessage(HttpMethod.Head, "https://hymnserver.example/");
            // The status code is not checked, so even an error response counts as online; only
            // exceptions, the three-second timeout among them, give false.
            using var response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
