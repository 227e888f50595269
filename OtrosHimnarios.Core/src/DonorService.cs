using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace OtrosHimnarios.Core;

/// <summary>
/// The one network call of donor membership: redeemDesktopPin, answered in JSON, bounded by a
/// short timeout, against the API base (overridable through OTROS_HIMNARIOS_API_URL).
/// </summary>
public static class DonorService
{
    /// <summary>
    /// Bounds the whole exchange, headers and body, independently of the shared client's longer
    /// timeout.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// An empty variable counts as unset; a trailing slash is removed so the method path can be
    /// appended directly.
    /// </summary>
    public static string ApiBase =>
        Environment.GetEnvironmentVariable("OTROS_HIMNARIOS_API_URL") is { Length: > 0 } v
            ? v.TrimEnd('/')
            : "https://api.hymnserver.example";

    /// <summary>One redeemDesktopPin round-trip; returns the raw JSON answer, or null offline.</summary>
    public static async Task<string?> AskAsync(string pin, string desktopId, CancellationToken cancellation = default)
    {
        try
        {
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["pin"] = pin,
                ["desktopId"] = desktopId,
                ["appKeySecure"] = SecretBox.EncryptDataToSend(Hymnals.NeutralAppAuth),
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, ApiBase + "/methods/?method=redeemDesktopPin")
            {
                Content = form,
            };
            // Linked so either the caller's token or the ten-second limit cancels the request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(Timeout);
            using var response = await DownloadService.Http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            // The body is returned whatever the HTTP status; ApplyAnswer decides what it means.
            return await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any failure, including timeout and cancellation, becomes null, which ApplyAnswer
            // treats as Offline.
            return null; // the donor state keeps what it knew
        }
    }

    public static async Task<DonorStatus> RedeemAsync(AppSettings settings, string typed,
        Func<string, string, CancellationToken, Task<string?>>? ask = null)
    {
        // An input with no letters or digits never reaches the server.
        var pin = Donor.NormalizePin(typed);
        if (pin.Length == 0)
            return DonorStatus.Invalid;
        var state = settings.DonorState;
        // The ask parameter replaces the network call; it receives the normalized PIN and this
        // installation's DesktopId.
        var answer = await (ask ?? AskAsync)(pin, state.DesktopId, default).ConfigureAwait(false);
        var (next, status) = Donor.ApplyAnswer(state, pin, answer);
        // An Offline result does not count as a check, so CheckDue stays due and the next launch
        // tries again.
        settings.DonorState = next with { LastCheckMs = status == DonorStatus.Offline ? state.LastCheckMs : Donor.NowMs() };
        return status;
    }

    /// <summary>An explicit check — when due (or when forced), and only with a PIN to check.</summary>
    public static async Task<DonorStatus?> RecheckAsync(AppSettings settings, bool force = false,
        Func<string, string, CancellationToken, Task<string?>>? ask = null)
    {
        var state = settings.DonorState;
        // Without a stored PIN there is nothing to check; null tells the caller that no check ran.
        if (state.Pin.Length == 0 || (!force && !Donor.CheckDue(state.LastCheckMs, Donor.NowMs())))
            return null;
        return await RedeemAsync(settings, state.Pin, ask).ConfigureAwait(false);
    }
}
