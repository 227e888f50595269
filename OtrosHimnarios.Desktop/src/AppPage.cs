/*
 * A page hosted in a main window and run in a nested dispatcher frame. Closing raises a
 * cancellable Closing, then removes the page, raises Closed and ends the frame, so the code that
 * pushed it resumes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// A page shown inside a MainWindow.
/// </summary>
public class AppPage : UserControl
{
    public event System.ComponentModel.CancelEventHandler? Closing;
    public event EventHandler? Closed;
    internal DispatcherFrame? Frame { get; set; }

    protected Window Host => Window.GetWindow(this) ?? Application.Current.MainWindow!;

    public void Close() => Close(force: false);

    internal void Close(bool force)
    {
        // A null Frame means the page is not open, so repeated Close calls do nothing.
        if (Frame == null) return;
        var args = new System.ComponentModel.CancelEventArgs();
        Closing?.Invoke(this, args);
        if (args.Cancel && !force) return;

        var frame = Frame;
        // Frame is cleared before the events run, so a Close triggered from a Closed handler
        // returns at once.
        Frame = null;
        (Window.GetWindow(this) as MainWindow)?.RemovePage(this);
        Closed?.Invoke(this, EventArgs.Empty);
        frame.Continue = false;
    }
}
