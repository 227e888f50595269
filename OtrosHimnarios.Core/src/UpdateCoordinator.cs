using System;
using System.Threading.Tasks;

namespace OtrosHimnarios.Core;

/// <summary>
/// The update rules: check, download a newer version in the background, and hold it ready
/// to install on exit or on request. Quiet checks keep off a hymn that is shown or projected.
/// </summary>
public sealed class UpdateCoordinator
{
    private readonly IUpdateBackend? _backend;
    private readonly Func<bool> _viewerOpen;
    private UpdateOffer? _ready;
    private UpdateState _state;

    public UpdateCoordinator(IUpdateBackend? backend, Func<bool> viewerOpen)
    {
        _backend = backend;
        _viewerOpen = viewerOpen;
        // Decided once: UpdateService.Start reads it before any check to skip its timers.
        _state = new UpdateState(backend is { IsInstalled: true } ? UpdateStatus.Idle : UpdateStatus.Unsupported);
    }

    /// <summary>Raised on each change, from whatever thread made it; handlers marshal.</summary>
    public event Action<UpdateState>? StateChanged;

    public UpdateState State
    {
        get => _state;
        private set { _state = value; StateChanged?.Invoke(value); }
    }

    /// <summary>A quiet check waits while a viewer is open; a manual one runs anyway.</summary>
    public async Task CheckAsync(bool manual = false)
    {
        // A running check is not started twice: the timer may tick during a manual one.
        if (_backend == null || State.Status is UpdateStatus.Unsupported or UpdateStatus.Checking
            or UpdateStatus.Downloading or UpdateStatus.ReadyToInstall) return;
        if (!manual && _viewerOpen()) return;
        State = new UpdateState(UpdateStatus.Checking);
        try
        {
            if (await _backend.CheckAsync() is not { } offer)
            {
                State = new UpdateState(UpdateStatus.UpToDate);
                return;
            }
            State = new UpdateState(UpdateStatus.Downloading, offer.Version);
            await _backend.DownloadAsync(offer, p => State = new UpdateState(UpdateStatus.Downloading, offer.Version, p));
            _ready = offer;
            State = new UpdateState(UpdateStatus.ReadyToInstall, offer.Version);
        }
        catch (Exception e)
        {
            State = new UpdateState(UpdateStatus.Error, Message: e.Message);
        }
    }

    /// <summary>Hands a downloaded version to the backend to install after exit.</summary>
    public void ApplyOnExit()
    {
        if (_ready != null) _backend!.ApplyOnExit(_ready);
    }

    /// <summary>Installs a downloaded version now and restarts.</summary>
    public void InstallNow()
    {
        if (_ready != null) _backend!.ApplyAndRestart(_ready);
    }
}
