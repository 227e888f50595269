using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// One monitor, as reported by GetMonitorInfo.
/// </summary>
public sealed record ScreenInfo(
    string Device,
    int X,
    int Y,
    int Width,
    int Height,
    bool Primary,
    int Number);

/// <summary>
/// Second-screen projector — a copy of whatever is showing, the logo when
/// nothing is, or a black screen when blanked. Mirrors the stage's
/// controls; see ProjectorWindow.
///
/// Monitors are enumerated with EnumDisplayMonitors + GetMonitorInfo rather
/// than WPF's SystemParameters.VirtualScreen* properties, which cover the
/// whole virtual desktop as one rectangle and cannot target one monitor.
/// </summary>
public static class Projector
{
    /// <summary>
    /// Display changes arrive on a system thread; they are marshalled to the UI dispatcher before
    /// touching windows.
    /// </summary>
    static Projector()
    {
        SystemEvents.DisplaySettingsChanged += (_, _) =>
            Application.Current?.Dispatcher.BeginInvoke(OnDisplaysChanged);
    }

    public static event Action? Changed;

    public static bool IsOpen => _window is not null;

    public static bool IsBlank { get; private set; }

    /// <summary>
    /// The projector's size: the window's once it is laid out, otherwise the
    /// chosen screen's, or 1920×1080 when there is none.
    /// </summary>
    public static Size StageSize
    {
        get
        {
            if (_window is { ActualWidth: > 0, ActualHeight: > 0 } window)
                return new Size(window.ActualWidth, window.ActualHeight);

            return _screen is null ? new Size(1920, 1080) : new Size(_screen.Width, _screen.Height);
        }
    }

    /// <summary>
    /// Callback EnumDisplayMonitors makes once per monitor. Declared here
    /// rather than using Action/Func so the runtime can marshal the native
    /// callback.
    /// </summary>
    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref NativeRect rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    // Must match the MONITORINFOEX layout exactly — Marshal.SizeOf(this)
    // becomes cbSize, which GetMonitorInfo validates before filling anything.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    /// <summary>
    /// MONITOR_DEFAULTTONEAREST: a window off every monitor still resolves to the closest one.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;

    public static List<ScreenInfo> Screens()
    {
        var list = new List<ScreenInfo>();

        // The delegate is held in a local until EnumDisplayMonitors returns so it is not collected
        // during the native callbacks.
        MonitorEnumProc callback = (nint monitor, nint _, ref NativeRect _, nint _) =>
        {
            var info = Describe(monitor);
            if (info is not null)
                list.Add(info);

            return true; // keep enumerating
        };

        try
        {
            EnumDisplayMonitors(0, 0, callback, 0);
        }
        catch (Exception)
        {
            // Shouldn't happen on any normal desktop — go on with whatever
            // was found so far.
        }

        // A synthetic monitor for screenshots and tests: set
        // OTROS_HIMNARIOS_PROJECTOR_TEST to "x,y,width,height" to fake one
        // that isn't really attached. Unset in normal use.
        if (TestScreen() is { } test)
            list.Add(test);

        // Ordered by the trailing number of the device name, so the test screen (99) sorts last
        // and unnumbered devices (0) first.
        return list.OrderBy(s => s.Number).ToList();
    }

    /// <summary>
    /// Fake second screen: four integers separated by commas — X, Y, Width,
    /// Height. It is never primary, is numbered 99 and is at least 160×90.
    /// </summary>
    private static ScreenInfo? TestScreen()
    {
        var raw = Environment.GetEnvironmentVariable("OTROS_HIMNARIOS_PROJECTOR_TEST") ?? "";
        var parts = raw.Split(',');
        // Width and height are clamped up, so "0,0,10,10" gives a 160×90 screen at the origin.
        return parts.Length == 4 && parts.All(p => int.TryParse(p, out _))
            ? new ScreenInfo("TEST", int.Parse(parts[0]), int.Parse(parts[1]), Math.Max(160, int.Parse(parts[2])), Math.Max(90, int.Parse(parts[3])),
                false, 99)
            : null;
    }

    /// <summary>All monitors except the one the operator's window is on.</summary>
    public static List<ScreenInfo> OtherScreens(Window? operatorWindow)
    {
        var screens = Screens();
        // A window with no handle yet, or no window, falls back to treating the primary monitor as
        // the operator's.
        var handle = operatorWindow is not null ? new WindowInteropHelper(operatorWindow).Handle : 0;
        var own = handle != 0
            ? Describe(MonitorFromWindow(handle, MonitorDefaultToNearest))?.Device
            : screens.FirstOrDefault(s => s.Primary)?.Device;

        return screens.Where(s => s.Device != own).ToList();
    }

    private static ScreenInfo? Describe(nint monitor)
    {
        // GetMonitorInfo checks cbSize first, so it must be set before the call.
        var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
        if (!GetMonitorInfo(monitor, ref info))
            return null;

        // Takes the trailing digits of the device name: a name ending in "DISPLAY2" gives 2; a
        // name with no trailing digits gives 0.
        var number = new string(info.Device.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());

        return new ScreenInfo(
            Device: info.Device,
            X: info.Monitor.Left,
            Y: info.Monitor.Top,
            Width: info.Monitor.Right - info.Monitor.Left,
            Height: info.Monitor.Bottom - info.Monitor.Top,
            Primary: (info.Flags & 1) != 0,
            Number: int.TryParse(number, out var n) ? n : 0);
    }

    private static ProjectorWindow? _window;
    private static ScreenInfo? _screen;
    private static FrameworkElement? _stage;

