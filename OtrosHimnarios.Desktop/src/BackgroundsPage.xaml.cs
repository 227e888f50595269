using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// The text viewer's backdrop pictures: the hymnal's bundled ones, the downloaded ones (each
/// deletable) and those the server still offers. AppServices.ViewerBackgroundPool picks up
/// whatever lands in the folder.
/// </summary>
public partial class BackgroundsPage : AppPage
{
    /// <summary>Donor.FreeCeiling caps only audio, so backgrounds come in high quality for everyone.</summary>
    private const string Quality = Globals.QualityHigh;

    private readonly string _folder = AppServices.Files.ViewerBackgroundsFolder;
    // Numbers the server queries, so only the latest one fills the list.
    private int _query;

    public BackgroundsPage()
    {
        InitializeComponent();
        TitleText.Text = Strings.T("fondos_activity_title");
        BundledHeading.Text = Strings.T("fondos_bundled");
        DownloadedHeading.Text = Strings.T("fondos_downloaded");
        DownloadedEmpty.Text = Strings.T("no_fondos_downloaded_msg");
        AvailableHeading.Text = Strings.T("fondos_available");
        foreach (var path in AppServices.Repository.BundledBackgrounds())
            BundledList.Children.Add(Tile(Pictures.FromFile(path, 320), null, null));
        Render();
    }

    /// <summary>Redraws the downloaded pictures and asks the server again for the others.</summary>
    private void Render()
    {
        var downloaded = Directory.Exists(_folder)
            ? Directory.EnumerateFiles(_folder).Where(AppServices.IsPicture).OrderBy(f => f).ToList()
            : new List<string>();
        DownloadedList.Children.Clear();
        foreach (var path in downloaded)
            DownloadedList.Children.Add(Tile(Pictures.FromFile(path, 320), Strings.T("delete"), _ => Delete(path)));
        DownloadedEmpty.Visibility = downloaded.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _ = LoadAvailableAsync(downloaded.Select(p => Path.GetFileName(p)).ToList());
    }

    private async Task LoadAvailableAsync(List<string> storedNames)
    {
        int query = ++_query;
        AvailableList.Children.Clear();
        ShowStatus(Strings.T("loading_txt"));
        List<Fondo>? fondos;
        try { fondos = await FondosApi.GetAvailableAsync(Globals.ViewerFondo, AppServices.Hymnal, storedNames); }
        catch (Exception) { fondos = null; }
        if (query != _query) return;
        ShowStatus(fondos == null ? Strings.T("fondos_need_internet")
            : fondos.Count == 0 ? Strings.T("fondos_none_available") : "");
        foreach (var fondo in fondos ?? [])
            AvailableList.Children.Add(Tile(Thumbnail(fondo), Strings.T("download"), button => _ = DownloadAsync(fondo, button)));
    }

    private async Task DownloadAsync(Fondo fondo, Button button)
    {
        button.IsEnabled = false;
        button.Content = Strings.T("loading_txt");
        try
        {
            // Only the file name is taken from the server's answer, so the picture stays in the folder.
            await DownloadService.DownloadFileAsync(fondo.RemoteUrl(Quality),
                Path.Combine(_folder, Path.GetFileName(fondo.SavedFileName)));
        }
        catch (Exception)
        {
            button.IsEnabled = true;
            button.Content = Strings.T("download");
            ShowStatus(Strings.Format("download_failed_one", fondo.Description ?? fondo.SavedFileName));
            return;
        }
        Render();
    }

    private void Delete(string path)
    {
        // A file that can't be removed just stays in the list.
        try { File.Delete(path); } catch (Exception) { }
        Render();
    }

    private void ShowStatus(string text)
    {
        AvailableStatus.Text = text;
        AvailableStatus.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>An address the server left empty or relative gives an empty frame.</summary>
    private static ImageSource? Thumbnail(Fondo fondo)
    {
        try { return Pictures.FromUrl(fondo.ThumbnailUrl); }
        catch (UriFormatException) { return null; }
    }

    /// <summary>A picture, with a button under it when there is something to do with it.</summary>
    private FrameworkElement Tile(ImageSource? picture, string? action, Action<Button>? onAction)
    {
        var frame = new Border { Height = 90, ClipToBounds = true, Child = new Image { Source = picture, Stretch = Stretch.UniformToFill } };
        frame.SetResourceReference(Border.BackgroundProperty, "DividerBrush");
        var tile = new StackPanel { Width = 160, Margin = new Thickness(0, 8, 8, 0) };
        tile.Children.Add(frame);
        if (action != null)
        {
            var button = new Button { Content = action, Style = (Style)FindResource("SecondaryButton"), Margin = new Thickness(0, 4, 0, 0) };
            button.Click += (_, _) => onAction!(button);
            tile.Children.Add(button);
        }
        return tile;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Close();
}
