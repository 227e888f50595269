/*
 * Sizes itself in device-independent units from the system DPI scale, then Place sets the exact
 * physical-pixel bounds with SetWindowPos once a handle exists. SetStage, SetBlank and the
 * hymnal-change event all end in Refresh, which picks between the mirror, the logo and plain
 * black. Escape closes the window, and any other key goes to the current viewer. On close, the
 * window leaves the static event and detaches from the stage.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using OtrosHimnarios.Core;
using Rect = System.Windows.Rect;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// The projector's own window: a borderless, topmost window covering one
/// screen that shows the stage through a VisualBrush, the logo when there is
/// no stage, or black when blanked.
/// </summary>
internal sealed class ProjectorWindow : Window
{
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    private readonly Image _logo;
    private readonly Rectangle _mirror = new();
    private ScreenInfo _screen;
    /// <summary>
    /// Kept so that its SizeChanged handler can be removed when the stage is replaced or the window
    /// closes.
    /// </summary>
    private FrameworkElement? _stage;
    private bool _blank;

    public ProjectorWindow(ScreenInfo screen)
    {
        _screen = screen;

        Title = Strings.T("app_name");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Background = Brushes.Black;
        Cursor = Cursors.None;

        // Screen bounds are physical pixels, but Left/Top/Width/Height are
        // device-independent.
        var scale = SystemScale();
        WindowStartupLocation = WindowStartupLocation.Manual;
        // For example, at 144 DPI the scale is 1.5, so a 1920-pixel-wide screen at X 1920 gives
        // Left 1280 and Width 1280.
        Left = screen.X / scale;
        Top = screen.Y / scale;
        Width = screen.Width / scale;
        Height = screen.Height / scale;

        _logo = new Image
        {
            Source = Pictures.FromFile(System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "ic_launcher.png")),
            Width = 160,
            Opacity = 0.9,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _root = new Grid
        {
            Background = Brushes.Black,
        };
        _root.Children.Add(_logo);
        // The mirror is added after the logo, so it draws on top. Refresh collapses whichever of
        // the two should not show.
        _root.Children.Add(_mirror);
        Content = _root;

        // Place in physical pixels once the window has a handle, and again
        // after a DPI change.
        SourceInitialized += (_, _) => Place();
        Loaded += (_, _) => Place();
        // This is queued on the dispatcher rather than run inside the event, so Place runs after
        // the event's handlers have returned.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(Place);
        KeyDown += OnKeyDown;
        // This is a static event, so the removal on close is what stops it from keeping a closed
        // window referenced.
        AppServices.HymnalChanged += Refresh;
        Closed += (_, _) =>
        {
            AppServices.HymnalChanged -= Refresh;
            SetStage(null);
        };
    }

    public void MoveTo(ScreenInfo screen)
    {
        _screen = screen;
        Place();
    }

    public void SetBlank(bool blank)
    {
        _blank = blank;
        Refresh();
    }

    /// <summary>
    /// Mirror <paramref name="stage"/> through a VisualBrush, or clear the
    /// mirror when it is null.
    /// </summary>
    public void SetStage(FrameworkElement? stage)
    {
        // Unsubscribing from the previous stage first means swapping stages, or passing the same
        // stage again, never leaves a duplicate or stale handler.
        if (_stage is not null)
            _stage.SizeChanged -= OnStageSizeChanged;

        _stage = stage;
        if (stage is null)
        {
            _mirror.Fill = null;
        }
        else
        {
            stage.SizeChanged += OnStageSizeChanged;
            // Absolute units put the viewbox in the stage's own size. The call below sets that
            // size right away instead of waiting for a resize.
            _mirror.Fill = new VisualBrush(stage) { Stretch = Stretch.Uniform, ViewboxUnits = BrushMappingMode.Absolute };
            OnStageSizeChanged(stage, null!);
        }

        Refresh();
    }

    private void OnStageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_mirror.Fill is not VisualBrush brush || _stage is null)
            return;

        // Clamping to 1 keeps the viewbox non-empty before the stage is laid out; an ActualWidth
        // of 0 becomes a width of 1.
        brush.Viewbox = new Rect(0, 0, Math.Max(1, _stage.ActualWidth), Math.Max(1, _stage.ActualHeight));
    }

    private void Refresh()
    {
        // When blanked, both the mirror and the logo are hidden on black. With a stage, the mirror
        // shows on black. Without a stage, the logo shows on the hymnal's themed background.
        _mirror.Visibility = _stage is not null && !_blank ? Visibility.Visible : Visibility.Collapsed;

        var logo = _stage is null && !_blank;
        _logo.Visibility = logo ? Visibility.Visible : Visibility.Collapsed;
        _root.Background = logo ? new SolidColorBrush(ThemeManager.ProjectorBackground(AppServices.Hymnal)) : Brushes.Black;
    }

    private readonly Grid _root;

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        // Any key other than Escape is passed to the current viewer, if there is one.
        Navigation.CurrentViewer?.HandleKey(e);
    }

    private void Place()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // The handle is zero before SourceInitialized, and that event calls Place again later.
        if (handle == 0)
            return;

        // -1 is HWND_TOPMOST and 0x0010 is SWP_NOACTIVATE. The bounds are passed in physical
        // pixels, unscaled.
        SetWindowPos(handle, new nint(-1), _screen.X, _screen.Y, _screen.Width, _screen.Height, 0x0010);
    }

    private static double SystemScale()
    {
        try
        {
            var dpi = GetDpiForSystem();
            // 96 DPI means a scale of 1.0, and 120 DPI gives 1.25. A zero reading or a failing
            // call falls back to 1.
            return dpi > 0 ? dpi / 96.0 : 1;
        }
        catch (Exception)
        {
            return 1;
        }
    }
}
