/*
 * Tests UpdateCoordinator against a fake backend that counts checks, reports download progress of
 * 50 and then 100, and records each apply as a string. Every StateChanged event is collected in
 * order, so a test can compare the whole sequence. The viewer-open flag is a captured bool that
 * the coordinator reads through a delegate.
 */
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Tests;

/// <summary>The update rules, over a backend written here.</summary>
public class UpdateCoordinatorTests
{
    /// <summary>
    /// offer is returned by each check, installed drives IsInstalled, and fail makes each check a
    /// faulted task carrying "feed down".
    /// </summary>
    private sealed class Backend(UpdateOffer? offer, bool installed = true, bool fail = false) : IUpdateBackend
    {
        public int Checks;
        public List<string> Applied = [];
        public bool IsInstalled => installed;

        public Task<UpdateOffer?> CheckAsync()
        {
            Checks++;
            // The failure is returned as a faulted task, so it surfaces when the coordinator
            // awaits the check.
            return fail ? Task.FromException<UpdateOffer?>(new IOException("feed down")) : Task.FromResult(offer);
        }

        public Task DownloadAsync(UpdateOffer o, Action<int> progress)
        {
            progress(50);
            progress(100);
            return Task.CompletedTask;
        }

        public void ApplyOnExit(UpdateOffer o) => Applied.Add("exit " + o.Version);
        public void ApplyAndRestart(UpdateOffer o) => Applied.Add("restart " + o.Version);
    }

    private static (UpdateCoordinator, List<UpdateState>) Watch(IUpdateBackend? backend, bool viewerOpen = false)
    {
        var coordinator = new UpdateCoordinator(backend, () => viewerOpen);
        var seen = new List<UpdateState>();
        coordinator.StateChanged += seen.Add;
        return (coordinator, seen);
    }

    [Fact]
    public async Task OfferDownloadsToReadyAndInstalls()
    {
        var backend = new Backend(new UpdateOffer("2.1.0", new object()));
        var (c, seen) = Watch(backend);
        await c.CheckAsync();
        // Each progress report becomes its own Downloading state with the percentage, before
        // ReadyToInstall.
        Assert.Equal([
            new(UpdateStatus.Checking), new(UpdateStatus.Downloading, "2.1.0"), new(UpdateStatus.Downloading, "2.1.0", 50),
            new(UpdateStatus.Downloading, "2.1.0", 100), new UpdateState(UpdateStatus.ReadyToInstall, "2.1.0")], seen);

        // Once an update is ready, even a manual check makes no second backend call, so Checks
        // stays 1.
        await c.CheckAsync(true);
        c.ApplyOnExit();
        c.InstallNow();
        Assert.Equal(1, backend.Checks);
        Assert.Equal(["exit 2.1.0", "restart 2.1.0"], backend.Applied);
    }

    [Fact]
    public async Task UpToDateLeavesNothingToInstall()
    {
        var backend = new Backend(null);
        var (c, seen) = Watch(backend);
        Assert.Equal(UpdateStatus.Idle, c.State.Status);
        await c.CheckAsync();
        // With nothing offered, both apply calls do nothing.
        c.ApplyOnExit();
        c.InstallNow();
        Assert.Equal([UpdateStatus.Checking, UpdateStatus.UpToDate], seen.Select(s => s.Status));
        Assert.Empty(backend.Applied);
    }

    [Fact]
    public async Task FailureGivesError()
    {
        var (c, _) = Watch(new Backend(null, fail: true));
        await c.CheckAsync();
        // The exception's message becomes the state's Message.
        Assert.Equal(new UpdateState(UpdateStatus.Error, Message: "feed down"), c.State);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task WithoutAnInstalledBackendNothingRuns(bool hasBackend)
    {
        // A missing backend or one that is not installed gives Unsupported without raising any
        // event or checking.
        var backend = new Backend(null, installed: false);
        var (c, seen) = Watch(hasBackend ? backend : null);
        await c.CheckAsync(true);
        Assert.Equal(UpdateStatus.Unsupported, c.State.Status);
        Assert.Empty(seen);
        Assert.Equal(0, backend.Checks);
    }

    [Fact]
    public async Task QuietCheckWaitsWhileAViewerIsOpen()
    {
        var backend = new Backend(null);
        var (c, _) = Watch(backend, viewerOpen: true);
        // A quiet check while a viewer is open makes no backend call; a manual check runs anyway.
        await c.CheckAsync();
        Assert.Equal(0, backend.Checks);
        await c.CheckAsync(manual: true);
        Assert.Equal(UpdateStatus.UpToDate, c.State.Status);
    }
}
