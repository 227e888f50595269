namespace OtrosHimnarios.Desktop;

using OtrosHimnarios.Core;
using Velopack;
using Velopack.Locators;

/// <summary>
/// Composition root for desktop self-update: builds the <see cref="UpdateCoordinator"/> over
/// the Velopack backend, periodically checks quietly, and announces a staged update via a
/// toast when no viewer is open. Applies on exit.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// Created on first access, so the backend and the StateChanged subscription exist before any
    /// check runs.
    /// </summary>
    public static UpdateCoordinator Coordinator { get; } = Create();

    /// <summary>Update feed base URL — override with <c>OTROS_HIMNARIOS_UPDATE_URL</c>.</summary>
    private static UpdateCoordinator Create()
    {
        // An empty or whitespace environment value falls back to the built-in feed URL.
        string url = Environment.GetEnvironmentVariable("OTROS_HIMNARIOS_UPDATE_URL") is { } env && !string.IsNullOrWhiteSpace(env)
            ? env : "https://downloads.example/otroshimnarios/";
        IUpdateBackend? backend;
        // If the backend cannot be built, the coordinator gets null; Start then returns early when
        // the status is Unsupported.
        try { backend = new VelopackBackend(url); }
        catch (Exception) { backend = null; }
        var c = new UpdateCoordinator(backend, ViewerOpen);
        c.StateChanged += OnState;
        return c;
    }

    private static bool ViewerOpen() => Navigation.CurrentViewer != null || Projector.IsOpen;

    public static void Start()
    {
        if (Coordinator.State.Status == UpdateStatus.Unsupported) return;
        var first = new System.Windows.Threading.DispatcherTimer { Interval = UpdatePolicy.FirstCheckDelay };
        // A one-shot timer for the first check; it stops itself so only the periodic timer
        // repeats.
        first.Tick += async (_, _) => { first.Stop(); await Coordinator.CheckAsync(); };
        first.Start();
        var tick = new System.Windows.Threading.DispatcherTimer { Interval = UpdatePolicy.Tick };
        // A ready version not yet announced, because a viewer was open, is announced again here.
        tick.Tick += async (_, _) => { OnState(Coordinator.State); await Coordinator.CheckAsync(); };
        tick.Start();
    }

    public static void OnAppExit()
    {
        // Runs during shutdown, so exceptions are swallowed to avoid blocking exit.
        try { Coordinator.ApplyOnExit(); }
        catch (Exception) { /* best effort at shutdown */ }
    }

    private static string _toastedVersion = "";

    private static void OnState(UpdateState state)
    {
        // Announces each ready version only once, even if the Ready state is raised again.
        if (state.Status != UpdateStatus.ReadyToInstall || state.Version == _toastedVersion) return;
        // Toasts need a visual shell; show once a viewer isn't capturing the screen.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Checked again on the dispatcher, because a viewer may have opened after the state
            // changed. The version counts as announced only once a toast shows it.
            if (ViewerOpen()) return;
            _toastedVersion = state.Version;
            if (System.Windows.Application.Current?.MainWindow is MainWindow mw)
                mw.Toast.Show(string.Format(Strings.T("update_ready"), state.Version));
        }));
    }
}

/// <summary>Velopack adapter — the only place the SDK types appear.</summary>
public sealed class VelopackBackend : IUpdateBackend
{
    private readonly UpdateManager _manager;

    public VelopackBackend(string feedUrl)
        => _manager = new UpdateManager(feedUrl);

    public bool IsInstalled => _manager.IsInstalled;

    public async Task<UpdateOffer?> CheckAsync()
    {
        var info = await _manager.CheckForUpdatesAsync();
        // The Velopack info is kept as the opaque handle; later calls cast it back, so the handle
        // must come from this backend.
        return info == null ? null : new UpdateOffer(info.TargetFullRelease.Version.ToString(), info);
    }

    public Task DownloadAsync(UpdateOffer offer, Action<int> progress)
        => _manager.DownloadUpdatesAsync((UpdateInfo)offer.Handle, progress);

    /// <summary>
    /// Silent and without restart: the update is applied after the process exits, and the app is
    /// not relaunched.
    /// </summary>
    public void ApplyOnExit(UpdateOffer offer)
        => _manager.WaitExitThenApplyUpdates(((UpdateInfo)offer.Handle).TargetFullRelease, silent: true, restart: false);

    public void ApplyAndRestart(UpdateOffer offer)
        => _manager.ApplyUpdatesAndRestart(((UpdateInfo)offer.Handle).TargetFullRelease);
}
