/*
 * Checks how Donor folds a server answer into a DonorState and how DonorService decides when to
 * ask the server. The first test passes raw answer texts through ApplyAnswer, including one that
 * is not JSON. The second covers expiry parsing, the daily recheck interval and PIN formatting.
 * The third drives DonorService with a local Ask delegate that records each call and returns the
 * captured answer variable, so reassigning answer changes the next reply.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>Donor membership: how the server's answers fold into the saved state, and when it is asked.</summary>
public class DonorTests
{
    /// <summary>
    /// Each row starts from pin OLD, expiry 5 and last check 1. ok with a date stores the formatted
    /// PIN and the expiry: 2030-01-01 18:00 read at UTC-6 is 2030-01-02 00:00 UTC. inactive stores
    /// the PIN with expiry 0. ok without a date, invalid and an unreadable reply keep the old
    /// values. invalidPin and limit clear both PIN and expiry.
    /// </summary>
    [Theory]
    [InlineData("""{"status":"ok","expDate":"2030-01-01 18:00:00"}""", DonorStatus.Ok, "ABCD1234", 1893542400000)]
    [InlineData("""{"status":"ok"}""", DonorStatus.Offline, "OLD", 5)]
    [InlineData("""{"status":"inactive"}""", DonorStatus.Inactive, "ABCD1234", 0)]
    [InlineData("""{"status":"invalidPin","expDate":"2030-01-01 18:00:00"}""", DonorStatus.InvalidPin, "", 0)]
    [InlineData("""{"status":"limit"}""", DonorStatus.Limit, "", 0)]
    [InlineData("""{"status":"invalid"}""", DonorStatus.Invalid, "OLD", 5)]
    [InlineData("<html>502</html>", DonorStatus.Offline, "OLD", 5)]
    public void AnAnswerFoldsIntoTheState(string answer, DonorStatus status, string pin, long untilMs)
    {
        var (state, got) = Donor.ApplyAnswer(new DonorState("id", "OLD", 5, 1), "abcd-1234", answer);

        Assert.Equal((status, pin, untilMs), (got, state.Pin, state.UntilMs));
        // Whatever the answer, the desktop id and the last-check time pass through unchanged, so
        // ApplyAnswer is expected not to stamp the check itself.
        Assert.Equal(("id", 1L), (state.DesktopId, state.LastCheckMs));
    }

    [Fact]
    public void ExpiryIsReadAtUtcMinusSixAndChecksComeDaily()
    {
        Assert.Equal(DateTimeOffset.Parse("2024-01-02T00:00:00Z").ToUnixTimeMilliseconds(), Donor.ParseExpDate(" 2024-01-01 18:00:00 "));
        Assert.Equal(0, Donor.ParseExpDate("01/01/2024 18:00"));
        long day = (long)Donor.Recheck.TotalMilliseconds;
        // CheckDue is true when the last check is 0. Otherwise it waits a full Recheck interval:
        // 999 + day is one millisecond short, while 1000 + day is due.
        Assert.Equal((true, false, true), (Donor.CheckDue(0, 1), Donor.CheckDue(1000, 999 + day), Donor.CheckDue(1000, 1000 + day)));
        // Spaces, dashes and dots go and letters are upper-cased; the seven remaining characters
        // get a dash after the fourth, while four characters get none.
        Assert.Equal(("ABC1-234", "ABCD"), (Donor.FormatPin("ab c-12 34"), Donor.FormatPin("a.b.c.d")));
    }

    [Fact]
    public async Task TheServerIsAskedOnlyWithAPinAndOfflineKeepsTheLastCheck()
    {
        var settings = Temp.Settings();
        string? answer = """{"status":"inactive"}""";
        var asked = new List<string>();
        Task<string?> Ask(string pin, string id, CancellationToken _)
        {
            asked.Add(pin + " " + id);
            return Task.FromResult(answer);
        }

        // A PIN made only of separators is Invalid, and a forced recheck with no stored PIN
        // returns null; neither calls Ask.
        Assert.Equal(DonorStatus.Invalid, await DonorService.RedeemAsync(settings, " - ", Ask));
        Assert.Null(await DonorService.RecheckAsync(settings, force: true, Ask));
        Assert.Empty(asked);

        Assert.Equal(DonorStatus.Inactive, await DonorService.RedeemAsync(settings, "abcd-1234", Ask));
        var checkedState = settings.DonorState;
        Assert.Equal(["ABCD1234 " + settings.DonorDesktopId], asked);
        Assert.True(checkedState.LastCheckMs > 0);
        // Straight after a check a non-forced recheck is not due, so it returns null without
        // asking.
        Assert.Null(await DonorService.RecheckAsync(settings, ask: Ask));

        answer = null;
        // When Ask returns null the result is Offline, and the saved state, LastCheckMs included,
        // stays exactly as it was after the inactive check.
        Assert.Equal(DonorStatus.Offline, await DonorService.RecheckAsync(settings, force: true, Ask));
        Assert.Equal(checkedState, settings.DonorState);
        Assert.Equal(2, asked.Count);
        Assert.False(settings.IsDonor);
    }
}
