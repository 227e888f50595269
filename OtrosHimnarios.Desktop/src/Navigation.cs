/*
 * Routes hymn and page requests to the application's main window. OpenHymn loads the full hymn,
 * picks a viewer type and passes the viewer to ShowViewer. The page openers build a page and pass
 * it to ShowPage, and some read a value back from the page afterwards. Every call into the main
 * window is skipped when the current application window is not a MainWindow.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

public static class Navigation
{
    public static MainWindow? Main => Application.Current?.MainWindow as MainWindow;

    public static IHymnViewer? CurrentViewer => Main?.Viewer;

    public static void OpenHymn(Himno catalogueEntry, string? viewType = null, bool background = false)
    {
        Himno hymn;
        try
        {
            // If loading fails, a warning is shown and no viewer opens.
            hymn = AppServices.Repository.LoadFull(catalogueEntry);
        }
        catch (Exception)
        {
            MessageBox.Show(Strings.T("loading_hymn_problem"), Strings.T("app_name"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        viewType ??= AppServices.Settings.DefaultHimnarioType;

        // The image view types fall back to the text view when the active hymnal has no images.
        if ((viewType is "AlternateImgs" or "NotesImgs") && !AppServices.Hymnal.HasImages)
            viewType = "MickeCastImgs";

        // Only "MickeCastImgs" selects the text viewer. Any other string, including an
        // unrecognised one, goes to ImageViewer together with the type.
        IHymnViewer viewer = viewType == "MickeCastImgs"
            ? new TextViewer(hymn)
            : new ImageViewer(hymn, viewType);

        ShowViewer(viewer, background);
    }

    public static void ShowViewer(IHymnViewer viewer, bool background = false)
        => Main?.ShowViewer(viewer, background);

    public static void CloseViewer()
        => Main?.CloseViewer();

    public static void ShowPage(AppPage page)
        => Main?.ShowPage(page);

    public static void OpenSettings(bool focusDonor = false)
    {
        var page = new SettingsPage(focusDonor);
        ShowPage(page);

        // A hymnal picked on the settings page is switched to right away.
        if (page.SwitchTo is { } hymnal)
            Main?.SwitchHymnal(hymnal);
    }

    public static void OpenDownloads(string type, IEnumerable<int>? autoDownloadNumbers = null, bool closeAfterDownload = false, bool redownload = false)
        => ShowPage(new DownloadsPage(type, autoDownloadNumbers, closeAfterDownload, redownload));

    public static void OpenBackgrounds()
        => ShowPage(new BackgroundsPage());

    public static string? OpenLists(string? listId = null)
    {
        var page = new ListsPage(listId);
        ShowPage(page);

        // ListToShow is read after ShowPage returns, so the result is whatever the page holds at
        // that point.
        return page.ListToShow;
    }

    public static void OpenAbout()
        => ShowPage(new AboutPage());
}
