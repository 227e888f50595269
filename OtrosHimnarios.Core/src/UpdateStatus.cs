namespace OtrosHimnarios.Core;

/// <summary>Where the app's update is.</summary>
public enum UpdateStatus
{
    /// <summary>No check has run yet.</summary>
    Idle,
    /// <summary>Asking the update feed.</summary>
    Checking,
    /// <summary>The feed has nothing newer.</summary>
    UpToDate,
    /// <summary>A newer version is downloading.</summary>
    Downloading,
    /// <summary>A newer version is downloaded and installs on exit or restart.</summary>
    ReadyToInstall,
    /// <summary>The check or the download failed.</summary>
    Error,
    /// <summary>No update backend, or a copy that is not installed.</summary>
    Unsupported,
}