    public static void Open(ScreenInfo screen)
    {
        // The old window is closed only after the new one is shown, so the screen never drops to
        // nothing in between.
        var previous = _window;
        _screen = screen;
        // Remembered so Toggle can reopen on the same device next time.
        AppServices.Settings.ProjectorScreen = screen.Device;
        IsBlank = false;

        var window = new ProjectorWindow(screen);
        _window = window;
        window.SetStage(_stage);
        window.SizeChanged += (_, _) => Changed?.Invoke();
        window.Closed += (_, _) =>
        {
            // A replaced window's Closed must not clear the state of the window that succeeded it.
            if (_window == window)
            {
                _window = null;
                _screen = null;
                IsBlank = false;
                Changed?.Invoke();
            }
        };

        window.Show();
        previous?.Close();
        Changed?.Invoke();
    }

    public static void Close()
        => _window?.Close();

    public static void ToggleBlank()
    {
        if (_window is null)
            return;

        IsBlank = !IsBlank;
        _window.SetBlank(IsBlank);
        Changed?.Invoke();
    }

    public static void SetStage(FrameworkElement? stage)
    {
        _stage = stage;
        _window?.SetStage(stage);
    }

    private static void OnDisplaysChanged()
    {
        // With no projector there is nothing to move, but listeners still refresh, since the
        // screen count may have changed.
        if (_window is null || _screen is null)
        {
            Changed?.Invoke();
            return;
        }

        // Re-enumerate: a resolution or arrangement change moves the screen's
        // bounds, and a screen that is gone closes the projector.
        var current = Screens().FirstOrDefault(s => s.Device == _screen.Device);
        if (current is null)
        {
            Close();
        }
        else
        {
            _screen = current;
            _window.MoveTo(current);
        }

        Changed?.Invoke();
    }

    public static void Toggle(Button button, ToastPresenter toast)
    {
        if (IsOpen)
        {
            Close();
            return;
        }

        var screens = OtherScreens(Window.GetWindow(button));
        if (screens.Count == 0)
        {
            toast.Show(Strings.T("projector_no_screen"));
            return;
        }

        // Reuse the last choice if that screen is still attached.
        var remembered = screens.FirstOrDefault(s => s.Device == AppServices.Settings.ProjectorScreen);
        // A single other screen is used directly; only with several and no remembered match is the
        // menu shown.
        if (screens.Count == 1)
            Open(screens[0]);
        else if (remembered is not null)
            Open(remembered);
        else
            ChooseScreen(button);
    }

    public static void ChooseScreen(Button button)
    {
        var screens = OtherScreens(Window.GetWindow(button));
        if (screens.Count == 0)
            return;

        var menu = new ContextMenu
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            Background = (Brush)button.FindResource("CardBrush"),
            Foreground = (Brush)button.FindResource("TextBrush"),
        };

        foreach (var screen in screens)
        {
            // Each menu item opens the screen of its own iteration.
            var target = screen;
            var item = new MenuItem
            {
                Header = Strings.Format("projector_screen", screen.Number, screen.Width, screen.Height),
                IsChecked = _screen?.Device == screen.Device,
            };
            item.Click += (_, _) => Open(target);
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    /// <summary>Show/hide and restyle the projector buttons to match the current state.</summary>
    public static void UpdateButtons(Button project, Button blank)
    {
        var count = OtherScreens(Window.GetWindow(project)).Count;

        project.Visibility = IsOpen || count > 0 ? Visibility.Visible : Visibility.Collapsed;
        project.ToolTip = Strings.T(IsOpen ? "projector_close" : "projector_open")
            + (count > 1 ? "\n" + Strings.T("projector_choose_hint") : "");
        project.SetResourceReference(Control.ForegroundProperty, IsOpen ? "AccentBrush" : "OnPrimaryBrush");

        blank.Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
        blank.Content = IsBlank ? "\uE890" : "\uED1A";
        blank.SetResourceReference(Control.ForegroundProperty, IsBlank ? "AccentBrush" : "OnPrimaryBrush");
    }

    /// <summary>
    /// Letterbox the preview at the projector's size inside the viewer's free
    /// space, or let it fill the viewer when not previewing.
    /// </summary>
    public static void LayoutStage(FrameworkElement frame, FrameworkElement viewer, double barTop, double barBottom, bool preview)
    {
        // An unlaid-out viewer would give a zero or negative scale, so it falls back to filling
        // the viewer.
        if (!preview || viewer.ActualWidth <= 0 || viewer.ActualHeight <= 0)
        {
            frame.LayoutTransform = Transform.Identity;
            frame.Width = double.NaN;
            frame.Height = double.NaN;
            frame.HorizontalAlignment = HorizontalAlignment.Stretch;
            frame.VerticalAlignment = VerticalAlignment.Stretch;
            frame.Margin = new Thickness(0);
            return;
        }

        var stage = StageSize;
        // 12 px padding each side, with a floor of 80×45 so the scale never reaches zero or below.
        var width = Math.Max(80, viewer.ActualWidth - 24);
        var height = Math.Max(45, viewer.ActualHeight - barTop - barBottom - 24);
        // Uniform fit: a 1920×1080 stage in 976×549 free space scales by min(0.508, 0.508) ≈
        // 0.508.
        var scale = Math.Min(width / stage.Width, height / stage.Height);

        frame.Width = stage.Width;
        frame.Height = stage.Height;
        frame.LayoutTransform = new ScaleTransform(scale, scale);
        frame.HorizontalAlignment = HorizontalAlignment.Center;
        frame.VerticalAlignment = VerticalAlignment.Top;
        // Centres the scaled stage vertically in the free band below the top bar plus padding.
        frame.Margin = new Thickness(0, barTop + 12 + (height - stage.Height * scale) / 2, 0, 0);
    }
}
