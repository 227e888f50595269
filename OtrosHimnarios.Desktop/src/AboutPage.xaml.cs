/*
 * Builds the About page, which shows the logo, a version line, and a web-version card that appears
 * only when the current hymnal reports a web version. It also mirrors the update coordinator's
 * state into a status line and one button. The page subscribes to the coordinator's StateChanged
 * in the constructor and unsubscribes when the page closes, and each change is re-queued onto the
 * UI thread before it is rendered. The update button either installs a ready update or starts a
 * check. The other handlers open external pages, the settings page, or a prefilled support email.
 */
using System.IO;
using System.Windows;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

public partial class AboutPage : AppPage
{
    public AboutPage()
    {
        InitializeComponent();

        Logo.Source = Pictures.FromFile(Path.Combine(AppContext.BaseDirectory, "Resources", "ic_launcher.png"), 144);
        VersionText.Text = Strings.T("about_text_2") + " " + Globals.AppVersion + " (Windows)";
        WebVersionCard.Visibility = AppServices.Hymnal.HasWeb ? Visibility.Visible : Visibility.Collapsed;
        // Renders the state as it is now, so the page is correct before any further change event
        // arrives.
        ShowUpdate(UpdateService.Coordinator.State);
        UpdateService.Coordinator.StateChanged += OnUpdateState;
        // Removing the handler on Closed stops the coordinator from holding this page and updating
        // it after it is gone.
        Closed += (_, _) => UpdateService.Coordinator.StateChanged -= OnUpdateState;
    }

    /// <summary>
    /// BeginInvoke runs ShowUpdate on the page's dispatcher thread, which WPF controls require,
    /// whatever thread raised the event.
    /// </summary>
    private void OnUpdateState(UpdateState state) => Dispatcher.BeginInvoke(() => ShowUpdate(state));

    private void ShowUpdate(UpdateState state)
    {
        // For Downloading, the formatted text gets a percent suffix only above zero: version "2.1"
        // at 40 gives the template plus " 40%", while at 0 it has no suffix. Unlisted statuses
        // give an empty string.
        UpdateText.Text = state.Status switch
        {
            UpdateStatus.Checking => Strings.T("update_checking"),
            UpdateStatus.UpToDate => Strings.T("update_up_to_date"),
            UpdateStatus.Downloading => string.Format(Strings.T("update_downloading"), state.Version)
                + (state.Percent > 0 ? $" {state.Percent}%" : ""),
            UpdateStatus.ReadyToInstall => string.Format(Strings.T("update_ready"), state.Version),
            UpdateStatus.Error => Strings.T("update_error"),
            UpdateStatus.Unsupported => Strings.T("update_disabled"),
            _ => "",
        };
        // An empty status text hides the line entirely instead of leaving a blank gap.
        UpdateText.Visibility = UpdateText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateButton.Visibility = state.Status == UpdateStatus.Unsupported ? Visibility.Collapsed : Visibility.Visible;
        UpdateButton.Content = Strings.T(state.Status == UpdateStatus.ReadyToInstall ? "update_restart" : "update_check");
        // Disabled while a check or download is under way, so a click cannot start a second one.
        UpdateButton.IsEnabled = state.Status is not (UpdateStatus.Checking or UpdateStatus.Downloading);
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // One button serves two roles, decided by the coordinator's status at click time rather
        // than by the label shown.
        if (UpdateService.Coordinator.State.Status == UpdateStatus.ReadyToInstall)
            UpdateService.Coordinator.InstallNow();
        else
            await UpdateService.Coordinator.CheckAsync(true);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Close();
    private void Donor_Click(object sender, RoutedEventArgs e) => Navigation.OpenSettings(true);

    private void WebVersion_Click(object sender, RoutedEventArgs e) => WindowExtensions.OpenExternal(AppServices.Hymnal.WebSite);

    private void WebSite_Click(object sender, RoutedEventArgs e) => WindowExtensions.OpenExternal("https://www.hymnal-apps.example");

    private void Privacy_Click(object sender, RoutedEventArgs e)
        => WindowExtensions.OpenExternal("https://www.hymnal-apps.example/politica-de-privacidad-apps");

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        // Subject and body are URI-escaped for the mailto link; the body starts with the OS
        // version, app version and hymnal name before the template text.
        var subject = Uri.EscapeDataString(Strings.T("support_email_title"));
        var body = Uri.EscapeDataString(
            $"Windows {Environment.OSVersion.Version} - {Globals.AppVersion} - {AppServices.Hymnal.Name}\n\n"
            + Strings.T("support_mail_body") + "\n");
        WindowExtensions.OpenExternal($"mailto:soporte@hymnal-apps.example?subject={subject}&body={body}");
    }
}
