/*
 * Starts the app by first routing unhandled UI exceptions to a message box and applying the
 * hymnal's language. It then checks that the asset folder holds every hymnal's index file, and
 * quits with an error if any is missing. Only after that does it load the repository, apply the
 * theme and show the main window. A positive numeric command-line argument picks a hymn to open
 * once the window has loaded. Donor status is refreshed at start and every six hours, and the
 * update service starts last and is notified on exit.
 */
using System.IO;
using System.Windows;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

public partial class App : Application
{
    public static new App Current => (App)Application.Current;

    private MainWindow? _mainWindow;

    // Periodic donor status check.
    private readonly System.Windows.Threading.DispatcherTimer _donorTimer =
        new() { Interval = TimeSpan.FromHours(6) };

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;

        _ = AppServices.Settings.AntiguoLanguage;
        AppServices.ApplyLanguage();

        // The check covers every hymnal, not just the selected one, and runs before the repository
        // is built from these files.
        if (!Directory.Exists(AppServices.AssetsRoot)
            || Hymnals.All.Any(h => !File.Exists(Path.Combine(AppServices.AssetsRoot, h.Id, h.IndexFile))))
        {
            MessageBox.Show(Strings.T("assets_missing"), Strings.T("app_name"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        AppServices.ReloadRepository();
        ThemeManager.Apply(AppServices.Settings.ThemeMode);

        int? hymnToOpen = null;
        // The last valid argument wins: for "abc 12 -3 40" the hymn is 40, and non-numbers or
        // values of 0 or less are skipped.
        foreach (var arg in e.Args)
            if (int.TryParse(arg, out var number) && number > 0) hymnToOpen = number;

        OpenMainWindow(hymnToOpen);
        _ = DonorUi.FollowAsync();
        _donorTimer.Tick += async (_, _) => await DonorUi.FollowAsync();
        _donorTimer.Start();

        UpdateService.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        UpdateService.OnAppExit();
        base.OnExit(e);
    }

    private static void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(Strings.T("error_on_startup_msg") + "\n\n" + e.Exception.Message,
            Strings.T("app_name"), MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the app running after the message instead of
        // terminating.
        e.Handled = true;
    }

    /// <summary>Recreates the window for the current hymnal. <paramref name="hymnToOpen"/> is opened
    /// once the new window has loaded.</summary>
    public void OpenMainWindow(int? hymnToOpen)
    {
        var previous = _mainWindow;
        _mainWindow = new MainWindow();
        MainWindow = _mainWindow;
        _mainWindow.Show();
        // Showing the new window before closing the old one keeps a window open throughout; under
        // WPF's default shutdown mode, closing the last window would end the app.
        previous?.Close();

        if (hymnToOpen is { } number)
        {
            var window = _mainWindow;
            // Loaded priority defers OpenHymn until the new window has finished loading. The local
            // variable pins this window, so a later recreation does not redirect the call.
            Dispatcher.BeginInvoke(() => window.OpenHymn(number),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    public void ShutdownApp()
    {
        // Errors while stopping audio are swallowed so the shutdown still happens.
        try { AudioPlayer.Instance.CloseService(); } catch { }
        Shutdown();
    }
}
