/*
 * Small WPF helpers for the viewers: ARGB color packing, bitmap loading, a fading toast overlay,
 * rows of toggle-button chips, a keep-display-awake switch, and message-box and shell shortcuts.
 * Only the toast keeps state, its own timer. Chips.Select assumes the panel children were built by
 * Chips.Build, in label order.
 */
namespace OtrosHimnarios.Desktop;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Velopack;
using Velopack.Locators;
using OtrosHimnarios.Core;

/// <summary>0xAARRGGBB helpers for the player-theme colors the viewers consume.</summary>
public static class ColorUtil
{
    /// <summary>
    /// Each shift plus byte cast takes one byte, most significant first: 0x80FF0000 gives A=0x80,
    /// R=0xFF, G=0x00, B=0x00.
    /// </summary>
    public static System.Windows.Media.Color FromArgb(uint argb)
        => System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    /// <summary>
    /// Inverse of FromArgb, so ToArgb(FromArgb(x)) returns x for any uint.
    /// </summary>
    public static uint ToArgb(System.Windows.Media.Color c)
        => (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;
    public static SolidColorBrush Brush(uint argb)
    {
        var b = new SolidColorBrush(FromArgb(argb));
        // Freezing makes the brush read-only, so it can be shared across elements and threads.
        b.Freeze();
        return b;
    }
    /// <summary>
    /// Alpha is dropped, so 0x80FF0000 becomes "#FF0000".
    /// </summary>
    public static string ToHex(System.Windows.Media.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
}

/// <summary>Image loading: local paths decode at an optional capped width; URLs load by absolute URI.</summary>
public static class Pictures
{
    public static BitmapImage? FromFile(string path, int decodeWidth = 0)
    {
        try
        {
            // A missing file, a bad path or a decode error returns null instead of throwing, so
            // callers must handle a null image.
            if (!File.Exists(path)) return null;
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not held open
            // afterwards.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(path, UriKind.Absolute);
            // Zero or a negative value keeps the natural size; a positive width decodes smaller,
            // with the height scaled to keep the aspect ratio.
            if (decodeWidth > 0) bi.DecodePixelWidth = decodeWidth;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch (Exception) { return null; }
    }

    public static BitmapImage FromUrl(string url)
    {
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        // Unlike FromFile, a malformed URL throws here, and the image comes back unfrozen, so it
        // stays bound to the calling thread.
        bi.UriSource = new Uri(url, UriKind.Absolute);
        bi.EndInit();
        return bi;
    }
}

/// <summary>Transient dark message at the bottom of the screen. Non-interactive.</summary>
public sealed class ToastPresenter : ContentControl
{
    private readonly Border _border;
    private readonly TextBlock _text;
    private DispatcherTimer? _timer;

    public ToastPresenter()
    {
        // The toast never takes mouse input, so clicks reach whatever lies beneath it.
        IsHitTestVisible = false;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(0, 0, 0, 40);

        _text = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 14,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 520, TextAlignment = TextAlignment.Center
        };
        _border = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xDD, 0x32, 0x32, 0x32)),
            CornerRadius = new CornerRadius(20), Padding = new Thickness(18, 10, 18, 10),
            Child = _text, Opacity = 0
        };
        Content = _border;
        // The high z-index keeps the toast above its sibling elements when it is hosted in a
        // Panel.
        Panel.SetZIndex(this, 1000);
    }

    public void Show(string message)
    {
        _text.Text = message;
        // A running fade must be cleared first, because an active animation would override the
        // local Opacity of 1 set next.
        _border.BeginAnimation(OpacityProperty, null);
        _border.Opacity = 1;
        _timer?.Stop();
        // Messages over 120 characters stay up 6 seconds, others 3; stopping the old timer means
        // only the latest message schedules a fade.
        int seconds = message.Length > 120 ? 6 : 3;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        _timer.Tick += (_, _) =>
        {
            _timer?.Stop();
            // The 400 ms fade then holds Opacity at 0 until the next Show clears it.
            var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
            _border.BeginAnimation(OpacityProperty, anim);
        };
        _timer.Start();
    }
}

/// <summary>Chip navigation: one toggle button per label.</summary>
public static class Chips
{
    public static void Build(Panel panel, IReadOnlyList<string> labels, Action<int> onClick)
    {
        panel.Children.Clear();
        for (int i = 0; i < labels.Count; i++)
        {
            // Copied on each pass so each handler reports its own index, not the shared loop
            // variable.
            int idx = i;
            var b = new ToggleButton
            {
                Content = labels[i], Style = (Style)System.Windows.Application.Current.FindResource("ModeButton"),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 13, FontWeight = FontWeights.SemiBold,
                Width = double.NaN, MinWidth = 34, Height = 28, Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(2)
            };
            // The button toggles itself on click; callers use Select to make it the only checked
            // one.
            b.Click += (_, _) => onClick(idx);
            panel.Children.Add(b);
        }
    }

    public static void Select(Panel panel, int index)
    {
        for (int i = 0; i < panel.Children.Count; i++)
            if (panel.Children[i] is ToggleButton t) t.IsChecked = i == index;
    }
}

public static class ScreenKeeper
{
    /// <summary>
    /// Continuous makes the setting last for the thread until it is changed; adding DisplayRequired
    /// keeps the display from turning off.
    /// </summary>
    private const uint EsContinuous = 0x80000000;
    private const uint EsDisplayRequired = 0x00000002;
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    public static void Keep(bool on)
    {
        // Continuous alone clears the earlier display request; any failure of the native call is
        // ignored.
        try { SetThreadExecutionState(on ? EsContinuous | EsDisplayRequired : EsContinuous); }
        catch (Exception) { }
    }
}

/// <summary>Consistent dialog affordances used by the viewers.</summary>
public static class WindowExtensions
{
    public static bool Confirm(this Window owner, string title, string message)
        => MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    public static void Info(this Window owner, string title, string message)
        => MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>Open a URL in the user's default browser.</summary>
    public static void OpenExternal(string url)
    {
        // UseShellExecute passes the URL to the shell, which opens it with the registered default
        // handler.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { /* no handler registered — nothing sensible to do */ }
    }
}
