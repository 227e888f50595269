namespace OtrosHimnarios.Desktop;

using System.Windows;
using System.Windows.Input;

public enum AudioEvent { Ready, Finished, Error, StateChanged, Closed }

/// <summary>Each mode engine implements this; Navigation injects the common host (header, chips, audio).</summary>
public interface IHymnViewer
{
    /// <summary>
    /// The element that Navigation hosts inside the common shell.
    /// </summary>
    FrameworkElement Stage { get; }
    void HandleKey(KeyEventArgs e);
    /// <summary>
    /// Called when the viewer is left, so it can free audio, timers and other resources.
    /// </summary>
    void Release();
}
