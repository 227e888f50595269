using System;
using System.Threading.Tasks;

namespace OtrosHimnarios.Core;

/// <summary>The installer's update machinery, kept behind this seam so the coordinator's
/// rules run without it.</summary>
public interface IUpdateBackend
{
    /// <summary>False for a copy run from a build folder, which cannot update itself.</summary>
    bool IsInstalled { get; }

    /// <summary>The newer version, or null when up to date.</summary>
    Task<UpdateOffer?> CheckAsync();

    /// <summary>Reports progress in percent.</summary>
    Task DownloadAsync(UpdateOffer offer, Action<int> progress);

    /// <summary>Installs the downloaded offer once the app has exited.</summary>
    void ApplyOnExit(UpdateOffer offer);

    /// <summary>Installs the downloaded offer now and restarts the app.</summary>
    void ApplyAndRestart(UpdateOffer offer);
}
